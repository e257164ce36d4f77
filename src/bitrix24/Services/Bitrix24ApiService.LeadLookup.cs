/*
 * Looks up Bitrix24 leads and the lead stage and source reference lists through REST webhook
 * calls. Each public method first gets the base URL from GetWebhookUrlAsync, then sends its
 * request inside ExecuteWithTokenRefreshAsync, which passes a token to the lambda and returns what
 * the lambda returns. The token goes into the auth query parameter, and the JSON body carries the
 * Bitrix24 select, filter and order arguments. Every response goes through ParseResponse, and its
 * "result" node is read as an array for list methods or as an object for get methods. Absent or
 * unusable data becomes an empty list, 0, false or null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using System.Dynamic;
using System.Net.Http.Json;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Реализация ICrmService для Bitrix24.
/// </summary>
public partial class Bitrix24ApiService : ICrmService
{
    /// <summary>
    /// Reads the LIST of enumeration values of a lead user field, given by its numeric field id,
    /// from crm.lead.userfield.get and turns each entry into an EnumListItem.
    /// </summary>
    private async Task<List<EnumListItem>> GetLeadEnumerationByFieldIdAsync(int fieldId)
    {
        var items = new List<EnumListItem>();
        string baseUrl = await GetWebhookUrlAsync();

        // The list is filled from inside the lambda through the captured variable; the lambda's
        // own return value is only a placeholder.
        await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.userfield.get?auth={token}", new { id = fieldId });
            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.userfield.get");
            // A field that is not a list type, or a response without result, gives no LIST array,
            // so the method returns an empty list.
            var list = raw?["result"]?["LIST"] as JArray;

            if (list != null)
            {
                foreach (var item in list)
                {
                    // When SORT is missing or not an integer, TryParse leaves sort at 0, so such
                    // items carry Sort = 0.
                    int.TryParse(item["SORT"]?.ToString(), out int sort);
                    items.Add(new EnumListItem
                    {
                        Id = item["ID"]?.ToString() ?? "",
                        Value = item["VALUE"]?.ToString() ?? "",
                        XmlId = item["XML_ID"]?.ToString() ?? "",
                        Sort = sort
                    });
                }
            }
            return true;
        });

        return items;
    }

    /// <summary>
    /// Returns the ID of the first lead whose origin field matches originValue, or 0 when nothing
    /// matches or the ID is missing.
    /// </summary>
    public async Task<int> CheckLeadAsync(string accessToken, string originValue)
    {
        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            // In Bitrix24 filters the % prefix asks for a substring (LIKE) match, not an exact
            // one, so "12" would also match an origin value of "A123".
            var filter = new Dictionary<string, object>
            {
                [$"%{OriginIdField}"] = originValue
            };

            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.list?auth={token}",
                new { select = new[] { "ID", OriginIdField }, filter = filter });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.list");
            var list = raw?["result"] as JArray;

            // Only the first row is used; any further matches are ignored.
            if (list != null && list.Count > 0)
                return list[0]["ID"]?.Value<int?>() ?? 0;

            return 0;
        });
    }

    /// <summary>
    /// Checks existence by listing leads filtered on the exact ID and selecting only ID, so the
    /// answer rests on the list being non-empty.
    /// </summary>
    public async Task<bool> LeadExistsAsync(string accessToken, int leadId)
    {
        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.list?auth={token}",
                new { select = new[] { "ID" }, filter = new Dictionary<string, object>
                { ["ID"] = leadId } });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.list");
            var list = raw?["result"] as JArray;

            return list != null && list.Count > 0;
        });
    }

    /// <summary>
    /// Builds the lead stage list as dynamic objects with id and name, sorted by SORT. Stages come
    /// from crm.status.list entries of ENTITY_ID STATUS.
    /// </summary>
    public async Task<List<object>> GetLeadStatusesAsync(string accessToken)
    {
        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.status.list?auth={token}",
                new
                {
                    filter = new { ENTITY_ID = "STATUS" },
                    order = new { STATUS_ID = "ASC" },
                    select = new[] { "ID", "ENTITY_ID", "STATUS_ID", "NAME", "SORT", "SYSTEM" }
                });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.status.list");
            var statuses = new List<object>();
            var list = raw?["result"] as JArray;

            if (list == null)
                return statuses;

            var parsed = new List<(int sort, string id, string name)>();
            // Tracks STATUS_ID values case-insensitively, so "NEW" and "new" count as one stage
            // and the first one in the response wins.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var status in list)
            {
                // ENTITY_ID is checked again on the client, so rows of any other entity are
                // dropped even if the server filter lets them through.
                string entityId = status["ENTITY_ID"]?.ToString();
                if (!string.Equals(entityId, "STATUS", StringComparison.OrdinalIgnoreCase))
                    continue;

                string statusId = status["STATUS_ID"]?.ToString();
                string name = status["NAME"]?.ToString();
                // Rows without a usable id or name are skipped, because the caller gets nothing it
                // could show or match.
                if (string.IsNullOrWhiteSpace(statusId) || string.IsNullOrWhiteSpace(name))
                    continue;

                if (!seenIds.Add(statusId))
                    continue;

                // A SORT that is missing or not numeric becomes int.MaxValue and sorts last. For
                // SORT values "10", "x", "20" the order is 10, 20, then "x".
                int sort = int.TryParse(status["SORT"]?.ToString(), out var value)
                    ? value
                    : int.MaxValue;

                parsed.Add((sort, statusId, name));
            }

            // List.Sort is not stable, so stages with equal SORT may come out in any order
            // relative to each other.
            parsed.Sort((a, b) => a.sort.CompareTo(b.sort));

            foreach (var item in parsed)
            {
                // ExpandoObject gives each entry exactly two properties, id and name, which
                // serializers see as ordinary members.
                dynamic entry = new ExpandoObject();
                entry.id = item.id;
                entry.name = item.name;
                statuses.Add(entry);
            }

            // Logs the raw row count next to the kept count, so dropped, duplicate or
            // foreign-entity rows show up as a difference.
            _logger.DoLog(
                $"Bitrix24: crm.status.list - получено {list.Count}, стадий лидов {statuses.Count}",
                Logger.Types.INFO);

            return statuses;
        });
    }

    /// <summary>
    /// Разбирает JToken лида из ответа crm.lead.list/crm.lead.get в LeadInfo.
    /// Возвращает null, если ID отсутствует или некорректен.
    /// </summary>
    private static LeadInfo ParseLeadInfo(JToken item)
    {
        if (item == null) return null;

        // A missing or null ID gives 0, which is then rejected together with negative IDs.
        int id = item["ID"]?.Value<int?>() ?? 0;
        if (id <= 0) return null;

        return new LeadInfo
        {
            Id = id,
            ContactId = item["CONTACT_ID"]?.Value<int?>() ?? 0,
            OriginId = item["ORIGIN_ID"]?.ToString() ?? "",
            StatusId = item["STATUS_ID"]?.ToString() ?? "",
            Title = item["TITLE"]?.ToString() ?? ""
        };
    }

    /// <summary>
    /// Подробный поиск активных лидов по телефону.
    /// Возвращает LeadInfo для каждого лида.
    /// </summary>
    public async Task<List<LeadInfo>> FindActiveLeadsByPhoneDetailedAsync(string accessToken, string phone)
    {
        var result = new List<LeadInfo>();

        // A blank phone returns an empty list at once, with no webhook or network call.
        if (string.IsNullOrWhiteSpace(phone))
            return result;

        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            // %PHONE asks for a substring match on the phone, and !STATUS_ID with an array leaves
            // out leads in either the JUNK or CONVERTED status; the remaining leads count as
            // active.
            var filter = new Dictionary<string, object>
            {
                ["%PHONE"] = phone,
                ["!STATUS_ID"] = new[] { "JUNK", "CONVERTED" }
            };

            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.list?auth={token}",
                new
                {
                    select = new[] { "ID", "CONTACT_ID", OriginIdField, "STATUS_ID", "TITLE" },
                    filter = filter
                });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.list");
            var list = raw?["result"] as JArray;

            if (list != null)
            {
                foreach (var item in list)
                {
                    // Rows that ParseLeadInfo rejects (no ID or ID ≤ 0) are dropped, not added as
                    // null.
                    var info = ParseLeadInfo(item);
                    if (info != null)
                        result.Add(info);
                }
            }

            return result;
        });
    }

    /// <summary>
    /// Получает список активных лидов по ID контакта.
    /// </summary>
    public async Task<List<LeadInfo>> FindActiveLeadsByContactAsync(string accessToken, int contactId)
    {
        var result = new List<LeadInfo>();

        // A contact ID of zero or below returns an empty list without a request.
        if (contactId <= 0)
            return result;

        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            // CONTACT_ID is an exact match here, unlike the substring match used for phones; the
            // same two statuses are left out.
            var filter = new Dictionary<string, object>
            {
                ["CONTACT_ID"] = contactId,
                ["!STATUS_ID"] = new[] { "JUNK", "CONVERTED" }
            };

            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.list?auth={token}",
                new
                {
                    select = new[] { "ID", "CONTACT_ID", OriginIdField, "STATUS_ID", "TITLE" },
                    filter = filter
                });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.list");
            var list = raw?["result"] as JArray;

            if (list != null)
            {
                foreach (var item in list)
                {
                    var info = ParseLeadInfo(item);
                    if (info != null)
                        result.Add(info);
                }
            }

            return result;
        });
    }

    /// <summary>
    /// Получает информацию о конкретном лиде по ID.
    /// </summary>
    public async Task<LeadInfo> GetLeadInfoAsync(string accessToken, int leadId)
    {
        // Non-positive IDs give null at once, without a request.
        if (leadId <= 0)
            return null;

        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.get?auth={token}",
                new
                {
                    id = leadId,
                    select = new[] { "ID", "CONTACT_ID", OriginIdField, "STATUS_ID", "TITLE" }
                });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.get");
            // crm.lead.get returns a single object under result, so it goes to ParseLeadInfo
            // directly; a missing result gives null through the null check there.
            var leadInfo = raw?["result"];

            return ParseLeadInfo(leadInfo);
        });
    }

    /// <summary>
    /// Поиск активных ID лидов по телефону.
    /// </summary>
    public async Task<List<int>> FindActiveLeadsByPhoneAsync(string accessToken, string phone)
    {
        var result = new List<int>();

        if (string.IsNullOrWhiteSpace(phone))
            return result;

        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var filter = new Dictionary<string, object>
            {
                ["%PHONE"] = phone,
                ["!STATUS_ID"] = new[] { "JUNK", "CONVERTED" }
            };

            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.list?auth={token}",
                new { select = new[] { "ID", "STATUS_ID" }, filter = filter });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.list");
            var list = raw?["result"] as JArray;

            if (list != null)
            {
                foreach (var item in list)
                {
                    // Only the ID is read; rows with a missing or non-positive ID are left out of
                    // the result.
                    int id = item["ID"]?.Value<int?>() ?? 0;
                    if (id > 0)
                        result.Add(id);
                }
            }

            return result;
        });
    }

    /// <summary>
    /// Получает ID контакта из лида.
    /// </summary>
    public async Task<int> GetLeadContactIdAsync(string accessToken, int leadId)
    {
        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.lead.get?auth={token}",
                new { id = leadId, select = new[] { "CONTACT_ID" } });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.lead.get");

            // Returns 0 when result is missing, CONTACT_ID is absent, or CONTACT_ID is null.
            return raw?["result"]?["CONTACT_ID"]?.Value<int?>() ?? 0;
        });
    }

    /// <summary>
    /// Works the same way as GetLeadStatusesAsync, but for ENTITY_ID SOURCE, and returns lead
    /// sources as id and name objects ordered by SORT.
    /// </summary>
    public async Task<List<object>> GetLeadSourcesAsync(string accessToken)
    {
        string baseUrl = await GetWebhookUrlAsync();

        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}crm.status.list?auth={token}",
                new
                {
                    filter = new { ENTITY_ID = "SOURCE" },
                    order = new { STATUS_ID = "ASC" },
                    select = new[] { "ID", "ENTITY_ID", "STATUS_ID", "NAME", "SORT", "SYSTEM" }
                });

            var raw = ParseResponse(await response.Content.ReadAsStringAsync(),
                "crm.status.list");
            var statuses = new List<object>();
            var list = raw?["result"] as JArray;

            if (list == null)
                return statuses;

            var parsed = new List<(int sort, string id, string name)>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var status in list)
            {
                string entityId = status["ENTITY_ID"]?.ToString();
                // Rows that belong to any entity other than SOURCE are skipped, even if the server
                // returned them.
                if (!string.Equals(entityId, "SOURCE", StringComparison.OrdinalIgnoreCase))
                    continue;

                string statusId = status["STATUS_ID"]?.ToString();
                string name = status["NAME"]?.ToString();
                if (string.IsNullOrWhiteSpace(statusId) || string.IsNullOrWhiteSpace(name))
                    continue;

                if (!seenIds.Add(statusId))
                    continue;

                // As with stages, a missing or non-numeric SORT puts the source at the end of the
                // list.
                int sort = int.TryParse(status["SORT"]?.ToString(), out var value)
                    ? value
                    : int.MaxValue;

                parsed.Add((sort, statusId, name));
            }

            // The sort is not stable, so sources with equal SORT values have no fixed order among
            // themselves.
            parsed.Sort((a, b) => a.sort.CompareTo(b.sort));

            foreach (var item in parsed)
            {
                dynamic entry = new ExpandoObject();
                entry.id = item.id;
                entry.name = item.name;
                statuses.Add(entry);
            }

            _logger.DoLog(
                $"Bitrix24: crm.status.list - получено {list.Count}, источников лидов {statuses.Count}",
                Logger.Types.INFO);

            return statuses;
        });
    }
}
