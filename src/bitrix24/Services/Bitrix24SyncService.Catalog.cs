/*
 * Pushes local services and service folders into a Bitrix24 catalog. Folders become catalog
 * sections, services become service products, and service prices become entries of the portal's
 * base price type. SyncCatalogAsync runs three phases in a fixed order. Sections come first, so
 * that sectionIdByFolder can place each product in its folder's section. Product add/update
 * commands follow, sent in chunks of 50, and then prices are checked and written only for products
 * whose portal id was confirmed. The service-to-product mapping is loaded once, repaired along the
 * way, and saved after the price phase. The last sync time is stored only when the failure counter
 * stays zero, so a failed run repeats the same change window.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using PriteNix.ident.Models;
using PriteNix.amocrm.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {
        // ---------------------------
        // СИНХРОНИЗАЦИЯ КАТАЛОГА: УСЛУГИ И ПАПКИ УСЛУГ -> ТОВАРЫ
        // ---------------------------
        public async Task SyncCatalogAsync(Bitrix24Integration integration)
        {
            // Any exception that escapes the phases lands in the outer catch and is only logged,
            // so neither the sync time nor the structure version is saved for that run.
            try
            {
                if (!integration.CatalogSyncEnabled)
                {
                    _logger.DoLog("Синхронизация каталога отключена", Logger.Types.INFO);
                    return;
                }

                // A non-positive iblock id means no catalog is chosen, and the run stops before
                // any API call.
                if (integration.CatalogIblockId <= 0)
                {
                    _logger.DoLog("Каталог (инфоблок) не выбран - синхронизация каталога пропущена", Logger.Types.INFO);
                    return;
                }

                // Only negative values stop the run. Zero passes and is then used as the parent of
                // top-level folder sections and as the fallback section for services.
                if (integration.CatalogSectionId < 0)
                {
                    _logger.DoLog("Раздел каталога не выбран - синхронизация каталога пропущена", Logger.Types.INFO);
                    return;
                }

                // The database, logger and API services come from a fresh scope that lives until
                // the method returns. The guard messages above use the service's own _logger,
                // while everything below logs through the scoped logger.
                using var scope = _serviceProvider.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<Database>();
                var logger = scope.ServiceProvider.GetRequiredService<Logger>();

                var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();
                var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
                var mappingService = scope.ServiceProvider.GetRequiredService<Bitrix24MappingService>();
                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();

                // A stored access token is used as is. Only when it is empty is one obtained
                // through a proxy built from ConnectionToken, and the second element of that tuple
                // is discarded.
                var accessToken = integration.AccessToken;
                if (string.IsNullOrEmpty(accessToken))
                {
                    var proxyService = apiService.CreateProxyService(integration.ConnectionToken);
                    (accessToken, _) = await settingsService.GetValidAccessTokenAsync(proxyService);
                }

                var servicesService = new ServicesService(database, logger);

                // Полная выгрузка (без LastModified): первый запуск после внедрения
                // либо когда требуется разовое создание разделов для всех папок услуг
                DateTime? lastModified = integration.CatalogStructureVersion >= 2
                    ? integration.CatalogLastSyncTime
                    : null;
                // The same condition drives both values. A structure version of null or 1 passes
                // lastModified as null and marks a full export. Version 2 passes
                // CatalogLastSyncTime as the lower bound of the change window.
                var fullExport = integration.CatalogStructureVersion is null or < 2;

                // The start time is taken before services are read, and it is the value saved at
                // the end as the next run's lower bound.
                var runStartedAt = DateTime.Now;
                // Rows sharing an ID collapse to the first one, so each service yields at most one
                // product command and one price target.
                var services = servicesService.GetServices(lastModified, 0, 0).Item2
                    .GroupBy(s => s.ID).Select(g => g.First()).ToList();
                logger.DoLog(
                    $"Синхронизация каталога: {services.Count} изменённых услуг" +
                    (fullExport ? " (полная выгрузка - первый запуск с разделами)" : ""),
                    Logger.Types.INFO);

                // ---------------------------
                // РАЗДЕЛЫ КАТАЛОГА ИЗ ПАПОК УСЛУГ
                // Папки и услуги вплетены в общее дерево (ParentId/FolderId, корень = 0).
                // Каждая папка (включая вложенные) становится разделом каталога
                // (xmlId = "{prefix}-F{folderId}"), услуга кладётся в раздел своей папки.
                // ---------------------------
                var folders = servicesService.GetServiceFolders();
                // Grouping before ToDictionary keeps duplicate folder rows from throwing on a
                // repeated key; the first row wins.
                var folderById = folders.GroupBy(f => f.ID).Select(g => g.First()).ToDictionary(f => f.ID);

                // This map is filled only for folders whose section exists or was created.
                // Services of any other folder fall back to CatalogSectionId in the product phase.
                var sectionIdByFolder = new Dictionary<int, int>();
                var sectionsCreated = 0;
                var sectionsUpdated = 0;
                var sectionErrors = 0;
                var foldersTotal = 0;

                // If loading the existing sections throws, the whole section phase is skipped and
                // sectionIdByFolder stays empty. Products are still synced, and all of them land
                // in CatalogSectionId.
                try
                {
                    var existingSections = await apiService.GetCatalogSectionsByXmlIdAsync(
                        accessToken, integration.CatalogIblockId);

                    // Sections without an XmlId are ignored, and XmlIds are compared
                    // case-insensitively, keeping the first section per XmlId.
                    var existingByXml = existingSections
                        .Where(s => !string.IsNullOrEmpty(s.XmlId))
                        .GroupBy(s => s.XmlId, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToDictionary(s => s.XmlId, StringComparer.OrdinalIgnoreCase);

                    // Только реальные папки услуг (Level > 0)
                    var sortedFolders = folders.Where(f => f.Level > 0).OrderBy(f => f.Level).ThenBy(f => f.Order).ThenBy(f => f.ID).ToList();
                    // Ordering by Level makes every parent folder come before its children, which
                    // the parent lookup below depends on.
                    foldersTotal = sortedFolders.Count;

                    foreach (var folder in sortedFolders)
                    {
                        try
                        {
                            // With a prefix of "px", folder 12 becomes "px-F12", while service 12
                            // becomes "px-12" in the product phase. The "F" keeps the two id
                            // spaces apart.
                            var xmlId = integration.Prefix + "-F" + folder.ID;
                            var active = folder.Archive ? "N" : "Y";
                            var sort = folder.Order;

                            // Родительский раздел: для реальной вложенности ищем раздел папки-родителя
                            // (родители отсортированы по уровню и гарантированно обработаны раньше),
                            // иначе корень каталога.
                            var parentSectionId = integration.CatalogSectionId;
                            // A parent counts only if it is a real folder with Level above zero.
                            // For example, folder 7 at level 2 under folder 3, whose section id is
                            // 105, gets parent 105.
                            var parentFolder = (folder.ParentId > 0 && folderById.TryGetValue(folder.ParentId, out var pFolder) && pFolder.Level > 0)
                                ? pFolder : null;
                            // If the parent folder's section was never resolved because it failed
                            // earlier, the child falls back to the catalog's root section instead
                            // of being skipped.
                            if (parentFolder != null && sectionIdByFolder.TryGetValue(folder.ParentId, out var psId))
                                parentSectionId = psId;

                            if (existingByXml.TryGetValue(xmlId, out var existingSection))
                            {
                                // The id is recorded before any update call, so services are still
                                // placed in this section even if the update below fails.
                                sectionIdByFolder[folder.ID] = existingSection.Id;

                                // A call is made only when something differs. Name is compared
                                // case-sensitively and Active case-insensitively, and parent and
                                // sort are compared as numbers, so unchanged folders cost no
                                // request.
                                if (!string.Equals(existingSection.Name, folder.Name, StringComparison.Ordinal)
                                    || !string.Equals(existingSection.Active, active, StringComparison.OrdinalIgnoreCase)
                                    || existingSection.ParentId != parentSectionId
                                    || existingSection.Sort != sort)
                                {
                                    // RetryAsync wraps the update; if it finally throws, the
                                    // per-folder catch counts a section error and moves on.
                                    await RetryAsync(() => apiService.UpdateCatalogSectionAsync(
                                        accessToken, existingSection.Id, integration.CatalogIblockId,
                                        parentSectionId, folder.Name, active, sort),
                                        logger, $"обновление раздела {folder.ID}");
                                    sectionsUpdated++;
                                }
                            }
                            else
                            {
                                var newSectionId = await RetryAsync(() => apiService.AddCatalogSectionAsync(
                                    accessToken, integration.CatalogIblockId, parentSectionId,
                                    folder.Name, xmlId, active, sort),
                                    logger, $"создание раздела {folder.ID}");

                                // A non-positive id from the add is treated as a failure: the
                                // folder gets no mapping, and its services go to the root section.
                                if (newSectionId > 0)
                                {
                                    sectionIdByFolder[folder.ID] = newSectionId;
                                    sectionsCreated++;

                                    // The new section is added to the lookup, so a duplicate row
                                    // of the same folder later in sortedFolders takes the update
                                    // path instead of creating a second section.
                                    existingByXml[xmlId] = new Bitrix24ApiService.CatalogSectionInfo
                                    {
                                        Id = newSectionId,
                                        Name = folder.Name,
                                        XmlId = xmlId,
                                        Active = active,
                                        ParentId = parentSectionId,
                                        Sort = sort
                                    };
                                }
                                else
                                {
                                    sectionErrors++;
                                    logger.DoLog(
                                        $"ОШИБКА раздела папки {folder.ID} ({folder.Name}): portal не вернул ID", Logger.Types.INFO);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are isolated per folder, so one failing folder does not stop
                            // its siblings. Its children still fall back to the root section.
                            sectionErrors++;
                            logger.DoLog(
                                $"ОШИБКА раздела папки {folder.ID} ({folder.Name}): {ex.Message}", Logger.Types.INFO);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.DoLog(
                        $"ОШИБКА загрузки разделов каталога: {ex.Message} - разделы не синхронизированы в этом цикле",
                        Logger.Types.INFO);
                }

                // Section errors are only logged and never added to failed, so they do not hold
                // back saving the sync time.
                logger.DoLog(
                    $"Разделы каталога: папок {foldersTotal}, " +
                    $"создано {sectionsCreated}, обновлено {sectionsUpdated}, ошибок {sectionErrors}",
                    Logger.Types.INFO);

                // ---------------------------
                // ТОВАРЫ И ПРАЙС ИЗ УСЛУГ (BATCH)
                // ---------------------------
                var created = 0;
                var updated = 0;
                var failed = 0;

                // With no changed services, the product, price and mapping-save steps are all
                // skipped, and failed stays zero unless something threw.
                if (services.Count == 0)
                {
                    logger.DoLog("Изменённых услуг нет - товары не выгружаем", Logger.Types.INFO);
                }
                else
                {
                // productMap maps service id to portal product id. existingMap is the same
                // dictionary instance, so entries restored into productMap are visible through
                // both names.
                var productMap = await GetProductServiceMapAsync(
                    apiService, mappingService, settingsService, integration,
                    accessToken, logger);
                var existingMap = productMap;

                // Only new or changed pairs are collected here; this is what
                // SaveProductMappingsAsync receives at the end.
                var mapUpdates = new Dictionary<int, int>();
                // batchCommands, batchServiceIds and priceTargets are appended together, so index
                // k refers to the same service in all three lists.
                var batchCommands = new List<(string Method, int? ProductId, Dictionary<string, object> Fields)>();
                var batchServiceIds = new List<int>();
                // This holds the product ids believed to exist on the portal. Entries are removed
                // whenever a command fails, so prices are written only for confirmed products.
                var resolvedProductIds = new Dictionary<int, int>();
                var priceTargets = new List<(int ServiceId, decimal Price)>();

                // When no service code field is resolved, the code is simply left out of the
                // product fields.
                var serviceCodeField = await ResolveServiceCodeFieldAsync(
                    apiService, settingsService, integration, accessToken, logger);

                // An exception while preparing one service counts it as failed and skips it,
                // without affecting the others or the parallel lists.
                foreach (var service in services)
                {
                    try
                    {
                        // Услуга попадает в раздел папки; папки без маппинга - в корневой раздел каталога
                        var sectionId = service.FolderId > 0 && sectionIdByFolder.TryGetValue(service.FolderId, out var folderSectionId)
                            ? folderSectionId
                            : integration.CatalogSectionId;

                        // Nomenclature: не активна, если услуга или папка в Archive / услуга уже не размещена
                        var active = service.HasActivePlacement ? "Y" : "N";
                        // Only the service's direct folder is checked. A service with an active
                        // placement in archived folder 9 is sent as "N", and "available" follows
                        // the same value.
                        if (active == "Y" && service.FolderId > 0 && folderById.TryGetValue(service.FolderId, out var folderState) && folderState.Archive)
                            active = "N";
                        // With prefix "px", service 42 becomes "px-42", which matches the folder
                        // scheme without the "F".
                        var xmlId = integration.Prefix + "-" + service.ID;

                        string method;
                        int? productId;
                        var fields = new Dictionary<string, object>
                        {
                            { "name", service.Name },
                            { "detailText", service.Name },
                            { "active", active },
                            { "iblockSectionId", sectionId },
                            { "xmlId", xmlId },
                            { "quantityTrace", "N" },   // без учёта количества на складе - нет отрицательных остатков
                            { "canBuyZero", "Y" },      // не блокировать покупку при нулевом остатке
                            { "available", active == "Y" ? "Y" : "N" } // поле доступности
                        };

                        if (!string.IsNullOrEmpty(serviceCodeField))
                            fields[serviceCodeField] = service.Code;

                        // A mapped service is updated in place, and its product id is entered into
                        // resolvedProductIds optimistically; a failed command removes it later.
                        if (existingMap.TryGetValue(service.ID, out var mappedProductId))
                        {
                            method = "catalog.product.service.update";
                            productId = mappedProductId;
                            resolvedProductIds[service.ID] = mappedProductId;
                        }
                        else
                        {
                            // Маппинг мог потеряться - ищем товар по xmlId до добавления
                            var foundByXml = await apiService.CheckProductAsync(
                                accessToken, integration.CatalogIblockId, integration.Prefix, service.ID);
                            // The lookup is one API call per unmapped service, made outside the
                            // batch. A hit turns the command into an update and records the
                            // recovered pair in mapUpdates.
                            if (foundByXml > 0)
                            {
                                method = "catalog.product.service.update";
                                productId = foundByXml;
                                resolvedProductIds[service.ID] = foundByXml;
                                // Восстанавливаем маппинг
                                productMap[service.ID] = foundByXml;
                                mapUpdates[service.ID] = foundByXml;
                            }
                            else
                            {
                                // The product id stays null for an add; the portal's new id
                                // arrives later through CreatedIds.
                                method = "catalog.product.service.add";
                                productId = null;
                            }
                        }

                        // iblockId is set only on add commands, since update commands address an
                        // existing product by id.
                        if (method.EndsWith(".add", StringComparison.Ordinal))
                            fields["iblockId"] = integration.CatalogIblockId;

                        // All three list appends happen after the last statement that could throw,
                        // so a failing service leaves none of the lists longer than the others.
                        batchCommands.Add((method, productId, fields));
                        batchServiceIds.Add(service.ID);
                        priceTargets.Add((service.ID, service.Price));
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        logger.DoLog($"ОШИБКА подготовки услуги (услуга {service.ID}): {ex.Message}", Logger.Types.INFO);
                    }
                }

                // i is the offset into batchCommands, so command j of a chunk belongs to
                // batchServiceIds[i + j]. For the second chunk, i = 50 and j = 3 give service
                // index 53, logged as batch 2.
                for (var i = 0; i < batchCommands.Count; i += 50)
                {
                    var batch = batchCommands.Skip(i).Take(50).ToList();
                    try
                    {
                        var batchResult = await apiService.ExecuteBatchProductsAsync(
                            accessToken, batch);
                        var failedCommands = batchResult.Errors;
                        var batchCreatedIds = batchResult.CreatedIds;

                        // Ключи ошибок - индексы команд в batch
                        var commandErrors = ParseBatchCommandErrors(failedCommands);
                        // The raw error strings are logged, up to five per chunk, while the parsed
                        // commandErrors decides each command's outcome.
                        if (failedCommands.Count > 0)
                            logger.DoLog(
                                $"Batch {i / 50 + 1}: ошибок {failedCommands.Count} из {batch.Count}: " +
                                string.Join("; ", failedCommands.Take(5)),
                                Logger.Types.INFO);

                        // Товары, удалённые на портале вручную, update не находит - пересоздаём их через add
                        var recoveryIdxs = new List<int>();
                        // Each command ends in one of four outcomes. An update reporting a missing
                        // entity is queued for recreation. Any other error counts as failed and
                        // drops the resolved id. An add counts as created only with a positive
                        // returned id. An update without an error counts as updated.
                        for (var j = 0; j < batch.Count; j++)
                        {
                            var cmd = i + j;
                            var serviceId = batchServiceIds[cmd];
                            if (commandErrors.TryGetValue(j, out var cmdError))
                            {
                                if (batch[j].Method == "catalog.product.service.update" &&
                                    IsMissingEntityError(cmdError))
                                    recoveryIdxs.Add(j);
                                else
                                {
                                    failed++;
                                    resolvedProductIds.Remove(serviceId);
                                }
                            }
                            else if (batch[j].Method.EndsWith(".add", StringComparison.Ordinal))
                            {
                                if (batchCreatedIds.TryGetValue(j, out var productId) && productId > 0)
                                {
                                    resolvedProductIds[serviceId] = productId;
                                    productMap[serviceId] = productId;
                                    mapUpdates[serviceId] = productId;
                                    created++;
                                }
                                else
                                {
                                    failed++;
                                    resolvedProductIds.Remove(serviceId);
                                }
                            }
                            else
                                updated++;
                        }

                        // Recreated commands reuse a copy of the original fields plus iblockId,
                        // which update commands lacked. The original field dictionaries are left
                        // unchanged.
                        if (recoveryIdxs.Count > 0)
                        {
                            logger.DoLog(
                                $"Batch {i / 50 + 1}: {recoveryIdxs.Count} товаров удалены на портале - пересоздаём",
                                Logger.Types.INFO);

                            var retryCommands = new List<(string Method, int? ProductId, Dictionary<string, object> Fields)>();
                            var retryServiceIds = new List<int>();
                            foreach (var idx in recoveryIdxs)
                            {
                                var origCmd = batch[idx];
                                var retryFields = new Dictionary<string, object>(origCmd.Fields)
                                {
                                    ["iblockId"] = integration.CatalogIblockId
                                };
                                retryCommands.Add(("catalog.product.service.add", null, retryFields));
                                // retryServiceIds is kept parallel to retryCommands, so retry
                                // index r + rj maps back to the right service.
                                retryServiceIds.Add(batchServiceIds[i + idx]);
                            }

                            // A chunk holds at most 50 commands, so there are never more than 50
                            // recovery commands, and this loop runs exactly once.
                            for (var r = 0; r < retryCommands.Count; r += 50)
                            {
                                var rbatch = retryCommands.Skip(r).Take(50).ToList();
                                var rResult = await apiService.ExecuteBatchProductsAsync(
                                    accessToken, rbatch);

                                // Индексы rbatch - ключи CreatedIds/ParseBatchCommandErrors(rResult.Errors)
                                var rErrors = ParseBatchCommandErrors(rResult.Errors);
                                if (rResult.Errors.Count > 0)
                                    logger.DoLog(
                                        $"Повтор add batch {r / 50 + 1}: ошибок {rResult.Errors.Count}: " +
                                        string.Join("; ", rResult.Errors.Take(5)),
                                        Logger.Types.INFO);

                                for (var rj = 0; rj < rbatch.Count; rj++)
                                {
                                    var serviceId = retryServiceIds[r + rj];
                                    // A recreated product counts as created, not updated. Its new
                                    // id replaces the stale mapping both in productMap and in
                                    // mapUpdates.
                                    if (rErrors.ContainsKey(rj) || !rResult.CreatedIds.TryGetValue(rj, out var productId) || productId <= 0)
                                    {
                                        failed++;
                                        resolvedProductIds.Remove(serviceId);
                                    }
                                    else
                                    {
                                        resolvedProductIds[serviceId] = productId;
                                        productMap[serviceId] = productId;
                                        mapUpdates[serviceId] = productId;
                                        created++;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This also catches exceptions from the recovery request. In every case
                        // the whole chunk is added to failed and every service in it loses its
                        // resolved id, so none of them gets a price.
                        logger.DoLog($"ОШИБКА batch запроса {i / 50 + 1}: {ex.Message}", Logger.Types.INFO);
                        failed += batch.Count;
                        foreach (var serviceId in batchServiceIds.Skip(i).Take(batch.Count))
                            resolvedProductIds.Remove(serviceId);
                    }
                }

                logger.DoLog(
                    $"Услуги: создано={created}, обновлено={updated}, ошибок={failed}",
                    Logger.Types.INFO);

                // ---------------------------
                // ЦЕНЫ (РОЗНИЧНЫЙ ПРАЙС)
                // ---------------------------
                var pricedServices = priceTargets
                    .Select(t => (ServiceId: t.ServiceId,
                                  ProductId: resolvedProductIds.TryGetValue(t.ServiceId, out var pid) ? pid : 0,
                                  Price: t.Price))
                    .Where(t => t.ProductId > 0)
                    .ToList();

                // These are services whose product command failed or never ran; they are logged,
                // but not added to failed a second time.
                var missingResolved = priceTargets.Count - pricedServices.Count;
                if (missingResolved > 0)
                    logger.DoLog(
                        $"Цены: {missingResolved} услуг без ID на портале - цена не выставлена",
                        Logger.Types.INFO);

                if (pricedServices.Count > 0)
                {
                    // If no base price type is found, the price phase is skipped without touching
                    // failed, so the sync time can still advance.
                    var catalogGroupId = await apiService.GetBasePriceGroupIdAsync(accessToken);
                    if (catalogGroupId <= 0)
                        logger.DoLog("ОШИБКА: базовый тип цены не найден (catalog.priceType.list) - цены не выгружены", Logger.Types.INFO);
                    else
                    {
                        var priceIdByService = new Dictionary<int, int>();
                        // Текущие цены портала: одинаковые значения не перезаписываем.
                        var priceValueByService = new Dictionary<int, double>();

                        // There is one probe per priced service in the same order, so probe index
                        // i + cmd addresses pricedServices directly.
                        var probeCommands = pricedServices
                            .Select(t => Bitrix24ApiService.BuildPriceProbeCommand(t.ProductId, catalogGroupId))
                            .ToList();
                        var present = 0;
                        for (var i = 0; i < probeCommands.Count; i += 50)
                        {
                            var probeChunk = probeCommands.Skip(i).Take(50).ToList();
                            var chunkResult = await apiService.ExecuteBatchRawAsync(accessToken, probeChunk);
                            // The probe error count accumulates in present and is only logged. A
                            // service whose probe failed has no known price id and therefore gets
                            // an add command.
                            present += chunkResult.Errors.Count;
                            foreach (var (cmd, res) in chunkResult.CreatedIds)
                            {
                                var svcIdx = i + cmd;
                                if (svcIdx >= pricedServices.Count)
                                    continue;
                                var serviceId = pricedServices[svcIdx].ServiceId;
                                var priceId = Bitrix24ApiService.PriceIdFromListResult(res);
                                // A non-positive price id means the product has no price of this
                                // type yet. The service is left out of both maps and falls to the
                                // add branch.
                                if (priceId <= 0)
                                    continue;
                                priceIdByService[serviceId] = priceId;
                                priceValueByService[serviceId] = Bitrix24ApiService.PriceValueFromListResult(res);
                            }
                        }
                        if (present > 0)
                            logger.DoLog($"Цены: ошибок при проверке существующих {present}", Logger.Types.INFO);

                        var priceBatch = new List<(string Method, int? ProductId, Dictionary<string, object> Fields)>();
                        var pricesUpdated = 0;
                        var skippedUnchanged = 0;
                        var pricesCreated = 0;
                        foreach (var target in pricedServices)
                        {
                            var priceValue = (double)target.Price;
                            if (priceIdByService.TryGetValue(target.ServiceId, out var existingPriceId))
                            {
                                // Prices within 0.005 are treated as equal after the
                                // decimal-to-double conversion. With a current 1500.00, a new
                                // 1500.004 is skipped, while 1500.01 is sent as an update.
                                if (priceValueByService.TryGetValue(target.ServiceId, out var currentValue) &&
                                    Math.Abs(currentValue - priceValue) < 0.005)
                                {
                                    skippedUnchanged++;
                                    continue;
                                }
                                // For price commands, the middle tuple slot carries the price
                                // entry id rather than a product id. The currency is always RUB.
                                priceBatch.Add((
                                    "catalog.price.update",
                                    existingPriceId,
                                    new Dictionary<string, object>
                                    {
                                        { "productId", target.ProductId },
                                        { "catalogGroupId", catalogGroupId },
                                        { "price", priceValue },
                                        { "currency", "RUB" }
                                    }));
                                // pricesCreated and pricesUpdated count queued commands; write
                                // errors are counted separately in priceWriteErrors.
                                pricesUpdated++;
                            }
                            else
                            {
                                priceBatch.Add((
                                    "catalog.price.add",
                                    null,
                                    new Dictionary<string, object>
                                    {
                                        { "productId", target.ProductId },
                                        { "catalogGroupId", catalogGroupId },
                                        { "price", priceValue },
                                        { "currency", "RUB" }
                                    }));
                                pricesCreated++;
                            }
                        }

                        var priceWriteErrors = 0;
                        // There is no try around the price writes. An exception here reaches the
                        // outer catch, which also skips saving mapUpdates and the sync time.
                        for (var i = 0; i < priceBatch.Count; i += 50)
                        {
                            var batch = priceBatch.Skip(i).Take(50).ToList();
                            var batchResult = await apiService.ExecuteBatchProductsAsync(accessToken, batch);
                            var failedCommands = batchResult.Errors;
                            priceWriteErrors += failedCommands.Count;
                            if (failedCommands.Count > 0)
                                logger.DoLog(
                                    $"Цены batch {i / 50 + 1}: ошибок {failedCommands.Count}: " +
                                    string.Join("; ", failedCommands.Take(5)),
                                    Logger.Types.INFO);
                        }
                        // Price write errors join failed, so a price that did not save keeps the
                        // sync time from advancing and the service is picked up again next run.
                        failed += priceWriteErrors;
                        logger.DoLog(
                            $"Цены: создано={pricesCreated}, обновлено={pricesUpdated}, " +
                            $"без изменений={skippedUnchanged}, ошибок={priceWriteErrors}",
                            Logger.Types.INFO);
                    }
                }

                // Mappings are saved only in the branch that had services, after prices are
                // written, and mapUpdates may be empty.
                await mappingService.SaveProductMappingsAsync(mapUpdates);
                }

                // The sync time is saved only when nothing failed.
                if (failed == 0)
                {
                    // Saving version 2 after a successful full export switches later runs to the
                    // incremental window starting at runStartedAt.
                    await settingsService.SaveCatalogLastSyncTimeAsync(runStartedAt);
                    if (fullExport)
                        await settingsService.SaveCatalogStructureVersionAsync(2);
                }
            }
            catch (Exception ex)
            {
                // The error is logged through the service's own _logger, because the scoped logger
                // may not exist if the failure happened before the scope was created.
                _logger.DoLog($"Ошибка синхронизации каталога: {ex.Message}", Logger.Types.INFO);
            }
        }
    }
}
