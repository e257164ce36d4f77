/*
 * Defines the deal user fields for appointment records and builds their portal codes from the
 * shared integration prefix. BuildFieldName puts REC_ between the normalized prefix and the
 * Suffix, and BuildFieldCodes maps every Key in All to such a code. Prefix normalization, the
 * auto/none/writable checks, portal type matching and type labels all delegate to
 * ContactFieldCatalog, so both catalogs classify codes and types the same way. Only the code
 * shape, descriptions, section names and field list are specific to deals.
 */
namespace PriteNix.bitrix24.Models;

using System.Collections.Generic;
using PriteNix.bitrix24.Services;

/// <summary>
/// Описание пользовательских полей сделок Битрикс24 для записей на приём.
/// Полный код поля: UF_CRM_&lt;ПРЕФИКС&gt;_REC_&lt;Suffix&gt; — например
/// UF_CRM_IDENT_REC_PLAN_DT. Префикс вшит во все коды без исключений и
/// берётся из настроек, как и в каталоге контактов.
/// </summary>
public static class DealFieldCatalog
{
    /// <summary>Обязательный префикс всех UF-полей сделки в Битрикс24.</summary>
    public const string BitrixPrefix = "UF_CRM_";

    /// <summary>
    /// Максимальная длина кода в Битрикс24 (код ограничен 50 символами целиком).
    /// Зеркалит ContactFieldCatalog.MaxFieldNameLength - оба каталога собирают код одинаково.
    /// </summary>
    public const int MaxFieldNameLength = 50;

    /// <summary>Часть кода поля сделки после префикса интеграции.</summary>
    public const string CodePrefix = "REC_";
    /// <summary>
    /// Same literal values as the ContactFieldCatalog markers. The checks below compare against
    /// ContactFieldCatalog's constants, so these must keep the same text for the checks to agree.
    /// </summary>
    public const string AutoMarker = "__AUTO__";
    public const string NoneMarker = "__NONE__";

    /// <summary>
    /// Example with the default prefix: PLAN_DATETIME gives UF_CRM_IDENT_REC_PLAN_DT. A suffix that
    /// already starts with REC_ repeats it, so RECEPTION_ID gives UF_CRM_IDENT_REC_REC_ID. Every
    /// code is 12 characters longer than prefix plus suffix (UF_CRM_, the underscore and REC_).
    /// </summary>
    public static string BuildFieldName(string prefix, ContactFieldDef def) =>
        BitrixPrefix + ContactFieldCatalog.NormalizePrefix(prefix) + "_" + CodePrefix + def.Suffix;

    /// <summary>
    /// Проверяет код поля сделки по ограничению Битрикс24; см. ContactFieldCatalog.ValidateFieldName.
    /// </summary>
    public static string? ValidateFieldName(string? fieldName)
    {
        // Same rules as the contact check: null or blank input is reported as an empty code.
        if (string.IsNullOrWhiteSpace(fieldName))
            return "код поля пуст";

        // With the longest deal suffix, AMOUNT_DUE, the fixed part is 7 + 1 + 4 + 10 = 22
        // characters, so a normalized prefix longer than 28 characters makes at least that code
        // fail here.
        if (fieldName.Length > MaxFieldNameLength)
            return $"{fieldName}: {fieldName.Length} символов при максимуме {MaxFieldNameLength} " +
                   "(сократите префикс в настройках)";

        return null;
    }

    /// <summary>
    /// Case-insensitive Key-to-code map for deal fields. Keys such as CREATED, STATUS, BRANCH,
    /// DISCOUNT and COMMENT also exist in the contact map but produce different codes because of
    /// REC_, so merging the two maps by key would lose one code of each pair.
    /// </summary>
    public static Dictionary<string, string> BuildFieldCodes(string prefix)
    {
        var dictionary = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var def in All)
            dictionary[def.Key] = BuildFieldName(prefix, def);
        return dictionary;
    }

    /// <summary>
    /// Null or blank counts as auto, as in the contact check, and the marker is matched after
    /// trimming and ignoring case.
    /// </summary>
    public static bool IsAutoCode(string? code) => ContactFieldCatalog.IsAutoCode(code);

    public static bool IsNoneCode(string? code) => ContactFieldCatalog.IsNoneCode(code);

    /// <summary>
    /// Writable means non-blank and neither marker, decided by ContactFieldCatalog.
    /// </summary>
    public static bool IsWritableCode(string? code) => ContactFieldCatalog.IsWritableCode(code);

    /// <summary>
    /// Same type-and-multiplicity rule as for contacts, using the definition's UserTypeId and
    /// Multiple.
    /// </summary>
    public static bool MatchesPortalType(string? userTypeId, bool multiple, ContactFieldDef def)
        => ContactFieldCatalog.MatchesPortalType(userTypeId, multiple, def);

    public static bool MatchesPortalType(string? userTypeId, bool multiple, string expectedUserTypeId, bool expectedMultiple)
        => ContactFieldCatalog.MatchesPortalType(userTypeId, multiple, expectedUserTypeId, expectedMultiple);

    /// <summary>
    /// Uses ContactFieldCatalog's case-sensitive switch. Every deal type listed here is one it
    /// names, and string falls to the default label.
    /// </summary>
    public static string TypeLabel(ContactFieldDef def) => ContactFieldCatalog.TypeLabel(def);

    /// <summary>Описание поля по его внутреннему ключу (ключи = ContactFieldDef.Key).</summary>
    public static string DescriptionOf(string key) =>
        !string.IsNullOrEmpty(key) && Descriptions.TryGetValue(key, out var description) ? description
            : "Поле записи на приём из базы IDENT. Заполняется автоматически программой Contoso IDENT Gateway.";

    /// <summary>
    /// The _rec ending keeps the section code distinct from the contact section for the same
    /// prefix; the default prefix gives ident_ident_rec.
    /// </summary>
    public static string BuildSectionName(string prefix) => "ident_" + ContactFieldCatalog.NormalizePrefix(prefix).ToLowerInvariant() + "_rec";
    /// <summary>
    /// Same upper-case prefix as the contact title, followed by a fixed appointment ending.
    /// </summary>
    public static string BuildSectionTitle(string prefix) => $"IDENT {ContactFieldCatalog.NormalizePrefix(prefix)} — приём";

    /// <summary>
    /// Case-insensitive descriptions keyed by Key. RECEPTION_TYPE, SERVICES_SUM and SERVICE_CODES
    /// are found under those keys, not under their shorter suffixes REC_TYPE, SERV_SUM and
    /// SVC_CODES.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["MANAGER"]         = "ФИО администратора, который создал запись на приём в IDENT.",
            ["CREATED"]         = "Дата и время, когда запись на приём была создана в IDENT. Не совпадает с датой создания сделки в Битрикс24.",
            ["PLAN_DATETIME"]   = "Плановые дата и время приёма по данным IDENT.",
            ["STATUS"]          = "Статус записи на приём в IDENT. Заполняется автоматически; в воронке соответствует выбранной стадии.",
            ["DURATION"]        = "Планированная длительность приёма в минутах, по интервалу PlanStart–PlanEnd в IDENT.",
            ["RECEPTION_TYPE"]  = "Первичный это пациент или повторный. Определяется по карточке пациента в IDENT.",
            ["BRANCH"]          = "Филиал клиники, в котором проходит приём. Значения списка обновляются автоматически.",
            ["CHAIR"]           = "Номер кресла, закреплённого за приёмом в IDENT.",
            ["AMOUNT_DUE"]      = "Сумма к оплате по приёму с учётом скидок.",
            ["DISCOUNT"]        = "Скидки по услугам приёма.",
            ["PAID"]            = "Фактически поступившая сумма по приёму на дату синхронизации.",
            ["SERVICES_SUM"]    = "Сумма оказанных услуг по прайсу с учётом скидок.",
            ["RECEPTION_ID"]    = "Идентификатор записи на приём в IDENT. По нему сделка связывается с приёмом.",
            ["APPEAL_ID"]       = "Идентификатор обращения в IDENT. Заполняется, когда обращение удалось сопоставить с приёмом.",
            ["DOCTOR"]          = "ФИО врача приёма из IDENT. Если врач сопоставлен с пользователем Битрикс24, он также добавляется наблюдателем сделки - тогда поле можно не заполнять вручную.",
            ["SERVICE_CODES"]   = "Коды оказанных услуг через запятую, как в IDENT.",
            ["TOPIC"]           = "Тема обращения, по которому пациент записан на приём.",
            ["COMMENT"]         = "Комментарий к приёму из IDENT.",
            ["RECOMMEND"]       = "Рекомендации из дневника приёма в IDENT. Остаётся пустым, если дневник не заполнен.",
            ["NOTE"]            = "Примечание к приёму из дневника приёма в IDENT. Остаётся пустым, если дневник не заполнен.",
        };

    /// <summary>
    /// Deal field definitions, reusing ContactFieldDef. STATUS items carry XmlId values such as
    /// NEW, WIN and LOSE. BRANCH and CHAIR are enumerations with no fixed items here. Sort groups
    /// timing and status in the 100s, money in the 200s, and identifiers and texts in the 300s.
    /// </summary>
    public static List<ContactFieldDef> All { get; } = new()
    {
        new ContactFieldDef { Key = "MANAGER",         Suffix = "MANAGER",     Label = "Администратор",        UserTypeId = "string",      Sort = 100 },
        new ContactFieldDef { Key = "CREATED",         Suffix = "CREATED",     Label = "Дата и время создания записи", UserTypeId = "datetime", Sort = 110 },
        new ContactFieldDef { Key = "PLAN_DATETIME",   Suffix = "PLAN_DT",     Label = "Дата и время приёма",  UserTypeId = "datetime",    Sort = 120 },

        new ContactFieldDef { Key = "STATUS",          Suffix = "STATUS",      Label = "Статус записи",        UserTypeId = "enumeration", Sort = 140,
            EnumItems = new()
            {
                new ContactFieldEnumItem { Value = "Запланирован",  XmlId = "NEW" },
                new ContactFieldEnumItem { Value = "Подтверждён",   XmlId = "CONFIRMED" },
                new ContactFieldEnumItem { Value = "Приём проведён", XmlId = "WIN" },
                new ContactFieldEnumItem { Value = "Не явился",     XmlId = "LOSE" },
                new ContactFieldEnumItem { Value = "Отменён",       XmlId = "DELETED" },
                new ContactFieldEnumItem { Value = "Перенесён",     XmlId = "TRANSFERED" },
                new ContactFieldEnumItem { Value = "Пациент пришёл", XmlId = "APPEARED" }
            } },
        new ContactFieldDef { Key = "DURATION",        Suffix = "DURATION",    Label = "Длительность приёма, мин", UserTypeId = "integer", Sort = 150 },
        new ContactFieldDef { Key = "RECEPTION_TYPE",  Suffix = "REC_TYPE",    Label = "Тип приёма",           UserTypeId = "enumeration", Sort = 160,
            EnumItems = new()
            {
                new ContactFieldEnumItem { Value = "Первичный", XmlId = "PRIMARY" },
                new ContactFieldEnumItem { Value = "Повторный", XmlId = "REPEAT" }
            } },
        new ContactFieldDef { Key = "BRANCH",          Suffix = "BRANCH",      Label = "Филиал",               UserTypeId = "enumeration", Sort = 170 },
        new ContactFieldDef { Key = "CHAIR",           Suffix = "CHAIR",       Label = "Кресло",               UserTypeId = "enumeration", Sort = 180 },

        new ContactFieldDef { Key = "AMOUNT_DUE",      Suffix = "AMOUNT_DUE",  Label = "Сумма к оплате",       UserTypeId = "money",       Sort = 200 },
        new ContactFieldDef { Key = "DISCOUNT",        Suffix = "DISCOUNT",    Label = "Скидка",               UserTypeId = "money",       Sort = 210 },
        new ContactFieldDef { Key = "PAID",            Suffix = "PAID",        Label = "Фактически получено",  UserTypeId = "money",       Sort = 220 },
        new ContactFieldDef { Key = "SERVICES_SUM",    Suffix = "SERV_SUM",    Label = "Сумма оказанных услуг", UserTypeId = "money",      Sort = 230 },

        new ContactFieldDef { Key = "RECEPTION_ID",    Suffix = "REC_ID",      Label = "ID приёма в IDENT",    UserTypeId = "integer",     Sort = 300 },
        new ContactFieldDef { Key = "APPEAL_ID",       Suffix = "APPEAL_ID",   Label = "ID обращения в IDENT", UserTypeId = "integer",     Sort = 310 },
        new ContactFieldDef { Key = "DOCTOR",          Suffix = "DOCTOR",      Label = "Врач (наблюдатель сделки)", UserTypeId = "string",  Sort = 320 },
        new ContactFieldDef { Key = "SERVICE_CODES",   Suffix = "SVC_CODES",   Label = "Коды оказанных услуг", UserTypeId = "string",      Sort = 330 },
        new ContactFieldDef { Key = "TOPIC",           Suffix = "TOPIC",       Label = "Тема обращения",       UserTypeId = "string",      Sort = 340 },
        new ContactFieldDef { Key = "COMMENT",         Suffix = "COMMENT",     Label = "Комментарий к приёму", UserTypeId = "string",      Sort = 350 },
        new ContactFieldDef { Key = "RECOMMEND",       Suffix = "RECOMMEND",   Label = "Рекомендации",         UserTypeId = "string",      Sort = 360 },
        new ContactFieldDef { Key = "NOTE",            Suffix = "NOTE",        Label = "Примечание к приёму", UserTypeId = "string",       Sort = 370 },
    };
}
