/*
 * Trims names and compares them ignoring case, treating blank input as empty.
 */
namespace PriteNix.ident;

public static class TextNormalize
{
    public static string NormalizeName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return value.Trim();
    }

    public static bool SameName(string? left, string? right)
    {
        var a = NormalizeName(left);
        var b = NormalizeName(right);
        // Two blank names never count as the same.
        if (a.Length == 0 || b.Length == 0) return false;
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
