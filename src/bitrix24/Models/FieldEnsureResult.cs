namespace PriteNix.bitrix24.Models;

/// <summary>Итог проверки и создания пользовательских полей на портале.</summary>
public class FieldEnsureResult
{
    public List<string> Created { get; } = new();
    public List<string> Existing { get; } = new();
    public List<string> Recreated { get; } = new();
    public List<string> Disabled { get; } = new();
    public List<string> Manual { get; } = new();
    public List<(string name, string message)> Failed { get; } = new();
    public List<(string name, string reason)> Skipped { get; } = new();
    /// <summary>Ключ поля -> код поля на портале.</summary>
    public Dictionary<string, string> Mapping { get; } = new();

    public bool HasErrors => Failed.Count > 0;
}
