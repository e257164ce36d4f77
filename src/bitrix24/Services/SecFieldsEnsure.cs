namespace PriteNix.bitrix24.Services;

/// <summary>
/// Элемент перечисления поля контакта: код значения, который пишет выгрузчик,
/// и XML_ID пункта.
/// </summary>
public class ContactFieldEnumItem
{
    public string Value { get; init; } = string.Empty;

    public string XmlId { get; init; } = string.Empty;
}

/// <summary>
/// Описание одного пользовательского поля контакта: ключ, UF-суффикс, подпись, тип,
/// сортировка, элементы перечисления (для enumeration), признак множественности и
/// дополнительные параметры поля.
/// </summary>
public class ContactFieldDef
{
    /// <summary>Ключ поля.</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>UF-суффикс поля в Битрикс24.</summary>
    public string Suffix { get; init; } = string.Empty;

    /// <summary>
    /// Label defaults to empty and UserTypeId to "string", so a definition with only Key and Suffix
    /// describes a plain single-valued string field.
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Тип поля: string | enumeration | double | money | datetime | boolean.</summary>
    public string UserTypeId { get; init; } = "string";

    /// <summary>
    /// Defaults to 0, so definitions that never set Sort tie with each other.
    /// </summary>
    public int Sort { get; init; }

    /// <summary>Только для UserTypeId == "enumeration": элементы перечисления.</summary>
    public List<ContactFieldEnumItem>? EnumItems { get; init; }

    public bool Multiple { get; init; }

    /// <summary>Валюта для UserTypeId == "money".</summary>
    public const string MoneyCurrency = "RUB";

    /// <summary>
    /// Дополнительные параметры поля (SETTINGS), например DEFAULT_VALUE.
    /// </summary>
    public Dictionary<string, string>? Settings { get; init; }

}
