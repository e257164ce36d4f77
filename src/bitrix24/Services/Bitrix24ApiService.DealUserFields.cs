/*
 * Keeps the Bitrix24 portal's deal user fields in line with DealFieldCatalog and looks up portal
 * contacts by phone number. EnsureDealUserFieldsAsync reads the portal's field list once. It then
 * resolves each catalog entry's field name and either creates the field, recreates it when its
 * portal type differs, or keeps it; kept and recreated fields get any missing list values and,
 * under force, refreshed labels. List values come from ResolveDealEnumItems, which prefers the
 * caller's dynamicItems over the catalog's static list. Phone search collects contact IDs through
 * crm.duplicate.findbycomm and reads them in one crm.contact.list call, falling back to
 * crm.contact.get per ID. Every portal call passes the token from ExecuteWithTokenRefreshAsync as
 * the auth query parameter, and the enumeration cache is cleared after any list change or field
 * deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident;

namespace PriteNix.bitrix24.Services
{
    /// <summary>
    /// Реализация ICrmService для Bitrix24 с поддержкой OAuth
    /// </summary>
    public partial class Bitrix24ApiService : ICrmService
    {
        /// <summary>
        /// Builds a form-encoded crm.deal.userfield.add request and throws when the portal returns
        /// no positive ID. Exceptions from PostFormAsync also propagate, so both callers,
        /// RecreateDealUserFieldAsync and EnsureDealUserFieldsAsync, wrap this call in try/catch.
        /// </summary>
        private async Task CreateDealUserFieldAsync(
            string fieldName,
            ContactFieldDef def,
            Dictionary<string, Dictionary<string, string>>? dynamicItems)
        {
            // The same def.Label is sent for the edit, column and filter labels. New fields are
            // always created as not mandatory and shown in the filter.
            var form = new List<KeyValuePair<string, string>>
            {
                new("FIELD_NAME", fieldName),
                new("USER_TYPE_ID", def.UserTypeId),
                new("EDIT_FORM_LABEL", def.Label),
                new("LIST_COLUMN_LABEL", def.Label),
                new("LIST_FILTER_LABEL", def.Label),
                new("HELP_MESSAGE", DealFieldCatalog.DescriptionOf(def.Key)),
                new("MULTIPLE", def.Multiple ? "Y" : "N"),
                new("MANDATORY", "N"),
                new("SHOW_FILTER", "Y"),
                new("SORT", def.Sort.ToString())
            };

            // Each catalog setting becomes its own form key, so a setting with key K and value V
            // is sent as SETTINGS[K]=V.
            if (def.Settings != null)
                foreach (var (key, value) in def.Settings)
                    form.Add(new KeyValuePair<string, string>($"SETTINGS[{key}]", value));

            // денежные поля сделки - в рублях
            if (def.UserTypeId == "money")
                form.Add(new KeyValuePair<string, string>("SETTINGS[CURRENCY]", "RUB"));

            // List entries are indexed from zero and sorted in steps of 100, so three values get
            // SORT 100, 200 and 300.
            var items = ResolveDealEnumItems(def, dynamicItems);
            for (int i = 0; i < items.Count; i++)
            {
                form.Add(new KeyValuePair<string, string>($"LIST[{i}][VALUE]", items[i].Value));
                form.Add(new KeyValuePair<string, string>($"LIST[{i}][XML_ID]", items[i].XmlId));
                form.Add(new KeyValuePair<string, string>($"LIST[{i}][SORT]", ((i + 1) * 100).ToString()));
            }

            var result = await PostFormAsync("crm.deal.userfield.add", form);
            // A missing, non-numeric or zero result all become 0 and end in the exception below.
            var created = int.TryParse(result["result"]?.ToString(), out var id) ? id : 0;
            if (created <= 0)
                throw new Exception("портал не вернул ID созданного поля сделки");
        }

        /// <summary>
        /// Список значений для поля сделки: из dynamicItems по ключу поля,
        /// иначе статический список значений из каталога.
        /// </summary>
        private static List<ContactFieldEnumItem> ResolveDealEnumItems(
            ContactFieldDef def,
            Dictionary<string, Dictionary<string, string>>? dynamicItems)
        {
            // Always returns a new list, so callers can append to it without changing
            // def.EnumItems.
            var items = new List<ContactFieldEnumItem>();
            // A dynamicItems entry for the key wins outright. Even an empty dictionary there
            // yields an empty list and not the catalog list. Its keys are the value texts and its
            // values are the XML_IDs.
            if (dynamicItems != null && dynamicItems.TryGetValue(def.Key, out var dynamic))
            {
                foreach (var (value, xmlId) in dynamic)
                    items.Add(new ContactFieldEnumItem { Value = value, XmlId = xmlId });
                return items;
            }
            if (def.EnumItems != null)
                items.AddRange(def.EnumItems);
            return items;
        }

        /// <summary>
        /// Returns the portal's deal fields keyed by FIELD_NAME, ignoring case, with their ID, type
        /// and multiplicity. Entries without a name or a numeric ID are skipped.
        /// </summary>
        public async Task<Dictionary<string, ContactUserFieldInfo>> GetDealUserFieldsAsync()
        {
            var result = new Dictionary<string, ContactUserFieldInfo>(StringComparer.OrdinalIgnoreCase);
            // Entries are assigned by key, so a repeated run of the delegate overwrites entries
            // instead of duplicating them; a repeated name keeps the last entry read.
            await ExecuteWithTokenRefreshAsync(async token =>
            {
                var url = await GetWebhookUrlAsync() + "crm.deal.userfield.list?auth=" + token;
                var resp = await _httpClient.PostAsJsonAsync(url, new
                {
                    order = new { SORT = "ASC" },
                    filter = new Dictionary<string, string>()
                });
                var json = ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.deal.userfield.list");
                if (json["result"] is JArray items)
                {
                    foreach (var item in items)
                    {
                        var fieldName = item["FIELD_NAME"]?.ToString();
                        if (string.IsNullOrEmpty(fieldName)) continue;
                        if (!int.TryParse(item["ID"]?.ToString(), out var id)) continue;
                        // Multiple is true only when MULTIPLE is "Y" in any letter case; a missing
                        // value counts as single.
                        result[fieldName] = new ContactUserFieldInfo
                        {
                            Id = id,
                            UserTypeId = item["USER_TYPE_ID"]?.ToString() ?? string.Empty,
                            Multiple = string.Equals(item["MULTIPLE"]?.ToString(), "Y", StringComparison.OrdinalIgnoreCase)
                        };
                    }
                }
                return true;
            });
            return result;
        }

        /// <summary>
        /// Обновляет русские подписи существующего поля. Вызывается только по force -
        /// так не перетираем подписи, которые клиника могла поправить вручную.
        /// </summary>
        public async Task UpdateDealUserFieldLabelsAsync(string fieldName, int fieldId, ContactFieldDef def)
        {
            // Any failure is logged and swallowed, so a failed label update does not stop
            // EnsureDealUserFieldsAsync from handling the remaining fields. Only the labels and
            // help text are sent; type and list values are left as they are.
            try
            {
                var baseUrl = await GetWebhookUrlAsync();
                await ExecuteWithTokenRefreshAsync(async token =>
                {
                    var resp = await _httpClient.PostAsJsonAsync(
                        baseUrl + "crm.deal.userfield.update?auth=" + token,
                        new
                        {
                            id = fieldId,
                            fields = new Dictionary<string, string>
                            {
                                { "EDIT_FORM_LABEL", def.Label },
                                { "LIST_COLUMN_LABEL", def.Label },
                                { "LIST_FILTER_LABEL", def.Label },
                                { "HELP_MESSAGE", DealFieldCatalog.DescriptionOf(def.Key) }
                            }
                        });
                    // The parsed response is not used here; only the labels and help text matter.
                    ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.deal.userfield.update");
                    return true;
                });
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24: не удалось обновить подпись поля сделки " + fieldName + ": " + ex.Message, Logger.Types.INFO);
            }
        }

        /// <summary>
        /// Сверяет список значений поля сделки на портале с нужным списком:
        /// дописывает недостающие значения, не трогая существующие.
        /// </summary>
        private async Task FillDealUserFieldListsAsync(
            string fieldName, ContactFieldDef def, Dictionary<string, Dictionary<string, string>>? dynamicItems)
        {
            // With no wanted values there is nothing to add, so no portal calls are made.
            var items = ResolveDealEnumItems(def, dynamicItems);
            if (items.Count == 0) return;

            try
            {
                var baseUrl = await GetWebhookUrlAsync();
                // The field list is read fresh here, so a field just recreated under the same name
                // is found with its new ID. If the field is absent the method returns quietly.
                var userFields = await GetDealUserFieldsAsync();
                if (!userFields.TryGetValue(fieldName, out var field)) return;

                var existing = await GetEnumerationItemsAsync(fieldName);
                // Values are matched with TextNormalize.SameName, not plain string equality, when
                // deciding what is missing.
                var missing = items
                    .Where(i => !existing.Any(e => TextNormalize.SameName(e.Value, i.Value)))
                    .ToList();
                if (missing.Count == 0) return;

                var form = new List<KeyValuePair<string, string>>();
                // New values are sorted after the existing ones: with three existing values and
                // two missing, they get SORT 400 and 500.
                int sort = (existing.Count + 1) * 100;
                for (int i = 0; i < missing.Count; i++)
                {
                    // Only the missing values are sent, indexed from zero within this request.
                    form.Add(new KeyValuePair<string, string>($"fields[LIST][{i}][VALUE]", missing[i].Value));
                    form.Add(new KeyValuePair<string, string>($"fields[LIST][{i}][XML_ID]", missing[i].XmlId));
                    form.Add(new KeyValuePair<string, string>($"fields[LIST][{i}][SORT]", sort.ToString()));
                    sort += 100;
                }

                await ExecuteWithTokenRefreshAsync<object?>(async token =>
                {
                    // The field ID travels in the query string while the list entries travel in
                    // the form body.
                    var url = $"{baseUrl}crm.deal.userfield.update?auth={token}&id={field.Id}";
                    using var content = new FormUrlEncodedContent(form);
                    var resp = await _httpClient.PostAsync(url, content);
                    ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.deal.userfield.update");
                    return null;
                });

                // The cache is cleared before re-reading, so the check below sees the list as it
                // now stands on the portal.
                InvalidateEnumerationCache();
                var applied = await GetEnumerationItemsAsync(fieldName);
                // Values still absent after a successful update are only logged as a warning, not
                // thrown.
                var notApplied = missing.Select(i => i.Value)
                    .Where(v => !applied.Any(a => TextNormalize.SameName(a.Value, v))).ToList();
                if (notApplied.Count > 0)
                    _logger.DoLog($"Bitrix24: ВНИМАНИЕ - в поле сделки {fieldName} значения приняты не были: " +
                        $"{string.Join(", ", notApplied)}. Портал вернул успех, но списка на нём нет", Logger.Types.INFO);
                else
                    _logger.DoLog("Bitrix24: в поле сделки " + fieldName + " добавлены значения: " +
                        string.Join(", ", missing.Select(i => i.Value)), Logger.Types.INFO);
            }
            catch (Exception ex)
            {
                // Any failure while filling the list is logged at INFO level and swallowed.
                _logger.DoLog("Bitrix24: не удалось обновить значения поля сделки " + fieldName + ": " + ex.Message, Logger.Types.INFO);
            }
        }

        /// <summary>
        /// Удаляет поле сделки и создаёт его заново с типом из каталога. Вызывается, если
        /// поле с этим именем на портале не того типа, что в каталоге.
        /// Данные, лежавшие в старом поле, при этом теряются.
        /// </summary>
        private async Task<bool> RecreateDealUserFieldAsync(
            string fieldName,
            int fieldId,
            ContactFieldDef def,
            Dictionary<string, Dictionary<string, string>>? dynamicItems)
        {
            // Returns false on any exception, which the caller records as Failed. If the delete
            // succeeds and the create fails, the old field is already gone when false is returned.
            try
            {
                _logger.DoLog($"Bitrix24: поле сделки {fieldName} на портале не соответствует каталогу - " +
                    $"пересоздаю как {def.UserTypeId}, MULTIPLE={(def.Multiple ? "Y" : "N")}. " +
                    "ВРУЧНУЙ ВВОД В ЭТОМ ПОЛЕ ПОТЕРЯЕТСЯ.", Logger.Types.INFO);
                var form = new List<KeyValuePair<string, string>>
                {
                    new("id", fieldId.ToString())
                };
                // Delete by ID comes first; the new field is then created under the same name.
                await PostFormAsync("crm.deal.userfield.delete", form);
                // The deleted field's list values are gone, so cached enumeration data is cleared
                // before the field is created again.
                InvalidateEnumerationCache();
                await CreateDealUserFieldAsync(fieldName, def, dynamicItems);
                _logger.DoLog($"Bitrix24: поле сделки {fieldName} пересоздано (старый ID {fieldId} удалён)", Logger.Types.INFO);
                return true;
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24: не удалось пересоздать поле сделки " + fieldName + ": " + ex.Message, Logger.Types.INFO);
                return false;
            }
        }

        /// <summary>
        /// Ищет контакты портала по телефону через crm.duplicate.findbycomm. Метод
        /// возвращает только ID контактов, поэтому затем контакты читаются одним запросом
        /// crm.contact.list с фильтром по ID, а если это не удалось - поштучно через
        /// crm.contact.get.
        /// </summary>
        public async Task<List<ContactPhoneCandidate>> FindContactsByPhoneAsync(string accessToken, string phone)
        {
            // Returns an empty list for a blank phone or one with fewer than five digits after
            // normalization. For example, "12-34" has only four digits and returns at once, with
            // no portal call.
            var result = new List<ContactPhoneCandidate>();
            if (string.IsNullOrWhiteSpace(phone)) return result;

            // номер, в котором меньше пяти цифр, не ищем
            if (NormalizePhoneDigits(phone).Length < 5)
                return result;

            var baseUrl = await GetWebhookUrlAsync();
            var contactIds = new List<int>();

            await ExecuteWithTokenRefreshAsync(async token =>
            {
                var url = baseUrl + "crm.duplicate.findbycomm?auth=" + token;
                // The search uses the trimmed phone as given, not the normalized digits.
                var resp = await _httpClient.PostAsJsonAsync(url, new
                {
                    type = "PHONE",
                    values = new[] { phone.Trim() },
                    entity_type = "CONTACT"
                });
                var json = ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.duplicate.findbycomm");
                // IDs that are non-numeric, zero, negative or already collected are skipped. A
                // result without a CONTACT array yields no IDs.
                if (json["result"] is JObject res && res["CONTACT"] is JArray arr)
                    foreach (var item in arr)
                        if (int.TryParse(item?.ToString(), out var id) && id > 0 && !contactIds.Contains(id))
                            contactIds.Add(id);
                return true;
            });

            // The phone is logged masked, with only its last four digits visible.
            _logger.DoLog($"Bitrix24: поиск по телефону {MaskPhone(phone)} - findbycomm нашёл контактов: {contactIds.Count}",
                Logger.Types.INFO);
            if (contactIds.Count == 0) return result;

            // сначала читаем все контакты одним запросом
            await ExecuteWithTokenRefreshAsync(async token =>
            {
                // A null batch means the list call failed or came back empty, so each ID is read
                // separately; contacts whose read fails are simply left out.
                var batch = await TryReadCandidatesBatchAsync(baseUrl, token, contactIds);
                if (batch != null)
                {
                    result.AddRange(batch);
                    return true;
                }
                // если пакетное чтение не удалось - читаем каждый контакт отдельно
                foreach (var id in contactIds)
                {
                    var c = await ReadCandidateOneAsync(baseUrl, token, id);
                    if (c != null) result.Add(c);
                }
                return true;
            });

            return result;
        }

        /// <summary>
        /// Returns null both on an exception and on an empty or missing result array, and the
        /// caller reads null as the cue to fall back to per-ID reads.
        /// </summary>
        private async Task<List<ContactPhoneCandidate>?> TryReadCandidatesBatchAsync(string baseUrl, string token, List<int> contactIds)
        {
            try
            {
                var url = baseUrl + "crm.contact.list?auth=" + token;
                var resp = await _httpClient.PostAsJsonAsync(url, new
                {
                    select = new[] { "ID", "LAST_NAME", "NAME", "SECOND_NAME", "PHONE", OriginIdField },
                    filter = new { ID = contactIds.ToArray() }
                });
                var json = ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.contact.list");
                if (json["result"] is not JArray items || items.Count == 0) return null;
                var list = new List<ContactPhoneCandidate>();
                foreach (var item in items)
                    list.Add(ReadCandidate(item));
                return list;
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24: пакетное чтение кандидатов по ID не удалось ({ex.Message}) - читаю поштучно",
                    Logger.Types.INFO);
                return null;
            }
        }

        /// <summary>
        /// Reads one contact through crm.contact.get and returns null when the result is missing or
        /// the call throws. Id is set from the requested ID because ReadCandidate gives 0 when the
        /// response has no numeric ID.
        /// </summary>
        private async Task<ContactPhoneCandidate?> ReadCandidateOneAsync(string baseUrl, string token, int id)
        {
            try
            {
                var url = baseUrl + "crm.contact.get?auth=" + token;
                var resp = await _httpClient.PostAsJsonAsync(url, new { id });
                var json = ParseResponse(await resp.Content.ReadAsStringAsync(), "crm.contact.get");
                var item = json["result"];
                if (item == null) return null;
                var c = ReadCandidate(item);
                c.Id = id;
                return c;
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24: не удалось прочитать кандидата {id}: {ex.Message}", Logger.Types.INFO);
                return null;
            }
        }

        /// <summary>
        /// Missing name fields and a missing origin field become empty strings, and a non-numeric
        /// ID becomes 0.
        /// </summary>
        private static ContactPhoneCandidate ReadCandidate(JToken item)
        {
            var c = new ContactPhoneCandidate
            {
                LastName = item["LAST_NAME"]?.ToString() ?? string.Empty,
                FirstName = item["NAME"]?.ToString() ?? string.Empty,
                SecondName = item["SECOND_NAME"]?.ToString() ?? string.Empty,
                OriginId = item[OriginIdField]?.ToString() ?? string.Empty
            };
            c.Id = int.TryParse(item["ID"]?.ToString(), out var id) ? id : 0;
            // PHONE множественный - это массив объектов с VALUE и VALUE_TYPE
            if (item["PHONE"] is JArray phones)
            {
                // Each array element is read as an object's VALUE or, failing that, as the
                // element's own text; blank phones are skipped.
                foreach (var p in phones)
                {
                    var v = p is JObject obj ? obj["VALUE"]?.ToString() : p?.ToString();
                    if (!string.IsNullOrWhiteSpace(v)) c.Phones.Add(v!);
                }
            }
            else
            {
                // A non-array PHONE is taken as a single value.
                var v = item["PHONE"]?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) c.Phones.Add(v!);
            }
            return c;
        }

        private static string NormalizePhoneDigits(string phone)
        {
            // Example: "8 (912) 345-67-89" gives the digits "89123456789", which become
            // "79123456789". Only an 11-digit number starting with 8 is rewritten; here the result
            // serves only the length check.
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            // ведущая восьмёрка у российского номера равна семёрке, иначе номер
            // записанный через "8" и через "+7" разойдётся
            if (digits.Length == 11 && digits[0] == '8') digits = "7" + digits.Substring(1);
            return digits;
        }

        private static string MaskPhone(string phone)
        {
            // Non-digits are dropped before masking. "+7 912 345-67-89" has eleven digits and
            // becomes seven asterisks followed by "6789"; four digits or fewer give "***".
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length <= 4) return "***";
            return new string('*', digits.Length - 4) + digits.Substring(digits.Length - 4);
        }

        /// <summary>
        /// Создаёт или проверяет все поля сделок из каталога разом. Имя поля строится из
        /// Prefix интеграции, если в DealUserFieldCodes для него не задан свой код.
        /// dynamicItems - ключ поля -> { значение -> XML_ID }: значения списка, которые
        /// берутся вместо статического списка каталога.
        /// </summary>
        public async Task<FieldEnsureResult> EnsureDealUserFieldsAsync(
            Bitrix24Integration integration,
            Dictionary<string, Dictionary<string, string>>? dynamicItems = null,
            bool force = false)
        {
            // With a blank Prefix no field names can be built, so an empty result is returned
            // without calling the portal.
            var result = new FieldEnsureResult();
            if (string.IsNullOrWhiteSpace(integration.Prefix))
            {
                _logger.DoLog("Bitrix24: не задан префикс инстанса - коды полей сделки построить нельзя", Logger.Types.INFO);
                return result;
            }

            var existing = await GetDealUserFieldsAsync();
            _logger.DoLog($"Bitrix24: полей сделок на портале - {existing.Count}", Logger.Types.INFO);

            // коды из DealUserFieldCodes интеграции перебивают код, построенный по префиксу;
            // код "none" означает, что поле в этом инстансе не используется
            var chosen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only codes accepted by IsWritableCode are used, trimmed. "none" codes are not
            // collected here; they are checked against the raw value in the loop below.
            if (integration.DealUserFieldCodes != null)
                foreach (var (key, code) in integration.DealUserFieldCodes)
                    if (DealFieldCatalog.IsWritableCode(code))
                        chosen[key] = code.Trim();

            foreach (var def in DealFieldCatalog.All)
            {
                var defaultName = DealFieldCatalog.BuildFieldName(integration.Prefix, def);
                // Disabled fields are skipped before any name validation or portal work, and they
                // get no Mapping entry.
                if (integration.DealUserFieldCodes != null
                    && integration.DealUserFieldCodes.TryGetValue(def.Key, out var requested)
                    && DealFieldCatalog.IsNoneCode(requested))
                {
                    result.Disabled.Add(def.Key);
                    continue;
                }
                var fieldName = chosen.TryGetValue(def.Key, out var code) ? code : defaultName;
                // A field counts as Manual only when its override differs from the prefix-built
                // name ignoring case; an override equal to the default is not counted.
                var overridden = !string.Equals(fieldName, defaultName, StringComparison.OrdinalIgnoreCase);
                if (overridden)
                    result.Manual.Add(def.Key);

                // ValidateFieldName returns null for a usable name and otherwise a reason, which
                // is recorded with the name in Skipped.
                var invalid = DealFieldCatalog.ValidateFieldName(fieldName);
                if (invalid != null)
                {
                    result.Skipped.Add((fieldName, invalid));
                    continue;
                }

                // The lookup ignores case because GetDealUserFieldsAsync builds its dictionary
                // with OrdinalIgnoreCase.
                if (existing.TryGetValue(fieldName, out var info))
                {
                    // поле под нашим именем, но не того типа, что в каталоге, пересоздаём;
                    // после пересоздания оно обрабатывается так же, как существующее
                    if (!DealFieldCatalog.MatchesPortalType(info.UserTypeId, info.Multiple, def))
                    {
                        // Replaces the field; on failure it goes to Failed and gets no Mapping
                        // entry.
                        var recreated = await RecreateDealUserFieldAsync(fieldName, info.Id, def, dynamicItems);
                        if (!recreated)
                        {
                            result.Failed.Add((fieldName, "не удалось пересоздать поле с типом из каталога"));
                            continue;
                        }
                        result.Recreated.Add(fieldName);
                    }
                    else
                        result.Existing.Add(fieldName);
                    // Labels are rewritten only when force is set.
                    if (force)
                        await UpdateDealUserFieldLabelsAsync(fieldName, info.Id, def);
                    // Runs for both kept and recreated fields. Because it reads the field list
                    // again, it works against the recreated field's new ID.
                    await FillDealUserFieldListsAsync(fieldName, def, dynamicItems);
                    // Mapping links each catalog key to the field name actually used on the
                    // portal.
                    result.Mapping[def.Key] = fieldName;
                    continue;
                }

                // Each creation failure is caught per field, so the remaining catalog entries are
                // still processed.
                try
                {
                    await CreateDealUserFieldAsync(fieldName, def, dynamicItems);
                    result.Created.Add(fieldName);
                    result.Mapping[def.Key] = fieldName;
                    _logger.DoLog($"Bitrix24: создано поле сделки {fieldName} ({def.Label})", Logger.Types.INFO);
                }
                catch (Exception ex)
                {
                    result.Failed.Add((fieldName, ex.Message));
                    _logger.DoLog("Bitrix24: не удалось создать поле сделки " + fieldName + ": " + ex.Message, Logger.Types.INFO);
                }
            }
            // The result sorts every catalog entry into Disabled, Skipped, Failed, Existing,
            // Recreated or Created. Manual is an extra flag that can overlap with any of these.
            return result;
        }
    }
}
