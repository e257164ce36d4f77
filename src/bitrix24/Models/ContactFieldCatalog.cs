/*
 * Holds the fixed list of contact user-field definitions and builds portal field codes from a
 * configurable integration prefix. The prefix first goes through NormalizePrefix, which
 * transliterates it, upper-cases it, filters it to ASCII and falls back to IDENT. BuildFieldName
 * then joins UF_CRM_, the prefix, an underscore and each definition's Suffix, and BuildFieldCodes
 * applies this to every entry of All, keyed by Key. ValidateFieldName checks the resulting length,
 * and the marker helpers classify stored codes as auto, none or writable. DealFieldCatalog and
 * LeadFieldCatalog call NormalizePrefix and other helpers here, so changes to them affect all
 * three catalogs.
 */
namespace PriteNix.bitrix24.Models;

using System.Collections.Generic;
using PriteNix.bitrix24.Services;

/// <summary>
/// Описание пользовательских полей контактов Битрикс24, которые заполняются из IDENT.
///
/// Полный код поля в Битрикс24: UF_CRM_{ПРЕФИКС}_{Suffix}, например UF_CRM_IDENT_SNILS.
/// ПРЕФИКС задаётся в настройках синхронизации (по умолчанию IDENT)
/// и подставляется в код поля: UF_CRM_&lt;ПРЕФИКС&gt;_&lt;Suffix&gt;. Битрикс24 ограничивает
/// UF-код 50 символами целиком. Соответствие "ключ поля -> код поля Битрикс24"
/// строит BuildFieldCodes из префикса.
/// </summary>
public static class ContactFieldCatalog
{
    /// <summary>Служебное значение кода поля: «не создавать».</summary>
    public const string NoneMarker = "__NONE__";
    /// <summary>Обязательный префикс всех UF-полей контакта в Битрикс24.</summary>
    public const string BitrixPrefix = "UF_CRM_";

    /// <summary>
    /// Максимальная длина кода UF-поля в Битрикс24. Префикс подставляется в код целиком,
    /// поэтому слишком длинный префикс не влезает в коды полей.
    /// </summary>
    public const int MaxFieldNameLength = 50;

    /// <summary>
    /// Служебное значение кода поля: код определяется автоматически.
    /// </summary>
    public const string AutoMarker = "__AUTO__";

    /// <summary>Описание поля по его внутреннему ключу (ключи = ContactFieldDef.Key).</summary>
    public static string DescriptionOf(string key) =>
        !string.IsNullOrEmpty(key) && Descriptions.TryGetValue(key, out var description) ? description
            : "Поле базы IDENT. Заполняется автоматически программой Contoso IDENT Gateway.";

    /// <summary>
    /// Case-insensitive lookup behind DescriptionOf, so "snils" finds the SNILS text. Keys must
    /// match ContactFieldDef.Key, not Suffix: the identity-document field is found under IDENTITY
    /// rather than PASSPORT, and the SMS flag under SMS_REJECT rather than NO_SMS. A key missing
    /// here falls back to the generic text in DescriptionOf instead of failing.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["BIRTHDAY"]      = "Дата рождения пациента по карточке IDENT. Заполняется автоматически при синхронизации контактов.",
            ["AGE"]           = "Возраст пациента в полных годах. Считается программой из даты рождения IDENT и обновляется при каждой синхронизации.",
            ["SEX"]           = "Пол пациента: Мужской или Женский. Источник - карточка пациента IDENT, значения списка создаёт программа.",
            ["AGENT"]         = "Контакт-представитель пациента (родитель, опекун, доверенное лицо) из IDENT. Ссылка на другой контакт Bitrix24, назначается автоматически.",
            ["SUPERVISOR"]    = "Куратор пациента - ответственный сотрудник, который ведёт пациента, по данным карточки IDENT.",
            ["CREATED"]       = "Дата и время, когда пациент был заведён в базе IDENT. Не совпадает с датой создания контакта в Bitrix24.",
            ["SNILS"]         = "СНИЛС пациента из карточки IDENT. Нужен для сверки с полисами ДМС и страховыми.",
            ["INN"]           = "ИНН пациента из карточки IDENT.",
            ["IDENTITY"]      = "Документ, удостоверяющий личность пациента, одной строкой: серия и номер, при наличии - когда и кем выдан. Если паспорта в IDENT нет, берётся иной документ (свидетельство о рождении, паспорт иностранного гражданина). Пустое значение из IDENT не затирает введённое вручную.",
            ["CARD"]          = "Номер медицинской карты пациента в IDENT - основной идентификатор, по которому пациента ищут сотрудники клиники.",
            ["ID"]            = "Идентификационный номер записи пациента в базе IDENT. По нему контакт Bitrix24 сопоставляется с картой в IDENT.",
            ["SMS_REJECT"]    = "Отказ пациента от СМС-уведомлений: да - СМС не отправлять. Источник - карточка пациента IDENT.",
            ["INFO_SOURCE"]   = "Источник привлечения: как пациент узнал о клинике по данным карточки IDENT.",
            ["AD_CHANNEL"]    = "Рекламные каналы, по которым пациент пришёл в клинику (справочник AdChannels из IDENT). Можно указать несколько сразу.",
            ["ARCHIVE_REASON"] = "Причина перевода карты пациента в архив - текст из карточки IDENT. Пусто, если пациент не в архиве.",
            ["STATUS"]        = "Статус пациента в IDENT: Первичный, Отконсультированный или Повторный. Обновляется автоматически при синхронизации.",
            ["NEED"]          = "Направления, по которым пациенту требуется лечение или консультация, по снимку санации в IDENT. Направление появляется, только если санация равна Требуется лечение или Требуется консультация; можно выбрать несколько.",
            ["FIRST_VISIT"]   = "Дата и время первого приёма пациента по данным IDENT.",
            ["LAST_VISIT"]    = "Дата и время последнего завершённого приёма пациента в IDENT.",
            ["NEXT_VISIT"]    = "Ближайшая запланированная дата приёма пациента в IDENT. Пусто, если записи на приём нет.",
            ["VISITS"]        = "Сколько приёмов пациента завершено по данным IDENT.",
            ["TOTAL_PAID"]    = "Сумма, фактически оплаченная пациентом по всем приёмам и планам лечения в IDENT.",
            ["DISCOUNT"]      = "Сумма скидок пациенту по взаиморасчётам IDENT.",
            ["BALANCE"]       = "Аванс или долг пациента по взаиморасчётам IDENT: положительное значение - аванс, отрицательное - долг.",
            ["BRANCH"]        = "Филиал клиники, за которым закреплён пациент (справочник филиалов IDENT). Значения списка обновляются автоматически.",
            ["COMMENT"]       = "Комментарий из карточки пациента IDENT. Дублирует системное поле COMMENTS, которое в карточке контакта может быть скрыто.",
            ["COMMENT2"]      = "Дополнительный комментарий из карточки пациента IDENT. Системный комментарий Bitrix24 не перезаписывает.",
        };

    /// <summary>
    /// Builds the full code from the normalized prefix and the definition's Suffix, never its Key.
    /// With a blank prefix and the IDENTITY definition the result is UF_CRM_IDENT_PASSPORT. The
    /// length is not checked here, so pass the result to ValidateFieldName. A null def throws,
    /// because Suffix is read directly.
    /// </summary>
    public static string BuildFieldName(string prefix, ContactFieldDef def)
    {
        // The separator underscore is always added, even when the normalized prefix already ends
        // with one, so the prefix "CLINIC_" yields UF_CRM_CLINIC__SNILS.
        return BitrixPrefix + NormalizePrefix(prefix) + "_" + def.Suffix;
    }

    /// <summary>
    /// Нормализует префикс интеграции для имени UF-поля Bitrix24: русские буквы транслитерируются,
    /// регистр верхний, остаются только ASCII A-Z, 0-9 и "_".
    /// Пустое значение (или ничего не оставшееся после очистки) заменяется на IDENT.
    /// </summary>
    public static string NormalizePrefix(string? prefix)
    {
        // Null, empty or whitespace-only input returns the default at once, with no
        // transliteration.
        if (string.IsNullOrWhiteSpace(prefix))
            return "IDENT";

        // Trimming first removes edge spaces. Transliteration must run before upper-casing because
        // the lookup table holds only lowercase letters and some letters map to several Latin
        // ones. Example: "Клиника 1" becomes "klinika 1" at this step.
        var transliterated = Transliterate(prefix.Trim());
        // Upper-cases each character, then keeps only A-Z, 0-9 and underscore. Spaces, punctuation
        // and any letter that is neither Cyrillic nor ASCII are dropped, so "klinika 1" ends as
        // "KLINIKA1".
        var safe = new string(transliterated.Select(char.ToUpperInvariant)
            .Where(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c == '_')
            .ToArray());
        // If filtering removed everything, as with "!!!" or only ъ and ь (which transliterate to
        // nothing), the method falls back to IDENT so a code never gets an empty prefix segment.
        return string.IsNullOrEmpty(safe) ? "IDENT" : safe;
    }

    /// <summary>
    /// Lowercase Cyrillic letters. The entry at each index is replaced by the Latin entry at the
    /// same index, so both arrays must keep the same length (32 each) and the same order.
    /// </summary>
    private static readonly string[] Cyrillic =
    {
        "а", "б", "в", "г", "д", "е", "ж", "з", "и", "й", "к", "л", "м", "н", "о", "п",
        "р", "с", "т", "у", "ф", "х", "ц", "ч", "ш", "щ", "ъ", "ы", "ь", "э", "ю", "я"
    };
    /// <summary>
    /// Latin replacements kept in parallel with Cyrillic. ъ and ь map to empty strings, and some
    /// letters map to two or three characters (щ to sch), so the output can be shorter or longer
    /// than the input.
    /// </summary>
    private static readonly string[] Latin =
    {
        "a", "b", "v", "g", "d", "e", "zh", "z", "i", "j", "k", "l", "m", "n", "o", "p",
        "r", "s", "t", "u", "f", "h", "c", "ch", "sh", "sch", "", "y", "", "e", "yu", "ya"
    };

    /// <summary>
    /// Replaces each listed Cyrillic letter with its Latin entry and copies any other character
    /// unchanged, case included. NormalizePrefix upper-cases and filters the result afterwards.
    /// </summary>
    private static string Transliterate(string source)
    {
        // Twice the input length is only an initial capacity; the builder grows if three-letter
        // replacements need more room.
        var sb = new System.Text.StringBuilder(source.Length * 2);
        foreach (var ch in source)
        {
            // Lower-cases only for the lookup, so uppercase Cyrillic letters match too: К is found
            // as к and becomes k.
            var lower = char.ToLowerInvariant(ch).ToString();
            // Linear search through the 32-entry table for each character; -1 means the character
            // is not a listed Cyrillic letter.
            var i = System.Array.IndexOf(Cyrillic, lower);
            sb.Append(i >= 0 ? Latin[i] : ch.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Проверяет нормализованный код поля по ограничению Битрикс24 (максимум
    /// <see cref="MaxFieldNameLength"/> символов). Возвращает текст ошибки
    /// или null, если длина допустима.
    /// </summary>
    public static string? ValidateFieldName(string? fieldName)
    {
        // Null or blank input is reported as an empty code and never reaches the length check.
        if (string.IsNullOrWhiteSpace(fieldName))
            return "код поля пуст";

        // Example: a normalized prefix of 29 characters gives the ARCHIVE_REASON code 7 + 29 + 1 +
        // 14 = 51 characters, which is rejected. 28 is the longest prefix that fits every contact
        // suffix.
        if (fieldName.Length > MaxFieldNameLength)
            return $"{fieldName}: {fieldName.Length} символов при максимуме {MaxFieldNameLength} " +
                   "(сократите префикс в настройках)";

        // Null means valid, so callers tell success from failure by null rather than by an empty
        // string.
        return null;
    }

    /// <summary>
    /// Section code built from the lower-cased normalized prefix; the default prefix gives
    /// ident_ident.
    /// </summary>
    public static string BuildSectionName(string prefix) => "ident_" + NormalizePrefix(prefix).ToLowerInvariant();
    /// <summary>
    /// The title keeps the upper-case normalized prefix, so the prefix Клиника 1 gives "IDENT
    /// KLINIKA1".
    /// </summary>
    public static string BuildSectionTitle(string prefix) => $"IDENT {NormalizePrefix(prefix)}";

    /// <summary>
    /// Maps every definition's Key to its full code for the given prefix. The dictionary ignores
    /// case, so a lookup by "snils" works. Keys in All are distinct, so each definition yields
    /// exactly one entry; if two shared a Key, the later one would overwrite the earlier. The
    /// prefix is normalized again for each entry inside BuildFieldName.
    /// </summary>
    public static Dictionary<string, string> BuildFieldCodes(string prefix)
    {
        var dictionary = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var def in All)
            dictionary[def.Key] = BuildFieldName(prefix, def);
        return dictionary;
    }

    /// <summary>
    /// Null, blank, or the auto marker in any letter case with surrounding spaces all count as
    /// auto, so an unset code setting means automatic detection.
    /// </summary>
    public static bool IsAutoCode(string? code)
        => string.IsNullOrWhiteSpace(code)
           || string.Equals(code.Trim(), AutoMarker, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>True, если код поля - служебное значение NoneMarker («не создавать»).</summary>
    public static bool IsNoneCode(string? code)
        => !string.IsNullOrWhiteSpace(code)
           && string.Equals(code.Trim(), NoneMarker, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Код пригоден для реальной записи в Bitrix24: не пустой, не AUTO и не NONE.
    /// </summary>
    public static bool IsWritableCode(string? code)
        => !string.IsNullOrWhiteSpace(code) && !IsAutoCode(code) && !IsNoneCode(code);

    /// <summary>
    /// Overload that takes the expected type and multiplicity from the definition.
    /// </summary>
    public static bool MatchesPortalType(string? userTypeId, bool multiple, ContactFieldDef def)
        => MatchesPortalType(userTypeId, multiple, def.UserTypeId, def.Multiple);

    /// <summary>
    /// A portal field matches only when both type ids are non-blank, equal after trimming and
    /// ignoring case, and the multiple flags are identical. Example: a portal field of type
    /// "Enumeration" with multiple = false does not match AD_CHANNEL, which expects enumeration
    /// with Multiple = true.
    /// </summary>
    public static bool MatchesPortalType(string? userTypeId, bool multiple, string expectedUserTypeId, bool expectedMultiple)
    {
        return !string.IsNullOrWhiteSpace(userTypeId)
               && !string.IsNullOrWhiteSpace(expectedUserTypeId)
               && string.Equals(userTypeId.Trim(), expectedUserTypeId.Trim(),
                   System.StringComparison.OrdinalIgnoreCase)
               && multiple == expectedMultiple;
    }

    /// <summary>Русское название типа поля.</summary>
    public static string TypeLabel(ContactFieldDef def) => def.UserTypeId switch
    {
        "date" => "Дата",
        "datetime" => "Дата и время",
        "integer" => "Число",
        "money" => "Деньги",
        "boolean" => "Да/нет",
        "enumeration" => def.Multiple ? "Список (множественный)" : "Список",
        "crm" => "Привязка к CRM",
        _ => "Строка"
    };

    /// <summary>
    /// Alias of BuildFieldName; both give the same code for the same prefix and definition.
    /// </summary>
    public static string ExpectedFieldName(string prefix, ContactFieldDef def) => BuildFieldName(prefix, def);

    /// <summary>
    /// Definitions that BuildFieldCodes iterates. Key is the internal lookup name, Suffix the tail
    /// of the portal code and UserTypeId the portal field type. Enumeration entries may carry fixed
    /// EnumItems with XmlId values, while AD_CHANNEL and BRANCH define none here. Sort values are
    /// grouped by hundreds: profile, visits, money, then branch and comments. The property returns
    /// the same mutable list instance on every access.
    /// </summary>
    public static List<ContactFieldDef> All { get; } = new()
    {
        new ContactFieldDef { Key = "BIRTHDAY",    Suffix = "BIRTHDAY",    Label = "Дата рождения", UserTypeId = "date",        Sort = 100 },
        new ContactFieldDef { Key = "AGE",         Suffix = "AGE",         Label = "Возраст",       UserTypeId = "integer",     Sort = 110 },
        new ContactFieldDef { Key = "SEX",         Suffix = "SEX",         Label = "Пол",           UserTypeId = "enumeration", Sort = 120,
            EnumItems = new()
            {
                new ContactFieldEnumItem { Value = "Мужской", XmlId = "M" },
                new ContactFieldEnumItem { Value = "Женский", XmlId = "F" }
            } },
        new ContactFieldDef { Key = "AGENT",       Suffix = "AGENT",       Label = "Представитель", UserTypeId = "crm",         Sort = 130, Settings = new() { ["CONTACT"] = "Y" } },
        new ContactFieldDef { Key = "SUPERVISOR",  Suffix = "SUPERVISOR",  Label = "Куратор",       UserTypeId = "string",      Sort = 140 },
        new ContactFieldDef { Key = "CREATED",     Suffix = "CREATED",     Label = "Дата создания", UserTypeId = "datetime",    Sort = 150 },
        new ContactFieldDef { Key = "SNILS",       Suffix = "SNILS",       Label = "СНИЛС",         UserTypeId = "string",      Sort = 160 },
        new ContactFieldDef { Key = "INN",         Suffix = "INN",         Label = "ИНН",           UserTypeId = "string",      Sort = 170 },
        new ContactFieldDef { Key = "IDENTITY",    Suffix = "PASSPORT",    Label = "Удостоверение личности", UserTypeId = "string", Sort = 175 },
        new ContactFieldDef { Key = "CARD",        Suffix = "CARD",        Label = "Номер медкарты", UserTypeId = "integer",    Sort = 180 },
        new ContactFieldDef { Key = "ID",          Suffix = "ID",          Label = "№ пациента в IDENT", UserTypeId = "integer", Sort = 190 },
        new ContactFieldDef { Key = "SMS_REJECT",  Suffix = "NO_SMS",     Label = "Отказ от СМС", UserTypeId = "boolean",      Sort = 200 },
        new ContactFieldDef { Key = "INFO_SOURCE", Suffix = "INFO_SOURCE", Label = "Откуда узнал", UserTypeId = "string",      Sort = 210 },
        new ContactFieldDef { Key = "AD_CHANNEL",  Suffix = "AD_CHANNEL",  Label = "Рекламный канал", UserTypeId = "enumeration", Multiple = true, Sort = 220 },
        new ContactFieldDef { Key = "ARCHIVE_REASON", Suffix = "ARCHIVE_REASON", Label = "Причина архива", UserTypeId = "string", Sort = 230 },
        new ContactFieldDef { Key = "STATUS",      Suffix = "STATUS",      Label = "Статус пациента", UserTypeId = "enumeration", Sort = 240,
            EnumItems = new()
            {
                new ContactFieldEnumItem { Value = "Первичный",            XmlId = "FIRSTVISIT" },
                new ContactFieldEnumItem { Value = "Отконсультированный",  XmlId = "CONSULTED" },
                new ContactFieldEnumItem { Value = "Повторный",            XmlId = "RECURRENT" }
            } },
        new ContactFieldDef { Key = "NEED",        Suffix = "NEED",        Label = "Потребность в лечении", UserTypeId = "enumeration",
            Multiple = true, Sort = 250,
            EnumItems = new()
            {
                new ContactFieldEnumItem { Value = "Терапия",        XmlId = "NEED_THERAPY" },
                new ContactFieldEnumItem { Value = "Ортопедия",      XmlId = "NEED_ORTHOPEDICS" },
                new ContactFieldEnumItem { Value = "Ортодонтия",     XmlId = "NEED_ORTHODONTICS" },
                new ContactFieldEnumItem { Value = "Пародонтология", XmlId = "NEED_PERIODONTICS" },
                new ContactFieldEnumItem { Value = "Хирургия",       XmlId = "NEED_SURGERY" }
            } },

        new ContactFieldDef { Key = "FIRST_VISIT", Suffix = "FIRST_VISIT", Label = "Дата первого приёма", UserTypeId = "datetime", Sort = 300 },
        new ContactFieldDef { Key = "LAST_VISIT",  Suffix = "LAST_VISIT",  Label = "Последний приём", UserTypeId = "datetime",  Sort = 310 },
        new ContactFieldDef { Key = "NEXT_VISIT",  Suffix = "NEXT_VISIT",  Label = "Ближайший приём", UserTypeId = "datetime",  Sort = 320 },
        new ContactFieldDef { Key = "VISITS",      Suffix = "VISITS",      Label = "Завершено приёмов", UserTypeId = "integer",   Sort = 330 },

        new ContactFieldDef { Key = "TOTAL_PAID",  Suffix = "TOTAL_PAID",  Label = "Оплачено всего", UserTypeId = "money",      Sort = 400 },
        new ContactFieldDef { Key = "DISCOUNT",    Suffix = "DISCOUNT",    Label = "Скидки",         UserTypeId = "money",      Sort = 410 },
        new ContactFieldDef { Key = "BALANCE",     Suffix = "BALANCE",     Label = "Аванс/долг",     UserTypeId = "money",      Sort = 420 },

        new ContactFieldDef { Key = "BRANCH",      Suffix = "BRANCH",      Label = "Филиал", UserTypeId = "enumeration", Sort = 500 },
        new ContactFieldDef { Key = "COMMENT",     Suffix = "COMMENT",     Label = "Комментарий", UserTypeId = "string",        Sort = 505 },
        new ContactFieldDef { Key = "COMMENT2",    Suffix = "COMMENT2",    Label = "Доп. комментарий", UserTypeId = "string",   Sort = 510 },
    };
}
