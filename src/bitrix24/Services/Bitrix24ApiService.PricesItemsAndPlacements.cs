/*
 * Wraps Bitrix24 REST calls for catalog batches, price and property lookups, CRM contact and deal
 * reads, placement binding and moving deals between pipelines. Nearly every call first gets the
 * webhook base URL from GetWebhookUrlAsync. It then sends the HTTP request inside an
 * ExecuteWithTokenRefreshAsync lambda, which receives the token to put in the auth query
 * parameter, and reads the reply through ParseResponse. BuildPriceProbeCommand builds command
 * strings for ExecuteBatchRawAsync, and PriceIdFromListResult and PriceValueFromListResult read
 * the per-command results it returns. The read helpers for contacts and deals, and placement
 * unbinding, log failures and return null or an empty list. Placement binding and the deal move
 * throw instead when no webhook URL is set.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Клиент REST API Bitrix24.
/// </summary>
public partial class Bitrix24ApiService : ICrmService
{
    /// <summary>
    /// Thread-safe map from one integer ID to another; no code here reads or writes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _representativeContacts = new ConcurrentDictionary<int, int>();
    /// <summary>
    /// Starts as "document"; nothing here reassigns _iconCode or _logoCode.
    /// </summary>
    private string _iconCode = "document";
    private string _logoCode = "document";
    /// <summary>
    /// Plain Dictionary, not a concurrent one, keyed by a string with a flag per key.
    /// </summary>
    private readonly Dictionary<string, bool> _brandCheckedPerPortal = new Dictionary<string, bool>();
    /// <summary>
    /// The set uses OrdinalIgnoreCase, so keys that differ only in letter case count as one entry.
    /// </summary>
    private readonly HashSet<string> _warnedListMisses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<EnumListItem>> _enumCache = new Dictionary<string, List<EnumListItem>>();
    /// <summary>
    /// Semaphore with one slot, so at most one async caller holds it at a time; it sits beside the
    /// non-thread-safe _enumCache dictionary.
    /// </summary>
    private readonly SemaphoreSlim _enumCacheLock = new SemaphoreSlim(1, 1);
    private readonly Dictionary<string, List<EnumListItem>> _leadEnumCache = new Dictionary<string, List<EnumListItem>>();
    /// <summary>
    /// Same one-slot semaphore pattern, placed beside _leadEnumCache.
    /// </summary>
    private readonly SemaphoreSlim _leadEnumCacheLock = new SemaphoreSlim(1, 1);

    public Bitrix24ApiService(HttpClient httpClient, Bitrix24SettingsService settingsService,
        Bitrix24ProxyService proxyService, Logger logger, IConfiguration configuration)
    {
        // The constructor only stores the injected services; no request is made until a method
        // runs.
        _httpClient = httpClient;
        _settingsService = settingsService;
        _proxyService = proxyService;
        _logger = logger;
        _configuration = configuration;
    }

    // ════════════ команды batch ════════════

    /// <summary>
    /// Выполняет команды каталога одним batch-запросом; возвращает ошибки и ID
    /// созданных услуг по индексу команды.
    /// </summary>
    public async Task<(List<string> Errors, Dictionary<int, int> CreatedIds)> ExecuteBatchProductsAsync(
        string accessToken,
        List<(string Command, int? ItemId, Dictionary<string, object> Fields)> commands)
    {
        // All commands go into a single batch request with no chunking, unlike
        // ExecuteBatchRawAsync.
        string baseUrl = await GetWebhookUrlAsync();
        var errors = new List<string>();
        var createdIds = new Dictionary<int, int>();

        var cmdDict = new Dictionary<string, string>();
        var cmdNames = new List<string>();
        var cmdIndexes = new List<int>();
        // Keys are 1-based (cmd1, cmd2, …) while cmdIndexes holds the 0-based position in
        // commands, so cmd1 maps back to commands[0].
        int counter = 1;
        foreach (var (command, itemId, fields) in commands)
        {
            var cmdKey = $"cmd{counter}";
            cmdIndexes.Add(counter - 1);

            var sb = new StringBuilder(command);
            // Only ".update" commands put the item ID into the query, and only when ItemId has a
            // value; an ItemId on any other command is ignored.
            bool isUpdate = command.EndsWith(".update", StringComparison.Ordinal);
            if (isUpdate && itemId.HasValue)
                sb.Append($"?id={itemId.Value}");
            // Decides whether the first field starts the query with "?" or continues it with "&".
            // For example, update with ID 12 and field name=X gives
            // "catalog.product.service.update?id=12&fields[name]=X", and an add gives
            // "catalog.product.service.add?fields[name]=X".
            bool firstParam = !isUpdate || !itemId.HasValue;
            foreach (var (k, v) in fields)
            {
                sb.Append(firstParam ? "?" : "&");
                // IFormattable values are rendered with the invariant culture, so 12.5 becomes
                // "12.5" and not "12,5" under a comma-decimal culture; null becomes an empty
                // string.
                var s = v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : (v?.ToString() ?? "");
                // "property" is 8 characters long, so k[8] is the first character after the
                // prefix. "property105" matches and is sent as fields[property105][value]=…, while
                // "propertyName" or a bare "property" fall through to fields[k]=….
                bool isMultiValueProp = k.StartsWith("property", StringComparison.OrdinalIgnoreCase)
                                        && k.Length > 8 && char.IsDigit(k[8]);
                sb.Append(isMultiValueProp
                    ? "fields[" + Uri.EscapeDataString(k) + "][value]=" + Uri.EscapeDataString(s)
                    : "fields[" + Uri.EscapeDataString(k) + "]=" + Uri.EscapeDataString(s));
                firstParam = false;
            }
            cmdDict[cmdKey] = sb.ToString();
            cmdNames.Add(cmdKey);
            counter++;
        }

        // The command strings are built once, outside the lambda; only the URL's auth token
        // changes between calls to the lambda.
        await ExecuteWithTokenRefreshAsync(async token =>
        {
            var batchBody = new { cmd = cmdDict };
            var response = await _httpClient.PostAsJsonAsync($"{baseUrl}batch?auth={token}", batchBody);
            string responseStr = await response.Content.ReadAsStringAsync();
            var result = ParseResponse(responseStr, "batch");
            var batchResult = result["result"];
            var successDict = batchResult?["result"] as JObject;
            var errorDict = batchResult?["result_error"] as JObject;
            foreach (var cmdKey in cmdNames)
            {
                // Maps the batch key back to its 0-based position in the caller's list; that
                // position keys createdIds.
                int origIndex = cmdIndexes[cmdNames.IndexOf(cmdKey)];
                var errToken = errorDict?[cmdKey];
                // Entries in result_error take priority. An error object is shown as "error
                // error_description", other tokens as raw text, and the entry is prefixed with the
                // cmd key, for example "cmd3: …".
                if (errToken != null && errToken.Type != JTokenType.Null)
                {
                    string errStr = errToken is JObject eo
                        ? $"{eo["error"]?.ToString()} {eo["error_description"]?.ToString()}"
                        : errToken.ToString();
                    errors.Add($"{cmdKey}: {errStr.Trim()}");
                    continue;
                }
                var successToken = successDict?[cmdKey];
                // A command with neither an error nor a result is still reported as an error, so
                // every command ends up either in errors or as processed.
                if (successToken == null || successToken.Type == JTokenType.Null)
                {
                    errors.Add($"{cmdKey}: команда не вернула результат");
                    continue;
                }
                // Only catalog.product.service.add results are treated as new IDs. Update commands
                // that succeed add nothing to createdIds, and an add whose result converts to 0 or
                // less is dropped silently.
                if (commands[origIndex].Command == "catalog.product.service.add")
                {
                    int newId = TokenToInt(successDict![cmdKey]);
                    if (newId > 0)
                        createdIds[origIndex] = newId;
                }
            }
            // The lambda returns a dummy value because the results are collected into the captured
            // errors and createdIds.
            return true;
        });

        return (errors, createdIds);
    }

    /// <summary>
    /// ID ценовой группы "Базовая цена" через catalog.priceType.list (поле base="Y").
    /// Если ни одна не помечена base - берётся первая в списке как запасной вариант.
    /// </summary>
    public async Task<int> GetBasePriceGroupIdAsync(string accessToken)
    {
        string baseUrl = await GetWebhookUrlAsync();
        int basePriceGroupId = await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}catalog.priceType.list?auth={token}",
                new { select = new[] { "id", "name", "base" } });
            string responseStr = await response.Content.ReadAsStringAsync();
            var result = ParseResponse(responseStr, "catalog.priceType.list");

            // В v3 result может быть как массивом напрямую, так и объектом { priceTypes: [...] }
            var resultToken = result["result"];
            // Accepts both shapes of result: a bare array or an object holding priceTypes.
            // Anything else becomes an empty array, and the method returns 0.
            var priceTypes = (resultToken as JArray
                              ?? resultToken?["priceTypes"] as JArray)
                             ?? new JArray();
            // Поле "base" со значением "Y"/"N"
            JToken? fallback = null;
            // Returns the first entry whose base flag is "Y" (case-insensitive). Otherwise it
            // falls back to the first entry in the list. For example, with
            // [{id:1,base:"N"},{id:2,base:"Y"}] the result is 2, and with
            // [{id:1,base:"N"},{id:3,base:"N"}] it is 1.
            foreach (var pt in priceTypes)
            {
                // Both the camelCase and the upper-case key names are passed, so either response
                // casing is read.
                var baseFlag = SectionStr(pt, "base", "BASE");
                if (baseFlag.Equals("Y", StringComparison.OrdinalIgnoreCase))
                    return SectionInt(pt, "id", "ID");
                fallback ??= pt;
            }
            return fallback != null ? SectionInt(fallback, "id", "ID") : 0;
        });
        return basePriceGroupId;
    }

    /// <summary>
    /// Выполняет произвольные команды пачками по 50 и возвращает сырые результаты.
    /// </summary>
    public async Task<(List<string> Errors, Dictionary<int, JToken> CreatedIds)> ExecuteBatchRawAsync(
        string accessToken, List<string> commands)
    {
        string baseUrl = await GetWebhookUrlAsync();
        var errors = new List<string>();
        var results = new Dictionary<int, JToken>();

        int chunkStart = 0;
        // Commands are sent in slices of BatchMaxSize; an empty list sends no request and returns
        // empty results.
        while (chunkStart < commands.Count)
        {
            var chunk = commands.Skip(chunkStart).Take(BatchMaxSize).ToList();
            var cmdDict = new Dictionary<string, string>();
            for (int i = 0; i < chunk.Count; i++)
                cmdDict[$"cmd{i + 1}"] = chunk[i];

            await ExecuteWithTokenRefreshAsync(async token =>
            {
                var batchBody = new { cmd = cmdDict };
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}batch?auth={token}", batchBody);
                string responseStr = await response.Content.ReadAsStringAsync();
                var result = ParseResponse(responseStr, "batch");
                var batchResult = result["result"];
                var successDict = batchResult?["result"] as JObject;
                var errorDict = batchResult?["result_error"] as JObject;
                for (int i = 0; i < chunk.Count; i++)
                {
                    string cmdKey = $"cmd{i + 1}";
                    // Results are keyed by the overall 0-based index into commands, so callers can
                    // match each result to the command they built.
                    int origIndex = chunkStart + i;
                    var errToken = errorDict?[cmdKey];
                    if (errToken != null && errToken.Type != JTokenType.Null)
                    {
                        string errStr = errToken is JObject eo
                            ? $"{eo["error"]?.ToString()} {eo["error_description"]?.ToString()}"
                            : errToken.ToString();
                        errors.Add($"{cmdKey}: {errStr.Trim()}");
                        continue;
                    }
                    var successToken = successDict?[cmdKey];
                    // Unlike ExecuteBatchProductsAsync, a command with no result and no error is
                    // simply missing from results and does not appear in errors.
                    if (successToken != null && successToken.Type != JTokenType.Null)
                        results[origIndex] = successToken;
                }
                return true;
            });
            chunkStart += BatchMaxSize;
        }

        return (errors, results);
    }

    /// <summary>
    /// Команда batch для поиска цены товара в ценовой группе
    /// (catalog.price.list, выбираются только id и price).
    /// </summary>
    public static string BuildPriceProbeCommand(int productId, int catalogGroupId)
        => $"catalog.price.list?filter[productId]={productId}&filter[catalogGroupId]={catalogGroupId}"
           + "&select[0]=id&select[1]=price";

    /// <summary>ID цены из ответа catalog.price.list (0 - цены нет).</summary>
    public static int PriceIdFromListResult(JToken? result)
    {
        var priceItems = CatalogItemsArray(result);
        // Only the first price item is read; a null result, an unrecognised shape or an empty list
        // gives 0.
        return priceItems is { Count: > 0 }
            ? SectionInt(priceItems[0], "id", "ID")
            : 0;
    }

    /// <summary>Сама цена из ответа catalog.price.list (0 - цены нет).</summary>
    public static double PriceValueFromListResult(JToken? result)
    {
        var priceItems = CatalogItemsArray(result);
        if (priceItems is not { Count: > 0 })
            return 0;
        // Accepts price under either key casing and parses it with invariant culture and
        // NumberStyles.Any, so "1500.00" gives 1500. A missing or unparsable value gives 0, which
        // callers cannot tell apart from a zero price.
        var p = priceItems[0]["price"] ?? priceItems[0]["PRICE"];
        return p != null && double.TryParse(p.ToString(), NumberStyles.Any,
            CultureInfo.InvariantCulture, out var d)
            ? d
            : 0;
    }

    /// <summary>
    /// Свойства ИБ каталога B24 (catalog.productProperty.list). Возвращает все,
    /// вызывающий фильтрует по коду.
    /// </summary>
    public async Task<List<CatalogProductPropertyInfo>> GetCatalogProductPropertiesAsync(
        string accessToken, int iblockId)
    {
        string baseUrl = await GetWebhookUrlAsync();

        var properties = new List<CatalogProductPropertyInfo>();
        // Pages by start offsets of BatchMaxSize. prevFirstId remembers the first ID of the
        // previous page so that a repeated page can be detected.
        int start = 0;
        int seen = 0;
        int prevFirstId = 0;
        while (true)
        {
            // Each page gets its own token-wrapped call; total comes from the response's total
            // field and is 0 when absent.
            var (chunk, total) = await ExecuteWithTokenRefreshAsync(async token =>
            {
                string url = $"{baseUrl}catalog.productProperty.list?auth={token}" +
                             $"&start={start}&filter[iblockId]={iblockId}" +
                             $"&select[]=id&select[]=name&select[]=code&select[]=propertyType&select[]=userType&select[]=multiple";
                var response = await _httpClient.GetAsync(url);
                string responseStr = await response.Content.ReadAsStringAsync();
                var result = ParseResponse(responseStr, "catalog.productProperty.list");
                int totalV = TokenToInt(result["total"]);
                var arr = CatalogItemsArray(result["result"]) ?? new JArray();
                return (arr, totalV);
            });

            if (chunk.Count == 0)
                break;
            // Если бэкенд игнорирует параметр start и продолжает возвращать
            // ту же страницу - дальнейшая пагинация бесконечна.
            int chunkFirstId = SectionInt(chunk[0], "id", "ID");
            // Only checked when the first ID is positive. A page whose first ID matches the
            // previous page's means the offset had no effect, and looping would never end.
            if (chunkFirstId > 0 && chunkFirstId == prevFirstId)
            {
                _logger.DoLog($"Bitrix24: catalog.productProperty.list: страница start={start} " +
                              "повторяет предыдущую - start игнорируется, стоп", Logger.Types.WARNING);
                break;
            }
            prevFirstId = chunkFirstId;
            foreach (var it in chunk)
            {
                int id = SectionInt(it, "id", "ID");
                // Entries without a positive ID are skipped but still counted in seen, so the
                // paging arithmetic stays tied to the raw page size.
                if (id <= 0) continue;
                properties.Add(new CatalogProductPropertyInfo
                {
                    Id = id,
                    Name = SectionStr(it, "name", "NAME"),
                    Code = SectionStr(it, "code", "CODE"),
                    PropertyType = SectionStr(it, "propertyType", "PROPERTY_TYPE"),
                    UserType = SectionStr(it, "userType", "USER_TYPE"),
                    Multiple = string.Equals(SectionStr(it, "multiple", "MULTIPLE"), "Y", StringComparison.OrdinalIgnoreCase)
                });
            }
            seen += chunk.Count;
            // A short page, or reaching a known positive total, ends paging; with total 0 only a
            // short or empty page stops it.
            if (chunk.Count < BatchMaxSize || (total > 0 && seen >= total))
                break;
            // Hard cap of 40 full pages. With BatchMaxSize 50 this triggers once seen reaches
            // 2000, and anything beyond is not loaded.
            if (seen / BatchMaxSize >= 40)
            {
                _logger.DoLog($"Bitrix24: catalog.productProperty.list: достигнут лимит {40} страниц " +
                              $"({seen} записей) - остановлено", Logger.Types.WARNING);
                break;
            }
            start += BatchMaxSize;
        }
        return properties;
    }

    /// <summary>
    /// Свойство ИБ B24 "Код услуги" через catalog.productProperty.add (propertyType=S,
    /// multiple=N). Идемпотентно: если свойство с кодом "SERVICE_CODE" в ИБ уже есть -
    /// возвращает его ID.
    /// </summary>
    public async Task<int> EnsureServiceCodePropertyAsync(string accessToken, int iblockId)
    {
        var properties = await GetCatalogProductPropertiesAsync(accessToken, iblockId);
        // Matches SERVICE_CODE case-insensitively, so an existing property coded "service_code" is
        // reused and not created again.
        var existing = properties.FirstOrDefault(p => string.Equals(p.Code, "SERVICE_CODE", StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing.Id;

        string baseUrl = await GetWebhookUrlAsync();
        // Runs only when no match was found. The result of catalog.productProperty.add is
        // converted with TokenToInt and returned as the new property ID.
        int newId = await ExecuteWithTokenRefreshAsync(async token =>
        {
            var fields = new Dictionary<string, object>
            {
                ["iblockId"] = iblockId,
                ["name"] = "Код услуги",
                ["code"] = "SERVICE_CODE",
                ["propertyType"] = "S",
                ["multiple"] = "N",
                ["active"] = "Y",
                ["sort"] = 500
            };
            var response = await _httpClient.PostAsJsonAsync($"{baseUrl}catalog.productProperty.add?auth={token}",
                new { fields });
            string responseStr = await response.Content.ReadAsStringAsync();
            var result = ParseResponse(responseStr, "catalog.productProperty.add");
            return TokenToInt(result["result"]);
        });
        return newId;
    }

    // ════════════ CRM-контакт одной сущности ════════════

    /// <summary>HttpClient для прямых запросов.</summary>
    public HttpClient CreateHttpClient() => new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Контакт CRM (crm.item.get, тип 3).</summary>
    public async Task<JObject?> GetContactItemAsync(string accessToken, int contactId, params string[] select)
    {
        // Non-positive IDs return null without any request.
        if (contactId <= 0)
            return null;
        var contact = await GetItemAsync(accessToken, EntityTypeContact, contactId, select);
        return contact;
    }

    /// <summary>Сделка CRM (crm.item.get, тип 2).</summary>
    public async Task<JObject?> GetDealItemAsync(string accessToken, int dealId, params string[] select)
    {
        if (dealId <= 0)
            return null;
        var deal = await GetItemAsync(accessToken, EntityTypeDeal, dealId, select);
        return deal;
    }

    /// <summary>
    /// Один элемент CRM (crm.item.get) — единый путь для Контакта/Сделки с
    /// обновлением токена и логированием сбоя; возвращает объект "result.item".
    /// </summary>
    private async Task<JObject?> GetItemAsync(string accessToken, int entityTypeId, int itemId, string[] select)
    {
        string baseUrl = await GetWebhookUrlAsync();
        // With no webhook URL configured this returns null, the same as a failed lookup, so
        // callers cannot tell the two apart.
        if (string.IsNullOrEmpty(baseUrl)) return null;
        try
        {
            var item = await ExecuteWithTokenRefreshAsync(async token =>
            {
                var body = new Dictionary<string, object> { ["entityTypeId"] = entityTypeId, ["id"] = itemId };
                // select is sent only when non-empty, leaving the server's default field set
                // otherwise.
                if (select is { Length: > 0 })
                    body["select"] = select;
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.item.get?auth={token}", body);
                string responseStr = await response.Content.ReadAsStringAsync();
                var result = ParseResponse(responseStr, "crm.item.get");
                // Yields null when result.item is missing or is not a JSON object.
                return result["result"]?["item"] as JObject;
            });
            return item;
        }
        catch (Exception ex)
        {
            // Any failure, including ones raised by ParseResponse, is logged at INFO level and
            // turned into null rather than being thrown.
            _logger.DoLog($"Bitrix24 crm.item.get (тип {entityTypeId}, ID {itemId}): {ex.Message}", Logger.Types.INFO);
            return null;
        }
    }

    /// <summary>
    /// Все CRM-контакты сделки (crm.deal.get, поле CONTACT_ID): значения через запятую,
    /// без повторов.
    /// </summary>
    public async Task<List<int>> GetDealContactIdsAsync(string accessToken, int dealId)
    {
        var contacts = new List<int>();
        if (dealId <= 0)
            return contacts;
        string baseUrl = await GetWebhookUrlAsync();
        if (string.IsNullOrEmpty(baseUrl))
            return contacts;
        try
        {
            // The lambda returns the raw response text. Parsing happens after it, so parse errors
            // are raised outside ExecuteWithTokenRefreshAsync and land in this method's catch.
            string rawContacts = await ExecuteWithTokenRefreshAsync(async token =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.deal.get?auth={token}",
                    new { id = dealId, select = new[] { "CONTACT_ID" } });
                string responseStr = await response.Content.ReadAsStringAsync();
                return responseStr;
            });
            if (string.IsNullOrWhiteSpace(rawContacts))
                return contacts;
            var result = ParseResponse(rawContacts, "crm.deal.get");
            var contactsStr = result["result"]?["CONTACT_ID"]?.ToString();
            if (string.IsNullOrWhiteSpace(contactsStr))
                return contacts;
            // Splits the CONTACT_ID text on commas, trims each part and keeps positive, parseable,
            // first-seen IDs in their original order. For example, "5, 7,5,x" gives [5, 7].
            foreach (var p in contactsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (int.TryParse(p, out int contactId) && contactId > 0 && !contacts.Contains(contactId))
                    contacts.Add(contactId);
        }
        catch (Exception ex)
        {
            // On failure the IDs collected before the error are still returned, because the list
            // is returned after the catch.
            _logger.DoLog($"Bitrix24 crm.deal.get CONTACT_ID (сделка {dealId}): {ex.Message}", Logger.Types.INFO);
        }
        return contacts;
    }

    // ════════════ CRM ════════════

    /// <summary>
    /// Привязка встройки (placement.bind) к обработчику handlerUrl с заголовком title.
    /// </summary>
    public async Task BindPlacementAsync(string accessToken, string placement, string handlerUrl, string title)
    {
        string baseUrl = await GetWebhookUrlAsync();
        // Binding fails loudly when no webhook URL is set, whereas UnbindPlacementAsync returns
        // silently in the same case.
        if (string.IsNullOrEmpty(baseUrl))
            throw new Exception("Не задан WebhookUrl Bitrix24 - проверьте подключение в настройках");
        await ExecuteWithTokenRefreshAsync(async token =>
        {
            var body = new Dictionary<string, object>
            {
                ["PLACEMENT"] = placement,
                ["HANDLER"] = handlerUrl,
                ["TITLE"] = title,
                ["LANG_ALL"] = new Dictionary<string, object>
                {
                    ["ru"] = new Dictionary<string, string> { ["TITLE"] = title }
                }
            };
            var response = await _httpClient.PostAsJsonAsync($"{baseUrl}placement.bind?auth={token}", body);
            string responseStr = await response.Content.ReadAsStringAsync();
            // The parsed reply is discarded; ParseResponse is called only for whatever checking it
            // applies to the response.
            ParseResponse(responseStr, "placement.bind");
            return true;
        });
    }

    /// <summary>
    /// Снятие привязки встройки. Ошибка (уже снята / никогда не привязана) - только лог.
    /// </summary>
    public async Task UnbindPlacementAsync(string accessToken, string placement)
    {
        string baseUrl = await GetWebhookUrlAsync();
        // No webhook URL means there is nothing to unbind from, so the method just returns.
        if (string.IsNullOrEmpty(baseUrl))
            return;
        try
        {
            await ExecuteWithTokenRefreshAsync(async token =>
            {
                var response = await _httpClient.PostAsJsonAsync($"{baseUrl}placement.unbind?auth={token}",
                    new Dictionary<string, object> { ["PLACEMENT"] = placement });
                string responseStr = await response.Content.ReadAsStringAsync();
                ParseResponse(responseStr, "placement.unbind");
                return true;
            });
        }
        catch (Exception ex)
        {
            // Errors are logged at INFO level, so callers can unbind placements that may not be
            // bound without handling exceptions.
            _logger.DoLog($"Bitrix24 placement.unbind ({placement}): {ex.Message}", Logger.Types.INFO);
        }
    }

    /// <summary>Перенос сделки в воронку категории через crm.item.update с обновлением токена.</summary>
    public async Task MoveDealCategoryAsync(string accessToken, int dealId, int categoryId, string? stageId = null)
    {
        // Category 0 is accepted; only negative categories and non-positive deal IDs skip the
        // call.
        if (dealId <= 0 || categoryId < 0)
            return;
        var fields = new Dictionary<string, object> { ["categoryId"] = categoryId };
        // A null, empty or "0" stageId is left out, so only categoryId is sent in that case.
        if (!string.IsNullOrEmpty(stageId) && stageId != "0")
            fields["stageId"] = stageId;
        // Declared as a local const so that the anonymous body below gets a member named
        // entityTypeId.
        const int entityTypeId = EntityTypeDeal;
        string baseUrl = await GetWebhookUrlAsync();
        if (string.IsNullOrEmpty(baseUrl))
            throw new Exception("Не задан WebhookUrl Bitrix24 - проверьте подключение в настройках");
        await ExecuteWithTokenRefreshAsync(async token =>
        {
            // Builds a body like {entityTypeId, id: 42, fields: {categoryId: 3, stageId:
            // "C3:NEW"}} for deal 42 moved to category 3 with that stage.
            var body = new { entityTypeId, id = dealId, fields };
            var response = await _httpClient.PostAsJsonAsync($"{baseUrl}crm.item.update?auth={token}", body);
            string responseStr = await response.Content.ReadAsStringAsync();
            // The reply is parsed only for checking; nothing from it is returned.
            ParseResponse(responseStr, "crm.item.update");
            return true;
        });
    }
}
