/*
 * Builds the FIELDS dictionaries sent to Bitrix24 for contacts from a patient record, and wraps
 * several catalog product and contact requests. BuildContactFieldsAsync fills the standard fields
 * and any configured custom fields. When statistics are passed, it then calls
 * AddUserFieldValuesAsync to add values from the logical-key map of user fields. List-typed values
 * (gender, branch, status, multi-selects) are turned from display text into list item ids through
 * GetEnumerationItemsAsync. Branch and multi-select misses are logged once per key through the
 * shared _warnedListMisses set, which is locked. Each request method fetches the webhook URL
 * first, then runs its calls inside ExecuteWithTokenRefreshAsync and checks replies with
 * ParseResponse.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using PriteNix.ident.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Минимальный клиент Bitrix24 REST.
/// </summary>
public partial class Bitrix24ApiService : ICrmService
{
    /// <summary>
    /// Turns a branch name into the id of an item in the branch list field. It tries a text match
    /// against the list first, then the configured BranchEnumerationMap keyed by the raw name, and
    /// otherwise logs and returns an empty string, which callers treat as "leave the field out".
    /// </summary>
    async Task<string> ResolveBranchValueAsync(Bitrix24Integration integration, string branchName)
    {
        // Blank names return before any list request is made.
        if (string.IsNullOrWhiteSpace(branchName)) return string.Empty;
        var items = await GetEnumerationItemsAsync(integration.BranchFieldCode);
        // Matching goes through TextNormalize.SameName rather than plain equality, so it follows
        // whatever normalization that helper applies.
        var match = items.FirstOrDefault(i => ident.TextNormalize.SameName(i.Value, branchName));
        if (match != null && !string.IsNullOrEmpty(match.Id)) return match.Id;
        // The map is consulted only after the list lookup fails, and an entry whose id is blank
        // counts as absent.
        if (integration.BranchEnumerationMap is { } map && map.TryGetValue(branchName, out var id) && !string.IsNullOrWhiteSpace(id)) return id;
        // The normalized name feeds both the log text and the dedup key, so spellings that
        // normalize alike share one warning.
        var filial = ident.TextNormalize.NormalizeName(branchName);
        // An empty list and a name missing from a non-empty list are different warnings; the
        // "|empty|" part of the key keeps their deduplication separate.
        if (items.Count == 0)
            WarnListMissOnce(integration.BranchFieldCode + "|empty|" + filial,
                $"ВНИМАНИЕ: список поля {integration.BranchFieldCode} пуст - филиал '{filial}' не записан. " +
                $"Сохраните настройки, чтобы программа залила значения.");
        else
        {
            // The key is the field code plus the normalized branch, so each missing branch is
            // reported once per field while the key stays in _warnedListMisses.
            var missKey = integration.BranchFieldCode + "|" + filial;
            WarnListMissOnce(missKey, $"ВНИМАНИЕ: филиал '{filial}' не найден среди значений поля {integration.BranchFieldCode} " +
                                      $"(есть: {string.Join(", ", items.Select(i => i.Value))})");
        }
        return string.Empty;
    }

    /// <summary>
    /// Logs the message only the first time the key is seen, since HashSet.Add returns false for a
    /// key already present. The lock covers only the set update, and logging happens outside it.
    /// </summary>
    void WarnListMissOnce(string key, string message)
    {
        lock (_warnedListMisses)
        {
            if (!_warnedListMisses.Add(key)) return;
        }
        _logger.DoLog(message, Logger.Types.INFO);
    }

    /// <summary>
    /// Maps sex code 1 or 2 to a list title and returns that item's id; any other code returns
    /// empty without querying. Matching is case-insensitive ordinal, and misses are logged on every
    /// call, not deduplicated.
    /// </summary>
    async Task<string> ResolveGenderValueAsync(Bitrix24Integration integration, byte sex)
    {
        var title = sex switch
        {
            1 => "Мужской",
            2 => "Женский",
            _ => null
        };
        if (title == null) return string.Empty;
        var items = await GetEnumerationItemsAsync(integration.GenderFieldCode);
        var match = items.FirstOrDefault(i => string.Equals(i.Value, title, StringComparison.OrdinalIgnoreCase));
        if (match != null && !string.IsNullOrEmpty(match.Id)) return match.Id;
        if (items.Count == 0)
            _logger.DoLog($"ВНИМАНИЕ: список поля {integration.GenderFieldCode} пуст - пол не записан. " +
                          $"Сохраните настройки, чтобы программа залила значения.", Logger.Types.INFO);
        else
            _logger.DoLog($"ВНИМАНИЕ: значение пола '{title}' не найден в поле {integration.GenderFieldCode}", Logger.Types.INFO);
        return string.Empty;
    }

    /// <summary>
    /// Accepts a phone only if it is not blank, is no longer than MaxPhoneLength, contains only
    /// digits and the separators space ( ) + - /, and has at least 5 digits. For example, "+7 (912)
    /// 345-67-89" passes with 11 digits, "12-34" fails with 4, and "ext.123" fails on a letter.
    /// </summary>
    static bool IsValidPhone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return false;
        // The length limit is checked before the character scan.
        if (phone.Length > MaxPhoneLength) return false;
        var digits = 0;
        foreach (var c in phone)
        {
            if (char.IsDigit(c)) digits++;
            else if (c is not (' ' or '(' or ')' or '+' or '-' or '/')) return false;
        }
        return digits >= 5;
    }

    /// <summary>
    /// Собирает FIELDS для crm.contact.update (синхронизация). PatientId — id контакта в Bitrix24.
    /// </summary>
    public async Task<object> BuildContactFieldsAsync(PatientRecord patient, Bitrix24Integration integration,
        int representativeContactId = 0, PatientContactStats stats = null)
    {
        // Имя/отчество/фамилия
        var fields = new Dictionary<string, object>
        {
            ["NAME"] = patient.FirstName,
            ["LAST_NAME"] = patient.LastName,
            ["SECOND_NAME"] = patient.MiddleName,
        };

        // Телефоны
        var phones = new List<Dictionary<string, string>>();
        // Each number is validated separately, so a bad landline does not drop a valid mobile. The
        // work phone is added first with VALUE_TYPE WORK.
        if (!string.IsNullOrEmpty(patient.Phone))
        {
            if (IsValidPhone(patient.Phone))
                phones.Add(new Dictionary<string, string> { ["VALUE"] = patient.Phone, ["VALUE_TYPE"] = "WORK" });
            else
                _logger.DoLog($"ВНИМАНИЕ: у пациента ID={patient.Id} некорректный телефон '{patient.Phone}' - поле PHONE не заполнено", Logger.Types.INFO);
        }
        if (!string.IsNullOrEmpty(patient.MobilePhone))
        {
            if (IsValidPhone(patient.MobilePhone))
                phones.Add(new Dictionary<string, string> { ["VALUE"] = patient.MobilePhone, ["VALUE_TYPE"] = "MOBILE" });
            else
                _logger.DoLog($"ВНИМАНИЕ: у пациента ID={patient.Id} некорректный мобильный '{patient.MobilePhone}' - поле PHONE не заполнено", Logger.Types.INFO);
        }
        // PHONE is set only when at least one number passed, so with no valid phones the key is
        // absent from FIELDS.
        if (phones.Count > 0) fields["PHONE"] = phones;

        // E-mail. В карточках встречаются значения вперемешку с телефонами и подписями - из таких
        // вычленяется настоящий адрес; если его нет - поле не посылается (иначе Bitrix24 отвернет
        // "E-mail [EMAIL] is incorrect" и сломает весь update контакта).
        var rawEmail = patient.Email ?? string.Empty;
        // The sanitized value is compared with the raw one below so that any rewriting gets
        // logged.
        var email = ContactEmailRules.Sanitize(rawEmail);
        if (ContactEmailRules.IsValid(email))
        {
            fields["EMAIL"] = new List<Dictionary<string, string>> { new() { ["VALUE"] = email, ["VALUE_TYPE"] = "WORK" } };
            // Ordinal comparison: the cleanup is logged only when sanitizing actually changed the
            // text.
            if (!string.Equals(email, rawEmail, StringComparison.Ordinal))
                _logger.DoLog($"ВНИМАНИЕ: у пациента ID={patient.Id} e-mail '{rawEmail}' вычищен до '{email}' перед выгрузкой", Logger.Types.INFO);
        }
        else if (!string.IsNullOrEmpty(email))
            _logger.DoLog($"ВНИМАНИЕ: у пациента ID={patient.Id} некорректный e-mail '{email}' - поле EMAIL не заполнено", Logger.Types.INFO);

        // Код пациента и префикс хранятся в ORIGIN_ID — нужно, чтобы при повторной выгрузке найти контакт
        // по этому полю и не плодить дубли.
        if (!string.IsNullOrEmpty(integration.Prefix))
            fields[OriginIdField] = $"|{integration.Prefix}-{patient.Id}|";

        // The gender lookup runs only when a field code is configured and Sex is positive; a Sex
        // of 0 skips it.
        if (!string.IsNullOrEmpty(integration.GenderFieldCode) && patient.Sex > 0)
        {
            var genderValue = await ResolveGenderValueAsync(integration, patient.Sex);
            if (!string.IsNullOrEmpty(genderValue)) fields[integration.GenderFieldCode] = genderValue;
        }
        if (!string.IsNullOrEmpty(integration.BirthDateFieldCode))
        {
            // Birth date goes out date-only as yyyy-MM-dd, and nothing is sent when it is absent.
            if (patient.BirthDate.HasValue) fields[integration.BirthDateFieldCode] = patient.BirthDate.Value.ToString("yyyy-MM-dd");
        }
        if (!string.IsNullOrEmpty(integration.VisitsFieldCode))
        {
            // Поле Визиты уходит числом, а не строкой.
            fields[integration.VisitsFieldCode] = patient.Visits;
        }
        // Example: card "№ 12-345" keeps the digits "12345" and is sent as the number 12345. A
        // card with no digits gives "", and a digit run too large for long also fails TryParse;
        // both are logged and skipped.
        if (!string.IsNullOrEmpty(integration.CardNumberFieldCode) && !string.IsNullOrEmpty(patient.CardNumber))
        {
            // Номер карты — произвольный текст, а поле Bitrix24 числовое: берём только цифры;
            // не число — лог с ID пациента и пропуск.
            var digits = new string(patient.CardNumber.Where(char.IsDigit).ToArray());
            // The value stored is a long, not a string, to match a numeric field.
            if (long.TryParse(digits, out var cardNumber)) fields[integration.CardNumberFieldCode] = cardNumber;
            else _logger.DoLog($"ВНИМАНИЕ: номер карты '{patient.CardNumber}' (пациент ID={patient.Id}) не число — поле {integration.CardNumberFieldCode} не заполнено", Logger.Types.INFO);
        }
        // COMMENTS is always written, even as null, and must come before the branch fallback
        // below, which appends to it.
        fields["COMMENTS"] = patient.Comment;
        if (!string.IsNullOrEmpty(integration.AdditionalCommentFieldCode) && !string.IsNullOrEmpty(patient.AdditionalComment))
            fields[integration.AdditionalCommentFieldCode] = patient.AdditionalComment;
        if (!string.IsNullOrEmpty(integration.SupervisorFieldCode) && !string.IsNullOrEmpty(patient.SupervisorName))
            fields[integration.SupervisorFieldCode] = patient.SupervisorName;
        // The SMS flag is sent whenever its field is configured, unlike the text fields above that
        // skip empty values.
        if (!string.IsNullOrEmpty(integration.SMSReceiveFieldCode))
            fields[integration.SMSReceiveFieldCode] = patient.SMSRejection;
        if (!string.IsNullOrEmpty(integration.InfoSourceFieldCode) && !string.IsNullOrEmpty(patient.InfoSource))
            fields[integration.InfoSourceFieldCode] = patient.InfoSource;
        if (!string.IsNullOrEmpty(integration.FirstConsultationFieldCode))
        {
            // Consultation and treatment dates use the date-time format, unlike the birth date.
            if (patient.FirstConsultation.HasValue)
                fields[integration.FirstConsultationFieldCode] = patient.FirstConsultation.Value.ToString("yyyy-MM-dd HH:mm:ss");
        }
        if (!string.IsNullOrEmpty(integration.FirstTreatFieldCode))
        {
            if (patient.FirstTreat.HasValue)
                fields[integration.FirstTreatFieldCode] = patient.FirstTreat.Value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // Филиал: если у пациента есть имя филиала и в настройках задано поле филиала -
        // резолвим его в значение списка и кладём в FIELDS. Если поле не задано -
        // филиал дописывается в COMMENTS.
        if (!string.IsNullOrEmpty(patient.BranchName))
        {
            // With a branch field configured, an unresolved branch is simply omitted and does not
            // go into COMMENTS.
            if (!string.IsNullOrEmpty(integration.BranchFieldCode))
            {
                var branchValue = await ResolveBranchValueAsync(integration, patient.BranchName);
                if (!string.IsNullOrEmpty(branchValue))
                    fields[integration.BranchFieldCode] = branchValue;
            }
            else
            {
                // Example: comment "Аллергия" with branch "Центр" becomes "Аллергия\nФилиал:
                // Центр"; a null or empty comment becomes just "Филиал: Центр".
                var existing = fields["COMMENTS"]?.ToString() ?? string.Empty;
                fields["COMMENTS"] = string.IsNullOrEmpty(existing) ? "Филиал: " + patient.BranchName : existing + "\nФилиал: " + patient.BranchName;
            }
        }

        // User fields are added only when stats are given, and after the standard ones, so a
        // user-field code equal to a key already set overwrites it.
        if (stats != null) await AddUserFieldValuesAsync(fields, patient, stats, integration, representativeContactId);
        return fields;
    }

    /// <summary>
    /// Заполнение пользовательских полей из раздела "Дополнительные поля контактов".
    /// Поля с пустым кодом не отправляются.
    /// </summary>
    async Task AddUserFieldValuesAsync(Dictionary<string, object> fields, PatientRecord patient, PatientContactStats stats,
        Bitrix24Integration integration, int representativeContactId)
    {
        // Maps logical keys such as BIRTHDAY or AGE to Bitrix field codes; a null or empty map
        // adds nothing.
        var codes = integration.UserFieldCodes;
        if (codes == null || codes.Count == 0) return;

        // Set writes only when the key is mapped, the code passes RealCode and the value is not
        // null. Null therefore means "do not send", which is why Blank turns blank strings into
        // null.
        void Set(string key, object value)
        {
            if (codes.TryGetValue(key, out var code) && RealCode(code) && value != null) fields[code] = value;
        }

        Set("BIRTHDAY", patient.BirthDate?.ToString("yyyy-MM-dd"));
        if (patient.BirthDate.HasValue)
        {
            // AGE is sent only when positive, so a child under one year gets no AGE.
            var age = CalculateAge(patient.BirthDate.Value);
            if (age > 0) Set("AGE", age);
        }

        Set("SNILS", Blank(stats.Snils));
        Set("INN", Blank(stats.Inn));
        Set("IDENTITY", Blank(BuildIdentityCardText(patient)));
        Set("ID", patient.Id);

        Set("SUPERVISOR", Blank(patient.SupervisorName));
        Set("INFO_SOURCE", Blank(patient.InfoSource));
        Set("COMMENT", Blank(patient.Comment));
        Set("COMMENT2", Blank(patient.AdditionalComment));
        Set("CREATED", stats.CreatedAt?.ToString("yyyy-MM-dd HH:mm:ss"));

        // SMS_REJECT is written directly rather than through Set, so Set's null check does not
        // apply to it.
        if (codes.TryGetValue("SMS_REJECT", out var smsCode) && RealCode(smsCode))
            fields[smsCode] = patient.SMSRejection;   // всегда шлём

        // This uses the same gender resolution as the standard field, so with both GenderFieldCode
        // and SEX configured, the list is queried twice.
        if (patient.Sex > 0 && codes.TryGetValue("SEX", out var sexCode) && RealCode(sexCode))
        {
            var genderValue = await ResolveGenderValueAsync(integration, patient.Sex);
            if (!string.IsNullOrEmpty(genderValue)) fields[sexCode] = genderValue;
        }

        // The status is resolved only for positive values; ResolveStatusValueAsync returns empty
        // on a miss without logging.
        if (stats.Status > 0 && codes.TryGetValue("STATUS", out var statusCode) && RealCode(statusCode))
        {
            var statusValue = await ResolveStatusValueAsync(statusCode, stats.Status);
            if (!string.IsNullOrEmpty(statusValue)) fields[statusCode] = statusValue;
        }

        if (!string.IsNullOrEmpty(patient.BranchName) && codes.TryGetValue("BRANCH", out var branchCode) && RealCode(branchCode))
        {
            var branchValue = await ResolveBranchValueAsync(integration, patient.BranchName);
            if (!string.IsNullOrEmpty(branchValue)) fields[branchCode] = branchValue;
        }

        // Потребность в лечении (перечисление-мультиселект) — по 5 признакам санации.
        if (codes.TryGetValue("NEED", out var needCode) && RealCode(needCode))
        {
            // The five sanation flags become direction titles through TreatmentNeedRules, and
            // those titles are then mapped to list ids.
            var needTitles = TreatmentNeedRules.ResolveDirections(stats.SanationTherapeutic, stats.SanationSurgical,
                stats.SanationProsthetic, stats.SanationOrthodontic, stats.SanationParodontolal);
            if (needTitles.Count > 0)
            {
                var needValues = await ResolveMultiEnumValueAsync(needCode, needTitles);
                // The field receives a list of ids. A partial match sends only the matched subset,
                // and no match sends nothing.
                if (needValues.Count > 0) fields[needCode] = needValues;
            }
        }

        // The AdChannels count is read directly, so AdChannels must not be null here.
        if (codes.TryGetValue("AD_CHANNEL", out var adCode) && RealCode(adCode) && stats.AdChannels.Count > 0)
        {
            var adValues = await ResolveMultiEnumValueAsync(adCode, stats.AdChannels);
            if (adValues.Count > 0) fields[adCode] = adValues;
        }

        Set("ARCHIVE_REASON", Blank(stats.ArchiveReason));
        Set("FIRST_VISIT", stats.FirstVisit?.ToString("yyyy-MM-dd HH:mm:ss"));
        Set("LAST_VISIT", stats.LastVisit?.ToString("yyyy-MM-dd HH:mm:ss"));
        Set("NEXT_VISIT", stats.NextVisit?.ToString("yyyy-MM-dd HH:mm:ss"));
        Set("VISITS", stats.VisitsDone);

        // Оплаты и скидки — без нулей; баланс шлём всегда.
        if (stats.PaymentsTotal != 0m) Set("TOTAL_PAID", FormatMoney(stats.PaymentsTotal));
        if (stats.DiscountTotal != 0m) Set("DISCOUNT", FormatMoney(stats.DiscountTotal));
        Set("BALANCE", FormatMoney(stats.Balance));

        // The representative is linked as "C_" plus the contact id, for example 42 becomes "C_42",
        // and only when the id is positive.
        if (representativeContactId > 0 && codes.TryGetValue("AGENT", out var agentCode) && RealCode(agentCode))
            fields[agentCode] = "C_" + representativeContactId;
    }

    /// <summary>
    /// Код поля годится для записи.
    /// </summary>
    static bool RealCode(string code) => ContactFieldCatalog.IsWritableCode(code);

    /// <summary>Пустую строку шлём как "нет значения" (null).</summary>
    static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Маппинг перечисления-мультиселекта: текст ищем среди значений списка (id значений и есть
    /// нужный массив в поле); нет в списке - пропуск с логом, как у одиночных перечислений.
    /// </summary>
    async Task<List<string>> ResolveMultiEnumValueAsync(string fieldCode, IEnumerable<string> titles)
    {
        // Returns the ids of the list items whose text matches the titles; an empty field code
        // returns an empty list without a request.
        var ids = new List<string>();
        if (string.IsNullOrEmpty(fieldCode)) return ids;
        var items = await GetEnumerationItemsAsync(fieldCode);
        // An empty list logs once per call with all the titles, and this message is not
        // deduplicated.
        if (items.Count == 0)
        {
            _logger.DoLog($"ВНИМАНИЕ: список поля {fieldCode} пуст - значения не записаны: " + string.Join(", ", titles), Logger.Types.INFO);
            return ids;
        }
        foreach (var title in titles)
        {
            // Blank titles are skipped without a log.
            if (string.IsNullOrWhiteSpace(title)) continue;
            var match = items.FirstOrDefault(i => ident.TextNormalize.SameName(i.Value, title));
            if (match != null && !string.IsNullOrEmpty(match.Id))
            {
                // Two titles matching the same item add its id only once, and ids keep the order
                // of their first match.
                if (!ids.Contains(match.Id)) ids.Add(match.Id);
            }
            else
            {
                // The "|multi|" part keeps these keys apart from branch keys in the shared set.
                var missKey = fieldCode + "|multi|" + title;
                WarnListMissOnce(missKey, $"ВНИМАНИЕ: значение '{title}' не найдено среди значений поля {fieldCode} " +
                                          $"(есть: {string.Join(", ", items.Select(i => i.Value))})");
            }
        }
        return ids;
    }

    /// <summary>
    /// Добавляет SOURCE_ID = "WEB" в FIELDS - не затираем, если вызывающий код уже что-то положил.
    /// Возвращает тот же словарь для удобства.
    /// </summary>
    public static Dictionary<string, object> AddSourceIdOnCreate(Dictionary<string, object> fields)
    {
        // TryAdd leaves a SOURCE_ID already set by the caller untouched.
        fields.TryAdd("SOURCE_ID", "WEB");
        return fields;
    }

    /// <summary>
    /// Добавляет "ASSIGNED_BY_ID" в FIELDS, когда в настройках задан ответственный.
    /// </summary>
    public static Dictionary<string, object> AddAssignedByOnCreate(Dictionary<string, object> fields, int assignedUserId)
    {
        // A zero or negative id leaves the fields unchanged.
        if (assignedUserId > 0)
            fields["ASSIGNED_BY_ID"] = assignedUserId;
        return fields;
    }

    /// <summary>
    /// Единая строка удостоверения личности: серия и номер паспорта, дата выдачи и кем выдан;
    /// без паспорта — другой документ.
    /// </summary>
    static string BuildIdentityCardText(PatientRecord patient)
    {
        // серия и номер — одна группа, разделённая ровно одним пробелом (как у русских паспортов 4+6).
        var passport = Collapse(patient.Passport);
        // With no passport, the collapsed other-document text is returned; it may be empty, which
        // Blank then turns into null.
        if (passport.Length == 0) return Collapse(patient.OtherIdentityCard);
        // Example: "4510123456" becomes "4510 123456". A value of four characters or fewer is kept
        // as it is.
        var passportText = passport.Length > 4 ? passport[..4] + " " + passport[4..] : passport;
        var parts = new List<string> { passportText };
        // The issue date uses the dd.MM.yyyy format, and all parts are joined by single spaces.
        if (patient.PassportDateOfIssue.HasValue) parts.Add("выдан " + patient.PassportDateOfIssue.Value.ToString("dd.MM.yyyy"));
        // The issuer text is collapsed too and left out when blank.
        var code = Collapse(patient.PassportWhoGiveOut);
        if (code.Length > 0) parts.Add(code);
        return string.Join(" ", parts);
    }

    /// <summary>Сводит пробелы в один и убирает их по краям.</summary>
    static string Collapse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // A null separator array splits on any whitespace, and empty entries are dropped, so "  a
        // \t b " becomes "a b".
        return string.Join(" ", value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Формат Money-полей Bitrix24: «1234.50|RUB».</summary>
    static string FormatMoney(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "|RUB";

    /// <summary>Полных лет на сегодня.</summary>
    static int CalculateAge(DateTime birthDate)
    {
        // Age is the difference in years, minus one if this year's birthday is still ahead of
        // today. A birthday later in the year than today therefore lowers the count by one.
        var today = DateTime.Today;
        var age = today.Year - birthDate.Year;
        if (birthDate.Date > today.AddYears(-age)) age--;
        return age;
    }

    /// <summary>
    /// Маппинг статуса поля "Статус": 1 Первичный / 2 Отконсультированный / 3 Повторный.
    /// Сопоставляем по тексту значений списка, сравнение без учёта регистра.
    /// </summary>
    async Task<string> ResolveStatusValueAsync(string fieldCode, int status)
    {
        // Only statuses 1 to 3 have titles; any other value returns empty without querying.
        var title = status switch
        {
            1 => "Первичный",
            2 => "Отконсультированный",
            3 => "Повторный",
            _ => null
        };
        if (title == null) return string.Empty;
        var items = await GetEnumerationItemsAsync(fieldCode);
        var match = items.FirstOrDefault(i => string.Equals(i.Value, title, StringComparison.OrdinalIgnoreCase));
        // Unlike gender, a miss here is not logged and just returns empty.
        return match?.Id ?? string.Empty;
    }

    /// <summary>
    /// Adds a "|prefix-id|" slot to the contact's ORIGIN_ID and keeps any slots already there, so
    /// one contact can carry several patient codes. Example: current "|A-5|" with prefix B and id 7
    /// becomes "|A-5|B-7|", and an empty value becomes "|B-7|".
    /// </summary>
    public async Task<bool> AppendPatientIdAsync(string accessToken, int contactId, string prefix, int patientId)
    {
        var baseUrl = await GetWebhookUrlAsync();
        // The token passed to the callback, not the accessToken parameter, is the one placed in
        // the URL. The read and the write run in the same callback.
        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var getResp = await _httpClient.PostAsJsonAsync(baseUrl + "crm.contact.get?auth=" + token, new { id = contactId });
            var json = ParseResponse(await getResp.Content.ReadAsStringAsync(), "crm.contact.get");
            var current = json["result"]?[OriginIdField]?.Value<string>() ?? "";
            var code = $"{prefix}-{patientId}";
            var slot = "|" + code + "|";
            // The enclosing pipes keep "A-5" from matching inside "|A-55|". When the slot is
            // already present, the method returns true without an update.
            if (current.Contains(slot, StringComparison.Ordinal)) return true;
            // TrimEnd removes trailing pipes, so the new slot's leading pipe becomes the only
            // separator.
            var updated = current.TrimEnd('|') + slot;
            var updResp = await _httpClient.PostAsJsonAsync(baseUrl + "crm.contact.update?auth=" + token,
                new { id = contactId, fields = new Dictionary<string, object> { [OriginIdField] = updated } });
            // The parsed reply is discarded; if ParseResponse returns normally, the method returns
            // true.
            ParseResponse(await updResp.Content.ReadAsStringAsync(), "crm.contact.update");
            return true;
        });
    }

    /// <summary>
    /// Проверяет существование товара в каталоге по xmlId. Возвращает ID товара в каталоге или 0 если не найден.
    /// </summary>
    public async Task<int> CheckProductAsync(string accessToken, int iblockId, string prefix, int serviceId)
    {
        var baseUrl = await GetWebhookUrlAsync();
        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            // The xmlId filter uses the same "prefix-serviceId" form that CreateProductAsync
            // writes into XML_ID; for example, prefix "ID" and service 12 give "ID-12".
            var filter = new Dictionary<string, object> { ["iblockId"] = iblockId, ["xmlId"] = $"{prefix}-{serviceId}" };
            var resp = await _httpClient.PostAsJsonAsync(baseUrl + "catalog.product.service.list?auth=" + token,
                new { select = new[] { "id", "iblockId", "xmlId" }, filter, start = 0 });
            var json = ParseResponse(await resp.Content.ReadAsStringAsync(), "catalog.product.service.list");
            var items = CatalogItemsArray(json["result"]);
            // Only the first item's id is returned, read through SectionInt with both key
            // spellings; no items returns 0.
            return items != null && items.Count > 0 ? SectionInt(items[0], "id", "ID") : 0;
        });
    }

    /// <summary>
    /// Создаёт товар в каталоге Bitrix24. Возвращает ID созданного товара. xmlId = Prefix + "-" + service.ID
    /// </summary>
    public async Task<int> CreateProductAsync(string accessToken, string Prefix, Service service, int sectionId)
    {
        var baseUrl = await GetWebhookUrlAsync();
        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            // The price is cast from decimal to double before being serialized.
            var fields = new Dictionary<string, object>
            {
                ["NAME"] = service.Name,
                ["DESCRIPTION"] = service.Name,
                ["PRICE"] = (double)service.Price,
                ["CURRENCY_ID"] = "RUB",
                ["SECTION_ID"] = sectionId,
                ["XML_ID"] = $"{Prefix}-{service.ID}"
            };
            var resp = await _httpClient.PostAsJsonAsync(baseUrl + "crm.product.add?auth=" + token, new { fields });
            var json = ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.product.add");
            var id = TokenToInt(json["result"]);
            // A non-positive id throws, so this method never returns 0, unlike CheckProductAsync.
            if (id <= 0) throw new Exception($"Bitrix24 crm.product.add: не получен ID созданного товара (result={json["result"]})");
            return id;
        });
    }

    /// <summary>
    /// Обновляет существующий товар: цену, название, секцию.
    /// </summary>
    public async Task UpdateProductAsync(string accessToken, int productId, Service service, int sectionId)
    {
        var baseUrl = await GetWebhookUrlAsync();
        await ExecuteWithTokenRefreshAsync(async token =>
        {
            // XML_ID is not sent on update, so the product keeps the xmlId that CheckProductAsync
            // searches by.
            var fields = new Dictionary<string, object>
            {
                ["NAME"] = service.Name,
                ["DESCRIPTION"] = service.Name,
                ["PRICE"] = (double)service.Price,
                ["CURRENCY_ID"] = "RUB",
                ["SECTION_ID"] = sectionId
            };
            var resp = await _httpClient.PostAsJsonAsync(baseUrl + "crm.product.update?" + "auth=" + token,
                new { id = productId, fields });
            ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.product.update");
            // The true value only satisfies the generic callback's return type.
            return true;
        });
    }

    /// <summary>
    /// Возвращает список каталогов Bitrix24 (crm.catalog.list).
    /// </summary>
    public async Task<List<JObject>> GetCatalogsAsync(string accessToken)
    {
        var baseUrl = await GetWebhookUrlAsync();
        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var resp = await _httpClient.PostAsJsonAsync(baseUrl + "crm.catalog.list?auth=" + token, new { });
            var json = ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.catalog.list");
            // A result that is not an array yields an empty list.
            return json["result"] as JArray is { } items ? items.ToObject<List<JObject>>() : [];
        });
    }
}
