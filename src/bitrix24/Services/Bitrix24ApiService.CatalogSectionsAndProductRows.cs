/*
 * Reads and writes Bitrix24 catalog sections, catalog services and deal product rows by posting
 * JSON to the webhook base URL, with the token appended as the auth query parameter. Every request
 * runs inside ExecuteWithTokenRefreshAsync, and the reply goes through ParseResponse. Replies are
 * read so that both a bare result array and a result object that wraps the array work, and field
 * names are accepted in camelCase or upper case. The paged listings move start forward by
 * BatchMaxSize and stop on an empty page, a short page or a reached total. SetDealProductRowsAsync
 * reads the deal's current rows with GetDealProductRowsAsync and compares them with
 * ProductRowsEqual before it sends a replace.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.Models;
using System.Net.Http;
using System.Net.Http.Json;
using Task = System.Threading.Tasks.Task;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Клиент REST API Битрикс24 на вебхуках.
/// Данные передаются методом POST, параметры - в JSON-теле.
/// </summary>
public partial class Bitrix24ApiService : ICrmService
{
    #region Каталог

    /// <summary>Список разделов каталога.</summary>
    public async Task<List<JObject>> GetCatalogSectionsAsync(string accessToken, int iblockId)
    {
        // The base URL is read once, before paging starts. Each page request then adds the method
        // name and the token to it.
        string baseUrl = await GetWebhookUrlAsync();
        var all = new List<JObject>();
        // Offset sent to the portal. After each full page that does not reach the total, it grows
        // by BatchMaxSize.
        int start = 0;
        while (true)
        {
            // Each page is a separate call. The lambda returns the page items together with the
            // reported total, so the stop check below can use both.
            var (batch, total) = await ExecuteWithTokenRefreshAsync(async token =>
            {
                var response = await _httpClient.PostAsJsonAsync(
                    baseUrl + "catalog.section.list?auth=" + token,
                    new
                    {
                        filter = new { iblockId = iblockId },
                        select = new[] { "id", "name", "iblockSectionId" },
                        order = new { name = "ASC" },
                        start
                    });
                var content = await response.Content.ReadAsStringAsync();
                var j = ParseResponse(content, "catalog.section.list");
                var res = j["result"];
                // v2: result - массив разделов; v3: result.sections.
                var arr = res as JArray ?? res?["sections"] as JArray;
                // A reply without a total field gives 0, and the stop checks treat 0 as an unknown
                // total.
                int total = j["total"] is JToken t ? t.Value<int>() : 0;
                return (arr?.ToObject<List<JObject>>() ?? new List<JObject>(), total);
            });
            if (batch.Count == 0) break;
            all.AddRange(batch);
            // Stop after a short page, or when the next offset would reach the total. Example: if
            // BatchMaxSize were 50 and total 120, pages at start 0 and 50 continue, and at start
            // 100 the check 100 + 50 >= 120 stops the loop.
            if (batch.Count < BatchMaxSize
                || (total > 0 && start + BatchMaxSize >= total))
                break;
            start += BatchMaxSize;
        }
        return all;
    }

    /// <summary>
    /// Разделы каталога с xmlId - для сопоставления разделов каталога при синхронизации.
    /// </summary>
    public async Task<List<CatalogSectionInfo>> GetCatalogSectionsByXmlIdAsync(string accessToken, int iblockId)
    {
        string baseUrl = await GetWebhookUrlAsync();
        var sections = new List<CatalogSectionInfo>();
        int start = 0;
        while (true)
        {
            var (items, total) = await ExecuteWithTokenRefreshAsync(async token =>
            {
                var response = await _httpClient.PostAsJsonAsync(
                    baseUrl + "catalog.section.list?auth=" + token,
                    new
                    {
                        filter = new { iblockId = iblockId },
                        select = new[] { "id", "name", "xmlId", "active", "iblockSectionId", "sort" },
                        start
                    });
                var content = await response.Content.ReadAsStringAsync();
                var j = ParseResponse(content, "catalog.section.list");
                var res = j["result"];
                // v2: result - массив; v3: result.sections.
                JArray arr = res is JArray a ? a : (res?["sections"] as JArray ?? new JArray());
                int total = j["total"] is JToken vt ? vt.Value<int>() : 0;
                return (arr, total);
            });
            if (items.Count == 0) break;

            foreach (var item in items)
            {
                if (item == null) continue;
                // Each field is looked up under both the camelCase and the upper-case key. Missing
                // numbers become 0 and missing strings become empty, and Active falls back to "Y"
                // when it is missing or empty.
                sections.Add(new CatalogSectionInfo
                {
                    Id = SectionInt(item, "id", "ID"),
                    Name = SectionStr(item, "name", "NAME"),
                    XmlId = SectionStr(item, "xmlId", "XML_ID"),
                    Active = SectionStr(item, "active", "ACTIVE") is { Length: > 0 } a ? a : "Y",
                    ParentId = SectionInt(item, "iblockSectionId", "IBLOCK_SECTION_ID"),
                    Sort = SectionInt(item, "sort", "SORT")
                });
            }

            // Same stop rule as GetCatalogSectionsAsync: a short page, or an offset that reaches a
            // known total.
            if (items.Count < BatchMaxSize
                || (total > 0 && start + BatchMaxSize >= total))
                break;
            start += BatchMaxSize;
        }
        return sections;
    }

    /// <summary>
    /// Tries the keys in order and returns the first value that is not null and parses as an int. A
    /// key whose value fails to parse is passed over for the next key. Example:
    /// {"id":null,"ID":"17"} with ("id","ID") gives 17, and no usable key gives 0.
    /// </summary>
    private static int SectionInt(JToken item, params string[] names)
    {
        foreach (var n in names)
        {
            var t = item[n];
            if (t != null && t.Type != JTokenType.Null && int.TryParse(t.ToString(), out var v))
                return v;
        }
        return 0;
    }

    /// <summary>
    /// Returns the first value that is not null as text, even when that text is empty, so an empty
    /// camelCase value hides an upper-case one. Returns string.Empty when no key is present.
    /// </summary>
    private static string SectionStr(JToken item, params string[] names)
    {
        foreach (var n in names)
        {
            var t = item[n];
            if (t != null && t.Type != JTokenType.Null) return t.ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// Приводим токен ответа Битрикса к int: число, строка или объект со свойствами
    /// "id"/"ID" (в том числе во вложенных объектах).
    /// </summary>
    private static int TokenToInt(JToken token)
    {
        // A missing token or a JSON null counts as "no ID" and gives 0.
        if (token == null || token.Type == JTokenType.Null) return 0;

        // Numbers and strings are parsed directly, so 42 and "42" both give 42, and a string that
        // is not numeric gives 0.
        if (token is JValue)
            return int.TryParse(token.ToString(), out int v) ? v : 0;

        if (token is JObject obj)
        {
            // The direct ID keys are checked in this order before any nesting, so a top-level id
            // wins over an id inside a child object.
            foreach (var key in new[] { "id", "ID", "sectionId", "SECTION_ID" })
            {
                var t = obj[key];
                if (t != null && t.Type != JTokenType.Null
                    && int.TryParse(t.ToString(), out int v)) return v;
            }
            // Перебираем свойства с типами, в которых может быть вложенный id
            foreach (var prop in obj.Properties())
            {
                // The search goes depth-first in property order and returns the first positive ID
                // it finds. Example: {"section":{"id":42}} gives 42.
                if (prop.Value is JObject || prop.Value is JArray)
                {
                    int nested = TokenToInt(prop.Value);
                    if (nested > 0) return nested;
                }
            }
        }

        return 0;
    }

    /// <summary>Создает раздел каталога и возвращает его ID из ответа.</summary>
    public async Task<int> AddCatalogSectionAsync(string accessToken, int iblockId, int parentSectionId,
        string name, string xmlId, string active, int sort)
    {
        string baseUrl = await GetWebhookUrlAsync();
        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            // Parent and sort are sent as given, including 0.
            var fields = new Dictionary<string, object>
            {
                ["iblockId"] = iblockId,
                ["iblockSectionId"] = parentSectionId,
                ["name"] = name,
                ["xmlId"] = xmlId,
                ["active"] = active,
                ["sort"] = sort
            };
            var response = await _httpClient.PostAsJsonAsync(baseUrl + "catalog.section.add?auth=" + token, new { fields });
            var content = await response.Content.ReadAsStringAsync();
            var j = ParseResponse(content, "catalog.section.add");
            // The result may be a bare number or an object that holds the ID, and TokenToInt
            // handles both. An ID of 0 or less is logged as a warning and returned to the caller
            // rather than thrown.
            int id = TokenToInt(j["result"]);
            if (id <= 0)
                _logger.DoLog($"Bitrix24 catalog.section.add: result без ID: {j["result"]}", Logger.Types.WARNING);
            return id;
        });
    }

    /// <summary>Обновляет раздел каталога по ID.</summary>
    public async Task UpdateCatalogSectionAsync(string accessToken, int sectionId, int iblockId, int parentSectionId,
        string name, string active, int sort)
    {
        string baseUrl = await GetWebhookUrlAsync();
        await ExecuteWithTokenRefreshAsync(async token =>
        {
            // xmlId is not among the fields sent here, so an update does not change the section's
            // xmlId.
            var fields = new Dictionary<string, object>
            {
                ["iblockId"] = iblockId,
                ["iblockSectionId"] = parentSectionId,
                ["name"] = name,
                ["active"] = active,
                ["sort"] = sort
            };
            var response = await _httpClient.PostAsJsonAsync(baseUrl + "catalog.section.update?auth=" + token,
                new { id = sectionId, fields });
            var content = await response.Content.ReadAsStringAsync();
            ParseResponse(content, "catalog.section.update");
            // The lambda returns a placeholder value because the call is made only for its effect.
            // Any result data in the reply is not read.
            return true;
        });
    }

    /// <summary>
    /// Элементы ответа catalog.product.service.list: result - массив (v2) либо объект-обертка
    /// (v3). null, если в ответе нет массива элементов.
    /// </summary>
    private static JArray? CatalogItemsArray(JToken result)
    {
        // A null result gives null, and GetExistingProductsAsync treats that as the end of paging.
        if (result == null || result.Type == JTokenType.Null) return null;
        if (result is JArray direct) return direct;
        if (result is JObject wrapper)
        {
            // The wrapper keys are tried in this order, and the first one that holds an array is
            // used.
            foreach (var key in new[] { "services", "products", "items", "elements", "prices", "productProperties", "properties" })
                if (wrapper[key] is JArray arr) return arr;
        }
        return null;
    }

    /// <summary>
    /// Пары (ключ из XML_ID, ID товара) для услуг каталога портала (метод catalog.product.service.list).
    /// Если на портале есть дубли XML_ID - в результат попадает товар с наибольшим ID,
    /// дубли логируются для ручного удаления.
    /// </summary>
    public async Task<List<(int Key, int Id)>> GetExistingProductsAsync(string accessToken, int iblockId, string prefix)
    {
        string baseUrl = await GetWebhookUrlAsync();
        var result = new List<(int Key, int Id)>();
        int start = 0;
        // Counts every item received, including items whose xmlId does not match the prefix, so it
        // can be compared with the total of all services in the iblock.
        int seen = 0;
        int prevFirstId = 0; // первый ID прошлой страницы - защита от повторяющихся страниц
        while (true)
        {
            var (batch, total) = await ExecuteWithTokenRefreshAsync(async token =>
            {
                var response = await _httpClient.PostAsJsonAsync(
                    baseUrl + "catalog.product.service.list?auth=" + token,
                    new
                    {
                        filter = new object[] { new object[] { "iblockId", "=", iblockId } },
                        select = new[] { "id", "xmlId" },
                        order = new { id = "ASC" }, // строгая сортировка для пагинации
                        start = start
                    });
                var content = await response.Content.ReadAsStringAsync();
                var j = ParseResponse(content, "catalog.product.service.list");
                var arr = CatalogItemsArray(j["result"]);
                int total = j["total"] is JToken t ? t.Value<int>() : 0;
                return (arr, total);
            });
            // A null batch means CatalogItemsArray found no array in the reply. That is handled
            // like an empty page.
            if (batch == null || batch.Count == 0) break;

            // With the id ascending order, two pages in a row should not start with the same id.
            // Equal first ids mean the same page was returned again.
            int firstId = SectionInt(batch[0], "id", "ID");
            if (firstId > 0 && firstId == prevFirstId)
            {
                // Портал игнорирует start - дальнейшая пагинация вернет ту же страницу.
                _logger.DoLog($"Bitrix24: catalog.product.service.list: страница start={start} "
                            + $"повторяет предыдущую - start игнорируется, стоп", Logger.Types.WARNING);
                break;
            }
            prevFirstId = firstId;

            foreach (var e in batch)
            {
                // A missing xmlId becomes an empty string, which then fails the prefix test.
                string xmlId = e["xmlId"]?.ToString() ?? e["XML_ID"]?.ToString() ?? "";
                // The key is the integer after "prefix-". Example: with prefix "svc", "svc-123"
                // gives key 123, while "svc-12a" and "other-5" are skipped.
                string pfx = prefix + "-";
                if (xmlId.StartsWith(pfx, StringComparison.Ordinal)
                    && int.TryParse(xmlId.Substring(pfx.Length), out int key))
                {
                    int id = SectionInt(e, "id", "ID");
                    if (id > 0) result.Add((key, id));
                }
            }

            seen += batch.Count;
            // Stop after a short page, or once the count of records received reaches a known
            // total.
            if (batch.Count < BatchMaxSize || (total > 0 && seen >= total)) break;

            // Без общего количества (total) обход ограничен 200 страницами.
            if (total <= 0 && seen / BatchMaxSize >= 200)
            {
                _logger.DoLog($"Bitrix24: catalog.product.service.list: достигнут лимит "
                            + $"{200} страниц ({seen} записей) - остановлено", Logger.Types.WARNING);
                break;
            }

            // The offset grows only after a full page, so the next request starts right after the
            // last record received.
            start += BatchMaxSize;
        }
        // Дубли XML_ID: в результат - товар с наибольшим ID.
        var dupGroups = result.GroupBy(p => p.Key).Where(g => g.Count() > 1).ToList();
        if (dupGroups.Count > 0)
        {
            // Only the first ten duplicated keys are listed. An ellipsis marks any more.
            _logger.DoLog($"Bitrix24: в каталоге {dupGroups.Count} дублей товаров "
                        + $"(услуги: {string.Join(", ", dupGroups.Take(10).Select(g => g.Key))}"
                        + $"{(dupGroups.Count > 10 ? "..." : "")}) - "
                        + $"в карту попадает товар с наибольшим ID, дубли удалите на портале вручную",
                          Logger.Types.INFO);
            // Each key keeps the entry with the highest Id. Example: (5,100) and (5,140) become
            // (5,140).
            result = result.GroupBy(p => p.Key)
                           .Select(g => g.OrderByDescending(p => p.Id).First())
                           .ToList();
        }
        return result;
    }

    #endregion

    /// <summary>
    /// Приводит адрес вебхука к REST v3: если в нем нет /rest/api/, то /rest/ заменяется на /rest/api/.
    /// </summary>
    private static string ToRestV3Url(string baseUrl)
    {
        // Example: a path of /rest/1/abc/ becomes /rest/api/1/abc/. Every occurrence of /rest/ is
        // replaced, ignoring case. A URL that already holds /rest/api/ is returned unchanged.
        if (!baseUrl.Contains("/rest/api/", StringComparison.OrdinalIgnoreCase))
            return baseUrl.Replace("/rest/", "/rest/api/", StringComparison.OrdinalIgnoreCase);
        return baseUrl;
    }

    /// <summary>
    /// ID услуги каталога по XML_ID прямым запросом (фильтр iblockId + xmlId) - без
    /// постраничного обхода каталога. 0, если услуга не найдена.
    /// </summary>
    public async Task<int> FindCatalogServiceIdByXmlIdAsync(string accessToken, int iblockId, string xmlId)
    {
        // A non-positive iblock or an empty xmlId returns 0 without a request.
        if (iblockId <= 0 || string.IsNullOrEmpty(xmlId)) return 0;
        // This lookup uses the v3 URL, so it reads its items from result.items instead of going
        // through CatalogItemsArray.
        string baseUrl = ToRestV3Url(await GetWebhookUrlAsync());
        return await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                baseUrl + "catalog.product.service.list?auth=" + token,
                new
                {
                    filter = new object[]
                    {
                        new object[] { "iblockId", "=", iblockId },
                        new object[] { "xmlId", "=", xmlId }
                    },
                    select = new[] { "id", "xmlId" },
                    pagination = new { limit = 10 }
                });
            var content = await response.Content.ReadAsStringAsync();
            var j = ParseResponse(content, "catalog.product.service.list");
            // A reply without a result.items array, or with an empty one, gives 0.
            var items = j["result"]?["items"] as JArray;
            if (items == null || items.Count == 0) return 0;
            int bestId = 0;
            foreach (var it in items)
            {
                int id = SectionInt(it, "id", "ID");
                if (id > bestId) bestId = id; // дубли — максимальный ID
            }
            return bestId;
        });
    }

    /// <summary>
    /// Обновляет состав товарных позиций сделки через метод crm.deal.productrow.replace.
    /// serviceItems - кортежи (ID услуги, количество, сумма); existingProducts - карта "ID услуги" -> "ID товара каталога".
    /// Позиции без соответствующего товара на портале пропускаются. Возвращает число привязанных товарных позиций.
    /// </summary>
    public async Task<int> SetDealProductRowsAsync(string accessToken, int dealId,
        IEnumerable<(int ServiceId, int Count, decimal Amount)> serviceItems,
        Dictionary<int, int> existingProducts)
    {
        // rows is the request body. desired holds the same rows as tuples for the comparison with
        // the current rows.
        var rows = new List<object>();
        var desired = new List<(int, double, double)>();
        var _attached = new List<(int ServiceId, int ProductId)>();
        var _skipped = new List<int>();
        foreach (var (serviceId, count, amount) in serviceItems)
        {
            // A service that is missing from the map, or mapped to an ID of 0 or less, is skipped
            // and only logged.
            if (!existingProducts.TryGetValue(serviceId, out int productId) || productId <= 0)
            {
                _skipped.Add(serviceId); continue;
            }
            _attached.Add((serviceId, productId));
            // The decimal count and amount are converted to double. The amount is sent as the row
            // price as it is, without dividing it by the count.
            desired.Add((productId, (double)count, (double)amount));
            rows.Add(new Dictionary<string, object>
            {
                ["productId"] = productId,
                ["quantity"] = (double)count,
                ["price"] = (double)amount
            });
        }
        if (_skipped.Count > 0)
        {
            _logger.DoLog($"Bitrix24: productrows сделки {dealId}: {_skipped.Count} услуг без товара в карте "
                        + $"(ID услуг: {string.Join(", ", _skipped.Take(10))}{(_skipped.Count > 10 ? "..." : "")})",
                          Logger.Types.INFO);
        }
        if (_attached.Count > 0)
        {
            // At most twenty service>product pairs are written. Beyond that, the total count is
            // added instead.
            _logger.DoLog($"Bitrix24: productrows сделки {dealId}: привязки "
                        + string.Join(", ", _attached.Select(a => $"{a.ServiceId}>{a.ProductId}").Take(20))
                        + (_attached.Count > 20 ? $" ...всего {_attached.Count}" : ""),
                          Logger.Types.INFO);
        }
        // With no mapped rows, no request is sent and the deal's current rows stay as they are.
        if (rows.Count == 0)
        {
            _logger.DoLog($"Bitrix24: товарные строки сделки {dealId} не привязаны - "
                        + $"ни одна услуга не найдена в карте товаров портала (каталог не выгружался или сервисы отсутствуют в нём)",
                          Logger.Types.INFO);
            return 0;
        }
        // replace полностью перезаписывает позиции; если текущий состав совпадает с желаемым, перезапись пропускается.
        var _existing = await GetDealProductRowsAsync(accessToken, dealId);
        // If reading the current rows failed, the list is empty while desired is not, so the
        // comparison fails and replace goes ahead.
        if (ProductRowsEqual(_existing, desired))
        {
            _logger.DoLog($"Bitrix24: productrows сделки {dealId} без изменений "
                        + $"({desired.Count} позиций совпадают) - replace пропущен", Logger.Types.INFO);
            // Returns the number of mapped rows even when replace is skipped, so the caller sees
            // the same count either way.
            return rows.Count;
        }

        // Replace goes to the v3 URL with ownerId and the full row list, which stands in for all
        // current rows of the deal.
        string baseUrl = ToRestV3Url(await GetWebhookUrlAsync());
        await ExecuteWithTokenRefreshAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync(
                baseUrl + "crm.deal.productrow.replace?auth=" + token,
                new { ownerId = dealId, rows });
            var content = await response.Content.ReadAsStringAsync();
            ParseResponse(content, "crm.deal.productrow.replace");
            return true;
        });
        return rows.Count;
    }

    /// <summary>
    /// Текущие товарные позиции сделки (ProductID, Quantity, Price) через crm.deal.productrows.get -
    /// для сравнения с желаемым составом и пропуска лишнего replace.
    /// Без строк или при ошибке — пустая коллекция.
    /// </summary>
    public async Task<List<(int ProductId, double Quantity, double Price)>> GetDealProductRowsAsync(string accessToken, int dealId)
    {
        var rows = new List<(int ProductId, double Quantity, double Price)>();
        // A non-positive deal ID returns an empty list without a request.
        if (dealId <= 0) return rows;
        // This read uses the webhook URL without the v3 rewrite and expects a bare result array
        // with upper-case keys.
        string baseUrl = await GetWebhookUrlAsync();
        try
        {
            await ExecuteWithTokenRefreshAsync(async token =>
            {
                var response = await _httpClient.PostAsJsonAsync(
                    baseUrl + "crm.deal.productrows.get?auth=" + token,
                    new { id = dealId });
                var content = await response.Content.ReadAsStringAsync();
                var j = ParseResponse(content, "crm.deal.productrows.get");
                if (j["result"] is JArray arr)
                {
                    foreach (var row in arr)
                    {
                        // Rows with a missing or zero PRODUCT_ID are dropped, so they do not take
                        // part in the comparison. Missing quantity or price becomes 0.
                        int pid = row["PRODUCT_ID"]?.Value<int?>() ?? 0;
                        double qty = row["QUANTITY"]?.Value<double?>() ?? 0;
                        double price = row["PRICE"]?.Value<double?>() ?? 0;
                        if (pid > 0) rows.Add((pid, qty, price));
                    }
                }
                return true;
            });
        }
        catch (Exception ex)
        {
            // Any exception is logged and not rethrown. Rows collected before the failure are
            // still returned.
            _logger.DoLog($"Bitrix24: не удалось прочитать productrows сделки {dealId}: {ex.Message} "
                        + $"- replace будет выполнен без сравнения", Logger.Types.INFO);
        }
        return rows;
    }

    /// <summary>
    /// Совпадают ли существующие и желаемые товарные позиции сделки без учета порядка.
    /// Количество сравнивается с допуском 0,0001, цена - с допуском 0,01.
    /// </summary>
    private static bool ProductRowsEqual(List<(int ProductId, double Quantity, double Price)> existing,
        List<(int ProductId, double Quantity, double Price)> desired)
    {
        // Lists of different length cannot match, so the row-by-row search is skipped.
        if (existing.Count != desired.Count) return false;
        // Matching works on a copy, and each matched row is removed from it, so one existing row
        // can match only one desired row. Example: existing [(7,1,100),(7,1,100)] against desired
        // [(7,1,100),(8,1,50)] fails on the second row.
        var pool = existing.ToList();
        foreach (var d in desired)
        {
            // Example of the tolerances: a price of 99.995 against 100 differs by 0.005, which is
            // below 0.01, so the rows match. A price of 99.98 does not match.
            int idx = pool.FindIndex(e => e.ProductId == d.ProductId
                                       && Math.Abs(e.Quantity - d.Quantity) < 0.0001
                                       && Math.Abs(e.Price - d.Price) < 0.01);
            if (idx < 0) return false;
            pool.RemoveAt(idx);
        }
        return true;
    }
}
