/*
 * Decides, for each reception record from the clinic database, whether it goes to Bitrix24 as a
 * deal or a lead, and with which stage. MarkPrimaryReceptions and then
 * MarkFutureReceptionsAsRepeat set IsPrimaryReception on the batch. That flag then picks the stage
 * mapping and the pipeline, so both must run before any Prepare call. PrepareReceptionDealAsync
 * finds or creates the patient's contact, looks for an existing deal through the stored mapping
 * and then through ORIGIN_ID, reconciles the deal's pipeline with the flag, and returns either a
 * skip reason or a PreparedDeal. PrepareReceptionLeadAsync follows the same path for leads. It
 * shares a claimedLeadIds set across the batch so that two receptions never take the same lead,
 * and it falls back to TryAdoptExistingLeadAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {

        // Резолв стадии приёма с учётом раздельных маппингов воронок:
        // первичный и повторный пациент идут своими колонками в Bitrix24.
        // Fallback на общий маппинг сохраняет старые настройки без второго маппинга.
        private static string ResolveReceptionStage(PriteNix.bitrix24.Models.Bitrix24Integration integration,
            PriteNix.ident.Models.ReceptionRecord rec,
            bool? isPrimaryReception = null)
        {
            // The status enum is cast to int because every mapping dictionary is keyed by the
            // numeric status.
            var statusId = (int)rec.Status;
            Dictionary<int, string> mapping = null;
            // With a single pipeline the specific mapping stays null, so Resolve receives only the
            // general mapping.
            if (!integration.ReceptionSinglePipeline)
            {
                // An explicit argument overrides the record's own flag. PrepareReceptionDealAsync
                // passes one when it re-resolves the stage for a deal found in the wrong pipeline.
                var isPrimary = isPrimaryReception ?? rec.IsPrimaryReception;
                mapping = isPrimary
                  ? integration.ReceptionStatusMappingPrimary
                  : integration.ReceptionStatusMappingRepeat;
            }
            // The result can be empty or "0". Callers treat both as "do not upload" rather than as
            // a stage id.
            return PriteNix.bitrix24.Services.ReceptionStageRules.Resolve(
              mapping,
              integration.ReceptionStatusMapping,
              statusId);
        }

        // Признак первичности по воронке сделки: id воронок задаются в настройках.
        private static bool? DealIsPrimaryPipeline(
            PriteNix.bitrix24.Models.Bitrix24Integration integration,
            int categoryId)
        {
            // In single-pipeline mode every deal counts as primary, whatever its category.
            if (integration.ReceptionSinglePipeline) return true;
            if (categoryId == integration.ReceptionPrimaryPipelineId) return true;
            if (categoryId == integration.ReceptionRepeatPipelineId) return false;
            // Null means the category matches neither configured pipeline.
            // PrepareReceptionDealAsync then leaves both the stage and the pipeline of that deal
            // untouched.
            return null;
        }

        // Батчевый пересчёт признака первичности приёма по всей истории БД.
        // Вызывается после выборки и до ResolveReceptionStage, иначе стадия посчитается
        // по старому признаку из выгрузки батча.
        private static void MarkPrimaryReceptions(
            IEnumerable<PriteNix.ident.Models.ReceptionRecord> receptions,
            PriteNix.ident.Reception reception,
            Logger logger)
        {
            // The sequence is materialised once, so the patient-id query and the flag loop walk
            // the same records.
            var list = receptions as IList<PriteNix.ident.Models.ReceptionRecord> ?? receptions.ToList();
            if (list.Count == 0) return;
            // Patients are deduplicated so that one database call covers the whole batch, however
            // many receptions each patient has.
            var patientIds = list.Select(r => r.PatientID).Distinct().ToList();
            Dictionary<int, int> firstSuccessful;
            try
            {
                // The result maps a patient id to the id of that patient's first successful
                // reception. Patients with no successful reception have no entry.
                firstSuccessful = reception.GetFirstSuccessfulReceptionIds(patientIds);
            }
            catch (Exception ex)
            {
                // The failure is rethrown rather than logged. Continuing would resolve stages from
                // the stale flag that came with the batch.
                throw new Exception("Определение первичных приёмов не удалось: " +
                    ex.Message + " - синхронизация приёмов остановлена", ex);
            }
            var primaryCount = 0;
            foreach (var rec in list)
            {
                // A record is primary when its patient has no successful reception yet, or when it
                // is that first one. Example: patient 7 has first successful id 100, so record 100
                // is primary and record 105 is repeat. Every record of a patient missing from the
                // dictionary is primary.
                rec.IsPrimaryReception = !firstSuccessful.TryGetValue(rec.PatientID, out var firstId)
                  || firstId == rec.ID;
                if (rec.IsPrimaryReception) primaryCount++;
            }
            // The count logged here covers only the records in this list.
            logger.DoLog($"Первичные приёмы: {primaryCount} из {list.Count} " +
                "(первичен только первый успешный приём пациента)", Logger.Types.INFO);
        }

        // Будущие приёмы пациента, который уже приходил, - повторные.
        // Помечаем приёмы батча и при appendMissing догружаем недостающие по id.
        private static void MarkFutureReceptionsAsRepeat(
            IList<PriteNix.ident.Models.ReceptionRecord> batch,
            PriteNix.ident.Reception reception,
            PriteNix.bitrix24.Models.Bitrix24Integration integration,
            Logger logger,
            bool appendMissing)
        {
            // У общей воронки нет разницы первичных и повторных стадий.
            if (integration.ReceptionSinglePipeline) return;
            // An empty batch makes no database call.
            if (batch.Count == 0) return;
            var patientIds = batch.Select(r => r.PatientID).Distinct().ToList();
            List<PriteNix.ident.FutureRepeatReception> future;
            try
            {
                // Each returned item names a future reception to be treated as repeat, along with
                // the reception that triggered the rule. The trigger data is used only in the log
                // lines below.
                future = reception.GetFutureRepeatReceptions(patientIds);
            }
            catch (Exception ex)
            {
                throw new Exception("Определение будущих приёмов повторных не удалось: " +
                    ex.Message + " - синхронизация приёмов остановлена", ex);
            }
            // With no future receptions, the batch flags stay as MarkPrimaryReceptions left them
            // and nothing is logged.
            if (future.Count == 0) return;
            var futureIds = future.Select(f => f.ReceptionId).ToList();
            // MarkFutureRepeats reports how many batch records it changed. That number is used
            // only in the summary log.
            var corrected = PriteNix.ident.ReceptionStatusRules.MarkFutureRepeats(batch, futureIds);

            // Будущий приём есть у пациента, но его самого нет в батче -
            // догружаем недостающие приёмы по id и добавляем их в выгрузку.
            var appended = 0;
            // appendMissing lets a caller add to the upload the future receptions that the batch
            // query did not select.
            if (appendMissing)
            {
                // Ids already in the batch are excluded, and Distinct stops one reception listed
                // twice from being fetched or appended twice.
                var known = new HashSet<int>(batch.Select(r => r.ID));
                var missingIds = futureIds.Distinct().Where(id => !known.Contains(id)).ToList();
                if (missingIds.Count > 0)
                {
                    // The batch list is extended in place, so the caller's list grows by the
                    // appended records.
                    foreach (var rec in reception.GetReceptionsByIds(missingIds).Receptions)
                    {
                        // Appended records never passed through MarkPrimaryReceptions, so their
                        // flag is set here to repeat, as the rule requires.
                        rec.IsPrimaryReception = false;
                        batch.Add(rec);
                        appended++;
                    }
                }
            }

            // Grouping by patient gives one log line per patient. The first item of each group
            // supplies the trigger reception shown in that line.
            var grouped = future.GroupBy(f => f.PatientId).ToList();
            // Only the first DefaultHeartbeatRetryDelaySec patients get their own line. The rest
            // are counted in the line below, which keeps the log bounded on large batches.
            foreach (var group in grouped.Take(DefaultHeartbeatRetryDelaySec))
            {
                var trigger = group.First();
                var ids = string.Join(", ", group.Select(f => f.ReceptionId));
                logger.DoLog(
                    $"Правило «пациент пришёл»: пациент {group.Key}, приёмы ({ids}) - повторные, " +
                    $"потому что он уже приходил: приём {trigger.TriggerReceptionId}" +
                    (trigger.TriggerPlanStart.HasValue ? $" от {trigger.TriggerPlanStart:dd.MM.yyyy}" : "") +
                    (trigger.TriggerEnded ? " (визит завершён)" : " (приём идёт, пациент пришёл)"),
                    Logger.Types.INFO);
            }
            // For example, with 30 groups and a limit of 10, the log shows 10 patient lines and
            // then "and 20 more".
            if (grouped.Count > DefaultHeartbeatRetryDelaySec)
            {
                logger.DoLog($"Правило «пациент пришёл»: и ещё {grouped.Count - DefaultHeartbeatRetryDelaySec} пациентов",
                    Logger.Types.INFO);
            }
            logger.DoLog($"Правило «пациент пришёл»: итого пациентов {grouped.Count}, " +
                $"приёмов из выборки стали повторными {corrected}, догружено {appended} " +
                $"(будущих приёмов всего: {future.Count})", Logger.Types.INFO);
        }

        /// <summary>
        /// Returns either a skip reason with a null deal, or a null reason with a PreparedDeal. The
        /// deal itself is not written here. Side effects can still happen before the return: a
        /// contact may be created, a reception mapping deleted or saved, and an existing deal moved
        /// to another category.
        /// </summary>
        private async Task<(string SkipReason, PreparedDeal Prepared)> PrepareReceptionDealAsync(
            string accessToken,
            PriteNix.bitrix24.Models.Bitrix24Integration integration,
            PriteNix.ident.Models.ReceptionRecord rec,
            PriteNix.ident.Database database,
            Logger logger,
            Bitrix24ApiService apiService,
            Bitrix24MappingService mappingService,
            Bitrix24SettingsService settingsService,
            Dictionary<int, int> existingProducts)
        {
            // The stage comes from the record's current flag, so the marking methods must already
            // have run on this record.
            var stageId = ResolveReceptionStage(integration, rec);
            // Both an empty string and "0" mean the status is deliberately not exported. That is
            // why the reason returned is SkipStageNotMapped.
            if (string.IsNullOrEmpty(stageId) || stageId == "0")
            {
                // Статус намеренно не сопоставлен со стадией (в маппинге явный «не выгружать»
                // или запись удалена): пропуск - легитимный, аудит его не получает.
                logger.DoLog($"Приём {rec.ID}: статус {rec.Status} не сопоставлен со стадией " +
                    $"({(rec.IsPrimaryReception ? "маппинг воронки первичных" : "маппинг воронки повторных")}) - пропускаем", Logger.Types.INFO);
                return (SkipStageNotMapped, null);
            }

            // Contacts are matched by ORIGIN_ID built as prefix, dash, patient id. The lead path
            // uses the same key.
            var contactId = await apiService.CheckContactAsync(accessToken, "ORIGIN_ID",
              $"{integration.Prefix}-{rec.PatientID}");
            // A missing contact triggers one upsert of the patient followed by a second lookup.
            // Any exception is only logged, and the record then falls through to the SkipNoContact
            // check below.
            if (contactId <= 0)
            {
                try
                {
                    var patientService = new PriteNix.ident.Patient(database, logger);
                    var patientInfo = patientService.GetById(rec.PatientID);
                    if (patientInfo.Id > 0)
                    {
                        await UpsertPatientContactAsync(
                          integration, patientInfo, apiService, patientService, logger,
                          accessToken, new SemaphoreSlim(1, 1), CancellationToken.None);
                        contactId = await apiService.CheckContactAsync(accessToken, "ORIGIN_ID",
                          $"{integration.Prefix}-{rec.PatientID}");
                    }
                }
                catch (Exception ex)
                {
                    logger.DoLog($"Приём {rec.ID}: не удалось выгрузить пациента {rec.PatientID}: {ex.Message}",
                      Logger.Types.WARNING);
                }
            }
            // This check catches both a failed upsert and a patient id that loads no patient
            // record.
            if (contactId <= 0)
            {
                logger.DoLog($"Приём {rec.ID}: контакт пациента {rec.PatientID} не найден в Bitrix24 - пропускаем",
                  Logger.Types.INFO);
                return (SkipNoContact, null);
            }

            // A negative pipeline id means no pipeline is configured for this kind of patient. The
            // skip reuses SkipStageNotMapped.
            var pipelineId = integration.ReceptionPipelineFor(rec.IsPrimaryReception);
            if (pipelineId < 0)
            {
                logger.DoLog($"Приём {rec.ID}: " + (rec.IsPrimaryReception
                  ? "воронка для первичных пациентов не выбрана - пропускаем"
                  : "воронка для повторных пациентов не выбрана - пропускаем"), Logger.Types.INFO);
                return (SkipStageNotMapped, null);
            }
            // The move target starts as the pipeline the reception belongs to. The reconciliation
            // below clears it whenever no move is needed.
            int? movePipelineId = pipelineId;
            // Deal and lead share this origin format, so prefix CL and reception 42 give
            // "|CL-REC-42|". The pipes delimit the id, so 42 does not also match 420.
            var originId = $"|{integration.Prefix}-REC-{rec.ID}|";
            var dealId = 0;
            int? dealCategoryId = null;

            // 1) Маппинг ID_DB->ID_Bx: сделка запомнена по ID приёма.
            var mappedDealId = await mappingService.GetReceptionDealIdAsync(rec.ID);
            // A stored deal id is trusted only after Bitrix24 confirms that the deal still exists.
            // If it is gone, the mapping is deleted, dealId stays 0, and the ORIGIN_ID search
            // below runs.
            if (mappedDealId.HasValue)
            {
                var dealInfo = await apiService.GetDealInfoAsync(accessToken, mappedDealId.Value);
                if (dealInfo.HasValue)
                {
                    dealId = dealInfo.Value.DealId;
                    dealCategoryId = dealInfo.Value.CategoryId;
                }
                else
                {
                    logger.DoLog($"СДЕЛКА УДАЛЕНА ИЗ Bitrix24: приём {rec.ID}, сделка {mappedDealId.Value} - пересоздаём",
                      Logger.Types.INFO);
                    await mappingService.DeleteReceptionMappingAsync(rec.ID);
                }
            }

            // 2) Поиск по ORIGIN_ID сделки (резервный путь).
            if (dealId == 0)
            {
                // The ORIGIN_ID search also covers deals created in Bitrix24 while the local
                // mapping was lost.
                var foundInBx = await apiService.FindDealByOriginAsync(accessToken, originId);
                if (foundInBx.HasValue)
                {
                    dealId = foundInBx.Value.DealId;
                    dealCategoryId = foundInBx.Value.CategoryId;
                    // Saving the mapping lets the next run find this deal through the first path
                    // without searching.
                    await mappingService.SaveReceptionMappingAsync(rec.ID, dealId, rec.IsPrimaryReception);
                }
            }

            var receptionLeadId = 0;
            // A linked lead id is read only in LeadAndDeal mode. Otherwise PreparedDeal carries 0.
            if (integration.PrimaryReceptionMode == PriteNix.Models.PrimaryReceptionMode.LeadAndDeal)
            {
                receptionLeadId = (await mappingService.GetReceptionLeadIdAsync(rec.ID)) ?? 0;
            }

            // Далее считаем, как считали бы при создании: новая сделка идёт строго в воронку,
            // которой атрибутирован приём. У найденной сделки признак определяется по её текущей
            // воронке, иначе - по признаку приёма. Рассогласование заворачиваем в перенос сделки.
            var isPrimaryForDeal = rec.IsPrimaryReception;
            var effectiveStageId = stageId;
            int? movedToCategory = null;
            // Reconciliation applies only to an existing deal. A new deal keeps the reception's
            // flag, its stage and the move target.
            if (dealId > 0)
            {
                // An unread category is treated the same as an unrecognised one.
                var isPrimaryPipeline = dealCategoryId.HasValue
                  ? DealIsPrimaryPipeline(integration, dealCategoryId.Value)
                  : null;
                // On a mismatch the reception's flag wins. movePipelineId keeps the target
                // pipeline, so the deal is moved below with the stage of the correct pipeline.
                if (isPrimaryPipeline.HasValue && isPrimaryPipeline.Value != rec.IsPrimaryReception)
                {
                    isPrimaryForDeal = rec.IsPrimaryReception;
                    effectiveStageId = ResolveReceptionStage(integration, rec,
                      isPrimaryReception: isPrimaryForDeal);
                    logger.DoLog($"Приём {rec.ID}: сделка {dealId} в воронке {dealCategoryId?.ToString() ?? "?"} " +
                      $"не соответствует признаку приёма ({(rec.IsPrimaryReception ? "первичный" : "повторный")}) - готовим перенос",
                      Logger.Types.INFO);
                }
                else if (isPrimaryPipeline.HasValue)
                {
                    // When the pipelines agree, the flag is taken from the deal's pipeline, and
                    // the deal keeps its current category.
                    isPrimaryForDeal = isPrimaryPipeline.Value;
                    // Перенос воронки не нужен: воронка и так согласована.
                    movePipelineId = null;
                }
                else
                {
                    // Воронка сделки не распознана - не переносим и не пишем стадию наугад.
                    movePipelineId = null;
                    // An empty stage is passed to the field builder, so no stage from the other
                    // pipeline is applied to this deal.
                    effectiveStageId = string.Empty;
                    logger.DoLog($"Приём {rec.ID}: воронка сделки {dealId} не распознана " +
                      $"(CATEGORY_ID={dealCategoryId?.ToString() ?? "не прочитана"}) - стадия и воронка не обновляются",
                      Logger.Types.WARNING);
                }
            }

            // The patient is loaded again here, because the earlier load exists only inside the
            // missing-contact branch.
            var patients = new PriteNix.ident.Patient(database, logger);
            var patientRecord = patients.GetById(rec.PatientID);
            var patientName = $"{patientRecord.LastName} {patientRecord.FirstName} {patientRecord.MiddleName}".Trim();
            // The title date prefers the planned start, then the actual start, then the time the
            // record was added.
            var onDate = rec.ReceptionStartPlan ?? rec.ReceptionStarted ?? rec.DateTimeAdded;
            var doctorName = ResolveDoctorName(rec, database, logger);
            // The title is the trimmed patient name plus the date as dd.MM.yyyy HH:mm. " | " and
            // the doctor are appended only when a doctor name resolves.
            var dealTitle = $"{patientName} {onDate:dd.MM.yyyy HH:mm}";
            if (!string.IsNullOrEmpty(doctorName))
            {
                dealTitle += " | " + doctorName;
            }
            // Поля без фильтрации статусов: стадия уже сопоставлена выше.
            var dealFields = await BuildDealFieldsAsync( integration, rec, dealTitle, contactId, effectiveStageId, originId,
              database, logger, apiService, pipelineId, isPrimaryForDeal);
            // Service lines are built once and reused for the comment, and both travel in
            // PreparedDeal.
            var serviceLines = BuildServiceLines(rec);
            var servicesComment = BuildServicesComment(rec, serviceLines);

            // The move runs only for an existing deal whose move target survived reconciliation
            // and differs from the current category. In practice that is the mismatch case.
            // movedToCategory records the move for the caller.
            if (dealId > 0 && movePipelineId is int moveId && moveId != dealCategoryId)
            {
                await apiService.MoveDealCategoryAsync(accessToken, dealId, moveId, effectiveStageId);
                movedToCategory = moveId;
                logger.DoLog($"Приём {rec.ID}: сделка {dealId} перенесена в воронку {moveId}",
                  Logger.Types.INFO);
            }

            // A null skip reason signals success. IsNewDeal is true when no deal was found.
            // StageId holds the stage from the record's own flag, while Fields were built with
            // effectiveStageId.
            return (null!, new PreparedDeal
            {
                Rec = rec,
                AccessToken = accessToken,
                Integration = integration,
                Database = database,
                Logger = logger,
                ApiService = apiService,
                MappingService = mappingService,
                SettingsService = settingsService,
                ContactId = contactId,
                DealId = dealId,
                IsNewDeal = dealId <= 0,
                DealCategoryId = dealCategoryId,
                PipelineId = pipelineId,
                StageId = stageId,
                IsPrimaryForDeal = isPrimaryForDeal,
                MovedToCategory = movedToCategory,
                OriginId = originId,
                ReceptionLeadId = receptionLeadId,
                Fields = dealFields,
                ServiceLines = serviceLines,
                ServicesComment = servicesComment,
                ExistingProducts = existingProducts
            });
        }

        // Приём дошёл до заведения: явка вредит сопровождению обращения, но для
        // лида это ценный результат - лид ведётся дальше ради повторного визита.
        private static bool IsArrivedReception(PriteNix.ident.Models.ReceptionRecord rec)
            => rec.Status == PriteNix.ident.Models.ReceptionRecord.Statuses.APPEARED
               || rec.Status == PriteNix.ident.Models.ReceptionRecord.Statuses.WIN;

        // Стадия лида по статусу приёма: своя колонка маппинга для лидов (клиника
        // заводит её под лиды), иначе общий статус лидов из настроек.
        private static string ResolveLeadStage(
            PriteNix.bitrix24.Models.Bitrix24Integration integration,
            PriteNix.ident.Models.ReceptionRecord rec)
        {
            // A lead-specific entry is used only when it is non-blank and not "0", and it is
            // trimmed. Example: status 3 mapped to " NEW " gives "NEW". A missing entry, a blank
            // entry or "0" falls back to LeadStatusId, or to an empty string if that is null.
            if (integration.LeadStageMapping != null
                && integration.LeadStageMapping.TryGetValue((int)rec.Status, out var mappedStageId)
                && !string.IsNullOrWhiteSpace(mappedStageId)
                && mappedStageId.Trim() != "0")
            {
                return mappedStageId.Trim();
            }
            // Entries set to "0" never reach this line from PrepareReceptionLeadAsync, because
            // that method skips them first.
            return integration.LeadStatusId ?? string.Empty;
        }

        /// <summary>
        /// Works like the deal path, but for a lead. claimedLeadIds is shared across one batch and
        /// mutated here, so receptions must be prepared one after another with the same set.
        /// </summary>
        private async Task<(string SkipReason, PreparedLead Prepared)> PrepareReceptionLeadAsync(
            string accessToken,
            PriteNix.bitrix24.Models.Bitrix24Integration integration,
            PriteNix.ident.Models.ReceptionRecord rec,
            PriteNix.ident.Database database,
            Logger logger,
            Bitrix24ApiService apiService,
            Bitrix24MappingService mappingService,
            HashSet<int> claimedLeadIds)
        {
            var originId = $"|{integration.Prefix}-REC-{rec.ID}|";
            // Явка не является условием выгрузки лида: она вредит в обращении,
            // но лид ведётся дальше ради повторного визита.
            if (integration.LeadStageMapping != null
                && integration.LeadStageMapping.TryGetValue((int)rec.Status, out var mappedStageId)
                && !string.IsNullOrWhiteSpace(mappedStageId)
                && mappedStageId.Trim() == "0")
            {
                // Only an explicit "0" disables the lead. A missing or blank entry still exports,
                // with the fallback stage from ResolveLeadStage.
                return (SkipLeadDisabled, null);
            }

            // The contact lookup and the single upsert retry follow the same rules as in the deal
            // path.
            var contactId = await apiService.CheckContactAsync(accessToken, "ORIGIN_ID",
              $"{integration.Prefix}-{rec.PatientID}");
            if (contactId <= 0)
            {
                try
                {
                    var upsertService = new PriteNix.ident.Patient(database, logger);
                    var upsertPatient = upsertService.GetById(rec.PatientID);
                    if (upsertPatient.Id > 0)
                    {
                        await UpsertPatientContactAsync(
                          integration, upsertPatient, apiService, upsertService, logger,
                          accessToken, new SemaphoreSlim(1, 1), CancellationToken.None);
                        contactId = await apiService.CheckContactAsync(accessToken, "ORIGIN_ID",
                          $"{integration.Prefix}-{rec.PatientID}");
                    }
                }
                catch (Exception ex)
                {
                    logger.DoLog($"Приём {rec.ID}: не удалось выгрузить пациента {rec.PatientID}: {ex.Message}",
                      Logger.Types.WARNING);
                }
            }
            if (contactId <= 0)
            {
                logger.DoLog($"Приём {rec.ID}: контакт пациента {rec.PatientID} не найден в Bitrix24 - лид не создан",
                  Logger.Types.INFO);
                return (SkipNoContact, null);
            }

            // The stage is resolved before the lead search because it does not depend on which
            // lead is found.
            var stageId = ResolveLeadStage(integration, rec);

            // Поиск существующего лида сопровождения: маппинг, затем ORIGIN_ID,
            // затем самовосстановление - лид обращения по обращениям пациента,
            // лид приёма без обращения по контакту.
            var leadId = 0;
            // A stored lead id is kept only if LeadExistsAsync confirms it. Otherwise the mapping
            // is removed and the search continues.
            var mappedLeadId = await mappingService.GetReceptionLeadIdAsync(rec.ID);
            if (mappedLeadId.HasValue)
            {
                // Лид удалён в Bitrix24 - маппинг вычищен, далее поиск пойдёт путём восстановления.
                var exists = await apiService.LeadExistsAsync(accessToken, mappedLeadId.Value);
                if (exists)
                {
                    leadId = mappedLeadId.Value;
                }
                else
                {
                    logger.DoLog($"ЛИД УДАЛЁН ИЗ Bitrix24: приём {rec.ID}, лид {mappedLeadId.Value} - пересоздаём",
                      Logger.Types.INFO);
                    await mappingService.DeleteReceptionLeadMappingAsync(rec.ID);
                }
            }
            if (leadId == 0)
            {
                // A positive result is a lead id, and it is saved as the mapping so the next run
                // skips this search.
                var foundInBx = await apiService.CheckLeadAsync(accessToken, originId);
                if (foundInBx > 0)
                {
                    leadId = foundInBx;
                    await mappingService.SaveReceptionLeadMappingAsync(rec.ID, leadId);
                }
            }
            // The patient record is needed for adoption by phone and for the title.
            var patientService = new PriteNix.ident.Patient(database, logger);
            var patientInfo = patientService.GetById(rec.PatientID);
            // Лид, уже взятый другим приёмом этого батча - маппинг сброшен,
            // приём идёт по восстановлению (его лид перехватит приоритет или создастся новый).
            if (leadId > 0 && claimedLeadIds.Contains(leadId))
            {
                // The lead was already claimed by an earlier reception in this batch. Dropping the
                // mapping and resetting leadId sends this reception to adoption, which skips
                // claimed leads, so two receptions never share one lead.
                logger.DoLog($"Приём {rec.ID}: лид {leadId} уже занят другим приёмом " +
                  $"этого батча - маппинг сброшен, лид ищется заново", Logger.Types.INFO);
                await mappingService.DeleteReceptionLeadMappingAsync(rec.ID);
                leadId = 0;
            }
            var adoptedTicketId = 0;
            // If adoption also finds nothing, leadId stays 0 and PreparedLead carries no lead id.
            if (leadId == 0)
            {
                (leadId, adoptedTicketId) = await TryAdoptExistingLeadAsync(
                  accessToken, integration, rec, contactId, patientInfo, database, logger,
                  apiService, mappingService, claimedLeadIds);
                // Every lead this reception ends up with is claimed, whether it was adopted or
                // found through the mapping or the origin, so later receptions in the batch cannot
                // take it.
                if (leadId > 0) claimedLeadIds.Add(leadId);
            }
            else if (leadId > 0)
            {
                claimedLeadIds.Add(leadId);
            }

            // The title follows the same rule as the deal title: name, date, and an optional
            // doctor.
            var patientName = $"{patientInfo.LastName} {patientInfo.FirstName} {patientInfo.MiddleName}".Trim();
            var onDate = rec.ReceptionStartPlan ?? rec.ReceptionStarted ?? rec.DateTimeAdded;
            var doctorName = ResolveDoctorName(rec, database, logger);
            var leadTitle = $"{patientName} {onDate:dd.MM.yyyy HH:mm}";
            if (!string.IsNullOrEmpty(doctorName)) leadTitle += " | " + doctorName;

            // The stage passed to the field builder may be empty when neither a mapping entry nor
            // LeadStatusId is set.
            var fields = await BuildReceptionLeadFieldsAsync(
              integration, rec, leadTitle, contactId, stageId, originId,
              database, logger, apiService);

            // AdoptedTicketId is non-zero only when adoption found a ticket, either through the
            // ticket mapping or through the lead's ORIGIN_ID.
            return (null!, new PreparedLead
            {
                Rec = rec,
                Logger = logger,
                MappingService = mappingService,
                ContactId = contactId,
                LeadId = leadId,
                StageId = stageId,
                OriginId = originId,
                AdoptedTicketId = adoptedTicketId,
                Fields = fields
            });
        }

        // Поздняя привязка лида: ищем существующий лид сопровождения по своим
        // записям ManualTicket (лид обращения по обращениям пациента), по
        // контакту и по телефону пациента. Найденный лид усыновляется -
        // дубль в Bitrix24 не создаётся.
        private async Task<(int LeadId, int TicketId)> TryAdoptExistingLeadAsync(
            string accessToken,
            PriteNix.bitrix24.Models.Bitrix24Integration integration,
            PriteNix.ident.Models.ReceptionRecord rec,
            int contactId,
            PriteNix.ident.Models.PatientRecord patientInfo,
            PriteNix.ident.Database database,
            Logger logger,
            Bitrix24ApiService apiService,
            Bitrix24MappingService mappingService,
            HashSet<int> claimedLeadIds)
        {
            // Candidates keep their source label and any ticket id, so the log can say where the
            // adopted lead came from.
            var candidates = new List<(Bitrix24ApiService.LeadInfo Info, int TicketId, string Source)>();
            var seen = new HashSet<int>();
            // Deduplication is by lead id, and the first source wins. A lead found both by ticket
            // and by contact keeps its ticket id and the ticket label.
            void Add(Bitrix24ApiService.LeadInfo info, int ticketId, string source)
            {
                if (seen.Add(info.Id)) candidates.Add((info, ticketId, source));
            }

            try
            {
                var manualTicket = new PriteNix.ident.ManualTicket(database, logger);
                // Each search has its own try block. A failing source only logs a warning, and the
                // remaining sources still run.
                foreach (var ticketId in manualTicket.GetTicketIdsByPatientId(rec.PatientID, 5))
                {
                    var leadId = await mappingService.GetLeadIdAsync(ticketId);
                    if (!leadId.HasValue) continue;
                    var info = await apiService.GetLeadInfoAsync(accessToken, leadId.Value);
                    if (info != null) Add(info, ticketId, "обращение");
                }
            }
            catch (Exception ex)
            {
                logger.DoLog($"Приём {rec.ID}: поиск лидов обращений не удался: {ex.Message}",
                  Logger.Types.WARNING);
            }

            try
            {
                // Leads found through the contact carry no ticket id. One may be recovered from
                // their ORIGIN_ID below.
                var byContact = await apiService.FindActiveLeadsByContactAsync(accessToken, contactId);
                foreach (var info in byContact) Add(info, 0, "контакт");
            }
            catch (Exception ex)
            {
                logger.DoLog($"Приём {rec.ID}: поиск лидов по контакту не удался: {ex.Message}",
                  Logger.Types.WARNING);
            }

            // Третий критерий: лиды по телефону пациента.
            var phone = string.IsNullOrWhiteSpace(patientInfo.MobilePhone)
              ? patientInfo.Phone : patientInfo.MobilePhone;
            // The mobile phone is preferred, and the plain phone is used when the mobile is blank.
            // With neither, the phone search is skipped.
            if (!string.IsNullOrWhiteSpace(phone))
            {
                try
                {
                    var byPhone = await apiService.FindActiveLeadsByPhoneDetailedAsync(accessToken, phone);
                    foreach (var info in byPhone) Add(info, 0, "телефон");
                }
                catch (Exception ex)
                {
                    logger.DoLog($"Приём {rec.ID}: поиск лидов по телефону не удался: {ex.Message}",
                      Logger.Types.WARNING);
                }
            }

            // Усыновлять можно только лид, который не занят и (если привязка есть) уже
            // относится к этому приёму - иначе дубль, и следующий прогон отвязал бы чужой.
            // JUNK и CONVERTED - выбывшие из воронки лиды: их усыновление создало бы
            // ложные связки между пациентами.
            foreach (var candidate in candidates)
            {
                // Status ids are compared case-insensitively, so "junk" is skipped as well.
                if (string.Equals(candidate.Info.StatusId, "JUNK", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(candidate.Info.StatusId, "CONVERTED", StringComparison.OrdinalIgnoreCase)) continue;
                // Усыновляем только свой лид (контакт совпал) или лид
                // без контакта - чужой контакт значит лид не этого пациента.
                if (candidate.Info.ContactId > 0 && candidate.Info.ContactId != contactId) continue;

                // A lead already mapped to a different reception is left to that reception. A lead
                // mapped to this same reception may be adopted.
                var linkedReceptionId = await mappingService.GetReceptionIdByLeadIdAsync(candidate.Info.Id);
                if (linkedReceptionId.HasValue && linkedReceptionId.Value != rec.ID) continue;
                // Candidates claimed earlier in this batch are skipped, just as in the claim check
                // in PrepareReceptionLeadAsync.
                if (claimedLeadIds.Contains(candidate.Info.Id)) continue;

                var ticketId = candidate.TicketId;
                // A ticket id is recovered from the origin only when the source gave none and a
                // prefix is set.
                if (ticketId <= 0 && !string.IsNullOrEmpty(integration.Prefix))
                {
                    // The prefix is escaped so that its characters match literally. With prefix
                    // CL, the origin "|CL-TICKET-15|" yields ticket 15.
                    var match = System.Text.RegularExpressions.Regex.Match(
                      candidate.Info.OriginId ?? string.Empty,
                      @"\|" + System.Text.RegularExpressions.Regex.Escape(integration.Prefix) + @"-TICKET-(\d+)\|");
                    // If parsing fails, TryParse leaves ticketId at 0, and the lead is adopted
                    // without a ticket.
                    if (match.Success) int.TryParse(match.Groups[1].Value, out ticketId);
                }

                logger.DoLog($"Приём {rec.ID}: усыновляем лид {candidate.Info.Id} ({candidate.Source}" +
                  (ticketId > 0 ? $", обращение {ticketId}" : "") +
                  $", «{candidate.Info.Title}») - дубль не создаётся", Logger.Types.INFO);
                // The first candidate that passes every filter wins. The source order is ticket
                // leads, then contact leads, then phone leads.
                return (candidate.Info.Id, ticketId);
            }

            // (0, 0) means nothing suitable was found.
            return (0, 0);
        }
    }
}
