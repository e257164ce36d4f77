using System.Collections.Generic;

namespace PriteNix.ident.Models;

/// <summary>
/// A branch's phones and addresses are each held in one string, and they default to empty rather
/// than null.
/// </summary>
public record BranchRecord
{
    /// <summary>
    /// ID филиала
    /// </summary>
    public int ID { get; set; }

    /// <summary>
    /// Название филиала
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Номера телефонов филиала
    /// </summary>
    public string Phones { get; set; } = string.Empty;

    /// <summary>
    /// Адреса филиала
    /// </summary>
    public string Addresses { get; set; } = string.Empty;
}

/// <summary>
/// Total is passed separately from Branches, so it need not equal the number of items.
/// </summary>
public record BranchList(int Total, IEnumerable<BranchRecord> Branches);
