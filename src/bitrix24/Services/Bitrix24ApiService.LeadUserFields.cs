/*
 * Manages lead user fields and the lead card layout on a Bitrix24 portal, as part of the partial
 * Bitrix24ApiService. EnsureLeadUserFieldsAsync and EnsureReceptionLeadUserFieldsAsync each read
 * the portal's lead UF fields once through GetLeadUserFieldsAsync. For every catalog entry they
 * pick a field name, either from the manual mapping or built from the prefix. An existing field is
 * checked and has its enumeration topped up by FillLeadUserFieldListsAsync; a missing one is
 * created by CreateLeadUserFieldAsync, and both paths take their options from
 * ResolveLeadEnumItems. EnsureLeadCardSectionForTypeAsync rewrites a lead card layout and then
 * re-reads it to check the result. Enumeration lists are cached per field code in _leadEnumCache,
 * and FillLeadUserFieldListsAsync drops an entry after it writes that field.
 */
using PriteNix.bitrix24.Models;
using Logger = PriteNix.Logger;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.ident;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Json;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        /// <summary>
        /// Ставит секцию <paramref name="sectionName"/> в карточку лида типа
        /// <paramref name="leadCustomerType"/> и <b>сохраняет</b> остальные секции.
        ///
        ///  - наша секция собирается заново из <paramref name="elements"/>;
        ///  - наши поля из чужих секций переносятся в неё (и сам переезд пишется
        ///    в лог, чтобы было видно, что куда легло);
        ///  - остальные элементы остаются в своих секциях КАК ЕСТЬ.
        ///
        /// Разметка берётся с портала; если её прочитать не удалось, за основу
        /// берётся образец <paramref name="template"/>.
        /// Возвращает разметку, перечитанную после записи (null, если проверить не удалось).
        /// </summary>
        private async Task<(bool Ok, List<CardSection>? Sections)> EnsureLeadCardSectionForTypeAsync(
            int leadCustomerType,
            string sectionName,
            string sectionTitle,
            HashSet<string> ourCodes,
            List<string> elements,
            List<CardSection>? template,
            Dictionary<string, string>?     fieldCodes,
            IReadOnlyList<ContactFieldDef>? catalog)
        {
            // Starts as null so that a failed read below falls through to the template branch
            // instead of aborting.
            List<CardSection>? current = null;
            try
            {
                // Any exception from the read is only logged, and the card is then treated as
                // having no layout.
                current = await GetLeadCardSectionsCoreAsync(leadCustomerType);
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24: карточка лида (leadCustomerType={leadCustomerType}): " +
                              $"разметка не прочитана ({ex.Message}) - " +
                              "создаю её заново по образцу настроенной карточки", Logger.Types.INFO);
            }

            // An empty layout is handled like an unreadable one. For example, if the portal
            // returns zero sections, the template is used as the base.
            if (current is { Count: 0 })
            {
                current = null;
            }

            if (current == null)
            {
                // With neither a portal layout nor a template there is nothing to keep, so the
                // method returns (false, null) without posting anything.
                if (template == null)
                {
                    _logger.DoLog($"Bitrix24: карточка лида (leadCustomerType={leadCustomerType}): " +
                                  "разметку создать не на чем - нет ни одной прочитанной карточки для образца", Logger.Types.INFO);
                    return (false, null);
                }

                // Портал не отдал своей разметки - берём образец
                current = template;
            }

            // others receives a filtered copy of every section except ours. moved lists our codes
            // that were found in other sections, and is used only for logging.
            List<CardSection> others = new();
            List<string> moved = new();
            foreach (CardSection section in current)
            {
                // Any existing section with our name (matched ignoring case) is dropped whole. It
                // is rebuilt later from elements alone, so anything it held that is not in
                // elements is not written back.
                if (string.Equals(section.Name, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Builds a new section object rather than editing the one that was read. Because
                // of this, current (which may be the template) keeps its original contents, and
                // current.Count is still valid for the check after the write.
                CardSection keep = new()
                {
                    Name = section.Name,
                    Title = section.Title,
                };

                foreach (CardElement element in section.Elements)
                {
                    // Matching follows the comparer of ourCodes. For example, UF_X found in
                    // section 'main' is left out of 'main' and recorded as "UF_X (из 'main')". It
                    // reappears only if UF_X is listed in elements.
                    if (ourCodes.Contains(element.Name))
                    {
                        moved.Add($"{element.Name} (из '{section.Name}')");
                        continue;
                    }

                    keep.Elements.Add(element);
                }

                // A section is kept even if removing our fields left it with no elements.
                others.Add(keep);
            }

            // Из образца остаются только чужие секции, наша ставится из кода
            List<KeyValuePair<string, string>> form = new()
            {
                new KeyValuePair<string, string>("scope", "C"),
                new KeyValuePair<string, string>("extras[leadCustomerType]", leadCustomerType.ToString()),
            };

            // Other sections are posted as indexes 0 to others.Count-1 in their original order,
            // and each element keeps its own OptionFlags. The form is flat key/value pairs with
            // bracketed indexes, one group per section and per element.
            for (int i = 0; i < others.Count; i++)
            {
                form.Add(new KeyValuePair<string, string>($"data[{i}][name]", others[i].Name));
                form.Add(new KeyValuePair<string, string>($"data[{i}][title]", others[i].Title));
                form.Add(new KeyValuePair<string, string>($"data[{i}][type]", "section"));

                for (int j = 0; j < others[i].Elements.Count; j++)
                {
                    form.Add(new KeyValuePair<string, string>($"data[{i}][elements][{j}][name]", others[i].Elements[j].Name));
                    form.Add(new KeyValuePair<string, string>($"data[{i}][elements][{j}][optionFlags]", others[i].Elements[j].OptionFlags));
                }
            }

            // Our section always goes last, at index others.Count. For example, with three kept
            // sections it is posted as data[3].
            int si = others.Count;
            form.Add(new KeyValuePair<string, string>($"data[{si}][name]", sectionName));
            form.Add(new KeyValuePair<string, string>($"data[{si}][title]", sectionTitle));
            form.Add(new KeyValuePair<string, string>($"data[{si}][type]", "section"));

            // Our elements are written in the order of the list, each with optionFlags "0".
            for (int e = 0; e < elements.Count; e++)
            {
                form.Add(new KeyValuePair<string, string>($"data[{si}][elements][{e}][name]", elements[e]));
                form.Add(new KeyValuePair<string, string>($"data[{si}][elements][{e}][optionFlags]", "0"));
            }

            try
            {
                // If the post fails, the error is logged and the method returns (false, null), so
                // the caller gets no layout back.
                await PostFormAsync("crm.lead.details.configuration.set", form);
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24: не удалось создать группу '{sectionTitle}' " +
                              $"в карточке лида (leadCustomerType={leadCustomerType}): {ex.Message}", Logger.Types.INFO);
                return (false, null);
            }

            // configuration.set на Bitrix24 это стирание всей разметки и запись
            // присланного: прислали не те секции или не тем ключом - и карточка
            // осталась без полей, а ответ при этом был "success". Поэтому
            // результат перечитываем и сверяем.
            List<CardSection> after;
            try
            {
                // If the re-read fails, the result is (true, null): the write was accepted but
                // could not be checked.
                after = await GetLeadCardSectionsCoreAsync(leadCustomerType);
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24: карточка лида (leadCustomerType={leadCustomerType}): " +
                              $"не удалось проверить результат set: {ex.Message}", Logger.Types.INFO);
                return (true, null);
            }

            // Looks for our section by name, ignoring case, in the layout as the portal now
            // reports it.
            CardSection? created = after.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));

            // The baseline is current, which includes our old section if there was one. For
            // example, 4 sections before (ours among them) and 4 after gives no warning, while 4
            // before and 3 after does. Even after a warning the method still returns (true,
            // after).
            if (created == null || after.Count < current.Count)
            {
                _logger.DoLog($"Bitrix24: ВНИМАНИЕ! после настройки карточки лида (leadCustomerType={leadCustomerType}) " +
                              $"секций стало {after.Count} (было {current.Count}), " +
                              $"наша секция '{sectionTitle}': {(created == null ? "не найдена" : "на месте")} - " +
                              "проверьте вёрстку карточки лида", Logger.Types.INFO);
            }

            _logger.DoLog($"Bitrix24: группа полей '{sectionTitle}' настроена в карточке лида " +
                          $"(leadCustomerType={leadCustomerType}): {elements.Count} полей; " +
                          $"чужих секций сохранено: {others.Count}; " +
                          $"перенесено наших полей из других секций: {moved.Count}", Logger.Types.INFO);
            // The list of moved fields is logged only when at least one field changed section.
            if (moved.Count > 0)
            {
                _logger.DoLog($"Bitrix24: перенесены в '{sectionTitle}': {string.Join("; ", moved)}", Logger.Types.INFO);
            }

            // Returns the layout as re-read from the portal, not the one that was posted.
            return (true, after);
        }

        /// <summary>
        /// Позиция, по которой поле лида стоит в карточке: Sort его определения
        /// в каталоге, а если поле не найдено - int.MaxValue.
        /// </summary>
        private static int LeadSortOf(
            string code,
            Dictionary<string, string>     fieldCodes,
            IReadOnlyList<ContactFieldDef> catalog)
        {
            // Works as a reverse lookup, from a portal code back to its catalog key.
            // FirstOrDefault on a dictionary gives a default pair whose Key is null when nothing
            // matches, which is why "?? string.Empty" is needed. For example, a value "UF_CRM_X"
            // stored under key "phone" gives "phone".
            string key = fieldCodes.FirstOrDefault(kv => string.Equals(kv.Value, code, StringComparison.OrdinalIgnoreCase)).Key ?? string.Empty;
            if (string.IsNullOrEmpty(key))
            {
                // A code missing from fieldCodes gets int.MaxValue, so it comes after every
                // catalog field when sorting in ascending order.
                return int.MaxValue;
            }

            ContactFieldDef? def = catalog.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
            // A key with no catalog definition also gets int.MaxValue.
            return def?.Sort ?? int.MaxValue;
        }

        /// <summary>
        /// Имена и тип всех UF-полей лида на портале.
        /// </summary>
        public async Task<Dictionary<string, ContactUserFieldInfo>> GetLeadUserFieldsAsync()
        {
            // The dictionary is keyed by FIELD_NAME ignoring case, so callers can look up field
            // codes without matching their exact case.
            Dictionary<string, ContactUserFieldInfo> result = new(StringComparer.OrdinalIgnoreCase);

            // The lambda fills result itself. The boolean it returns does not carry the data.
            await ExecuteWithTokenRefreshAsync(async token =>
            {
                string url = await GetWebhookUrlAsync();

                // Asks for all lead user fields, ordered by SORT ascending, with an empty filter.
                HttpResponseMessage response = await _httpClient.PostAsJsonAsync($"{url}crm.lead.userfield.list?auth={token}",
                                                                                 new { order = new { SORT = "ASC" }, filter = new Dictionary<string, string>() });
                JObject json = ParseResponse(await response.Content.ReadAsStringAsync(), "crm.lead.userfield.list");
                // If "result" is missing or is not an array, the method returns an empty
                // dictionary.
                JArray? items = json["result"] as JArray;
                if (items != null)
                {
                    foreach (JToken item in items)
                    {
                        // Entries without a FIELD_NAME cannot be looked up, so they are skipped.
                        string? name = item["FIELD_NAME"]?.ToString();
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        // Entries whose ID is not an integer are skipped without a log message. If
                        // a name repeats, the last entry wins. Multiple is true only for "Y", in
                        // any case.
                        if (int.TryParse(item["ID"]?.ToString(), out int id))
                            result[name] = new ContactUserFieldInfo
                            {
                                Id = id,
                                UserTypeId = item["USER_TYPE_ID"]?.ToString() ?? string.Empty,
                                Multiple = string.Equals(item["MULTIPLE"]?.ToString(), "Y", StringComparison.OrdinalIgnoreCase),
                            };
                    }
                }

                return true;
            });

            return result;
        }

        /// <summary>
        /// Делает у полей лида то, что делает EnsureContactUserFields для контакта:
        /// создаёт отсутствующие с правильной разметкой и залечивает перечисления
        /// тем, чего в них не хватает. Ничего не удаляет и типы не меняет - зависимые
        /// автоматизации и сведённые данные они обнуляют молча.
        /// </summary>
        /// <param name="dynamicItems">
        /// Код поля из каталога -> (опция, её XML_ID) для списков, состав которых
        /// задаётся не каталогом.
        /// </param>
        public async Task<FieldEnsureResult> EnsureLeadUserFieldsAsync(
            Bitrix24Integration integration,
            Dictionary<string, Dictionary<string, string>>? dynamicItems = null,
            bool force = false)
        {
            // result collects each catalog entry's outcome: Created, Existing, Disabled, Manual,
            // Skipped, Failed, plus Mapping from catalog key to the field name in use.
            FieldEnsureResult result = new();

            // Automatic field names are built from the prefix. Without one the method returns an
            // empty result and makes no portal calls.
            if (string.IsNullOrWhiteSpace(integration.Prefix))
            {
                _logger.DoLog("Bitrix24: не задан префикс инстанса - коды полей лида построить нельзя", Logger.Types.INFO);
                return result;
            }

            // The portal field list is read once and then used for every catalog entry in the
            // loop.
            Dictionary<string, ContactUserFieldInfo> existing = await GetLeadUserFieldsAsync();
            _logger.DoLog($"Bitrix24: полей лидов на портале - {existing.Count}", Logger.Types.INFO);

            // chosen keeps only manual codes that pass IsWritableCode, trimmed of spaces. Keys are
            // matched ignoring case.
            Dictionary<string, string?> chosen = new(StringComparer.OrdinalIgnoreCase);
            if (integration.LeadUserFieldCodes != null)
            {
                foreach ((string key, string? code) in integration.LeadUserFieldCodes)
                {
                    if (LeadFieldCatalog.IsWritableCode(code))
                    {
                        chosen[key] = code!.Trim();
                    }
                }
            }

            foreach (ContactFieldDef def in LeadFieldCatalog.All)
            {
                // The automatic name is needed even for mapped entries, to tell whether the manual
                // code really differs from it.
                string auto = LeadFieldCatalog.BuildFieldName(integration.Prefix, def);

                // An explicit "none" marker turns the field off. It is recorded in Disabled, gets
                // no Mapping entry, and nothing is created.
                if (integration.LeadUserFieldCodes != null
                    && integration.LeadUserFieldCodes.TryGetValue(def.Key, out string? marker)
                    && LeadFieldCatalog.IsNoneCode(marker))
                {
                    result.Disabled.Add(def.Key);
                    continue;
                }

                // A manual code takes priority over the automatic name.
                string fieldName = chosen.TryGetValue(def.Key, out string? name) ? name! : auto;
                // A manual code equal to the automatic name (ignoring case) does not count as
                // manual. For example, mapping a key to exactly the prefix-built name still lets
                // the field be created if it is missing.
                bool isManual = !string.Equals(fieldName, auto, StringComparison.OrdinalIgnoreCase);
                if (isManual)
                {
                    result.Manual.Add(def.Key);
                }

                // ValidateFieldName returns a reason, or null when the name is acceptable. A
                // rejected name goes to Skipped with that reason and is neither looked up nor
                // created.
                string? certificate = LeadFieldCatalog.ValidateFieldName(fieldName);
                if (certificate != null)
                {
                    result.Skipped.Add((fieldName, certificate));
                    continue;
                }

                if (existing.TryGetValue(fieldName, out ContactUserFieldInfo? info))
                {
                    // A portal field that MatchesCatalog rejects goes to Failed with its actual
                    // and required USER_TYPE_ID and MULTIPLE values. It gets no Mapping entry and
                    // is left unchanged.
                    if (!MatchesCatalog(info, def))
                    {
                        string was = $"тип '{info.UserTypeId}', MULTIPLE={(info.Multiple ? "Y" : "N")}";
                        string ask = $"{def.UserTypeId}, MULTIPLE={(def.Multiple ? "Y" : "N")}";
                        result.Failed.Add((fieldName, $"на портале {was}, нужно {ask} - пересоздайте вручную"));
                        continue;
                    }

                    // A matching field is counted as existing and mapped, and then only new
                    // enumeration options are added to it.
                    result.Existing.Add(fieldName);
                    result.Mapping[def.Key] = fieldName;

                    await FillLeadUserFieldListsAsync(fieldName, def, dynamicItems);
                    continue;
                }

                // Поле из ручного сопоставления не создаём: раз его нет на
                // портале, скорее всего в сопоставлении опечатка.
                if (isManual)
                {
                    result.Failed.Add((fieldName, "поля из сопоставления нет на портале - очистите сопоставление"));
                    continue;
                }

                try
                {
                    // Help text comes from the lead catalog's DescriptionOf. Mapping is set only
                    // after a successful add, and a failure affects only this entry before the
                    // loop moves on.
                    await CreateLeadUserFieldAsync(fieldName, def, dynamicItems, LeadFieldCatalog.DescriptionOf);
                    result.Created.Add(fieldName);
                    result.Mapping[def.Key] = fieldName;
                }
                catch (Exception ex)
                {
                    _logger.DoLog($"Bitrix24: не удалось создать поле лида {fieldName}: {ex.Message}", Logger.Types.INFO);
                    result.Failed.Add((fieldName, ex.Message));
                }
            }

            // The summary counts only created, existing and disabled fields; skipped and failed
            // ones are in the returned result.
            _logger.DoLog($"Bitrix24: поля лида IDENT {integration.Prefix} - создано {result.Created.Count}, " +
                          $"уже было {result.Existing.Count}, выключено {result.Disabled.Count}", Logger.Types.INFO);
            return result;
        }

        /// <summary>
        /// То же для полей лида приёма: каталог и сопоставление берутся свои,
        /// поля создаются и долечиваются так же, как у обычного лида.
        /// </summary>
        public async Task<FieldEnsureResult> EnsureReceptionLeadUserFieldsAsync(
            Bitrix24Integration integration,
            Dictionary<string, Dictionary<string, string>>? dynamicItems = null,
            bool force = false)
        {
            // Follows the same steps as EnsureLeadUserFieldsAsync, but takes its mapping from
            // ReceptionLeadUserFieldCodes and its definitions from ReceptionLeadFieldCatalog. It
            // checks against the same portal lead field list.
            FieldEnsureResult result = new();

            if (string.IsNullOrWhiteSpace(integration.Prefix))
            {
                _logger.DoLog("Bitrix24: не задан префикс инстанса - коды полей лида приёма построить нельзя", Logger.Types.INFO);
                return result;
            }

            Dictionary<string, ContactUserFieldInfo> existing = await GetLeadUserFieldsAsync();
            _logger.DoLog($"Bitrix24: полей лидов на портале - {existing.Count}", Logger.Types.INFO);

            // Only reception mapping codes that ReceptionLeadFieldCatalog accepts as writable are
            // used, trimmed.
            Dictionary<string, string?> chosen = new(StringComparer.OrdinalIgnoreCase);
            if (integration.ReceptionLeadUserFieldCodes != null)
            {
                foreach ((string key, string? code) in integration.ReceptionLeadUserFieldCodes)
                {
                    if (ReceptionLeadFieldCatalog.IsWritableCode(code))
                    {
                        chosen[key] = code!.Trim();
                    }
                }
            }

            foreach (ContactFieldDef def in ReceptionLeadFieldCatalog.All)
            {
                string auto = ReceptionLeadFieldCatalog.BuildFieldName(integration.Prefix, def);

                // A "none" marker in the reception mapping turns the entry off, in the same way as
                // for the ordinary lead.
                if (integration.ReceptionLeadUserFieldCodes != null
                    && integration.ReceptionLeadUserFieldCodes.TryGetValue(def.Key, out string? marker)
                    && ReceptionLeadFieldCatalog.IsNoneCode(marker))
                {
                    result.Disabled.Add(def.Key);
                    continue;
                }

                string fieldName = chosen.TryGetValue(def.Key, out string? name) ? name! : auto;
                bool isManual = !string.Equals(fieldName, auto, StringComparison.OrdinalIgnoreCase);
                if (isManual)
                {
                    result.Manual.Add(def.Key);
                }

                // Field names are validated by the reception catalog's rules. A rejected name goes
                // to Skipped.
                string? invalid = ReceptionLeadFieldCatalog.ValidateFieldName(fieldName);
                if (invalid != null)
                {
                    result.Skipped.Add((fieldName, invalid));
                    continue;
                }

                if (existing.TryGetValue(fieldName, out ContactUserFieldInfo? info))
                {
                    if (!MatchesCatalog(info, def))
                    {
                        string was = $"тип '{info.UserTypeId}', MULTIPLE={(info.Multiple ? "Y" : "N")}";
                        string ask = $"{def.UserTypeId}, MULTIPLE={(def.Multiple ? "Y" : "N")}";
                        result.Failed.Add((fieldName, $"на портале {was}, нужно {ask} - пересоздайте вручную"));
                        continue;
                    }

                    result.Existing.Add(fieldName);
                    result.Mapping[def.Key] = fieldName;

                    // Existing reception fields are topped up through the same
                    // FillLeadUserFieldListsAsync used for ordinary lead fields.
                    await FillLeadUserFieldListsAsync(fieldName, def, dynamicItems);
                    continue;
                }

                if (isManual)
                {
                    result.Failed.Add((fieldName, "поля из сопоставления нет на портале - очистите сопоставление"));
                    continue;
                }

                try
                {
                    // Created fields get their help text from the reception catalog rather than
                    // the lead one.
                    await CreateLeadUserFieldAsync(fieldName, def, dynamicItems, ReceptionLeadFieldCatalog.DescriptionOf);
                    result.Created.Add(fieldName);
                    result.Mapping[def.Key] = fieldName;
                }
                catch (Exception ex)
                {
                    _logger.DoLog($"Bitrix24: не удалось создать поле лида приёма {fieldName}: {ex.Message}", Logger.Types.INFO);
                    result.Failed.Add((fieldName, ex.Message));
                }
            }

            _logger.DoLog($"Bitrix24: поля лида приёма IDENT {integration.Prefix} - создано {result.Created.Count}, " +
                          $"уже было {result.Existing.Count}, выключено {result.Disabled.Count}", Logger.Types.INFO);
            return result;
        }

        /// <summary>
        /// Posts one crm.lead.userfield.add form. The method returns nothing and signals failure by
        /// throwing, which the Ensure methods catch and record as Failed.
        /// </summary>
        private async Task CreateLeadUserFieldAsync(string fieldName, ContactFieldDef def,
            Dictionary<string, Dictionary<string, string>>? dynamicItems,
            Func<string, string>? describe = null)
        {
            // When no describer is passed, help text comes from LeadFieldCatalog.
            Func<string, string> describeField = describe ?? LeadFieldCatalog.DescriptionOf;

            // The catalog label fills all three label slots. Fields are created as not mandatory,
            // shown in the filter, and with the catalog SORT.
            List<KeyValuePair<string, string>> form = new()
            {
                new("FIELD_NAME", fieldName),
                new("USER_TYPE_ID", def.UserTypeId),
                new("EDIT_FORM_LABEL", def.Label),
                new("LIST_COLUMN_LABEL", def.Label),
                new("LIST_FILTER_LABEL", def.Label),
                new("HELP_MESSAGE", describeField(def.Key)),
                new("MULTIPLE", def.Multiple ? "Y" : "N"),
                new("MANDATORY", "N"),
                new("SHOW_FILTER", "Y"),
                new("SORT", def.Sort.ToString()),
            };

            // When the resolved list is empty, no LIST keys are sent.
            List<ContactFieldEnumItem> items = ResolveLeadEnumItems(def, dynamicItems);
            for (int i = 0; i < items.Count; i++)
            {
                form.Add(new($"LIST[{i}][VALUE]", items[i].Value));
                form.Add(new($"LIST[{i}][XML_ID]", items[i].XmlId));
                // Option SORT goes in steps of 100 by position. For example, the third option gets
                // 300.
                form.Add(new($"LIST[{i}][SORT]", ((i + 1) * 100).ToString()));
            }

            JObject response = await PostFormAsync("crm.lead.userfield.add", form);
            // A missing, non-numeric or non-positive "result" is treated as failure and turned
            // into an exception.
            int fieldId = int.TryParse(response["result"]?.ToString(), out int id) ? id : 0;
            if (fieldId <= 0)
            {
                throw new Exception("портал не вернул ID созданного поля лида");
            }
        }

        /// <summary>
        /// Состав значений поля лида: то, что прислали извне, либо каталог.
        /// </summary>
        private static List<ContactFieldEnumItem> ResolveLeadEnumItems(
            ContactFieldDef def, Dictionary<string, Dictionary<string, string>>? dynamicItems)
        {
            List<ContactFieldEnumItem> items = new();

            // A dynamic entry for the catalog key replaces the catalog options completely. Even an
            // empty dictionary gives an empty list. Each dictionary key becomes the option value,
            // and each dictionary value becomes its XML_ID.
            if (dynamicItems != null && dynamicItems.TryGetValue(def.Key, out Dictionary<string, string>? byXml))
            {
                foreach ((string value, string xmlId) in byXml)
                {
                    items.Add(new ContactFieldEnumItem { Value = value, XmlId = xmlId });
                }
                return items;
            }

            // When there is no dynamic entry and EnumItems is null, the result is an empty list.
            if (def.EnumItems != null)
            {
                items.AddRange(def.EnumItems);
            }
            return items;
        }

        /// <summary>
        /// Долив опций в перечисление лида: добавляются только новые значения,
        /// те, что были, уходят на портал со своими ID и SORT.
        /// </summary>
        private async Task FillLeadUserFieldListsAsync(string fieldCode, ContactFieldDef def,
            Dictionary<string, Dictionary<string, string>>? dynamicItems)
        {
            // Only fields whose type is exactly "enumeration" (case-sensitive) have options; every
            // other type returns at once.
            if (def.UserTypeId != "enumeration")
            {
                return;
            }

            List<ContactFieldEnumItem> items = ResolveLeadEnumItems(def, dynamicItems);
            if (items.Count == 0)
            {
                return;
            }

            // This may return a cached list. The cache entry is dropped at the end, after a write.
            List<EnumListItem> existing = await GetLeadEnumerationItemsAsync(fieldCode);
            // Options with an empty value are ignored when deciding what is new.
            List<EnumListItem> existingItems = existing.Where(e => !string.IsNullOrEmpty(e.Value)).ToList();

            // Новые опции ищем по значению через TextNormalize.SameName, иначе
            // каждый заход доливал бы те же самые опции рядом со старыми.
            List<ContactFieldEnumItem> toAdd = items
                .Where(i => !existingItems.Any(e => TextNormalize.SameName(e.Value, i.Value)))
                .ToList();
            // When every wanted option already exists, no request is sent and the cache is left as
            // it is.
            if (toAdd.Count == 0)
            {
                return;
            }

            // The field list is read again to get the numeric field ID. If the field is no longer
            // there, the method returns quietly.
            Dictionary<string, ContactUserFieldInfo> fields = await GetLeadUserFieldsAsync();
            if (!fields.TryGetValue(fieldCode, out ContactUserFieldInfo? info))
            {
                return;
            }

            string url = await GetWebhookUrlAsync();
            await ExecuteWithTokenRefreshAsync(async token =>
            {
                // Existing options are sent back with their ID, VALUE and SORT, so the portal
                // keeps them as they are. Options without an ID are not included.
                List<Dictionary<string, object>> list = existing.Where(e => !string.IsNullOrEmpty(e.Id)).Select(e => new Dictionary<string, object>
                {
                    ["ID"] = e.Id,
                    ["VALUE"] = e.Value,
                    ["SORT"] = e.Sort,
                }).ToList();

                // New options continue after the full existing count, including options with empty
                // values. For example, 3 existing options give SORT 400, 500 and so on to the new
                // ones.
                int sort = (existing.Count + 1) * 100;
                foreach (ContactFieldEnumItem item in toAdd)
                {
                    list.Add(new Dictionary<string, object>
                    {
                        ["VALUE"] = item.Value,
                        ["XML_ID"] = item.XmlId,
                        ["SORT"] = sort,
                    });
                    sort += 100;
                }

                // The update goes as JSON with the complete LIST: existing options plus the new
                // ones.
                HttpResponseMessage response = await _httpClient.PostAsJsonAsync($"{url}crm.lead.userfield.update?auth={token}",
                    new { id = info.Id, fields = new { LIST = list } });
                ParseResponse(await response.Content.ReadAsStringAsync(), "crm.lead.userfield.update");
                return true;
            });

            // Dropping the entry makes the next GetLeadEnumerationItemsAsync call re-read the
            // list, including the IDs the portal gave to the new options.
            lock (_leadEnumCache)
            {
                _leadEnumCache.Remove(fieldCode);
            }
            _logger.DoLog($"Bitrix24: в поле лида '{fieldCode}' долито значений: {toAdd.Count}", Logger.Types.INFO);
        }

        /// <summary>
        /// Список строк перечисления UF-поля лида по его FIELD_NAME.
        /// </summary>
        public async Task<List<EnumListItem>> GetLeadEnumerationItemsAsync(string fieldCode)
        {
            // An empty code returns a new empty list that is not cached.
            if (string.IsNullOrEmpty(fieldCode))
            {
                return new List<EnumListItem>();
            }

            // Fast path: a cached list is returned under the dictionary lock, without waiting on
            // the semaphore.
            lock (_leadEnumCache)
            {
                if (_leadEnumCache.TryGetValue(fieldCode, out List<EnumListItem>? cached))
                {
                    return cached;
                }
            }

            // The semaphore lets only one caller at a time load from the portal. A plain lock
            // cannot be held across await.
            await _leadEnumCacheLock.WaitAsync();
            try
            {
                // Checked again after waiting, because the caller that held the semaphore may have
                // cached this field in the meantime.
                lock (_leadEnumCache)
                {
                    if (_leadEnumCache.TryGetValue(fieldCode, out List<EnumListItem>? cached))
                    {
                        return cached;
                    }
                }

                List<EnumListItem> items = new();
                // Both a read failure and an unknown field code end with an empty list, and the
                // failure is only logged.
                try
                {
                    Dictionary<string, ContactUserFieldInfo> fields = await GetLeadUserFieldsAsync();
                    if (fields.TryGetValue(fieldCode, out ContactUserFieldInfo? info))
                    {
                        items = await GetLeadEnumerationByFieldIdAsync(info.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.DoLog($"Bitrix24: не удалось прочитать список поля лида {fieldCode}: {ex.Message}", Logger.Types.INFO);
                }

                // The list is cached even when empty. Until FillLeadUserFieldListsAsync removes
                // the entry, later calls return it without asking the portal.
                lock (_leadEnumCache)
                {
                    _leadEnumCache[fieldCode] = items;
                }
                return items;
            }
            finally
            {
                // Releasing in finally frees the semaphore on every exit, including the early
                // return of a cached list.
                _leadEnumCacheLock.Release();
            }
        }
    }
}
