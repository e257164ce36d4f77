/*
 * Plain data holder for one option of a Bitrix24 list field, with settable Id, Value, XmlId and
 * Sort.
 */
namespace PriteNix.bitrix24.Services;

/// <summary>Значение списочного пользовательского поля Bitrix24.</summary>
public class EnumListItem
{
    public string Id { get; set; } = "";
    public string Value { get; set; } = "";
    public string XmlId { get; set; } = "";
    public int Sort { get; set; }
}
