namespace PriteNix.bitrix24.Services;

/// <summary>
/// Строка услуги приёма: один пункт услуги/процедуры под заголовком «Состав и стоимость».
/// </summary>
public sealed class ReceptionServiceLine
{
    /// <summary>Услуга или процедура, без суммы.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Объём, зуб, материал, скидка, направление.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// It is summed over all lines, shown or not, into the bold total; it never appears in Text or
    /// the block title.
    /// </summary>
    public decimal Total { get; init; }

    /// <summary>То, что показывается пользователю: «Название - объём/детали».</summary>
    public string Text =>
        string.IsNullOrEmpty(Detail) ? Name : Name + " - " + Detail;
}
