/*
 * Turns a tooth bit mask into a list of tooth numbers and a short display string. Decode tests the
 * mask bit by bit against the 52-entry table. DecodeToString turns complete sets into jaw labels
 * and more than three teeth into an abbreviation.
 */
namespace PriteNix.ident;

public static class TeethDecoder
{
    // Bit i of the mask stands for ToothNumbers[i]
    private static readonly int[] ToothNumbers =
    {
        18, 17, 16, 15, 14, 13, 12, 11,
        21, 22, 23, 24, 25, 26, 27, 28,
        38, 37, 36, 35, 34, 33, 32, 31,
        41, 42, 43, 44, 45, 46, 47, 48,
        55, 54, 53, 52, 51,
        61, 62, 63, 64, 65,
        75, 74, 73, 72, 71,
        81, 82, 83, 84, 85
    };

    private static readonly HashSet<int> UpperPermanent = new HashSet<int> { 18, 17, 16, 15, 14, 13, 12, 11, 21, 22, 23, 24, 25, 26, 27, 28 };
    private static readonly HashSet<int> LowerPermanent = new HashSet<int> { 38, 37, 36, 35, 34, 33, 32, 31, 41, 42, 43, 44, 45, 46, 47, 48 };
    private static readonly HashSet<int> UpperDeciduous = new HashSet<int> { 55, 54, 53, 52, 51, 61, 62, 63, 64, 65 };
    private static readonly HashSet<int> LowerDeciduous = new HashSet<int> { 75, 74, 73, 72, 71, 81, 82, 83, 84, 85 };

    public static List<int> Decode(long mask)
    {
        var result = new List<int>();
        // Zero or negative masks give an empty list; bits above 51 are ignored because the loop
        // stops at the table length.
        if (mask <= 0) return result;

        for (int i = 0; i < ToothNumbers.Length; i++)
        {
            // The result keeps table order. Example: mask 5 sets bits 0 and 2, which gives 18 and
            // 16.
            if ((mask & (1L << i)) != 0)
                result.Add(ToothNumbers[i]);
        }

        return result;
    }

    public static string DecodeToString(long mask)
    {
        var teeth = Decode(mask);
        if (teeth.Count == 0) return "";

        // Check full jaws
        if (teeth.Count == 32 && teeth.All(t => UpperPermanent.Contains(t) || LowerPermanent.Contains(t)))
            return "вся челюсть";
        if (IsFullJaw(teeth, UpperPermanent, UpperDeciduous)) return "в. челюсть";
        if (IsFullJaw(teeth, LowerPermanent, LowerDeciduous)) return "н. челюсть";
        // Apart from the jaw cases, four or more teeth become the abbreviation, and one to three
        // are listed, for example "18, 16".
        if (teeth.Count > 3) return "мн.";

        return string.Join(", ", teeth);
    }

    private static bool IsFullJaw(List<int> teeth, HashSet<int> permanent, HashSet<int> deciduous)
    {
        // An exact count plus membership in one set means only a complete permanent or complete
        // deciduous set matches, not a mix.
        if (teeth.Count == 16 && teeth.All(t => permanent.Contains(t))) return true;
        if (teeth.Count == 10 && teeth.All(t => deciduous.Contains(t))) return true;
        return false;
    }
}
