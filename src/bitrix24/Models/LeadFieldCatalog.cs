/*
 * Defines the lead user fields for imported requests and builds their codes from UF_CRM_, the
 * normalized prefix, an underscore, LEAD_ and the Suffix. It shares prefix normalization and the
 * marker values with ContactFieldCatalog but keeps its own code checks, which compare codes
 * exactly instead of trimming them. All is exposed read-only over a private list, and
 * BuildFieldCodes keys its result by each definition's Key.
 */
namespace PriteNix.bitrix24.Models;

using System.Collections.Generic;
using PriteNix.bitrix24.Services;

/// <summary>
/// Описание пользовательских полей лидов Битрикс24 для обращений из реестра IDENT.
/// Полный код поля: UF_CRM_&lt;ПРЕФИКС&gt;_LEAD_&lt;Суффикс&gt; - например UF_CRM_IDENT_LEAD_ID.
/// Префикс общий с остальными полями интеграции и подставляется в код целиком.
/// </summary>
public static class LeadFieldCatalog
{
    /// <summary>Обязательный префикс всех UF-полей лида в Битрикс24.</summary>
    public const string BitrixPrefix = "UF_CRM_";

    /// <summary>
    /// Максимальная длина кода в Битрикс24 (сопоставлена с ContactFieldCatalog.MaxFieldNameLength).
    /// </summary>
    public const int MaxFieldNameLength = 50;

    /// <summary>
    /// With the default prefix, TICKET_ID becomes UF_CRM_IDENT_LEAD_ID, because its Suffix is ID.
    /// </summary>
    public const string CodePrefix = "LEAD_";

    /// <summary>
    /// Bound to the contact constants, so the marker text cannot differ between the catalogs.
    /// </summary>
    public const string AutoCode = ContactFieldCatalog.AutoMarker;
    public const string NoneCode = ContactFieldCatalog.NoneMarker;

    public static string BuildFieldName(string prefix, ContactFieldDef def) =>
        BitrixPrefix + ContactFieldCatalog.NormalizePrefix(prefix) + "_" + CodePrefix + def.Suffix;

    /// <summary>Проверяет код поля лида по ограничению Битрикс24, зеркалит ContactFieldCatalog.ValidateFieldName.</summary>
    public static string? ValidateFieldName(string? fieldName)
    {
        // Null or blank input is reported as an empty code.
        if (string.IsNullOrWhiteSpace(fieldName))
            return "код поля пуст";

        // The fixed part is at most 7 + 1 + 5 + 8 = 21 characters (for NEEDCALL and DATETIME), so
        // a normalized prefix of up to 29 characters keeps every lead code within 50.
        if (fieldName.Length > MaxFieldNameLength)
            return $"{fieldName}: {fieldName.Length} символов при максимуме {MaxFieldNameLength} " +
                   "(сократите префикс)";

        return null;
    }

    /// <summary>
    /// Case-insensitive Key-to-code map; TICKET_ID and TICKET_DATETIME map to codes ending in
    /// LEAD_ID and LEAD_DATETIME.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> BuildFieldCodes(string prefix)
    {
        var dictionary = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var def in All)
            dictionary[def.Key] = BuildFieldName(prefix, def);
        return dictionary;
    }

    /// <summary>
    /// Unlike the contact checks, these compare the code exactly as given: there is no trimming,
    /// and null or blank is neither auto nor none. A blank code is still not writable, because
    /// IsWritableCode rejects it first.
    /// </summary>
    public static bool IsAutoCode(string? code) => string.Equals(code, AutoCode, System.StringComparison.OrdinalIgnoreCase);
    public static bool IsNoneCode(string? code) => string.Equals(code, NoneCode, System.StringComparison.OrdinalIgnoreCase);
    public static bool IsWritableCode(string? code) => !string.IsNullOrWhiteSpace(code) && !IsAutoCode(code) && !IsNoneCode(code);

    /// <summary>Описание поля лида по его внутреннему ключу (ключи = ContactFieldDef.Key).</summary>
    public static string DescriptionOf(string key) =>
        !string.IsNullOrEmpty(key) && Descriptions.TryGetValue(key, out var description) ? description
            : "Поле обращения из базы IDENT. Заполняется автоматически программой Contoso IDENT Gateway.";

    /// <summary>
    /// Case-insensitive descriptions keyed by Key; TICKET_ID and TICKET_DATETIME are found under
    /// those keys, not under their suffixes ID and DATETIME.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["SOURCE"]          = "Источник обращения (рекламный канал) из базы IDENT. Значения списка обновляются автоматически.",
            ["BRANCH"]          = "Филиал клиники, к которому относится обращение. Значения списка обновляются автоматически.",
            ["TOPIC"]           = "Тема обращения из базы IDENT.",
            ["TYPE"]            = "Тип обращения (группа обращений) из базы IDENT.",
            ["ADMIN"]           = "ФИО администратора, который создал обращение в IDENT.",
            ["NEEDCALL"]        = "Требуется ли перезвонить по обращению из IDENT.",
            ["TICKET_ID"]       = "Идентификатор обращения в IDENT. По нему лид связывается с обращением.",
            ["TICKET_DATETIME"] = "Дата и время обращения из IDENT.",
        };

    /// <summary>
    /// Код и название раздела полей лида.
    /// </summary>
    public static string BuildSectionName(string prefix) => "ident_" + ContactFieldCatalog.NormalizePrefix(prefix).ToLowerInvariant() + "_lead";
    /// <summary>
    /// The title adds a fixed request ending, and the section code above adds _lead, so both differ
    /// from the contact and deal sections. The default prefix gives ident_ident_lead.
    /// </summary>
    public static string BuildSectionTitle(string prefix) => $"IDENT {ContactFieldCatalog.NormalizePrefix(prefix)} — обращение";

    /// <summary>
    /// Read-only view of the private list, so callers cannot add or remove definitions through this
    /// property.
    /// </summary>
    public static IReadOnlyList<ContactFieldDef> All => _all;

    private static readonly List<ContactFieldDef> _all = new()
    {
        new ContactFieldDef { Key = "SOURCE",     Suffix = "SOURCE",     Label = "Источник обращения", UserTypeId = "enumeration", Sort = 120 },
        new ContactFieldDef { Key = "BRANCH",     Suffix = "BRANCH",     Label = "Филиал",             UserTypeId = "enumeration", Sort = 140 },
        new ContactFieldDef { Key = "TOPIC",      Suffix = "TOPIC",      Label = "Тема обращения",     UserTypeId = "string",      Sort = 160 },
        new ContactFieldDef { Key = "TYPE",       Suffix = "TYPE",       Label = "Тип обращения",      UserTypeId = "string",      Sort = 180 },
        new ContactFieldDef { Key = "ADMIN",      Suffix = "ADMIN",      Label = "Администратор",      UserTypeId = "string",      Sort = 200 },
        new ContactFieldDef { Key = "NEEDCALL",   Suffix = "NEEDCALL",   Label = "Нужно перезвонить",  UserTypeId = "boolean",     Sort = 220 },
        new ContactFieldDef { Key = "TICKET_ID",  Suffix = "ID",         Label = "ID обращения (IDENT)", UserTypeId = "integer",   Sort = 240 },
        new ContactFieldDef { Key = "TICKET_DATETIME", Suffix = "DATETIME", Label = "Время обращения",  UserTypeId = "datetime",    Sort = 260 },
    };
}
