/*
 * Pushes reception records changed since a cutoff into Bitrix24, as deals or, for primary
 * receptions in Lead-and-Deal mode that have not yet arrived, as leads. SyncReceptions first
 * checks the pipeline and status-mapping settings. It then resolves scoped services and an access
 * token, loads the changed receptions and flags primary and future ones. Each record is prepared
 * without per-deal API writes, then deals go out in batch create and update calls and leads in a
 * batch flush, and every outcome is recorded or resolved in the conflict store. The last-sync time
 * is saved only when the run finishes without throwing, so a failed run starts again from the same
 * cutoff.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using PriteNix.ident;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident.Models;
using PriteNix.Models;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {
        #region Reception Sync

        /// <summary>
        /// startTime is the value stored as the next cutoff, and reUploadFrom, when given, replaces
        /// the stored cutoff for this run only. Cancellation and pause are checked once per
        /// reception in the preparation loop, not inside the batch calls.
        /// </summary>
        private async Task SyncReceptions(Bitrix24Integration integration, DateTime startTime, DateTime? reUploadFrom = null, CancellationToken cancellationToken = default, SyncRunPause pause = null)
        {
            try
            {
                // In single-pipeline mode only the primary pipeline ID must be chosen, and a
                // negative ID means none is selected. These early returns leave the last-sync time
                // unchanged.
                if (integration.ReceptionSinglePipeline)
                {
                    if (integration.ReceptionPrimaryPipelineId < 0)
                    {
                        _logger.DoLog("Воронка для приемов не выбрана - синхронизация сделок пропущена", Logger.Types.INFO);
                        return;
                    }
                }
                else if (integration.ReceptionPrimaryPipelineId < 0 || integration.ReceptionRepeatPipelineId < 0)
                {
                    _logger.DoLog("Воронки для первичных и повторных пациентов не выбраны - синхронизация сделок пропущена", Logger.Types.INFO);
                    return;
                }

                // Any one of the three status mappings being non-empty is enough to continue, and
                // null mappings count as empty.
                bool hasAnyMapping =
                    (integration.ReceptionStatusMapping != null && integration.ReceptionStatusMapping.Count > 0) ||
                    (integration.ReceptionStatusMappingPrimary != null && integration.ReceptionStatusMappingPrimary.Count > 0) ||
                    (integration.ReceptionStatusMappingRepeat != null && integration.ReceptionStatusMappingRepeat.Count > 0);
                if (!hasAnyMapping)
                {
                    _logger.DoLog("Не настроен маппинг статусов приемов - синхронизация сделок пропущена", Logger.Types.INFO);
                    return;
                }

                // The scope is disposed when the method exits, so every service resolved here
                // lives for exactly one sync run.
                using var scope = _serviceProvider.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<Database>();
                var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();
                var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
                var mappingService = scope.ServiceProvider.GetRequiredService<Bitrix24MappingService>();
                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                var conflicts = scope.ServiceProvider.GetRequiredService<SyncConflictStore>();

                // Поля лида приёма проверяем/создаём только если выбрана «Лид и сделка».
                if (integration.PrimaryReceptionMode == PrimaryReceptionMode.LeadAndDeal)
                {
                    // A failed field check is only logged and does not stop the run.
                    var (leadFieldsOk, leadFieldsMsg) = await settingsService.EnsureReceptionLeadFieldsAsync(apiService, force: false);
                    _logger.DoLog($"Bitrix24: поля лида приёма {(leadFieldsOk ? "готовы" : "НЕ ГОТОВЫ")}: {leadFieldsMsg}", Logger.Types.INFO);
                    // The integration is read again so that field IDs written during the check are
                    // seen by the preparation steps below.
                    integration = await settingsService.GetIntegrationAsync(); // перечитать (могли записаться новые ID полей)
                }

                // This second read is used only for the access token. When no token is stored, one
                // is requested through a proxy client built from the Bitrix24Proxy:ProxyUrl
                // setting and the integration's connection token.
                var freshIntegration = await settingsService.GetIntegrationAsync();
                string accessToken = freshIntegration.AccessToken;
                if (string.IsNullOrEmpty(accessToken))
                {
                    var proxyUrl = configuration["Bitrix24Proxy:ProxyUrl"];
                    var proxyService = new Bitrix24ProxyService(new HttpClient(), proxyUrl, freshIntegration.ConnectionToken);
                    var (token, _) = await settingsService.GetValidAccessTokenAsync(proxyService);
                    accessToken = token;
                }

                // The cutoff is chosen in order: an explicit reUploadFrom, then
                // ReceptionLastSyncTime, then ReceptionStartSync. The last branch yields
                // ReceptionStartSync, or DateTime.MinValue when that is unset, so with no previous
                // sync and no start date every reception is loaded.
                DateTime since = reUploadFrom
                    ?? integration.ReceptionLastSyncTime
                    ?? (integration.ReceptionStartSync > DateTime.MinValue
                        ? integration.ReceptionStartSync
                        : DateTime.MinValue);

                Reception reception = new Reception(database, logger);

                var result = reception.GetReceptionsByChangeTime(since, null, 0, 0, 0, 0);
                // An existing List is reused as is, and any other sequence is copied into a new
                // List. This gives the marking steps below a concrete List to work on.
                var batch = result.Receptions as System.Collections.Generic.List<ReceptionRecord>
                    ?? new System.Collections.Generic.List<ReceptionRecord>(result.Receptions);

                logger.DoLog($"Синхронизация приёмов: {batch.Count} записей с {since:yyyy-MM-dd HH:mm:ss}", Logger.Types.INFO);

                // Primary marking runs before future marking, and both run before the loop,
                // because the loop's lead-or-deal choice reads IsPrimaryReception.
                MarkPrimaryReceptions(batch, reception, logger);
                MarkFutureReceptionsAsRepeat(batch, reception, integration, logger, appendMissing: true);

                int created = 0, updated = 0, skipped = 0, failed = 0, skippedNoContact = 0;
                int leadsCreated = 0, leadsUpdated = 0;
                // The product map stays empty when catalog sync is off, no section is chosen or
                // loading fails. Deal preparation then proceeds without product matches.
                System.Collections.Generic.Dictionary<int, int> existingProducts = new System.Collections.Generic.Dictionary<int, int>();

                // Загружаем карту товаров ОДИН раз на весь цикл (а не для каждого приёма).
                if (integration.CatalogSyncEnabled && integration.CatalogSectionId >= 0)
                {
                    try
                    {
                        existingProducts = await GetProductServiceMapAsync(apiService, mappingService, settingsService, integration, accessToken, logger);
                        logger.DoLog($"Карта товаров для сделок: {existingProducts.Count} товаров", Logger.Types.INFO);
                    }
                    catch (Exception mapEx)
                    {
                        // A map-loading failure is only logged, is not counted in failed, and does
                        // not block deal export.
                        logger.DoLog($"Не удалось загрузить карту товаров: {mapEx.Message}", Logger.Types.INFO);
                    }
                }

                // ===== ЭТАП 1: ПОДГОТОВКА (контакт/товары/маппинг/сравнение без API по сделке) =====
                var preparedDeals = new System.Collections.Generic.List<PreparedDeal>();
                // Leads are kept apart from deals because they are flushed separately after the
                // deal batches.
                var preparedLeads = new System.Collections.Generic.List<PreparedLead>();
                // ID лидов, взятые в ЭТОМ проходе синхронизации. Чтобы два приёма одного пациента
                // в одном проходе не создали ДВА лида (одна загрузка - один лид).
                var claimedLeadIds = new System.Collections.Generic.HashSet<int>();
                // Each reception is handled on its own. An exception here counts it as failed and
                // records a conflict, and the loop moves on. Cancellation is the only exception
                // that escapes the loop.
                foreach (var rec in batch)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await pause.WaitWhilePausedAsync(cancellationToken);
                    try
                    {
                        // Лид приёма: первичный приём пациента, который ещё не состоялся (режим Lead+Deal).
                        if (integration.PrimaryReceptionMode == PrimaryReceptionMode.LeadAndDeal && rec.IsPrimaryReception && !IsArrivedReception(rec))
                        {
                            // claimedLeadIds is shared across iterations, so a second primary
                            // reception of the same patient in this run can find the lead already
                            // claimed.
                            var (leadSkip, leadPrepared) = await PrepareReceptionLeadAsync(accessToken, integration, rec, database, logger, apiService, mappingService, claimedLeadIds);
                            if (leadSkip != null)
                            {
                                skipped++;
                                // A missing patient contact is counted separately and queued as a
                                // conflict so the reception can be retried later. Other lead skip
                                // reasons are only counted.
                                if (leadSkip == SkipNoContact)
                                {
                                    skippedNoContact++;
                                    await conflicts.RecordAsync("reception", rec.ID, "Контакт пациента не найден в Bitrix24 - лид не создан");
                                }
                            }
                            else if (leadPrepared != null)
                            { leadPrepared.Conflicts = conflicts; preparedLeads.Add(leadPrepared); }
                            continue; // первичный приём в режиме Lead+Deal уходит в лид, сделку не готовим
                        }

                        // The product map loaded once above is passed to every deal preparation.
                        var (skip, prepared) = await PrepareReceptionDealAsync(accessToken, integration, rec, database, logger, apiService, mappingService, settingsService, existingProducts);

                        // Of the deal skip reasons, only a missing contact and an unmapped stage
                        // produce a conflict. The stage conflict is recorded only when
                        // ResolveReceptionStage really returns an empty stage. Any other skip is
                        // just counted.
                        if (skip != null)
                        {
                            skipped++;
                            if (skip == SkipNoContact)
                            {
                                skippedNoContact++;
                                await conflicts.RecordAsync("reception", rec.ID, "Контакт пациента не найден в Bitrix24 - сделка не выгружена");
                            }
                            else if (skip == SkipStageNotMapped && string.IsNullOrEmpty(ResolveReceptionStage(integration, rec)))
                            {
                                // Статуса нет в маппинге — фиксируем конфликт, чтобы настроить маппинг.
                                await conflicts.RecordAsync("reception", rec.ID, "Статус приёма не сопоставлен со стадией - настройте маппинг статусов");
                            }
                            continue;
                        }

                        if (prepared != null)
                            preparedDeals.Add(prepared);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        failed++;
                        logger.DoLog($"ОШИБКА подготовки приёма {rec.ID}: {ex.Message}", Logger.Types.INFO);
                        await conflicts.RecordAsync("reception", rec.ID, "Ошибка выгрузки сделки: " + ex.Message);
                    }
                }

                // ===== ЭТАП 2: ПАКЕТНОЕ СОЗДАНИЕ И ОБНОВЛЕНИЕ СДЕЛОК =====
                var toCreate = preparedDeals.Where(p => p.IsNewDeal).ToList();
                // IsNewDeal splits prepared deals into a create batch and an update batch. Deals
                // that need update carry the existing DealId set during preparation.
                var toUpdate = preparedDeals.Where(p => !p.IsNewDeal).ToList();

                if (toCreate.Count > 0)
                {
                    logger.DoLog($"Пакетное создание сделок: {toCreate.Count} шт. (батчами по 50)", Logger.Types.INFO);

                    try
                    {
                        var createCommands = toCreate.Select(p => (object)p.Fields).ToList();
                        // Results are keyed by each command's position, so index i maps back to
                        // toCreate[i]. For example, if entry 3 is missing, null or not a positive
                        // integer, the fourth reception is counted as failed.
                        var results = await apiService.CreateDealsBatchAsync(accessToken, createCommands);

                        for (int i = 0; i < toCreate.Count; i++)
                        {
                            var p = toCreate[i];
                            int dealId = 0;
                            if (results.TryGetValue(i, out var resultValue) && resultValue != null)
                            {
                                // A JValue is parsed from its raw value, and any other token from
                                // its string form. A failed parse leaves dealId at 0.
                                if (resultValue is JValue jv)
                                    int.TryParse(jv.Value?.ToString(), out dealId);
                                else
                                    int.TryParse(resultValue.ToString(), out dealId);
                            }

                            if (dealId > 0)
                            {
                                // DealId is assigned before finalization so that later steps see
                                // the new deal's ID.
                                p.DealId = dealId;
                                await FinalizeReceptionDealAsync(p, dealId, isNew: true);
                                created++;
                                // A successful upload clears any earlier conflict recorded for
                                // this reception.
                                await conflicts.ResolveByEntityAsync("reception", p.Rec.ID);
                            }
                            else
                            {
                                failed++;
                                logger.DoLog($"ОШИБКА создания сделки для приёма {p.Rec.ID}: пустой ID в ответе пакета", Logger.Types.INFO);
                                await conflicts.RecordAsync("reception", p.Rec.ID, "Ошибка выгрузки сделки: пустой ID в ответе пакета");
                            }
                        }
                    }
                    catch (Exception batchEx)
                    {
                        // An exception from the batch call marks every deal in the create batch as
                        // failed, with a conflict recorded for each.
                        failed += toCreate.Count;
                        foreach (var p in toCreate)
                        {
                            logger.DoLog($"ОШИБКА пакетного создания сделки для приёма {p.Rec.ID}: {batchEx.Message}", Logger.Types.INFO);
                            await conflicts.RecordAsync("reception", p.Rec.ID, "Ошибка выгрузки сделки: " + batchEx.Message);
                        }
                    }
                }

                if (toUpdate.Count > 0)
                {
                    try
                    {
                        logger.DoLog($"Пакетное обновление сделок: {toUpdate.Count} шт. (батчами по 50)", Logger.Types.INFO);

                        var updateCommands = toUpdate.Select(p =>
                        {
                            // The fields are copied into a new dictionary so that adding "id" does
                            // not change the prepared deal's own Fields.
                            var cmd = new System.Collections.Generic.Dictionary<string, object>(p.Fields);
                            cmd["id"] = p.DealId;
                            return (object)cmd;
                        }).ToList();

                        var results = await apiService.UpdateDealsBatchAsync(accessToken, updateCommands);

                        for (int i = 0; i < toUpdate.Count; i++)
                        {
                            var p = toUpdate[i];
                            bool batchOk = false;
                            if (results.TryGetValue(i, out var resultValue) && resultValue != null)
                            {
                                // Only a boolean true, or a string that parses as "true", counts
                                // as success. A missing entry or any other value is treated as
                                // failure.
                                if (resultValue is JValue jv && jv.Value is bool bv)
                                    batchOk = bv;
                                else
                                    bool.TryParse(resultValue.ToString(), out batchOk);
                            }

                            if (batchOk)
                            {
                                // Finalization uses the existing DealId, and the reception's
                                // conflict is resolved only after the batch entry reports success.
                                await FinalizeReceptionDealAsync(p, p.DealId, isNew: false);
                                updated++;
                                await conflicts.ResolveByEntityAsync("reception", p.Rec.ID);
                            }
                            else
                            {
                                failed++;
                                logger.DoLog($"ОШИБКА обновления сделки для приёма {p.Rec.ID}: пакет вернул false", Logger.Types.INFO);
                                await conflicts.RecordAsync("reception", p.Rec.ID, "Ошибка выгрузки сделки: пакет вернул false");
                            }
                        }
                    }
                    catch (Exception batchEx)
                    {
                        // An exception from the update batch marks every queued update as failed,
                        // with a conflict recorded for each.
                        failed += toUpdate.Count;
                        foreach (var p in toUpdate)
                        {
                            logger.DoLog($"ОШИБКА пакетного обновления сделки для приёма {p.Rec.ID}: {batchEx.Message}", Logger.Types.INFO);
                            await conflicts.RecordAsync("reception", p.Rec.ID, "Ошибка выгрузки сделки: " + batchEx.Message);
                        }
                    }
                }

                // ===== Лиды первичных приёмов (пакетно) =====
                if (preparedLeads.Count > 0)
                {
                    // The lead flush returns created, updated and failed counts. Its failures are
                    // added to the shared failed counter, which feeds the all-failed check below.
                    var (lc, lu, lf) = await FlushReceptionLeadsAsync(accessToken, apiService, preparedLeads);
                    leadsCreated += lc; leadsUpdated += lu; failed += lf;
                }

                // The run is treated as failed only when there were errors and nothing was
                // exported. For example, failed=2 with created=1 still saves the cutoff, but
                // failed=2 with no deals or leads exported throws and keeps the old cutoff.
                logger.DoLog($"Синхронизация приёмов завершена: создано={created}, обновлено={updated}, " +
                    $"лидов создано={leadsCreated}, лидов обновлено={leadsUpdated}, " +
                    $"пропущено={skipped}, ошибок={failed}",
                    Logger.Types.INFO);

                // Если были ошибки и ни одна сделка/лид не выгружены - время синхронизации не сохраняем.
                if (failed > 0 && (created + updated + leadsCreated + leadsUpdated) == 0)
                    throw new Exception($"Синхронизация приёмов завершилась с ошибками: {failed} (ни одна сделка/лид не выгружены)");

                // Приёмы, пропущенные из‑за отсутствия контакта, остаются в очереди конфликтов.
                if (skippedNoContact > 0)
                    logger.DoLog($"ВНИМАНИЕ: {skippedNoContact} приёмов пропущено - нет контакта пациента в Bitrix24. " +
                        "Они в очереди «Конфликтов» и будут выгружены после появления контакта (кнопка «Повторить»).",
                        Logger.Types.INFO);

                // The start time of the run is stored rather than the current time, so receptions
                // changed while this run was working are picked up on the next pass.
                await settingsService.SaveReceptionLastSyncTimeAsync(startTime);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without logging so the caller can stop the host
                // cleanly.
                throw;
            }
            catch (Exception ex)
            {
                // Errors are logged with the service logger and rethrown, which skips saving the
                // last-sync time.
                _logger.DoLog($"Ошибка синхронизации приемов: {ex.Message}", Logger.Types.INFO);
                throw;
            }
        }

        #endregion
    }
}
