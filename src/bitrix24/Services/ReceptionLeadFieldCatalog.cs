/*
 * Defines the fixed set of custom reception-record lead fields, and derives their Bitrix names,
 * descriptions and section codes from a clinic prefix. BuildFieldName joins UF_CRM_, the
 * normalized prefix, an underscore, LEAD_REC_ and the definition's Suffix. BuildFieldCodes applies
 * it to every definition, keyed by Key. ValidateFieldName checks the 50-character limit as a
 * separate step. AUTO and NONE are flag codes that IsWritableCode rejects along with blank codes.
 */
using System;
using System.Collections.Generic;
using PriteNix.bitrix24.Models;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Каталог пользовательских полей лида «запись на приём», один источник правды
/// для создания полей в Битрикс, отправки значений, фильтров и подписей таблицы.
///
/// Имя поля в Битрикс ограничено 50 символами.
/// Структура имени: UF_CRM_{префикс}_LEAD_REC_{SUFFIX}.
/// Слишком длинное имя отсекает ValidateFieldName.
/// </summary>
public static class ReceptionLeadFieldCatalog
{
    /// <summary>
    /// With the underscore and CodePrefix, the fixed parts of every name take 7 + 1 + 9 = 17
    /// characters before the suffix.
    /// </summary>
    public const string BitrixPrefix = "UF_CRM_";
    /// <summary>
    /// Worked limit: the longest suffixes, APPEAL_ID and RECOMMEND, take 9 characters, so 17 + 9 =
    /// 26. That leaves 24 characters for the normalized prefix if every field is to fit.
    /// </summary>
    public const int MaxFieldNameLength = 50;
    /// <summary>
    /// Placed between the prefix and each suffix, so every name built by this catalog contains
    /// _LEAD_REC_.
    /// </summary>
    public const string CodePrefix = "LEAD_REC_";

    /// <summary>
    /// Flag values, not field codes. IsAutoCode and IsNoneCode compare against them ignoring case,
    /// so "__auto__" also matches.
    /// </summary>
    public const string AutoCode = "__AUTO__";
    public const string NoneCode = "__NONE__";

    // ------------------------------------------------------------------
    // Пользовательские поля лида. Сортировка фиксированная 100-370.
    // ------------------------------------------------------------------
    private static readonly List<ContactFieldDef> _all = new()
    {
        new ContactFieldDef { Key = "MANAGER", Suffix = "MANAGER",
            Label = "Администратор", UserTypeId = "string", Sort = 100 },
        new ContactFieldDef { Key = "CREATED", Suffix = "CREATED",
            Label = "Дата и время создания записи", UserTypeId = "datetime", Sort = 110 },
        new ContactFieldDef { Key = "PLAN_DATETIME", Suffix = "PLAN_DT",
            Label = "Дата и время приёма", UserTypeId = "datetime", Sort = 120 },
        new ContactFieldDef { Key = "STATUS", Suffix = "STATUS",
            Label = "Статус записи", UserTypeId = "enumeration", Sort = 140,
            EnumItems = new List<ContactFieldEnumItem>
            {
                new() { Value = "Запланирован", XmlId = "NEW" },
                new() { Value = "Подтверждён", XmlId = "CONFIRMED" },
                new() { Value = "Приём проведён", XmlId = "WIN" },
                new() { Value = "Не явился", XmlId = "LOSE" },
                new() { Value = "Отменён", XmlId = "DELETED" },
                new() { Value = "Перенесён", XmlId = "TRANSFERED" },
                new() { Value = "Пациент пришёл", XmlId = "APPEARED" }
            } },
        new ContactFieldDef { Key = "DURATION", Suffix = "DURATION",
            Label = "Длительность приёма, мин", UserTypeId = "integer", Sort = 150 },
        new ContactFieldDef { Key = "RECEPTION_TYPE", Suffix = "REC_TYPE",
            Label = "Тип приёма", UserTypeId = "enumeration", Sort = 160,
            EnumItems = new List<ContactFieldEnumItem>
            {
                new() { Value = "Первичный", XmlId = "PRIMARY" },
                new() { Value = "Повторный", XmlId = "REPEAT" }
            } },
        // Значений списка в каталоге нет.
        new ContactFieldDef { Key = "BRANCH", Suffix = "BRANCH",
            Label = "Филиал", UserTypeId = "enumeration", Sort = 170 },
        new ContactFieldDef { Key = "CHAIR", Suffix = "CHAIR",
            Label = "Кресло", UserTypeId = "enumeration", Sort = 180 },
        new ContactFieldDef { Key = "RECEPTION_ID", Suffix = "REC_ID",
            Label = "ID приёма в IDENT", UserTypeId = "integer", Sort = 300 },
        new ContactFieldDef { Key = "APPEAL_ID", Suffix = "APPEAL_ID",
            Label = "ID обращения в IDENT", UserTypeId = "integer", Sort = 310 },
        new ContactFieldDef { Key = "DOCTOR", Suffix = "DOCTOR",
            Label = "Врач приёма", UserTypeId = "string", Sort = 320 },
        new ContactFieldDef { Key = "TOPIC", Suffix = "TOPIC",
            Label = "Тема обращения", UserTypeId = "string", Sort = 340 },
        new ContactFieldDef { Key = "COMMENT", Suffix = "COMMENT",
            Label = "Комментарий к приёму", UserTypeId = "string", Sort = 350 },
        new ContactFieldDef { Key = "RECOMMEND", Suffix = "RECOMMEND",
            Label = "Рекомендации", UserTypeId = "string", Sort = 360 },
        new ContactFieldDef { Key = "NOTE", Suffix = "NOTE",
            Label = "Примечание к приёму", UserTypeId = "string", Sort = 370 }
    };

    /// <summary>
    /// Definitions come in declaration order, which is also ascending Sort. Key is the lookup name
    /// used by BuildFieldCodes and Descriptions, while Suffix goes into the Bitrix name. The two
    /// differ for three fields, for example PLAN_DATETIME becomes ..._LEAD_REC_PLAN_DT.
    /// </summary>
    public static IReadOnlyList<ContactFieldDef> All => _all;

    /// <summary>Имя пользовательского поля по префиксу клиники.</summary>
    public static string BuildFieldName(string prefix, ContactFieldDef def) =>
        BitrixPrefix + ContactFieldCatalog.NormalizePrefix(prefix) + "_" + CodePrefix + def.Suffix;

    /// <summary>
    /// Проверка имени поля на лимит 50 символов.
    /// Возвращает null, если длина допустима, иначе текст причины.
    /// </summary>
    public static string? ValidateFieldName(string fieldName)
    {
        // Blank input is rejected before the length check, so a whitespace-only name returns a
        // reason rather than null.
        if (string.IsNullOrWhiteSpace(fieldName)) return "код поля пуст";
        // Example: with a 30-character normalized prefix, the STATUS field is 7 + 30 + 1 + 9 + 6 =
        // 53 characters and gets this message.
        if (fieldName.Length > MaxFieldNameLength)
            return $"{fieldName}: {fieldName.Length} символов при максимуме {MaxFieldNameLength} (сократите префикс)";
        return null;
    }

    /// <summary>
    /// Maps each catalog Key to its full field name. Length checking is left to ValidateFieldName,
    /// so a name built here may still exceed the limit.
    /// </summary>
    public static Dictionary<string, string> BuildFieldCodes(string prefix)
    {
        // Keys ignore case, so looking up "status" or "STATUS" returns the same field name.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Writing through the indexer means a repeated Key would keep the last name instead of
        // throwing. The catalog's keys are all distinct.
        foreach (var c in All)
            map[c.Key] = BuildFieldName(prefix, c);
        return map;
    }

    /// <summary>
    /// string.Equals returns false against null, so a null code matches neither flag.
    /// IsWritableCode also rejects it through its blank check.
    /// </summary>
    public static bool IsAutoCode(string? code) =>
        string.Equals(code, AutoCode, StringComparison.OrdinalIgnoreCase);

    public static bool IsNoneCode(string? code) =>
        string.Equals(code, NoneCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>Код задан и не является служебным флагом.</summary>
    public static bool IsWritableCode(string? code) =>
        !string.IsNullOrWhiteSpace(code) && !IsAutoCode(code) && !IsNoneCode(code);

    /// <summary>
    /// Keyed by catalog Key, not Suffix, and matched ignoring case. All fifteen catalog keys have
    /// an entry, so DescriptionOf falls back to its generic text only for a null, empty or unknown
    /// key.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["MANAGER"] = "ФИО администратора, который создал запись на приём в IDENT.",
            ["CREATED"] = "Дата и время, когда запись на приём была создана в IDENT. Не совпадает с датой создания лида в Битрикс24.",
            ["PLAN_DATETIME"] = "Плановые дата и время приёма по данным IDENT.",
            ["STATUS"] = "Статус записи на приём в IDENT. Заполняется автоматически; при приходе пациента лид переводится в успешные.",
            ["DURATION"] = "Планированная длительность приёма в минутах, по интервалу PlanStart–PlanEnd в IDENT.",
            ["RECEPTION_TYPE"] = "Первичный это приём или повторный. Лид создаётся только для первичных приёмов.",
            ["BRANCH"] = "Филиал клиники, в котором проходит приём. Значения списка обновляются автоматически.",
            ["CHAIR"] = "Номер кресла, закреплённого за приёмом в IDENT.",
            ["RECEPTION_ID"] = "Идентификатор записи на приём в IDENT. По нему лид связывается с приёмом.",
            ["APPEAL_ID"] = "Идентификатор обращения в IDENT. Заполняется, когда обращение удалось сопоставить с приёмом.",
            ["DOCTOR"] = "ФИО врача приёма из IDENT.",
            ["TOPIC"] = "Тема обращения, по которой пациент записан на приём.",
            ["COMMENT"] = "Комментарий к приёму из IDENT.",
            ["RECOMMEND"] = "Рекомендации из дневника приёма в IDENT. Остаётся пустым, если дневник не заполнен.",
            ["NOTE"] = "Примечание к приёму из дневника приёма в IDENT. Остаётся пустым, если дневник не заполнен."
        };

    /// <summary>Описание поля для создания в Битрикс24.</summary>
    public static string DescriptionOf(string? key) =>
        !string.IsNullOrEmpty(key) && Descriptions.TryGetValue(key, out var d)
            ? d
            : "Поле записи на приём из базы IDENT. Заполняется автоматически программой Selvalix IDENT Gateway.";

    /// <summary>Код раздела полей: ident_{префикс_в_нижнем_регистре}_lead_rec.</summary>
    public static string BuildSectionName(string prefix) =>
        "ident_" + ContactFieldCatalog.NormalizePrefix(prefix).ToLowerInvariant() + "_lead_rec";

    /// <summary>
    /// The display title keeps the normalized prefix's casing, while BuildSectionName lowercases
    /// it. For example, a normalized prefix ABC gives the title "IDENT ABC — приём" beside the
    /// section code ident_abc_lead_rec.
    /// </summary>
    public static string BuildSectionTitle(string prefix) =>
        "IDENT " + ContactFieldCatalog.NormalizePrefix(prefix) + " — приём";
}
