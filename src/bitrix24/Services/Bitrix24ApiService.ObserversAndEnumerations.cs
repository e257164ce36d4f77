/*
 * Reads and changes Bitrix24 CRM data through webhook REST calls. It appends a clinic identity to
 * a contact's ORIGIN_ID, pages through portal employees, reads and extends deal observers, reads a
 * deal's stage and tags, and adds missing values to contact enumeration fields. Every call posts
 * JSON to the GetWebhookUrlAsync base plus a method name, with a token supplied inside
 * ExecuteWithTokenRefreshAsync, and hands the response text to ParseResponse.
 * SyncEnumerationListsAsync loads the contact field list once and passes it to
 * FillEnumerationAsync for each field. FillEnumerationAsync writes the merged LIST, then rereads
 * the field through GetEnumerationItemsAsync, which caches lists per field code in _enumCache
 * behind a lock and the _enumCacheLock semaphore.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        /// <summary>
        /// Дописывает идентификатор текущей клиники в ORIGIN_ID контакта,
        /// не затирая упоминания других клиник.
        /// Если идентификатор уже записан, ничего не меняет.
        /// </summary>
        public async Task<bool> SetContactOriginIdAsync(string accessToken, int contactId, string identity)
        {
            // The base URL is read once, outside the token lambda, and the lambda captures it.
            var baseUrl = await GetWebhookUrlAsync();
            return await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var getResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.get?auth={token}", new { id = contactId });
                var getContent = await getResponse.Content.ReadAsStringAsync();
                var getJson = ParseResponse(getContent, "crm.contact.get");
                // A missing result or a missing ORIGIN_ID field gives an empty string, so the
                // first identity written becomes "|identity|".
                var currentIds = getJson["result"]?[OriginIdField]?.Value<string>() ?? "";

                // Wrapping the identity in separators makes the check match whole entries only.
                // With identity 12 and a stored value of "|112|", "|12|" is not found, so 12 is
                // appended.
                var wrapped = $"|{identity}|";
                if (currentIds.Contains(wrapped, StringComparison.Ordinal)) return true;

                // Trailing separators are trimmed so the joined entries share one separator. For
                // example, "|5|" plus "|7|" gives "|5|7|", and "" plus "|7|" gives "|7|".
                var updatedIds = currentIds.TrimEnd('|') + wrapped;
                var updateResponse = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.update?auth={token}", new
                {
                    id = contactId,
                    fields = new Dictionary<string, object> { { OriginIdField, updatedIds } }
                });
                var updateContent = await updateResponse.Content.ReadAsStringAsync();
                // The parsed update result is not inspected. Once the call returns, the lambda
                // reports true.
                ParseResponse(updateContent, "crm.contact.update");

                // The log shows the value as it was before the append.
                _logger.DoLog($"Bitrix24: контакт {contactId} - дописан ORIGIN_ID {identity} " +
                    $"к существующему [{currentIds}]", Logger.Types.INFO);
                return true;
            });
        }

        /// <summary>
        /// Возвращает ORIGIN_ID карточки контакта - список идентификаторов
        /// всех клиник, в которых этот контакт обращался. Строка делится
        /// разделителем |. Пустая строка означает, что клиника не записана
        /// или прочитать поле не удалось.
        /// </summary>
        public async Task<string> GetContactOriginIdAsync(string accessToken, int contactId)
        {
            // Non-positive ids return an empty string without a request.
            if (contactId <= 0) return string.Empty;

            var baseUrl = await GetWebhookUrlAsync();
            try
            {
                return await ExecuteWithTokenRefreshAsync(async (token) =>
                {
                    // The select narrows the response to the ID and the ORIGIN_ID field.
                    var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.contact.get?auth={token}",
                        new { id = contactId, select = new[] { "ID", OriginIdField } });
                    var json = ParseResponse(await response.Content.ReadAsStringAsync(), "crm.contact.get");
                    return json["result"]?[OriginIdField]?.ToString() ?? string.Empty;
                });
            }
            catch (Exception ex)
            {
                // Any failure, including an exception from the token wrapper, is logged and turned
                // into an empty string. The caller cannot tell a failed read from an empty field.
                _logger.DoLog($"Bitrix24: не удалось прочитать ORIGIN_ID контакта {contactId}: {ex.Message}", Logger.Types.INFO);
                return string.Empty;
            }
        }

        /// <summary>
        /// Активные сотрудники портала (без ботов и экстранет-пользователей),
        /// все страницы выдачи user.get.
        /// </summary>
        public async Task<List<PortalUser>> GetPortalUsersAsync()
        {
            // Users from every page build up in this outer list. The lambda's own return value is
            // discarded.
            var users = new List<PortalUser>();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                // Unlike the other methods, the base URL is read inside the lambda.
                var baseUrl = await GetWebhookUrlAsync();

                // Пагинация: user.get отдаёт ограниченное число записей за запрос
                var start = 0;
                do
                {
                    var response = await _httpClient.PostAsJsonAsync($"{baseUrl}user.get?auth={token}", new
                    {
                        // Только активные сотрудники
                        filter = new Dictionary<string, string>
                        {
                            { "ACTIVE", "true" },
                            { "USER_TYPE", "employee" }
                        },
                        sort = "ID",
                        start = start
                    });
                    var json = ParseResponse(await response.Content.ReadAsStringAsync(), "user.get");

                    if (json["result"] is JArray result)
                    {
                        foreach (var item in result)
                        {
                            // Entries whose ID is not an integer are skipped.
                            if (!int.TryParse(item["ID"]?.ToString(), out var id)) continue;
                            users.Add(new PortalUser
                            {
                                Id = id,
                                LastName = item["LAST_NAME"]?.ToString() ?? string.Empty,
                                FirstName = item["NAME"]?.ToString() ?? string.Empty,
                                SecondName = item["SECOND_NAME"]?.ToString() ?? string.Empty,
                                Email = item["EMAIL"]?.ToString() ?? string.Empty,
                                // ACTIVE=true в фильтре отсекает уволившихся;
                                // явный ACTIVE на случай, если портал его вернёт
                                Active = !string.Equals(item["ACTIVE"]?.ToString(), "false", StringComparison.OrdinalIgnoreCase)
                            });
                        }
                    }

                    // The next offset comes from the response's "next" value. Paging stops when it
                    // is absent, not an integer, zero, or equal to the current start; the last
                    // check prevents an endless loop on a repeated offset. For example, start 0
                    // with next 50 fetches again from 50, and a page without "next" ends the loop.
                    start = json["next"] != null && int.TryParse(json["next"].ToString(), out var next) && next != start
                        ? next
                        : 0;
                } while (start > 0);

                return true;
            });

            // Пользователи без фамилии в конце, остальные по фамилии, имени и отчеству
            users = users
                .OrderBy(u => string.IsNullOrWhiteSpace(u.LastName) ? 1 : 0)
                .ThenBy(u => u.LastName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(u => u.FirstName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(u => u.SecondName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(u => u.Id)
                .ToList();

            // The count covers all pages after sorting. The final Id tie-break gives users with
            // identical names a fixed order, whatever order the portal returned them in.
            _logger.DoLog($"Bitrix24: получено пользователей портала - {users.Count}", Logger.Types.INFO);

            return users;
        }

        /// <summary>
        /// Наблюдатели сделки (crm.item, entityTypeId=2):
        /// поле observers, массив идентификаторов пользователей
        /// </summary>
        public async Task<List<int>> GetDealObserversAsync(string accessToken, int dealId)
        {
            var observers = new List<int>();
            var baseUrl = await GetWebhookUrlAsync();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                // useOriginalUfNames is requested as "Y".
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.item.get?auth={token}", new
                {
                    entityTypeId = EntityTypeDeal,
                    id = dealId,
                    useOriginalUfNames = "Y"
                });
                var content = await response.Content.ReadAsStringAsync();
                var json = ParseResponse(content, "crm.item.get");

                // If observers is absent or is not an array, the result is an empty list.
                // Non-numeric and non-positive entries are dropped.
                if (json["result"]?["item"]?["observers"] is JArray arr)
                    foreach (var o in arr)
                        if (int.TryParse(o.ToString(), out var uid) && uid > 0) observers.Add(uid);

                return true;
            });

            return observers;
        }

        /// <summary>
        /// Добавляет врача в наблюдатели сделки, не затирая уже
        /// записанных. Повторный вызов с тем же userId - не дубль:
        /// врач, уже стоящий в наблюдателях, не добавляется повторно
        /// </summary>
        public async Task<bool> AddDealObserverAsync(string accessToken, int dealId, int userId)
        {
            // A non-positive user id returns false without any request.
            if (userId <= 0) return false;

            try
            {
                // The update below sends the whole observers array, so the current observers are
                // read first and kept in it.
                var existing = await GetDealObserversAsync(accessToken, dealId);
                // An observer who is already present returns true with no update request.
                if (existing.Contains(userId)) return true;

                // Distinct also removes any duplicate the portal returned. For example, [3, 5]
                // plus 7 gives [3, 5, 7].
                var merged = existing.Concat(new[] { userId }).Distinct().ToList();
                var baseUrl = await GetWebhookUrlAsync();

                await ExecuteWithTokenRefreshAsync(async (token) =>
                {
                    var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.item.update?auth={token}", new
                    {
                        entityTypeId = EntityTypeDeal,
                        id = dealId,
                        fields = new Dictionary<string, object> { { "observers", merged } }
                    });
                    var content = await response.Content.ReadAsStringAsync();
                    ParseResponse(content, "crm.item.update");
                    return true;
                });

                _logger.DoLog($"Bitrix24: сделка {dealId} - врач {userId} добавлен наблюдателем " +
                    $"(всего наблюдателей: {merged.Count})", Logger.Types.INFO);
                return true;
            }
            catch (Exception ex)
            {
                // A failure in either the read or the update is logged and gives false. The caller
                // cannot tell which step failed.
                _logger.DoLog($"Bitrix24: не удалось добавить наблюдателя {userId} к сделке {dealId}: {ex.Message}", Logger.Types.INFO);
                return false;
            }
        }

        /// <summary>
        /// Стадия сделки (stageId); пустая строка, если портал её не вернул
        /// </summary>
        public async Task<string> GetDealStageAsync(string accessToken, int dealId)
        {
            var baseUrl = await GetWebhookUrlAsync();

            var result = await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.item.get?auth={token}", new
                {
                    entityTypeId = EntityTypeDeal,
                    id = dealId
                });
                var content = await response.Content.ReadAsStringAsync();
                var json = ParseResponse(content, "crm.item.get");

                // A missing item or stageId gives an empty string instead of an exception.
                return json["result"]?["item"]?["stageId"]?.ToString() ?? string.Empty;
            });

            return result;
        }

        /// <summary>
        /// Метки сделки (tags) - непустые строковые значения
        /// в том виде, в каком их возвращает портал
        /// </summary>
        public async Task<List<string>> GetDealTagsAsync(string accessToken, int dealId)
        {
            var tags = new List<string>();
            var baseUrl = await GetWebhookUrlAsync();

            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.item.get?auth={token}", new
                {
                    entityTypeId = EntityTypeDeal,
                    id = dealId
                });
                var content = await response.Content.ReadAsStringAsync();
                var json = ParseResponse(content, "crm.item.get");

                // Blank or whitespace-only tags are dropped. The others are kept exactly as
                // returned, with no trimming and no duplicate removal.
                if (json["result"]?["item"]?["tags"] is JArray arr)
                    foreach (var t in arr)
                    {
                        var code = t.ToString();
                        if (!string.IsNullOrWhiteSpace(code)) tags.Add(code);
                    }

                return true;
            });

            return tags;
        }

        /// <summary>
        /// Разбор списка значений поля-перечисления (LIST)
        /// </summary>
        private static List<EnumListItem> ParseEnumList(JToken? listToken)
        {
            var result = new List<EnumListItem>();
            // A null or non-array token gives an empty list.
            if (listToken is not JArray arr) return result;

            // Missing ID, VALUE or XML_ID become empty strings, and a missing SORT becomes 0.
            foreach (var item in arr)
                result.Add(new EnumListItem
                {
                    Id = item["ID"]?.ToString() ?? string.Empty,
                    Value = item["VALUE"]?.ToString() ?? string.Empty,
                    XmlId = item["XML_ID"]?.ToString() ?? string.Empty,
                    Sort = (int)(item["SORT"] ?? 0)
                });

            return result;
        }

        /// <summary>
        /// Заливка в поля перечисления контакта тех значений, которых
        /// на портале нет. Список поля обновляется целиком
        /// (crm.contact.userfield.update с полным списком):
        /// сначала читается существующий список, затем в него
        /// дописываются отсутствующие значения.
        /// Повторный запуск не создаёт дублей - значения сравниваются
        /// со списком портала через TextNormalize.SameName.
        /// </summary>
        public async Task SyncEnumerationListsAsync(string accessToken, Bitrix24Integration integration,
            List<(string Value, string nom_code)> genderItems,
            List<(string Value, string nom_code)> branchItems,
            List<(string Value, string nom_code)> adChannelItems = null)
        {
            // One base URL serves both the field list read and every fill below.
            var baseUrl = await GetWebhookUrlAsync();

            try
            {
                // The contact field list is fetched once, sorted by SORT with an empty filter, and
                // shared by every field fill. Each fill therefore checks the portal's state from
                // before this sync started.
                var contactFieldsJson = await ExecuteWithTokenRefreshAsync(async (token) =>
                {
                    var response = await _httpClient.PostAsJsonAsync(
                        $"{baseUrl}crm.contact.userfield.list?auth={token}", new
                        {
                            order = new { SORT = "ASC" },
                            filter = new Dictionary<string, string>()
                        });
                    var content = await response.Content.ReadAsStringAsync();
                    return ParseResponse(content, "crm.contact.userfield.list");
                });

                // If the result is not an array, nothing is filled and the method returns after
                // logging.
                if (contactFieldsJson["result"] is not JArray fieldList)
                {
                    _logger.DoLog("Bitrix24: не удалось получить список полей для заливки значений", Logger.Types.INFO);
                    return;
                }

                // Gender and branch are always passed on. FillEnumerationAsync itself does nothing
                // for an empty field code or an empty item list.
                await FillEnumerationAsync(baseUrl, fieldList, integration.GenderFieldCode, "пол", genderItems);
                await FillEnumerationAsync(baseUrl, fieldList, integration.BranchFieldCode, "филиал", branchItems);

                // Рекламный канал: код поля берётся из сохранённого словаря
                // или строится по каталогу полей контакта
                var adChannelCode = ResolveFieldCode(integration, "AD_CHANNEL");
                // The ad channel field is filled only when items were given. A null code from
                // ResolveFieldCode is skipped inside FillEnumerationAsync.
                if (adChannelItems != null && adChannelItems.Count > 0)
                    await FillEnumerationAsync(baseUrl, fieldList, adChannelCode, "рекламный канал", adChannelItems);
            }
            catch (Exception ex)
            {
                // An exception stops the remaining fields and is only logged. The caller sees the
                // task complete normally.
                _logger.DoLog($"Bitrix24: ошибка заливки значений списков: {ex.Message}", Logger.Types.INFO);
            }
        }

        /// <summary>
        /// Код поля - из сохранённого словаря UserFieldCodes.
        /// Если в словаре его нет, код строится по каталогу полей
        /// контакта и префиксу интеграции
        /// </summary>
        private static string? ResolveFieldCode(Bitrix24Integration integration, string key)
        {
            // A non-blank code saved under the key takes priority over the catalog.
            if (integration.UserFieldCodes != null &&
                integration.UserFieldCodes.TryGetValue(key, out var code) &&
                !string.IsNullOrWhiteSpace(code))
                return code;

            // Without a prefix no name can be built, so the result is null.
            if (string.IsNullOrWhiteSpace(integration.Prefix)) return null;

            // A key missing from ContactFieldCatalog.All gives null.
            var def = ContactFieldCatalog.All.FirstOrDefault(d => d.Key == key);
            return def == null ? null : ContactFieldCatalog.BuildFieldName(integration.Prefix, def);
        }

        /// <summary>
        /// Merges the given values into one contact enumeration field found in fieldList. Each
        /// tuple's nom_code becomes the XML_ID of a newly created entry.
        /// </summary>
        private async Task FillEnumerationAsync(string baseUrl, JArray fieldList, string fieldCode, string fieldTitle,
            List<(string Value, string nom_code)> items)
        {
            // A null or empty field code, or no items, means no work and no request.
            if (string.IsNullOrEmpty(fieldCode) || items.Count == 0) return;

            // The field is matched by exact FIELD_NAME, so case must agree.
            var field = fieldList.FirstOrDefault(f => f["FIELD_NAME"]?.ToString() == fieldCode);
            if (field == null)
            {
                _logger.DoLog($"Bitrix24: поле '{fieldCode}' ({fieldTitle}) не найдено на портале - список не залит", Logger.Types.INFO);
                return;
            }

            var userTypeId = field["USER_TYPE_ID"]?.ToString() ?? "";
            // Only fields of type enumeration are written. Other types are logged and left alone.
            if (userTypeId != "enumeration")
            {
                _logger.DoLog($"Bitrix24: поле '{fieldCode}' ({fieldTitle}) имеет тип '{userTypeId}', а не 'enumeration' - список не залит", Logger.Types.INFO);
                return;
            }

            // A field without ID falls back to "0", which is sent as is.
            var fieldId = field["ID"]?.ToString() ?? "0";
            var existing = ParseEnumList(field["LIST"]);
            // Entries with an empty VALUE are left out of both the comparison and the payload sent
            // below.
            var existingItems = existing.Where(e => !string.IsNullOrEmpty(e.Value)).ToList();

            // Только отсутствующие на портале значения
            var toAdd = items
                .Where(i => !existingItems.Any(e => TextNormalize.SameName(e.Value, i.Value)))
                .ToList();

            // Значения, которые есть на портале, но пропали из переданного списка,
            // не удаляются: это обнулило бы поле у контактов, которые их используют
            var stale = existingItems
                .Where(e => !string.IsNullOrEmpty(e.Value) &&
                            !items.Any(i => TextNormalize.SameName(i.Value, e.Value)))
                .Select(e => e.Value)
                .ToList();
            // The warning key joins the field code with "|stale".
            if (stale.Count > 0)
                WarnListMissOnce($"{fieldCode}|stale", $"Bitrix24: в поле '{fieldCode}' ({fieldTitle}) остались значения, которых больше нет в IDENT " +
                    $"({stale.Count}): {string.Join(", ", stale)}. Удалять их программа не будет - " +
                    $"это обнулит поле у контактов, которые их используют. Уберите их на портале вручную.");

            // When nothing is missing, no update request is sent, but the stale-value warning
            // above has already been raised.
            if (toAdd.Count == 0)
            {
                _logger.DoLog($"Bitrix24: поле '{fieldCode}' ({fieldTitle}) уже содержит {existing.Count} значений - заливка не требуется", Logger.Types.INFO);
                return;
            }

            // Строки, уже присутствующие на портале, передаются со своими ID
            // (без ID портал создаст дубликат), новые - без ID, с XML_ID
            var listPayload = new List<Dictionary<string, object>>();
            // Existing entries without an Id are not included in the payload.
            listPayload.AddRange(existingItems
                .Where(e => !string.IsNullOrEmpty(e.Id))
                .Select(e => new Dictionary<string, object> { { "ID", e.Id }, { "VALUE", e.Value }, { "SORT", e.Sort } }));

            // New entries are sorted after the existing ones in steps of 100. Existing.Count also
            // counts blank entries, so with 3 existing entries the new values get SORT 400, 500
            // and so on, while existing entries keep their own SORT.
            var sort = (existing.Count + 1) * 100;
            foreach (var (value, xmlId) in toAdd)
            {
                listPayload.Add(new Dictionary<string, object> { { "VALUE", value }, { "XML_ID", xmlId }, { "SORT", sort } });
                sort += 100;
            }

            // The whole LIST is sent in one update, with the field id as a string.
            await ExecuteWithTokenRefreshAsync(async (token) =>
            {
                var response = await _httpClient.PostAsJsonAsync(
                    $"{baseUrl}crm.contact.userfield.update?auth={token}",
                    new { id = fieldId, fields = new { LIST = listPayload } });
                var content = await response.Content.ReadAsStringAsync();
                ParseResponse(content, "crm.contact.userfield.update");
                return true;
            });

            // Успешный ответ userfield.update не подтверждает, что каждое
            // значение попало в список, поэтому список перечитывается заново
            // после сброса кэша
            InvalidateEnumerationCache();
            // The reread is routed by field code, so a code without _LEAD_ or _REC_ reads contact
            // fields.
            var applied = await GetEnumerationItemsAsync(fieldCode);
            var missing = toAdd.Select(i => i.Value)
                .Where(v => !applied.Any(a => TextNormalize.SameName(a.Value, v)))
                .ToList();
            // Rejected values are only logged. The method neither throws nor retries.
            if (missing.Count > 0)
                _logger.DoLog($"Bitrix24: ВНИМАНИЕ - в поле '{fieldCode}' ({fieldTitle}) значения приняты не были: {string.Join(", ", missing)}. Портал вернул успех, но списка на нём нет", Logger.Types.INFO);
            else
                _logger.DoLog($"Bitrix24: в поле '{fieldCode}' ({fieldTitle}) добавлено {toAdd.Count} значений: {string.Join(", ", toAdd.Select(i => i.Value))}", Logger.Types.INFO);
        }

        /// <summary>
        /// Returns the value list of a lead, deal or contact enumeration field, from cache or from
        /// the portal. The returned list is the same instance stored in the cache and shared with
        /// every caller, so callers must not modify it.
        /// </summary>
        public async Task<List<EnumListItem>> GetEnumerationItemsAsync(string fieldCode)
        {
            // An empty code gives a fresh empty list, which is not cached.
            if (string.IsNullOrEmpty(fieldCode)) return new List<EnumListItem>();

            var cacheKey = fieldCode;

            // Источник списка определяется по коду поля:
            // лид-поля, сделочные поля, всё остальное - поля контакта
            var isLeadField = IsLeadFieldCode(fieldCode);
            // The lead check is tested first, so a code matching both checks is read as a lead
            // field.
            var isDealField = IsDealFieldCode(fieldCode);

            // The fast path reads the cache under the lock only, without waiting on the semaphore.
            lock (_enumCache)
            {
                if (_enumCache.TryGetValue(cacheKey, out var cached))
                    return cached;
            }

            // Чтение списка с портала выполняется одним запросом за раз:
            // параллельные вызовы дожидаются его и берут результат из кэша
            await _enumCacheLock.WaitAsync();
            try
            {
                // The cache is checked again because another caller may have filled it while this
                // one waited on the semaphore.
                lock (_enumCache)
                {
                    if (_enumCache.TryGetValue(cacheKey, out var cached))
                        return cached;
                }

                var items = new List<EnumListItem>();
                // Неудача чтения списка не кэшируется:
                // следующий запрос повторяет попытку
                var readFailed = false;
                try
                {
                    List<object> userFieldsWithLists;
                    if (isLeadField)
                        userFieldsWithLists = await GetLeadUserFieldsWithListsAsync();
                    else if (isDealField)
                        userFieldsWithLists = await GetDealUserFieldsWithListsAsync();
                    else
                        userFieldsWithLists = await GetContactCustomFieldsAsync("");

                    // There is no break, so if several fields share the code the last match wins.
                    // A missing field, or a list of another type, leaves an empty list that is
                    // still cached.
                    foreach (var uf in userFieldsWithLists)
                    {
                        // The cast expects each entry to be an IDictionary<string, object>. If the
                        // cast fails, it is caught below and treated as a read failure.
                        var item = (IDictionary<string, object>)uf;
                        if (item["code"]?.ToString() != fieldCode) continue;
                        if (item.TryGetValue("list", out var list) && list is List<EnumListItem> l)
                            items = l;
                    }
                }
                catch (Exception ex)
                {
                    readFailed = true;
                    _logger.DoLog($"Bitrix24: не удалось прочитать список поля {fieldCode}: {ex.Message}", Logger.Types.INFO);
                }

                // Only successful reads are stored, so a failed read is retried on the next call.
                if (!readFailed)
                {
                    lock (_enumCache)
                    {
                        _enumCache[cacheKey] = items;
                    }
                }

                return items;
            }
            finally
            {
                // The semaphore is released even on the early return from the second cache check.
                _enumCacheLock.Release();
            }
        }

        /// <summary>
        /// Сделочное пользовательское поле - в коде присутствует сегмент _REC_
        /// </summary>
        private static bool IsDealFieldCode(string fieldCode) =>
            fieldCode.Contains("_REC_", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Лид-поле (UF_CRM_..._LEAD_...) - в имени присутствует сегмент _LEAD_
        /// </summary>
        private static bool IsLeadFieldCode(string fieldCode) =>
            !string.IsNullOrEmpty(fieldCode) &&
            fieldCode.StartsWith("UF_CRM_", StringComparison.OrdinalIgnoreCase) &&
            fieldCode.Contains("_LEAD_", StringComparison.OrdinalIgnoreCase);
    }
}
