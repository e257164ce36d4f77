/*
 * Keeps a Bitrix24 portal's contact user fields in line with ContactFieldCatalog. It reads the
 * portal's field list, then creates, recreates or extends fields and relabels them, and it can
 * also check fields and the card section without changing anything. Every portal call runs inside
 * ExecuteWithTokenRefreshAsync, which supplies the token sent as the "auth" query parameter.
 * Form-encoded calls go through PostFormAsync and JSON calls through PostAsJsonAsync.
 * EnsureContactUserFieldsAsync reads the existing fields once, then decides for each catalog
 * definition whether it is disabled, manual, existing, to be recreated or to be created. After a
 * field is deleted or its list changes, InvalidateEnumerationCache is called so that later
 * enumeration reads see the portal's new state.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        /// <summary>POST готовой формы.
        /// При обновлении токена запрос отправляется заново.</summary>
        private async Task<JObject> PostFormAsync(string method, List<KeyValuePair<string, string>> form)
        {
            // The webhook URL is resolved once, outside the retried lambda, so a retry changes
            // only the token.
            string webhookUrl = await GetWebhookUrlAsync();

            string url = webhookUrl + method;

            return await ExecuteWithTokenRefreshAsync(async token =>
            {
                // The content is built inside the lambda because the using disposes it after
                // sending, so each attempt needs fresh content made from the same form list.
                using var content = new FormUrlEncodedContent(form);
                // The body is read as text whatever the HTTP status, and ParseResponse judges it
                // using the method name.
                string body = await (await _httpClient.PostAsync(url + "?auth=" + token, content)).Content.ReadAsStringAsync();
                return ParseResponse(body, method);
            });
        }

        /// <summary>ID пользовательских полей контакта по их имени
        /// (FIELD_NAME).</summary>
        public async Task<Dictionary<string, int>> GetContactUserFieldIdsAsync()
        {
            var info = await GetContactUserFieldsAsync();
            // Only the numeric ID is kept, keyed case-insensitively by FIELD_NAME: a field UF_X
            // with ID 42 becomes {"UF_X": 42}.
            return info.ToDictionary(kv => kv.Key, kv => kv.Value.Id, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Имя + тип + MULTIPLE пользовательских полей контакта:
        /// нужно знать, какие из них скалярные, а какие множественные.</summary>
        public async Task<Dictionary<string, ContactUserFieldInfo>> GetContactUserFieldsAsync()
        {
            // The dictionary lives outside the lambda, so a retried attempt rewrites the same keys
            // instead of adding duplicates.
            var result = new Dictionary<string, ContactUserFieldInfo>(StringComparer.OrdinalIgnoreCase);

            await ExecuteWithTokenRefreshAsync(async token =>
            {
                string webhookUrl = await GetWebhookUrlAsync();

                // The request sorts by FIELD_NAME ascending with an empty filter and no paging
                // parameter, so the result is whatever this one response holds.
                var response = await _httpClient.PostAsJsonAsync(webhookUrl + "crm.contact.userfield.list?auth=" + token, new
                {
                    order = new { FIELD_NAME = "ASC" },
                    filter = new Dictionary<string, string>()
                });

                var body = ParseResponse(await response.Content.ReadAsStringAsync(), "crm.contact.userfield.list");

                // If "result" is not an array, the dictionary stays empty and no error is raised
                // here.
                if (body["result"] is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        string name = item["FIELD_NAME"]?.ToString();

                        // Items without a name are skipped. When two names differ only in case,
                        // the later item wins.
                        if (string.IsNullOrEmpty(name))
                            continue;

                        // An item whose ID doesn't parse as an int is dropped. Multiple is true
                        // only for "Y" in any case; a missing value gives false.
                        if (int.TryParse(item["ID"]?.ToString(), out int id))
                            result[name] = new ContactUserFieldInfo
                            {
                                Id = id,
                                UserTypeId = item["USER_TYPE_ID"]?.ToString() ?? string.Empty,
                                Multiple = string.Equals(item["MULTIPLE"]?.ToString(), "Y", StringComparison.OrdinalIgnoreCase)
                            };
                    }
                }

                // The true only gives the lambda a return type; the data leaves through result.
                return true;
            });

            return result;
        }

        /// <summary>
        /// Гарантирует в Битриксе тот набор пользовательских полей контакта,
        /// который описан каталогом ContactFieldCatalog.
        ///
        /// Не создаются только поля, для которых в сопоставлении выбрано
        /// «Не использовать»; для остальных поле либо создаётся
        /// автоматически под собственным именем, либо в сопоставлении
        /// выбрано существующее поле.
        /// </summary>
        public async Task<FieldEnsureResult> EnsureContactUserFieldsAsync(Bitrix24Integration integration, Dictionary<string, string> branchItems = null, Dictionary<string, string> adChannelItems = null, bool force = false)
        {
            var result = new FieldEnsureResult();

            // Without a prefix no automatic names can be built, so an empty result comes back and
            // the portal is never touched.
            if (string.IsNullOrWhiteSpace(integration.Prefix))
            {
                _logger.DoLog("Bitrix24: не задан префикс инстанса - коды полей построить нельзя", Logger.Types.INFO);
                return result;
            }

            var existing = await GetContactUserFieldsAsync();
            _logger.DoLog($"Bitrix24: полей контактов на портале - {existing.Count}", Logger.Types.INFO);

            // Сопоставление из интеграции: ключ канона -> код поля,
            // в которое разрешено писать.
            var chosen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (integration.UserFieldCodes != null)
            {
                foreach (var (key, code) in integration.UserFieldCodes)
                {
                    // Codes rejected by IsWritableCode never enter chosen, so their definitions
                    // fall back to the automatic name below.
                    if (ContactFieldCatalog.IsWritableCode(code))
                        chosen[key] = code.Trim();
                }
            }

            foreach (var def in ContactFieldCatalog.All)
            {
                string auto = ContactFieldCatalog.BuildFieldName(integration.Prefix, def);

                // «Не использовать» - поле выключено и не создаётся.
                if (integration.UserFieldCodes != null
                    && integration.UserFieldCodes.TryGetValue(def.Key, out var pickedCode)
                    && ContactFieldCatalog.IsNoneCode(pickedCode))
                {
                    // A disabled key gets no Mapping entry, so nothing is written to it.
                    result.Disabled.Add(def.Key);
                    continue;
                }

                // A writable code chosen in the mapping beats the automatic name.
                string fieldName = chosen.TryGetValue(def.Key, out var picked)
                    ? picked
                    : auto;
                // The comparison ignores case, so choosing the automatic name by hand still counts
                // as automatic and may be created or recreated.
                bool manual = !string.Equals(fieldName, auto, StringComparison.OrdinalIgnoreCase);

                if (manual) result.Manual.Add(def.Key);

                // Проверка имени поля до обращения к порталу.
                string invalid = ContactFieldCatalog.ValidateFieldName(fieldName);

                if (invalid != null)
                {
                    // A skipped field ends up in neither Mapping nor Failed; only its reason is
                    // kept.
                    result.Skipped.Add((fieldName, invalid));
                    continue;
                }

                if (existing.TryGetValue(fieldName, out var info))
                {
                    if (!MatchesCatalog(info, def))
                    {
                        // Тип или множественность поля не совпадают с каталогом:
                        // выбранное в сопоставлении - просим выбрать другое,
                        // автоматическое - пересоздаётся.
                        string actual = "тип '" + info.UserTypeId + "', MULTIPLE=" + (info.Multiple ? "Y" : "N");
                        string expected = def.UserTypeId + ", MULTIPLE=" + (def.Multiple ? "Y" : "N");

                        // A manually chosen field is never deleted, because its data belongs to
                        // the user; the mismatch is reported as a failure instead.
                        if (manual)
                        {
                            result.Failed.Add((fieldName,
                                $"в сопоставлении выбрано поле с {actual}, а нужно {expected} - " +
                                "выберите другое поле или очистите сопоставление"));
                        }
                        else
                        {
                            // An automatic field with the wrong type is deleted and created anew
                            // under the same name, which loses any values stored in it.
                            bool recreated = await RecreateContactUserFieldAsync(fieldName, info.Id, def, branchItems, adChannelItems);

                            if (recreated)
                            {
                                result.Recreated.Add(fieldName);
                                result.Mapping[def.Key] = fieldName;
                            }
                            else
                            {
                                result.Failed.Add((fieldName,
                                    $"на портале поле имеет {actual}, а нужно {expected}, " +
                                    "и пересоздать его не удалось"));
                            }
                        }

                        continue;
                    }

                    result.Existing.Add(fieldName);
                    result.Mapping[def.Key] = fieldName;

                    // В список поля дописываются только недостающие значения.
                    await FillUserFieldListsAsync(fieldName, def, branchItems, adChannelItems);

                    // Подписи меняем только по явному запросу.
                    if (force)
                    {
                        // force only relabels fields that already exist and match; newly created
                        // fields get their labels at creation.
                        await UpdateContactUserFieldLabelsAsync(fieldName, info.Id, def);
                    }

                    continue;
                }

                // Выбранное в сопоставлении отсутствующее поле не создаётся.
                if (manual)
                {
                    // A missing field named in the mapping is not created, because its name was
                    // chosen by hand and not derived from the prefix.
                    result.Failed.Add((fieldName, "поля из сопоставления нет на портале - выберите существующее поле или очистите сопоставление"));
                    continue;
                }

                try
                {
                    // Each creation failure is caught, so one bad field doesn't stop the loop over
                    // the remaining definitions.
                    await CreateContactUserFieldAsync(fieldName, def, branchItems, adChannelItems);
                    result.Created.Add(fieldName);
                    result.Mapping[def.Key] = fieldName;
                }
                catch (Exception ex)
                {
                    _logger.DoLog("Bitrix24: не удалось создать поле " + fieldName + ": " + ex.Message, Logger.Types.INFO);
                    result.Failed.Add((fieldName, ex.Message));
                }
            }

            // The summary counts one line per category; Manual overlaps the others because it is
            // added before the outcome is known.
            _logger.DoLog(
                $"Bitrix24: поля IDENT {integration.Prefix} - создано {result.Created.Count}, " +
                $"уже было {result.Existing.Count}, пересоздано {result.Recreated.Count}, " +
                $"из сопоставления {result.Manual.Count}, " +
                $"выключено {result.Disabled.Count}, " +
                $"пропущено {result.Skipped.Count}, ошибок {result.Failed.Count}",
                Logger.Types.INFO);

            // Only skipped fields are logged one by one here. Failed reasons go back to the caller
            // in result.
            foreach (var (field, reason) in result.Skipped)
                _logger.DoLog("Bitrix24: поле " + field + " пропущено - " + reason, Logger.Types.INFO);

            return result;
        }

        private static bool MatchesCatalog(ContactUserFieldInfo info, ContactFieldDef def)
        {
            // Compares the portal's user type and MULTIPLE flag against the definition, as judged
            // by the catalog.
            return ContactFieldCatalog.MatchesPortalType(info.UserTypeId, info.Multiple, def);
        }

        /// <summary>
        /// Проверка наличия полей и раздела карточки на портале без внесения
        /// изменений. Ошибки сети и прав не превращаются в ложные
        /// «отсутствует»: при сбое проверка пропускается.
        /// </summary>
        public async Task<FieldPresenceReport> CheckContactFieldsPresenceAsync(Bitrix24Integration integration, IReadOnlyDictionary<string, string> mappingOverride = null)
        {
            var report = new FieldPresenceReport();

            // With no prefix the report stays empty, so nothing is flagged as missing.
            if (string.IsNullOrWhiteSpace(integration.Prefix))
                return report;

            var prefix = integration.Prefix;

            // Maps each catalog key to its automatic code; it is indexed by def.Key below, so it
            // must cover every key in All.
            var expected = ContactFieldCatalog.BuildFieldCodes(prefix);
            // An override replaces the stored mapping as a whole and is not merged key by key.
            var mapping = mappingOverride ?? integration.UserFieldCodes;

            Dictionary<string, ContactUserFieldInfo> existing;

            // Any failure reading the fields returns the empty report, so a network or rights
            // error can't look like missing fields.
            try { existing = await GetContactUserFieldsAsync(); }
            catch { return report; }

            foreach (var def in ContactFieldCatalog.All)
            {
                string code = null;

                // A null mapping value leaves code null.
                if (mapping != null && mapping.TryGetValue(def.Key, out var value))
                    code = value?.Trim();

                // «Не использовать» выбрали сами - поле отсутствует осознанно.
                if (ContactFieldCatalog.IsNoneCode(code)) continue;

                // If code is still empty after this, the key counts as missing below.
                if (ContactFieldCatalog.IsAutoCode(code))
                    code = expected[def.Key];

                if (string.IsNullOrEmpty(code) || !existing.TryGetValue(code, out var info))
                {
                    report.MissingKeys.Add(def.Key);
                    continue;
                }

                // Если в сопоставлении указано поле с другим типом или
                // множественностью - запись в него обнаруживается только при
                // попытке добавить данные.
                bool manual = mapping != null
                    && mapping.TryGetValue(def.Key, out var writable)
                    && ContactFieldCatalog.IsWritableCode(writable)
                    && !string.Equals(writable?.Trim(), expected[def.Key], StringComparison.OrdinalIgnoreCase);

                // Only a manually chosen field whose type or multiplicity differs is flagged. A
                // mismatched automatic field is not, since EnsureContactUserFieldsAsync recreates
                // it.
                if (manual && !MatchesCatalog(info, def))
                    report.UnresolvedManualKeys.Add(def.Key);
            }

            try
            {
                // The section is found by a name built from the prefix, compared
                // case-insensitively among the sections of card type "C".
                string sectionName = ContactFieldCatalog.BuildSectionName(prefix);
                var sections = await GetCardSectionsAsync("C");
                var section = sections.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));

                if (section == null)
                {
                    // When the whole section is absent, the per-field section check is not run.
                    report.SectionMissing = true;
                }
                else
                {
                    var inSection = new HashSet<string>(section.Elements.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);

                    foreach (var def in ContactFieldCatalog.All)
                    {
                        // Code is resolved the same way as in the first loop, so both loops judge
                        // the same field names.
                        string code = null;

                        if (mapping != null && mapping.TryGetValue(def.Key, out var value))
                            code = value?.Trim();

                        if (ContactFieldCatalog.IsNoneCode(code))
                            continue;

                        if (ContactFieldCatalog.IsAutoCode(code))
                            code = expected[def.Key];

                        // Отсутствующие на портале поля уже учтены выше.
                        if (string.IsNullOrEmpty(code) || !existing.ContainsKey(code))
                            continue;

                        // A field that exists on the portal but is not among the section's
                        // elements is reported by its code.
                        if (!inSection.Contains(code))
                            report.SectionMissingFields.Add(code);
                    }
                }
            }
            catch { /* при сбое чтения разделов проверка раздела пропускается */ }

            return report;
        }

        /// <summary>
        /// Ремонт раздела карточки контакта без прогона сопоставления полей.
        /// </summary>
        public async Task<bool> RepairContactCardSectionAsync(Bitrix24Integration integration, IReadOnlyDictionary<string, string> mapping)
        {
            string prefix = integration.Prefix;
            string title = ContactFieldCatalog.BuildSectionTitle(prefix);
            string name = ContactFieldCatalog.BuildSectionName(prefix);
            var expected = ContactFieldCatalog.BuildFieldCodes(prefix);

            _logger.DoLog("Bitrix24: точечный ремонт секции '" + title + "'", Logger.Types.INFO);

            // The mapping must not be null, since ToDictionary throws on a null source. Keys
            // differing only in case make ToDictionary throw, because the copy is
            // case-insensitive.
            bool ok = await EnsureContactCardSectionAsync(integration, mapping.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase));
            return ok;
        }

        /// <summary>
        /// Удаляет поле и создаёт его заново под тем же именем со списком
        /// значений. Вызывается только для служебных полей, которые в
        /// сопоставлении не выбраны. Введённые в старое поле данные теряются.
        /// </summary>
        private async Task<bool> RecreateContactUserFieldAsync(string fieldName, int fieldId, ContactFieldDef def, Dictionary<string, string> branchItems, Dictionary<string, string> adChannelItems)
        {
            try
            {
                _logger.DoLog($"Bitrix24: поле {fieldName} на портале не соответствует каталогу - " +
                    $"пересоздаю как {def.UserTypeId}, MULTIPLE={(def.Multiple ? "Y" : "N")}. " +
                    "ВРУЧНУЙ ВВОД В ЭТОМ ПОЛЕ ПОТЕРЯЕТСЯ.", Logger.Types.INFO);

                // The delete comes first because the field is recreated under the same name. If
                // creation then throws, the field stays absent and false is returned, and a later
                // ensure run takes the create path.
                await DeleteContactUserFieldAsync(fieldId);
                // The cache is cleared right after the delete, so list items of the removed field
                // are no longer served from it.
                InvalidateEnumerationCache();

                await CreateContactUserFieldAsync(fieldName, def, branchItems, adChannelItems);

                _logger.DoLog($"Bitrix24: поле {fieldName} пересоздано (старый ID {fieldId} удалён)", Logger.Types.INFO);
                return true;
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24: не удалось пересоздать поле " + fieldName + ": " + ex.Message, Logger.Types.INFO);
                return false;
            }
        }

        private async Task DeleteContactUserFieldAsync(int fieldId)
        {
            var form = new List<KeyValuePair<string, string>>
            {
                new("id", fieldId.ToString())
            };

            await PostFormAsync("crm.contact.userfield.delete", form);
        }

        private async Task CreateContactUserFieldAsync(string fieldName, ContactFieldDef def, Dictionary<string, string> branchItems, Dictionary<string, string> adChannelItems)
        {
            // The same label fills the edit, list column and filter captions. Fields are created
            // as non-mandatory and shown in the filter.
            var form = new List<KeyValuePair<string, string>>
            {
                new("FIELD_NAME",        fieldName),
                new("USER_TYPE_ID",      def.UserTypeId),
                new("EDIT_FORM_LABEL",    def.Label),
                new("LIST_COLUMN_LABEL",  def.Label),
                new("LIST_FILTER_LABEL",  def.Label),
                new("HELP_MESSAGE",       ContactFieldCatalog.DescriptionOf(def.Key)),
                new("MULTIPLE",          def.Multiple ? "Y" : "N"),
                new("MANDATORY",         "N"),
                new("SHOW_FILTER",       "Y"),
                new("SORT",              def.Sort.ToString())
            };

            if (def.Settings != null)
            {
                // Each setting becomes a SETTINGS[name] form key.
                foreach (var (name, value) in def.Settings)
                    form.Add(new KeyValuePair<string, string>("SETTINGS[" + name + "]", value));
            }

            var items = ResolveEnumItems(def, branchItems, adChannelItems);

            // List items get SORT values 100, 200, 300 and so on in list order; three items give
            // 100, 200 and 300.
            for (int i = 0; i < items.Count; i++)
            {
                form.Add(new KeyValuePair<string, string>($"LIST[{i}][VALUE]", items[i].Value));
                form.Add(new KeyValuePair<string, string>($"LIST[{i}][XML_ID]", items[i].XmlId));
                form.Add(new KeyValuePair<string, string>($"LIST[{i}][SORT]", ((i + 1) * 100).ToString()));
            }

            var body = await PostFormAsync("crm.contact.userfield.add", form);

            // A missing result reads as 0 and raises an exception, which the create or recreate
            // caller catches and records.
            int id = body["result"]?.Value<int>() ?? 0;
            if (id <= 0)
                throw new Exception("портал не вернул ID созданного поля");
        }

        /// <summary>Набор значений списка: либо переданный вызывающим
        /// (филиалы и каналы рекламы), либо из каталога.</summary>
        private static List<ContactFieldEnumItem> ResolveEnumItems(
            ContactFieldDef def,
            Dictionary<string, string> branchItems,
            Dictionary<string, string> adChannelItems)
        {
            var items = new List<ContactFieldEnumItem>();

            // Only the BRANCH and AD_CHANNEL keys take items from the caller; every other key uses
            // the catalog.
            var source = def.Key switch
            {
                "BRANCH" => branchItems,
                "AD_CHANNEL" => adChannelItems,
                _ => null
            };

            // A dictionary the caller passes wins even when it is empty, which gives an empty
            // list. The catalog is used only when it is null. Each key is the item text and each
            // value its XML_ID.
            if (source != null)
            {
                foreach (var (value, xmlId) in source)
                    items.Add(new ContactFieldEnumItem { Value = value, XmlId = xmlId });
            }
            else if (def.EnumItems != null)
            {
                items.AddRange(def.EnumItems);
            }

            return items;
        }

        /// <summary>
        /// Вписывает в список поля недостающие значения. Существующие значения
        /// уходят вместе с новыми со своими ID. Если все значения уже есть
        /// в поле, сохранение не идёт.
        /// </summary>
        private async Task FillUserFieldListsAsync(string fieldName, ContactFieldDef def, Dictionary<string, string> branchItems, Dictionary<string, string> adChannelItems)
        {
            var items = ResolveEnumItems(def, branchItems, adChannelItems);
            // With no items to place, no portal call is made.
            if (items.Count == 0) return;

            try
            {
                string baseUrl = await GetWebhookUrlAsync();

                // The field list is fetched again just to get the ID. If the name is absent the
                // indexer throws, and the catch below logs it.
                var fieldIds = await GetContactUserFieldIdsAsync();
                int fieldId = fieldIds[fieldName];

                var existing = await GetEnumerationItemsAsync(fieldName);

                // Matching uses TextNormalize.SameName, not exact equality, so values that it
                // treats as the same name are not added twice.
                var missing = items
                    .Where(i => !existing.Any(e => TextNormalize.SameName(e.Value, i.Value)))
                    .ToList();

                // Значения, которых больше нет в каталоге, не удаляются: это
                // обнулило бы поле у контактов и сделок, где они выбраны.
                var stale = existing
                    .Where(i => !string.IsNullOrEmpty(i.Value)
                        && !items.Any(x => TextNormalize.SameName(x.Value, i.Value)))
                    .Select(i => i.Value)
                    .ToList();

                // The warning key combines the field name with "|stale", separating it from other
                // list warnings for the same field.
                if (stale.Count > 0)
                {
                    WarnListMissOnce(fieldName + "|stale",
                        $"Bitrix24: в поле {fieldName} остались значения, которых больше нет в IDENT " +
                        $"({stale.Count}): {string.Join(", ", stale)}. Удалять их программа не будет - " +
                        $"это обнулит поле у контактов, которые их используют. Уберите их на портале вручную.");
                }

                // The stale warning has already been issued even when nothing new needs saving.
                if (missing.Count == 0) return;

                var payload = new List<Dictionary<string, string>>();

                // У существующих значений id сохраняется - иначе значения,
                // записанные на них (контакты, сделки), останутся у удалённых.
                payload.AddRange(existing
                    .Where(i => !string.IsNullOrEmpty(i.Id))
                    .Select(i => new Dictionary<string, string>
                    {
                        ["ID"] = i.Id,
                        ["VALUE"] = i.Value,
                        ["SORT"] = i.Sort.ToString()
                    }));

                // New values continue after the existing count, not after the largest existing
                // SORT: with 3 existing values, new ones get 400, 500 and so on.
                int sort = (existing.Count + 1) * 100;

                foreach (var item in missing)
                {
                    payload.Add(new Dictionary<string, string> { ["VALUE"] = item.Value, ["XML_ID"] = item.XmlId, ["SORT"] = sort.ToString() });
                    sort += 100;
                }

                // The whole list goes in one update, existing values with their IDs followed by
                // the new ones without an ID.
                await ExecuteWithTokenRefreshAsync(async token =>
                {
                    var response = await _httpClient.PostAsJsonAsync(baseUrl + "crm.contact.userfield.update?auth=" + token, new { id = fieldId, fields = new { LIST = payload } });

                    ParseResponse(await response.Content.ReadAsStringAsync(), "crm.contact.userfield.update");
                    return true;
                });

                // The cache is cleared so that the next enumeration read includes the values just
                // added.
                InvalidateEnumerationCache();

                _logger.DoLog("Bitrix24: в поле " + fieldName + " добавлены значения: " + string.Join(", ", missing.Select(i => i.Value)), Logger.Types.INFO);
            }
            catch (Exception ex)
            {
                // Errors are only logged. The caller still counts the field as existing and keeps
                // its mapping.
                _logger.DoLog("Bitrix24: не удалось обновить значения поля " + fieldName + ": " + ex.Message, Logger.Types.INFO);
            }
        }

        public async Task UpdateContactUserFieldLabelsAsync(string fieldName, int fieldId, ContactFieldDef def)
        {
            try
            {
                // The description comes from the catalog by key, the same source used for
                // HELP_MESSAGE at creation.
                string description = ContactFieldCatalog.DescriptionOf(def.Key);

                await ExecuteWithTokenRefreshAsync(async token =>
                {
                    // Here the URL is resolved inside the lambda, so every attempt reads it again.
                    string baseUrl = await GetWebhookUrlAsync();

                    var response = await _httpClient.PostAsJsonAsync(baseUrl + "crm.contact.userfield.update?auth=" + token, new
                    {
                        id = fieldId,
                        fields = new
                        {
                            EDIT_FORM_LABEL = def.Label,
                            LIST_COLUMN_LABEL = def.Label,
                            LIST_FILTER_LABEL = def.Label,
                            HELP_MESSAGE = description
                        }
                    });

                    ParseResponse(await response.Content.ReadAsStringAsync(), "crm.contact.userfield.update");
                    return true;
                });
            }
            catch (Exception ex)
            {
                // A relabel failure is only logged, so the ensure run continues with the next
                // field.
                _logger.DoLog("Bitrix24: не удалось обновить описание поля " + fieldName + ": " + ex.Message, Logger.Types.INFO);
            }
        }
    }
}
