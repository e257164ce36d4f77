/*
 * Synchronizes patient contacts and exports the local catalog to a Bitrix24 portal over its REST
 * API, always using the integration row with the lowest id. For contacts, a representative contact
 * and its relation are upserted next to the patient's contact id. For the catalog,
 * SyncProductsAsync loads local flat attributes, products and category, plus a case-insensitive
 * map from property name to remote property id, then hands off to SyncCatalogProductsAsync. That
 * method pages existing remote offers and maps each flat attribute id to an offer id, first
 * through the offer xmlId and then through name-plus-attribute signatures. It then builds
 * price-group and offer add/update commands and sends them in batches of ten, and
 * UploadCatalogProductBatchViaBatchAsync writes the ids the portal returns back into the same map.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.DataBase;
using PriteNix.ident.Models;
using PriteNix.ident.Services.Interfaces;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Service for working with <c>CRM</c> in Bitrix24 portal.
/// </summary>
public partial class Bitrix24ApiService : ICrmService
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="logger"><inheritdoc cref="ILogger"/></param>
    /// <param name="crmContext"><inheritdoc cref="CrmContext"/></param>
    /// <param name="oAuthTokenClient"><inheritdoc cref="IOAuthTokenClient"/></param>
    public Bitrix24ApiService(Logger logger, CrmContext crmContext, IOAuthTokenClient oAuthTokenClient)
        : base(logger, crmContext, oAuthTokenClient)
    {
    }

    /// <inheritdoc />
    public override async Task<int> ApplyPatientContactSync(PatientRecord patientRecord)
    {
        // The counters are filled by the upsert helpers and are only read by the closing log line.
        PatientContactStats stats = new();
        // When several Bitrix24 integrations exist, the one with the smallest Id is used.
        Bitrix24Integration? integration = await CrmContext.Currents.OfType<Bitrix24Integration>()
            .OrderBy(current => current.Id)
            .FirstOrDefaultAsync();

        // Every early exit returns -1, so callers can tell a skipped sync from a real contact id.
        if (integration is null)
        {
            _logger.DoLog($"Bitrix24 contact sync skipped: интеграция не настроена.", Logger.Types.INFO);
            return -1;
        }

        // A result of zero or below means no contact could be resolved for the patient, and the
        // sync stops before a token is requested.
        int contactId = await GetContactApartmentAmoCrmIdAsync(patientRecord);

        if (contactId <= 0)
        {
            _logger.DoLog($"Bitrix24 contact sync skipped: ответственный врач у пациента #{patientRecord.Id} не указан.", Logger.Types.WARNING);
            return -1;
        }

        // The token is fetched only after the integration and contact checks pass, so no token
        // request is made for patients that are skipped.
        string? accessToken = await OAuthTokenClient.GetAccessTokenAsync();

        if (accessToken is null)
        {
            _logger.DoLog($"Bitrix24 contact sync skipped [{nameof(accessToken)}]:{accessToken}", Logger.Types.WARNING);
            return -1;
        }

        _logger.DoLog($"Bitrix24 contact sync started for patient #{patientRecord.Id}.", Logger.Types.INFO);

        int representativeContactId = 0;
        // The representative branch runs when the flag is set or when any one of name, phone or
        // email has a value, so a record with contact details but no flag still gets a
        // representative.
        if (patientRecord.HasLegalRepresentative || HasAnyValue(patientRecord.RepresentativeName, patientRecord.RepresentativePhone, patientRecord.RepresentativeEmail))
        {
            representativeContactId = await UpsertRepresentativeContactAsync(
                integration,
                accessToken,
                patientRecord,
                contactId,
                stats);

            // A relation is written only when the representative upsert produced a positive id. A
            // zero or negative id leaves the patient's contact without a link.
            if (representativeContactId > 0)
            {
                await UpsertRelationSpaAsync(
                    integration,
                    accessToken,
                    representativeContactId,
                    contactId,
                    stats);
            }
        }

        _logger.DoLog(
            $"Bitrix24 contact sync apply finished for patient #{patientRecord.Id}: создано контактов {stats.ContactsCreated}, создано смарт-процессов {stats.SmartsCreated}, создано отношений {stats.RelationsCreated}.",
            Logger.Types.INFO);

        // On success the patient's contact id is returned, whether or not a representative was
        // handled.
        return contactId;
    }

    /// <inheritdoc />
    public override async Task<(Dictionary<string, string> PropertyXmlIdsByName, Dictionary<string, List<string>> EnumXmlIdsByName)> LoadProductPropertyXmlIdsAsync()
    {
        // The integration is chosen the same way as in the contact sync: the lowest Id wins.
        var bitrix = await CrmContext.Currents.OfType<Bitrix24Integration>()
            .OrderBy(c => c.Id)
            .FirstOrDefaultAsync();

        // A missing integration or a blank token gives two empty maps rather than null, so callers
        // can look keys up without null checks.
        if (bitrix is null)
            return ([], []);

        string? token = await OAuthTokenClient.GetAccessTokenAsync();

        if (string.IsNullOrWhiteSpace(token))
            return ([], []);

        var version = BuildCatalogApiVersionRestSegment(ResolveApiVersionForBaseUrl(bitrix.BaseUrl));
        string b = $"https://{bitrix.BaseUrl}/rest/{version}/";
        var propertyMap = await LoadProductPropertyXmlIdMapAsync(b, bitrix.IblockId, token);

        return (propertyMap.PropertyCodeByName, propertyMap.EnumCodeByName);
    }

    /// <inheritdoc />
    protected override async Task RegisterWebhooksAsync(ICurrent current, string accessToken)
    {
    }

    /// <inheritdoc />
    protected override async Task SyncProductsAsync(ICurrent current, string accessToken)
    {
        var integration = (Bitrix24Integration)current;
        var baseUrl = $"https://{integration.BaseUrl}/rest/";

        //сущности
        List<FlatAttribute> flatAttributes = await CrmContext.FlatAttributes
            .Where(f => f.IntegrationId != null && f.IntegrationId == current.Id)
            .ToListAsync();
        Category? category = await CrmContext.Categories
            .Where(f => f.IntegrationId != null && f.IntegrationId == current.Id)
            .FirstOrDefaultAsync();
        List<Product> products = await CrmContext.Products
            .Where(f => f.Disabled == false && f.IntegrationId != null && f.IntegrationId == current.Id)
            .OrderBy(f => f.CreatedAt)
            .ThenBy(f => f.Id)
            .ToListAsync();
        if (category == null)
        {
            return;
        }

        var productPropertyMap = await LoadProductPropertyXmlIdMapAsync(baseUrl, integration.IblockId, accessToken);
        
        await SyncCatalogProductsAsync(
            baseUrl,
            accessToken,
            flatAttributes,
            products,
            category,
            integration.IblockId,
            productPropertyMap);
    }

    /// <inheritdoc />
    protected override async Task SyncBannersAsync(bool force)
    {
    }

    private async Task<(Dictionary<string, string> PropertyCodeByName, Dictionary<string, List<string>> EnumCodeByName)>
        LoadProductPropertyXmlIdMapAsync(string baseUrl, int iblockId, string accessToken)
    {
        // Both maps ignore case, so "Year Price" and "year price" resolve to the same entry.
        var propertyCodeByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var enumCodeByName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Offset of the next page. It starts at zero and is moved forward by GetNextStart after
        // each page.
        int start = 0;

        while (true)
        {
            var page = await ExecutePaged(
                baseUrl,
                start,
                async token =>
                {
                    var response = await _httpClient.PostAsJsonAsync(
                        $"{baseUrl}catalog.productProperty.list?auth={token}",
                        new
                        {
                            select = new[] { "id", "name", "code", "propertyType", "userType", "multiple" },
                            filter = new Dictionary<string, object> { ["iblockId"] = iblockId },
                            start
                        });

                    var content = await response.Content.ReadAsStringAsync();
                    var getData = ParseResponse(content, "catalog.productProperty.list");
                    var items = CatalogItemsArray(getData["result"]) ?? new JArray();
                    return (items, getData["total"]?.Value<int>() ?? 0);
                },
                accessToken);

            // Each property maps its display name to its numeric remote "id". The "code" field is
            // read into xmlId but is not stored.
            foreach (var property in page.Items)
            {
                var name = property["name"]?.ToString();
                var code = property["id"]?.ToString();
                var xmlId = property["code"]?.ToString();
                var propertyType = property["propertyType"]?.ToString();

                // Properties with no name or no id cannot be looked up by name, so they are
                // skipped.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(code))
                    continue;

                // On duplicate names the first property seen keeps the entry. A later page cannot
                // replace it.
                if (!propertyCodeByName.ContainsKey(name))
                    propertyCodeByName[name] = code;
            }

            // Paging stops when GetNextStart returns null for the items just received. The page
            // size limit is MaxBitrixListItems.
            var nextStart = GetNextStart(JToken.FromObject(new { result = page.Items }), start, MaxBitrixListItems);
            if (!nextStart.HasValue)
                break;

            start = nextStart.Value;
        }

        return (propertyCodeByName, enumCodeByName);
    }

    private async Task<bool> UploadCatalogProductBatchViaBatchAsync(
        string baseUrl,
        string accessToken,
        IReadOnlyList<(int FlatAttributeId, Dictionary<string, object> Request)> chunk,
        Dictionary<int, int> productIdByFlatAttributeId)
    {
        // Command keys are formed as "upsert_0", "upsert_1" and so on. The same index is used to
        // read back both the results and the errors.
        const string batchKey = "upsert";

        try
        {
            var batchCommands = new Dictionary<string, object?>();
            for (var i = 0; i < chunk.Count; i++)
            {
                batchCommands[$"{batchKey}_{i}"] = chunk[i].Request;
            }

            // With halt set to 0, the Bitrix24 batch call keeps running the remaining commands
            // after one of them fails, so each command's error has to be checked on its own.
            var request = new Dictionary<string, object>
            {
                ["halt"] = 0,
                ["cmd"] = batchCommands
            };
            var getItem = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}batch?auth={accessToken}",
                request);

            var getData = ParseResponse(await getItem.Content.ReadAsStringAsync(), "batch");

            // The batch response may nest results and errors under result.result and
            // result.result_error. If that inner object is absent, the top-level fields are used
            // instead.
            var batchResult = getData["result"] as JObject;
            var results = batchResult?["result"] ?? getData["result"];
            var errors = batchResult?["result_error"] ?? getData["result_error"];

            // An empty result is logged but still reported as success. Only an exception makes
            // this method return false.
            if (results is null)
            {
                _logger.DoLog($"Bitrix24 batch {batchKey}: нет result в ответе.", Logger.Types.WARNING);
                return true;
            }

            var commandResults = new Dictionary<int, JToken>();
            var missing = false;

            for (var index = 0; index < chunk.Count; index++)
            {
                var key = $"{batchKey}_{index}";
                JToken? commandResult = null;
                JToken? commandError = null;

                // Results may come back as an array read by position, or as an object keyed either
                // "result_upsert_i" or "upsert_i". The first key found wins.
                if (results is JArray resultArray)
                {
                    if (index < resultArray.Count)
                        commandResult = resultArray[index];
                }
                else if (results is JObject resultObject)
                {
                    commandResult = resultObject[$"result_{key}"] ?? resultObject[key];
                }

                if (errors is JArray errorArray)
                {
                    if (index < errorArray.Count)
                        commandError = errorArray[index];
                }
                else if (errors is JObject errorObject)
                {
                    commandError = errorObject[$"result_error_{key}"] ?? errorObject[key];
                }

                string? error = null;
                // An error token that is blank or holds the text "null" counts as no error. For
                // objects, "error" is preferred, then "error_description", then the raw JSON.
                if (commandError is not null
                    && !string.IsNullOrWhiteSpace(commandError.ToString())
                    && commandError.ToString() != "null")
                {
                    error = commandError is JObject errorDetails
                        ? errorDetails["error"]?.ToString() ?? errorDetails["error_description"]?.ToString() ?? commandError.ToString()
                        : commandError.ToString();

                    if (string.IsNullOrWhiteSpace(error) || error == "null")
                        error = null;
                }

                // A command may also report its failure inside its own result object. That is
                // checked only when the error list gave nothing.
                if (error is null && commandResult is JObject resultWithError)
                {
                    var resultError = resultWithError["error"]?.ToString() ?? resultWithError["error_description"]?.ToString();
                    if (!string.IsNullOrEmpty(resultError))
                        error = resultError;
                }

                // Failed commands are logged and left out of commandResults, so no id is recorded
                // for their flat attribute.
                if (!string.IsNullOrEmpty(error))
                {
                    _logger.DoLog($"Bitrix24 batch {batchKey}#{index}: ошибка: {error}", Logger.Types.WARNING);
                    continue;
                }

                if (commandResult is not null && commandResult.Type != JTokenType.Null)
                {
                    // A result of the form {"result": ...} with no other keys is unwrapped one
                    // level before the id is extracted.
                    if (commandResult is JObject wrapped && wrapped.Count == 1 && wrapped["result"] is not null)
                        commandResult = wrapped["result"]!;

                    commandResults[index] = commandResult;
                }
                else
                {
                    missing = true;
                    _logger.DoLog($"Bitrix24 batch {batchKey}#{index}: команда не найдена в ответе batch", Logger.Types.INFO);
                }
            }

            // When any command has no result, the keys that did come back are logged to help match
            // them up. Logging failures inside are swallowed.
            if (missing)
            {
                try
                {
                    var keys = results is JObject resultKeys
                        ? resultKeys.Properties().Select(p => p.Name)
                        : Enumerable.Range(0, (results as JArray)?.Count ?? 0).Select(i => i.ToString());
                    _logger.DoLog($"Bitrix24 batch {batchKey}: ключи result: {string.Join(", ", keys)}", Logger.Types.INFO);
                }
                catch
                {
                }
            }
            else
            {
                _logger.DoLog($"Bitrix24 batch {batchKey}: обработано {chunk.Count} команд", Logger.Types.INFO);
            }

            // Example: a chunk of three with results {"upsert_0":{"id":15},"upsert_2":17} records
            // id 15 for command 0 and id 17 for command 2, and command 1 was logged as missing.
            // Assignment replaces any id already stored for that flat attribute.
            foreach (var (index, commandResult) in commandResults)
            {
                var idToken = commandResult is JObject resultItem ? resultItem["id"] : commandResult;
                // Only ids that parse as positive integers are stored. Zero, negative or
                // non-numeric results leave the map unchanged.
                if (int.TryParse(idToken?.ToString(), out var id) && id > 0)
                    productIdByFlatAttributeId[chunk[index].FlatAttributeId] = id;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, from HTTP or from parsing, is logged with its message and turned into
            // false. The caller then moves on to the next chunk.
            _logger.DoLog($"Bitrix24 batch importProducts error: {ex.Message}", Logger.Types.WARNING);
            return false;
        }
    }

    private async Task<(JArray Items, int Total)> ExecutePaged(
        string baseUrl,
        int start,
        Func<string, Task<(JArray Items, int Total)>> executor,
        string? accessToken = null)
    {
        // A token passed in by the caller is used as is. Only a null argument triggers a fresh
        // fetch.
        accessToken ??= await OAuthTokenClient.GetAccessTokenAsync();

        // Without a token the executor is never called, and the caller gets an empty page with
        // total zero, which ends its paging loop.
        if (accessToken is null)
        {
            _logger.DoLog($"Bitrix24 contact sync skipped [{nameof(accessToken)}]:{accessToken}", Logger.Types.WARNING);
            return (new JArray(), 0);
        }

        return await executor(accessToken);
    }

    /// <summary>
    /// Выгрузка каталога в Bitrix24 через <c>batch</c> и <c>catalog.*</c>:
    /// привязка XML-ID, кэш «имя + сигнатура атрибутов», пересборка карточки.
    /// </summary>
    private async Task SyncCatalogProductsAsync(
        string baseUrl,
        string accessToken,
        List<FlatAttribute> flatAttributes,
        List<Product> products,
        Category category,
        int iblockId,
        (Dictionary<string, string> PropertyCodeByName, Dictionary<string, List<string>> EnumCodeByName) productPropertyMap)
    {
        // With no products, no request is made at all, including the listing of existing offers.
        if (products.Count == 0)
            return;

        // The section id comes from the category's "section_tree_id" entry, with "4265" as the
        // default. Text that is non-numeric or not positive stops the whole export.
        var selectSectionTreeId = category.Other.GetOrDefault("section_tree_id", "4265");
        if (!int.TryParse(selectSectionTreeId, out var resolvedSectionId) || resolvedSectionId <= 0)
        {
            _logger.DoLog($"Bitrix24 соответствующего раздела не найдено для дерева {selectSectionTreeId}", Logger.Types.WARNING);
            return;
        }

        // The discount with the highest Level is used, and the earliest CreatedAt breaks ties. It
        // may be null, and BuildCatalogCommand then falls back to the resolved prices.
        var discount = await CrmContext.Discounts
            .OrderByDescending(d => d.Level)
            .ThenBy(d => d.CreatedAt)
            .FirstOrDefaultAsync();

        // Each entry pairs a parent attribute with its children. Only these pairs are turned into
        // offer commands later on.
        var parentFlatAttributes = new List<(FlatAttribute? ParentFlatAttribute, List<FlatAttribute> ChildFlatAttributes)>();

        // Attributes are grouped by ParentId, and each group key is looked up as an attribute in
        // the same list. A group whose key matches no attribute there is skipped.
        foreach (var flatAttributeGroup in flatAttributes
                     .OrderBy(f => f.CreatedAt)
                     .ThenBy(f => f.Id)
                     .GroupBy(f => f.ParentId))
        {
            var flatAttribute = flatAttributes.FirstOrDefault(f => f.Id == flatAttributeGroup.Key);
            // Parents whose Integration does not implement IWithIntegrationUnique<object> have no
            // price source, so their whole group is dropped.
            if (flatAttribute?.Integration is not IWithIntegrationUnique<object> integrationWithUniquePrice)
            {
                continue;
            }

            // Children are given the parent's integration object, replacing their own. Price
            // lookups for these children therefore go through the parent.
            foreach (var childFlatAttribute in flatAttributeGroup)
            {
                childFlatAttribute.Integration = integrationWithUniquePrice;
            }

            if (flatAttribute is not null)
            {
                parentFlatAttributes.Add((flatAttribute, flatAttributeGroup.ToList()));
            }
        }

        // This index is built from catalog.product.service.list. The loop below pages
        // catalog.product.offer.list and adds offers to the same dictionaries.
        var existingProducts = await LoadExistingCatalogProductsAsync(baseUrl, accessToken, iblockId);
        var attributeIdsByProduct = new Dictionary<int, List<int>>();
        // This runs one database query per product, collecting its active linked flat attribute
        // ids.
        foreach (var p in products)
        {
            var ids = await CrmContext.ProductsLinks
                .Where(l => l.ProductId == p.Id && l.Disabled != true)
                .OrderBy(l => l.SortOrder)
                .Select(l => l.FlatAttributesId)
                .Distinct()
                .ToListAsync();
            attributeIdsByProduct[p.Id] = ids;
        }
        var existingBySignature = existingProducts.BySignature;
        var existingByAttributeSignature = existingProducts.ByAttributeSignature;
        var existingIds = existingProducts.ExistingIds;
        var productIdByFlatAttributeId = new Dictionary<int, int>();

        // This paging loop fills productIdByFlatAttributeId from offer xmlIds and adds offer
        // signatures to existingBySignature.
        int start = 0;
        while (true)
        {
            var page = await ExecutePaged(
                baseUrl,
                start,
                async token =>
                {
                    var response = await _httpClient.PostAsJsonAsync(
                        $"{baseUrl}catalog.product.offer.list?auth={token}",
                        new
                        {
                            select = new[] { "id", "name", "iblockId", "xmlId", "iblockSectionId" },
                            filter = new { iblockId },
                            start
                        });

                    var content = await response.Content.ReadAsStringAsync();
                    var getData = ParseResponse(content, "catalog.product.offer.list");
                    var result = getData?["result"];
                    var items = CatalogItemsArray(result) ?? new JArray();
                    // When the response has no total, the number of ids already known is used in
                    // its place.
                    var total = getData?["total"]?.Value<int>() ?? existingIds.Count;

                    return (items, total);
                },
                accessToken);

            foreach (var item in page.Items)
            {
                // An item that is itself an array is treated as a group of offers. Any other item
                // is wrapped so both shapes go through the same loop.
                var collection = item is not JArray collectionItem ? [item] : collectionItem;

                foreach (var item2 in collection)
                {
                    var id = (int)item2["id"]!;
                    existingIds[id] = true;
                    var xmlIdRaw = item2["xmlId"]?.ToString();

                    // Only xmlIds shaped like "N~..." with a positive integer N take part. For
                    // example, offers 40 "7~3" and 25 "7~9" both map attribute 7, and 25 is kept.
                    if (!string.IsNullOrWhiteSpace(xmlIdRaw)
                        && xmlIdRaw.Contains('~')
                        && int.TryParse(xmlIdRaw.Split('~')[0], out var flatAttributeId)
                        && flatAttributeId > 0)
                    {
                        // Keys written here are flat attribute ids. When several offers match,
                        // the smallest offer id is kept.
                        var attributeIds = new HashSet<int> { flatAttributeId };
                        foreach (var attributeId in attributeIds)
                        {
                            var previous = productIdByFlatAttributeId.TryGetValue(attributeId, out var existingId)
                                ? existingId
                                : int.MaxValue;

                            if (previous == int.MaxValue || id < previous)
                            {
                                productIdByFlatAttributeId[attributeId] = id;
                            }
                        }
                    }

                    var signature = new CatalogProductSignature(
                        item2["iblockId"]!.ToObject<int>(),
                        item2["name"]!.ToString(),
                        item2["xmlId"]?.ToString() ?? string.Empty);

                    // On duplicate signatures the first offer seen keeps the entry.
                    if (!existingBySignature.ContainsKey(signature))
                    {
                        existingBySignature.Add(signature, id);
                    }
                }
            }

            var nextStart = GetNextStart(JToken.FromObject(new { result = page.Items }), start, MaxBitrixListItems);
            if (!nextStart.HasValue)
                break;

            start = nextStart.Value;
        }

        // Пересобираем карту существующих товаров после сопоставления XML_ID, чтобы не создавать дубликаты.
        foreach (var p in products.Where(product => product.Disabled != true))
        {
            // The product's CategoryId, or 0 when it is null, is used as the key into the
            // flat-attribute-to-offer map. Products with no entry are skipped.
            if (!productIdByFlatAttributeId.TryGetValue(p.CategoryId ?? 0, out var productId))
                continue;
            // The signature uses the integration's iblockId and BuildProductXmlId, so it points
            // the product's own xmlId at the mapped offer.
            var signatureOffer = new CatalogProductSignature(
                iblockId,
                p.Name ?? $"Product {p.Id}",
                BuildProductXmlId(p));

            existingBySignature[signatureOffer] = productId;
            existingIds[productId] = true;
        }

        // Products are paired with their attribute lists. A match on the name-plus-attributes
        // signature is written under each of the product's flat attribute ids that has no offer yet.
        var productAttributeSignature = attributeIdsByProduct
            .Select(kvp => (AttributeIds: kvp.Value, Product: products.FirstOrDefault(p => p.Id == kvp.Key))).ToList();
        foreach (var (attributeIds, product) in productAttributeSignature)
        {
            if (product is null)
                continue;

            var productSignature = new ProductAttributeSignature(
                product.Name ?? $"Product {product.Id}",
                attributeIds);

            // TryAdd leaves any mapping that came from an xmlId in place, so signature matches
            // only fill flat attributes that still have no offer.
            if (existingByAttributeSignature.TryGetValue(productSignature, out var productId))
            {
                foreach (var attributeId in attributeIds)
                    productIdByFlatAttributeId.TryAdd(attributeId, productId);
            }
        }

        // Commands are collected in the order they are built, per parent and then per child: one
        // price-group command per product, followed by one offer command for the child.
        var flatCommands = new List<(int FlatAttributeId, Dictionary<string, object> Request)>();

        foreach (var parent in parentFlatAttributes)
        {
            var parentFlatAttributeId = parent.ParentFlatAttribute?.Id;
            var parentIntegration = parent.ParentFlatAttribute?.Integration as IWithIntegrationUnique<object>;

            // A parent with no positive id or no price source produces no commands for any of its
            // children.
            if (parentFlatAttributeId is null or <= 0 || parentIntegration is null)
            {
                continue;
            }

            var rawUniquePrice = await parentIntegration.ResolveUniqueValueAsync();
            // A non-decimal value is parsed from text with commas turned into dots, e.g. "12,50"
            // becomes "12.50"; the parse then uses the invariant culture. A null value gives 0,
            // and non-numeric text throws FormatException.
            var uniquePrice = rawUniquePrice is decimal parsedUniquePrice
                ? parsedUniquePrice
                : Convert.ToDecimal(rawUniquePrice?.ToString()?.Replace(",", ".") ?? "0", CultureInfo.InvariantCulture);

            foreach (var childFlatAttribute in parent.ChildFlatAttributes)
            {
                // A child with no suitable integration falls back to the parent's integration.
                var childIntegration = childFlatAttribute.Integration as IWithIntegrationUnique<object>
                                      ?? parentIntegration;

                // When the child holds the same integration as the parent, the parent's
                // already-resolved decimal price is reused, so the source is not called again.
                var rawUniquePriceChild = childIntegration.Equals(parentIntegration)
                    ? uniquePrice
                    : await childIntegration.ResolveUniqueValueAsync();

                var uniquePriceChild = rawUniquePriceChild is decimal parsedUniquePriceChild
                    ? parsedUniquePriceChild
                    : Convert.ToDecimal(rawUniquePriceChild?.ToString()?.Replace(",", ".") ?? "0", CultureInfo.InvariantCulture);
                
                // The "propertyValueIds" entry must hold a JSON array of integers, such as
                // "[12,15]". A missing entry gives an empty list, and malformed JSON throws out of
                // the whole sync.
                var selectPropertyValueIdValue = childFlatAttribute.Other.GetOrDefault("propertyValueIds", "[]");
                var bitrixPropertyValueIds = JsonConvert.DeserializeObject<List<int>>(selectPropertyValueIdValue) ?? [];

                // Each product adds its own price-group command under this child's id, so N
                // products give N commands before the offer command.
                foreach (var product in products)
                {
                    await ApplyFlatAttributeAsync(
                        flatCommands,
                        childFlatAttribute,
                        bitrixPropertyValueIds,
                        product,
                        productPropertyMap.EnumCodeByName);
                }

                // An id of 0 means no existing offer was matched, which makes BuildCatalogCommand
                // choose the add method instead of update.
                int productId =
                    productIdByFlatAttributeId.TryGetValue(childFlatAttribute.Id, out var mappedProductId)
                        ? mappedProductId
                        : 0;

                // Every child offer takes its sort order from the first product, or 1000 if there
                // is none. The product's own values are not used.
                var childCommand = BuildCatalogCommand(
                    productId,
                    childFlatAttribute.Name,
                    resolvedSectionId,
                    uniquePriceChild,
                    discount,
                    BuildFlatAttributeXmlId(parentFlatAttributeId, childFlatAttribute.Id),
                    iblockId,
                    products.FirstOrDefault()?.SortOrder ?? 1000,
                    [],
                    productPropertyMap.PropertyCodeByName);

                flatCommands.Add((childFlatAttribute.Id, childCommand));
            }
        }

        // Nothing is sent when no parent-child pair passed the checks above.
        if (flatCommands.Count == 0)
        {
            _logger.DoLog("Bitrix24 catalog sync skipped: отсутствуют родительские или дочерние атрибуты.", Logger.Types.INFO);
            return;
        }

        // Example: 23 commands are sent as chunks starting at 0, 10 and 20, with sizes 10, 10 and
        // 3. The logged value is the starting offset of the chunk, not a batch number.
        const int BatchSize = 10;
        for (var index = 0; index < flatCommands.Count; index += BatchSize)
        {
            var chunk = flatCommands
                .Skip(index)
                .Take(BatchSize)
                .ToList();

            // A failed chunk is skipped without a retry, and its commands leave no ids in the map.
            if (!await UploadCatalogProductBatchViaBatchAsync(baseUrl, accessToken, chunk, productIdByFlatAttributeId))
            {
                continue;
            }

            _logger.DoLog($"Bitrix24 catalog sync batch {index}: обработано {chunk.Count} команд", Logger.Types.INFO);
        }
    }

    private async Task<CatalogProductIndex> LoadExistingCatalogProductsAsync(string baseUrl, string accessToken, int iblockId)
    {
        // The two signature maps and the id set are returned together and used as lookup tables by
        // SyncCatalogProductsAsync.
        var bySignature = new Dictionary<CatalogProductSignature, int>();
        var byAttributeSignature = new Dictionary<ProductAttributeSignature, int>();
        var existingIds = new Dictionary<int, bool>();
        int start = 0;

        while (true)
        {
            var page = await ExecutePaged(
                baseUrl,
                start,
                async token =>
                {
                    var response = await _httpClient.PostAsJsonAsync(
                        $"{baseUrl}catalog.product.service.list?auth={token}",
                        new
                        {
                            select = new[] { "id", "name", "iblockId", "xmlId" },
                            filter = new Dictionary<string, object> { ["iblockId"] = iblockId },
                            start
                        });

                    var content = await response.Content.ReadAsStringAsync();
                    var getData = ParseResponse(content, "catalog.product.service.list");
                    var result = CatalogItemsArray(getData["result"]) ?? new JArray();
                    var total = getData["total"]?.Value<int>() ?? 0;

                    return (result, total);
                },
                accessToken);

            foreach (var item in page.Items)
            {
                var getId = item["id"]!;
                var id = (int)getId;
                var signature = new CatalogProductSignature(
                    item["iblockId"]!.ToObject<int>(),
                    item["name"]?.ToString() ?? string.Empty,
                    item["xmlId"]?.ToString() ?? string.Empty);

                // Ids seen for the first time are stored as false. A value that is already there
                // is written back unchanged.
                if (!existingIds.TryGetValue(getId.ToObject<int>(), out var seen))
                    seen = false;

                existingIds[getId.ToObject<int>()] = seen;

                // As with the offer listing, the first item seen keeps a duplicate signature.
                if (!bySignature.ContainsKey(signature))
                {
                    bySignature.Add(signature, id);
                }
            }

            var nextStart = GetNextStart(JToken.FromObject(new { result = page.Items }), start, MaxBitrixListItems);
            if (!nextStart.HasValue)
                break;
            
            start = nextStart.Value;
        }

        // Второй индекс — ключ "имя + атрибуты", позволяет найти существующий оффер
        // до пересборки XML_ID.
        foreach (var id in existingIds.Keys.ToList())
        {
            // Each remote id is passed as a local product id, and each call runs two database
            // queries.
            var attrSignature = await BuildProductAttributeSignatureAsync(id);
            if (attrSignature == null)
                continue;

            byAttributeSignature[attrSignature] = id;
        }

        return new CatalogProductIndex(bySignature, byAttributeSignature, existingIds);
    }

    private async Task<ProductAttributeSignature?> BuildProductAttributeSignatureAsync(int productId)
    {
        // Only active links count. Their flat attribute ids are read in SortOrder order with
        // duplicates removed.
        var attrs = await CrmContext.ProductsLinks
            .Where(l => l.ProductId == productId && l.Disabled != true)
            .OrderBy(l => l.SortOrder)
            .Select(l => l.FlatAttributesId)
            .Distinct()
            .ToListAsync();

        // A product with no active links gets no signature, so it cannot be matched by its
        // attributes.
        if (attrs.Count == 0)
            return null;

        // A product with this id missing locally still gets a signature, using the fallback name
        // "Product {id}".
        var product = await CrmContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
        var name = product?.Name ?? $"Product {productId}";

        return new ProductAttributeSignature(name, attrs);
    }

    private static Dictionary<string, object> BuildCatalogCommand(
        int productId,
        string? name,
        int? sectionId,
        decimal purchasingPrice,
        Discount? discount,
        string xmlId,
        int iblockId,
        int sortOrder,
        List<Dictionary<string, object>> propertyValues,
        Dictionary<string, string> propertyCodes)
    {
        // These fields are nested under "item" in the command. The top-level fields repeat
        // iblockId, name and xmlId.
        var fields = new Dictionary<string, object>
        {
            ["iblockId"] = iblockId,
            ["name"] = name ?? $"Product {productId}",
            ["xmlId"] = xmlId,
            ["standart"] = "Y"
        };

        // Both prices come from the discount when one exists. With no discount, the resolved price
        // is used for both year and month.
        var priceYear = discount?.YearPrice ?? purchasingPrice;
        // Property keys are "property" followed by the remote id found under that name. A missing
        // "yearPrice", "monthPrice" or percent entry throws KeyNotFoundException.
        fields["property" + propertyCodes["yearPrice"]] = AsPropertyObject(priceYear);

        var priceMonth = discount?.MonthPrice ?? purchasingPrice;
        fields["property" + propertyCodes["monthPrice"]] = AsPropertyObject(priceMonth);

        // Percent properties are written only when a discount exists and that percent is above
        // zero. Otherwise the keys are left out.
        if (discount is not null)
        {
            var priceYear0Key = "property" + propertyCodes["yearPricePercent"];
            var priceMonth0Key = "property" + propertyCodes["monthPricePercent"];

            if (discount.YearPercent > 0)
            {
                fields[priceYear0Key] = discount.YearPercent.ToString();
            }

            if (discount.MonthPercent > 0)
            {   
                fields[priceMonth0Key] = discount.MonthPercent.ToString();
            }
        }

        // Example: productId 0, no discount and price 12.50 give catalog.product.offer.add, with
        // both price properties set to {"value":12.50} and no percent keys.
        return new Dictionary<string, object>
        {
            ["method"] = productId > 0 ? "catalog.product.offer.update" : "catalog.product.offer.add",
            ["params"] = new
            {
                fields = new Dictionary<string, object>
                {
                    ["iblockId"] = iblockId,
                    ["name"] = name ?? $"Product {productId}",
                    ["xmlId"] = xmlId,
                    ["iblockSectionId"] = sectionId is > 0 ? new[] { sectionId.Value } : new[] { 4265 },
                    ["item"] = fields
                }
            }
        };
    }

    /// <summary>
    /// Применение атрибута к товару:
    /// одновременный матч по значению и категории (<see cref="FlatAttributeValue.MatchesTarget"/>).
    /// </summary>
    private async Task ApplyFlatAttributeAsync(
        List<(int FlatAttributeId, Dictionary<string, object> Request)> flatCommands,
        FlatAttribute childFlatAttribute,
        List<int> bitrixPropertyValueIds,
        Product? product,
        Dictionary<string, List<string>> enumCodeByName)
    {
        // Stays zero until matching values are summed, or until the parent's price replaces it
        // when nothing matches.
        decimal productValue = 0;

        var attrValues = childFlatAttribute.Values ?? [];
        var target = ResolveTargetCategory(childFlatAttribute);
        var axisInfo = await ResolveDiagplaAxisAsync(childFlatAttribute);
        // An attribute is treated as an axis leaf only when the resolved H is positive and F is
        // not null. That choice decides how the display name is looked up.
        var isAxisLeaf = axisInfo.H > 0 && axisInfo.F != null;
        bool matched = false;

        // Whichever lookup is used falls back to the attribute's Name and then to "Attribute
        // {id}", so the name is never null.
        string defaultName;
        if (isAxisLeaf)
        {
            defaultName = ResolveAxisRootName(axisInfo.H, axisInfo.F!) ?? childFlatAttribute.Name
                          ?? $"Attribute {childFlatAttribute.Id}";
        }
        else
        {
            defaultName = await ResolveCrmNameAsync(childFlatAttribute, childFlatAttribute.Values) ?? childFlatAttribute.Name
                ?? $"Attribute {childFlatAttribute.Id}";
        }

        foreach (var attr in attrValues)
        {
            var resolvedAttrFlatAttrId = FlatAttributeResolver.ResolveFlatAttributeId(attr, attrValues, childFlatAttribute.Id);
            // A value matches when any of three links points at this child: AboutValue, the
            // value's Id being the child's ParentId, or the resolved flat attribute id.
            var valueMatches = attr.AboutValue == childFlatAttribute.Id
                || attr.Id == childFlatAttribute.ParentId
                || resolvedAttrFlatAttrId == childFlatAttribute.Id;
            // A value must pass both checks. The category check also passes when the value's
            // FlatAttributesId equals its own Id.
            var categoryMatches = attr.MatchesTarget(childFlatAttribute, attrValues) || attr.FlatAttributesId == attr.Id;

            if (!valueMatches || !categoryMatches)
            {
                continue;
            }

            // Example: two values with Value 3 and 4.5 both pass, so productValue becomes 7.5.
            productValue += attr.Value;
            matched = true;
        }

        // When no value matched, the parent is loaded from the database and its unique price is
        // used. With no parent, no price source or a null price, the value is 0.
        if (!matched)
        {
            var parentFlatAttribute = childFlatAttribute.ParentId is > 0 and var parentId
                ? await CrmContext.FlatAttributes.FirstOrDefaultAsync(a => a.Id == parentId)
                : null;
            var parentIntegration = parentFlatAttribute?.Integration as IWithIntegrationUnique<object>;
            var uniquePrice = parentIntegration is not null
                ? await parentIntegration.ResolveUniqueValueAsync()
                : null;

            productValue = uniquePrice is decimal parsedUniquePrice
                ? parsedUniquePrice
                : Convert.ToDecimal(uniquePrice?.ToString()?.Replace(",", ".") ?? "0", CultureInfo.InvariantCulture);
        }

        // Each call appends one command keyed by the child id. The product is used only for its
        // sort order, so commands for different products differ only there.
        flatCommands.Add((
            childFlatAttribute.Id,
            BuildApplyCommand(
                childFlatAttribute.Id,
                defaultName,
                productValue,
                product?.SortOrder ?? 1000,
                bitrixPropertyValueIds.Select(x => new Dictionary<string, object>
                {
                    ["row"] = new[]
                    {
                        new Dictionary<string, object> { ["n"] = "value", ["v"] = $"{x}" },
                        new Dictionary<string, object> { ["n"] = "name", ["v"] = defaultName }
                    }
                }).ToList())));
    }

    private static Dictionary<string, object> BuildApplyCommand(
        int attributeId,
        string name,
        decimal purchasingPrice,
        int sortOrder,
        List<Dictionary<string, object>> propertyValues)
    {
        // The method is always catalog.productPriceGroup.update. The iblock, xmlId and section
        // come from class constants, not from the arguments.
        return new Dictionary<string, object>
        {
            ["method"] = "catalog.productPriceGroup.update",
            ["params"] = new
            {
                fields = new Dictionary<string, object>
                {
                    ["name"] = new[]
                    {
                        new Dictionary<string, object> { ["n"] = "value", ["v"] = $"{attributeId}" },
                        new Dictionary<string, object> { ["n"] = "name", ["v"] = name ?? $"Product {attributeId}" }
                    },
                    ["item"] = new Dictionary<string, object>
                    {
                        ["id"] = $"{attributeId}",
                        ["iblockId"] = CatalogPriceGroupIblockId,
                        ["name"] = name ?? $"Product {attributeId}",
                        ["xmlId"] = CatalogPriceGroupXmlId
                    },
                    ["field_similar"] = sortOrder == 0 ? 10000 : sortOrder,
                    ["id"] = 3,
                    ["sectionId"] = new[] { CatalogPriceGroupSectionId },
                    ["similar"] = 1
                }
            }
        };
    }

    /// <summary>
    /// Wraps a price in the {"value": ...} object used for the price property fields.
    /// </summary>
    private static Dictionary<string, object> AsPropertyObject(decimal value)
    {
        return new Dictionary<string, object>
        {
            ["value"] = value
        };
    }

    /// <summary>
    /// Static two-level lookup, from a section key to a property name to an integer list id. It is
    /// built once for the type and shared by all instances.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>> BitrixListIdBySectionCodeCache = new()
    {
        ["product"] = new Dictionary<string, int>
        {
            ["ЦЕНА_ГОД"] = 129,
            ["ЦЕНА_МЕСЯЦ"] = 127,
            ["ЦЕНА_ГОД_0"] = 133,
            ["ЦЕНА_МЕСЯЦ_0"] = 131
        }
    };
}
