/*
 * Pushes one clinic reception into Bitrix24 as a deal: the stage is resolved first, the patient's
 * contact is found or uploaded, the pipeline is chosen, and the deal is found through the stored
 * reception-to-deal mapping or else its ORIGIN identifier. The existing deal is then updated, and
 * moved to another pipeline when the reception's primary flag no longer matches it, or a new deal
 * is created. Both paths then write the services list into the deal's "Дела" section and convert
 * related leads. The timeline helper tries a service activity first and falls back to a plain
 * note, with a 10-minute pause in the shared _timelineActivityRetryAfter field after a failure.
 * FinalizeReceptionDealAsync runs the same after-write steps for an already prepared deal and also
 * attaches product rows; deal IDs touched in the run go into _syncedDealIdsInCurrentRun.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PriteNix.Models;
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using PriteNix.ident.Models;

namespace PriteNix.bitrix24.Services
{
    /// <summary>
    /// Сервис синхронизации данных в Битрикс24.
    /// Выполняется как фоновая служба.
    /// </summary>
    public partial class Bitrix24SyncService : BackgroundService
    {

        /// <summary>
        /// Создаёт или обновляет сделку приёма. Возвращает статус для итоговых счётчиков:
        /// created / updated / skipped_stage / skipped_no_contact.
        /// </summary>
        private async Task<string> CreateOrUpdateReceptionDealAsync(string accessToken, Bitrix24Integration integration,
            ReceptionRecord rec, Database database, Logger logger, Bitrix24ApiService apiService,
            Bitrix24MappingService mappingService, Bitrix24SettingsService settingsService)
        {
            // Both an empty stage and "0" mean the reception's status has no stage mapped, so the
            // reception is skipped before any portal call is made.
            string stageId = ResolveReceptionStage(integration, rec);
            if (string.IsNullOrEmpty(stageId) || stageId == "0")
            {
                logger.DoLog($"Приём {rec.ID}: статус {rec.Status} не сопоставлен со стадией " +
                    $"({(rec.IsPrimaryReception ? "маппинг воронки первичных" : "маппинг воронки повторных")}) - пропускаем",
                    Logger.Types.INFO);
                return SkipStageNotMapped;
            }

            // The contact is looked up by ORIGIN_ID built from the integration prefix and the
            // patient ID; for example, prefix "A" and patient 15 give "A-15". A result of zero or
            // less means no contact was found.
            int contactId = await apiService.CheckContactAsync(accessToken, "ORIGIN_ID", $"{integration.Prefix}-{rec.PatientID}");
            if (contactId <= 0)
            {
                // A missing contact is repaired inline: the patient is read from the local
                // database and uploaded, then the lookup is repeated. Any exception is only
                // logged, so control falls through to the no-contact check below instead of ending
                // the sync.
                try
                {
                    var patientSource = new Patient(database, logger);
                    var pRecord = patientSource.GetById(rec.PatientID);
                    // A non-positive Id is treated as the patient not existing in the database, so
                    // no upload is attempted.
                    if (pRecord.Id > 0)
                    {
                        // The semaphore is created only for this call and the token cannot be
                        // cancelled, so this upload runs on its own, outside any shared
                        // coordination.
                        await UpsertPatientContactAsync(integration, pRecord,
                            apiService, patientSource, logger, accessToken, new SemaphoreSlim(1, 1),
                            System.Threading.CancellationToken.None);
                        contactId = await apiService.CheckContactAsync(accessToken, "ORIGIN_ID", $"{integration.Prefix}-{rec.PatientID}");
                    }
                }
                catch (Exception ex)
                {
                    logger.DoLog($"Приём {rec.ID}: не удалось выгрузить пациента {rec.PatientID}: {ex.Message}",
                        Logger.Types.WARNING);
                }
            }

            // The contact is still missing after the upload attempt, so the reception is counted
            // as skipped_no_contact and no deal is written.
            if (contactId <= 0)
            {
                logger.DoLog($"Приём {rec.ID}: контакт пациента {rec.PatientID} не найден в Bitrix24 - пропускаем",
                    Logger.Types.INFO);
                return SkipNoContact;
            }

            // Воронка по признаку первичности приёма; если воронка не выбрана - приём пропускается
            int pipelineId = integration.ReceptionPipelineFor(rec.IsPrimaryReception);
            // A negative pipeline ID means no pipeline was chosen for this kind of reception. It
            // returns the same status as an unmapped stage, so both are counted together.
            if (pipelineId < 0)
            {
                logger.DoLog(rec.IsPrimaryReception
                    ? $"Приём {rec.ID}: воронка для первичных пациентов не выбрана - пропускаем"
                    : $"Приём {rec.ID}: воронка для повторных пациентов не выбрана - пропускаем",
                    Logger.Types.INFO);
                return SkipStageNotMapped;
            }

            // This starts as the target pipeline and is set to null below when no move is needed
            // or when the deal's current pipeline is not recognised. It only matters for existing
            // deals.
            int? movePipelineId = pipelineId;

            // Идентификация сделки приёма: по сохранённой связке, затем по идентификатору приёма в ORIGIN
            string originId = $"|{integration.Prefix}-REC-{rec.ID}|";
            // The ORIGIN value is wrapped in pipes; for example, prefix "A" and reception 42 give
            // "|A-REC-42|". While dealId stays 0, no deal exists and the create branch runs.
            int dealId = 0;
            int? dealCategoryId = null;
            // The stored mapping is tried first. If the portal no longer returns that deal, the
            // mapping is dropped and dealId stays 0, so the ORIGIN search below runs instead.
            int? mappedDealId = await mappingService.GetReceptionDealIdAsync(rec.ID);
            if (mappedDealId.HasValue)
            {
                var dealInfo = await apiService.GetDealInfoAsync(accessToken, mappedDealId.Value);
                if (dealInfo != null)
                {
                    dealId = dealInfo.Value.DealId;
                    dealCategoryId = dealInfo.Value.CategoryId;
                }
                else
                {
                    // Сделка удалена пользователем - связка устарела, создадим заново
                    logger.DoLog($"СДЕЛКА УДАЛЕНА ИЗ Bitrix24: приём {rec.ID}, сделка {mappedDealId.Value} - пересоздаём",
                        Logger.Types.INFO);
                    await mappingService.DeleteReceptionMappingAsync(rec.ID);
                }
            }
            // The ORIGIN search runs only when there was no mapping or it was stale. A deal found
            // this way gets its mapping saved again, so later runs take the mapping path.
            if (dealId == 0)
            {
                var existingDeal = await apiService.FindDealByOriginAsync(accessToken, originId);
                if (existingDeal != null)
                {
                    dealId = existingDeal.Value.DealId;
                    dealCategoryId = existingDeal.Value.CategoryId;
                    // Сделка нашлась по идентификатору приёма, но связка могла быть потеряна - восстанавливаем
                    await mappingService.SaveReceptionMappingAsync(rec.ID, dealId, rec.IsPrimaryReception);
                }
            }

            // Признак воронки сделки: совпадает с выбранной воронкой первичных или повторных -> true/false;
            // не распознана -> null (стадия и воронка не обновляются)
            bool isPrimaryForDeal = rec.IsPrimaryReception;
            string effectiveStageId = stageId;
            int? movedToCategory = null;
            // For an existing deal there are three cases: its pipeline disagrees with the
            // reception flag (move it), agrees (no move), or is not one of the configured
            // pipelines (leave both stage and pipeline alone).
            if (dealId > 0)
            {
                // A category that could not be read, or one that matches neither configured
                // pipeline, yields null and falls into the third case.
                bool? dealIsPrimary = dealCategoryId.HasValue ? DealIsPrimaryPipeline(integration, dealCategoryId.Value) : null;
                // On a mismatch the stage is resolved again for the target pipeline and
                // movePipelineId keeps its value, so the move step below runs.
                if (dealIsPrimary.HasValue && dealIsPrimary.Value != rec.IsPrimaryReception)
                {
                    // Первичность пациента изменилась - перенос в воронку, соответствующую признаку приёма
                    isPrimaryForDeal = rec.IsPrimaryReception;
                    effectiveStageId = ResolveReceptionStage(integration, rec, isPrimaryForDeal);
                    logger.DoLog($"Приём {rec.ID}: сделка {dealId} в воронке {dealCategoryId?.ToString() ?? "?"} " +
                        $"не соответствует признаку приёма ({(rec.IsPrimaryReception ? "первичный" : "повторный")}) - готовим перенос",
                        Logger.Types.INFO);
                }
                else if (dealIsPrimary.HasValue)
                {
                    // The deal already sits in the right pipeline, so the move is cancelled and
                    // the stage resolved at the top is used as it is.
                    isPrimaryForDeal = dealIsPrimary.Value;
                    movePipelineId = null;
                }
                else
                {
                    // Воронка не распознана (сделка из воронки, не выбранной для синхронизации) -
                    // стадию не обновляем, чтобы не сломать её воронку
                    effectiveStageId = string.Empty;
                    movePipelineId = null;
                    logger.DoLog($"Приём {rec.ID}: воронка сделки {dealId} не распознана " +
                        $"(CATEGORY_ID={dealCategoryId?.ToString() ?? "не прочитана"}) - стадия и воронка не обновляются",
                        Logger.Types.WARNING);
                }
            }

            // Формирование имени сделки: ФИО | дата и время | ФИО врача
            var patient = new Patient(database, logger);
            // The patient is read again here to build the title and, for new deals, to find lead
            // phones. Trim removes only outer spaces, so an empty middle name leaves no trailing
            // blank.
            var patientInfo = patient.GetById(rec.PatientID);
            string patientFullName = $"{patientInfo.LastName} {patientInfo.FirstName} {patientInfo.MiddleName}".Trim();
            // The date comes from the planned start if set, else the actual start, else the time
            // the record was added.
            var receptionDate = rec.ReceptionStartPlan ?? rec.ReceptionStarted ?? rec.DateTimeAdded;

            // Формирование наименования врача
            string doctorName = ResolveDoctorName(rec, database, logger);

            // The title is the full name followed by the date in dd.MM.yyyy HH:mm form. " | " and
            // the doctor's name are appended only when a doctor name was resolved.
            string dealTitle = $"{patientFullName} {receptionDate:dd.MM.yyyy HH:mm}";
            if (!string.IsNullOrEmpty(doctorName))
            {
                dealTitle = $"{dealTitle} | {doctorName}";
            }

            // Поля сделки для создания / обновления
            var dealFields = await BuildDealFieldsAsync(integration, rec, dealTitle, contactId, effectiveStageId,
                originId, database, logger, apiService, pipelineId, isPrimaryForDeal);

            // Состав записи на приём для отображения в разделе "Дела"
            var serviceLines = BuildServiceLines(rec);
            // An empty comment means there is nothing to show; the timeline step is then skipped
            // and still counted as successful in the logs.
            string servicesComment = BuildServicesComment(rec, serviceLines);

            // Диагностика: какие поля и значения уходят в Bitrix24
            LogDealFieldsOnce(integration, rec, dealFields);

            if (dealId > 0)
            {
                // Приём уже синхронизирован - обновляем сделку
                // Поле CATEGORY_ID не обновляем (перенос воронки - отдельный шаг ниже); ответственный (ASSIGNED_BY_ID)
                // назначен при создании и в список полей обновления не входит
                dealFields.Remove("CATEGORY_ID");
                // On update the pipeline is changed only through the separate move call, and the
                // responsible user is kept as set at creation, so both keys are taken out of the
                // shared field set.
                dealFields.Remove("ASSIGNED_BY_ID");
                // The move runs only for a non-negative target that differs from the deal's
                // current category. It carries the new stage and is issued before the field
                // update.
                if (movePipelineId.HasValue && movePipelineId.Value >= 0 && movePipelineId.Value != dealCategoryId)
                {
                    await apiService.MoveDealCategoryAsync(accessToken, dealId, movePipelineId.Value, effectiveStageId);
                    movedToCategory = movePipelineId.Value;
                    logger.DoLog($"Приём {rec.ID}: сделка {dealId} перенесена из воронки {dealCategoryId?.ToString() ?? "?"} " +
                        $"в {movePipelineId.Value} - первичность приёма изменилась ({(rec.IsPrimaryReception ? "первичный" : "повторный")})",
                        Logger.Types.INFO);
                }
                // With no stage for the target pipeline, STAGE_ID is removed, so the update keeps
                // the deal's current stage instead of writing an invalid one.
                if (string.IsNullOrEmpty(effectiveStageId) || effectiveStageId == "0")
                {
                    // Стадия для целевой воронки не сопоставлена - не обновляем стадию, чтобы не сломать воронку
                    dealFields.Remove("STAGE_ID");
                    logger.DoLog($"Приём {rec.ID}: стадия для целевой воронки (CATEGORY_ID={dealCategoryId?.ToString() ?? "?"}, первичный={isPrimaryForDeal}) " +
                        $"не сопоставлена - стадия не обновлялась", Logger.Types.INFO);
                }

                await apiService.UpdateDealAsync(accessToken, dealId, dealFields);
                // The deal ID goes into the per-run set shared by the class once the update call
                // has returned.
                _syncedDealIdsInCurrentRun.Add(dealId);

                // Контроль переноса: портал может не применить перенос сделки в другую воронку
                if (movedToCategory.HasValue)
                {
                    // The deal is read back after a move to confirm it took effect. A mismatch is
                    // only logged, with no retry, and the method still reports "updated".
                    var actualDeal = await apiService.GetDealInfoAsync(accessToken, dealId);
                    if (actualDeal != null && actualDeal.Value.CategoryId != movedToCategory.Value)
                    {
                        logger.DoLog($"Приём {rec.ID}: ВНИМАНИЕ - перенос сделки {dealId} в воронку {movedToCategory.Value} " +
                            $"портал НЕ применил, сделка осталась в воронке {actualDeal.Value.CategoryId}",
                            Logger.Types.WARNING);
                    }
                }

                // Состав записи на приём в разделе "Дела"
                bool dealTimelineUpdated = string.IsNullOrEmpty(servicesComment) ||
                    await AddServicesToTimelineAsync(accessToken, integration, rec, dealId, serviceLines, servicesComment,
                        apiService, mappingService, logger);
                // The log shows the stage that was written, or a note that it was kept, depending
                // on whether STAGE_ID survived the removals above.
                string stageNote = dealFields.ContainsKey("STAGE_ID") ? effectiveStageId : "не обновлялась";
                string categoryNote = dealCategoryId?.ToString() ?? "?";
                if (movedToCategory.HasValue)
                {
                    // The log appends the target category to the original one, for example "3 >
                    // 5".
                    categoryNote += $" > {movedToCategory.Value} (crm.item.update)";
                }
                logger.DoLog($"Сделка обновлена: ID={dealId}, приём {rec.ID}, " +
                    $"стадия={stageNote}, воронка {categoryNote}{(dealTimelineUpdated ? "" : " (запись таймлайна не добавлена)")}",
                    Logger.Types.INFO);

                // Повторная страховка конверсии лида приёма в сделку (например, если признак первичности изменился)
                if (integration.PrimaryReceptionMode == PrimaryReceptionMode.LeadAndDeal)
                {
                    // In LeadAndDeal mode a still-mapped reception lead is set to CONVERTED. The
                    // lead mapping is deleted only after that call succeeds, so a failure leaves
                    // the mapping in place for the next sync to try again.
                    int? mappedLeadId = await mappingService.GetReceptionLeadIdAsync(rec.ID);
                    if (mappedLeadId.HasValue)
                    {
                        try
                        {
                            var convData = new Dictionary<string, object> { ["STATUS_ID"] = "CONVERTED" };
                            await apiService.UpdateLeadAsync(accessToken, mappedLeadId.Value, convData);
                            await mappingService.DeleteReceptionLeadMappingAsync(rec.ID);
                            logger.DoLog($"Лид приёма {mappedLeadId.Value} переведён в CONVERTED " +
                                $"(сделка {dealId}, приём {rec.ID})", Logger.Types.INFO);
                        }
                        catch (Exception ex)
                        {
                            logger.DoLog($"Ошибка конвертации лида приёма {rec.ID} " +
                                $"(лид {mappedLeadId.Value}): {ex.Message}", Logger.Types.WARNING);
                        }
                    }
                }

                // The returned string feeds the caller's result counters.
                return "updated";
            }
            else
            {
                // Привязка создаваемой сделки к лиду приёма через PARENT_ID
                int? parentLeadId = null;
                // A new deal in LeadAndDeal mode is linked to the reception's lead through
                // PARENT_ID, but only for a positive mapped lead ID.
                if (integration.PrimaryReceptionMode == PrimaryReceptionMode.LeadAndDeal)
                {
                    int? mappedLeadId = await mappingService.GetReceptionLeadIdAsync(rec.ID);
                    if (mappedLeadId.HasValue && mappedLeadId.Value > 0)
                    {
                        dealFields["PARENT_ID"] = mappedLeadId.Value;
                        parentLeadId = mappedLeadId.Value;
                    }
                }

                // Создаётся новая сделка + сохранение связки приём -> сделка
                int newDealId = await apiService.CreateDealAsync(accessToken, dealFields);
                // The mapping is saved right after creation. If CreateDealAsync throws, nothing is
                // saved, and a later run can still find a created deal through its ORIGIN value.
                await mappingService.SaveReceptionMappingAsync(rec.ID, newDealId, rec.IsPrimaryReception);

                // Страховка конверсии лида приёма: лид переводится в статус CONVERTED
                if (parentLeadId.HasValue)
                {
                    try
                    {
                        var convData = new Dictionary<string, object> { ["STATUS_ID"] = "CONVERTED" };
                        await apiService.UpdateLeadAsync(accessToken, parentLeadId.Value, convData);
                        await mappingService.DeleteReceptionLeadMappingAsync(rec.ID);
                        logger.DoLog($"Лид приёма {parentLeadId.Value} переведён в CONVERTED " +
                            $"(сделка {newDealId}, приём {rec.ID})", Logger.Types.INFO);
                    }
                    catch (Exception ex)
                    {
                        logger.DoLog($"Ошибка конвертации лида приёма {rec.ID} " +
                            $"(лид {parentLeadId.Value}): {ex.Message}", Logger.Types.WARNING);
                    }
                }

                // === Конвертация исходных лидов в сделку ===
                if (rec.IsPrimaryReception && pipelineId == integration.ReceptionPrimaryPipelineId)
                {
                    try
                    {
                        // Поиск лидов по телефону пациента
                        string phone = patientInfo.MobilePhone;
                        // The mobile phone is preferred, and the other phone is used when the
                        // mobile one is blank or whitespace.
                        if (string.IsNullOrWhiteSpace(phone)) phone = patientInfo.Phone;
                        var leadIds = await apiService.FindActiveLeadsByPhoneAsync(accessToken, phone);
                        // The try block wraps the whole loop, so one failing portal call stops the
                        // rest of the leads and logs a single warning.
                        foreach (var lid in leadIds)
                        {
                            // Страховка: не конвертируем лид, привязанный к другому контакту
                            int leadContactId = await apiService.GetLeadContactIdAsync(accessToken, lid);
                            // A lead already tied to another contact is left alone. A lead with no
                            // contact (zero or less) is converted and also attached to this
                            // patient's contact.
                            if (leadContactId > 0 && leadContactId != contactId)
                            {
                                logger.DoLog($"Лид {lid} уже привязан к другому контакту ({leadContactId}) - пропускаем",
                                    Logger.Types.INFO);
                                continue;
                            }

                            var convData = new Dictionary<string, object>
                            {
                                ["STATUS_ID"] = "CONVERTED"
                            };
                            if (leadContactId <= 0)
                            {
                                convData["CONTACT_ID"] = contactId;
                            }

                            await apiService.UpdateLeadAsync(accessToken, lid, convData);
                            logger.DoLog($"Лид {lid} переведён в CONVERTED (сделка {newDealId})", Logger.Types.INFO);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.DoLog($"Ошибка конвертации лидов: " + ex.Message, Logger.Types.WARNING);
                    }
                }

                // Врач приёма - наблюдатель сделки
                await TrySetDoctorObserverAsync(accessToken, apiService, integration, rec, newDealId, settingsService, logger);

                // Состав записи на приём в разделе "Дела" (при включённом переключателе - служебная запись таймлайна)
                bool dealTimelineUpdated = string.IsNullOrEmpty(servicesComment) ||
                    await AddServicesToTimelineAsync(accessToken, integration, rec, newDealId, serviceLines, servicesComment,
                        apiService, mappingService, logger);
                // For a new deal the logged stage is the one resolved at the start, since
                // effectiveStageId changes only for existing deals.
                logger.DoLog($"Сделка создана: ID={newDealId}, приём {rec.ID}, пациент {rec.PatientID}, " +
                    $"стадия={stageId}, воронка={pipelineId} ({(rec.IsPrimaryReception ? "первичный" : "повторный")})" +
                    $"{(dealTimelineUpdated ? "" : " (запись таймлайна не добавлена)")}",
                    Logger.Types.INFO);

                return "created";
            }
        }

        /// <summary>
        /// Состав записи на приём для отображения в разделе "Дела".
        /// </summary>
        private async Task<bool> AddServicesToTimelineAsync(string accessToken, Bitrix24Integration integration, ReceptionRecord rec, int dealId,
            IReadOnlyList<ReceptionServiceLine> serviceLines, string servicesComment, Bitrix24ApiService apiService, Bitrix24MappingService mappingService, Logger logger)
        {
            // The activity path runs only when the integration enables it and the shared retry
            // time has passed. After a failure, every call for the next 10 minutes goes straight
            // to plain notes.
            if (integration.ReceptionTimelineActivity && DateTime.Now >= _timelineActivityRetryAfter)
            {
                try
                {
                    // Подготовка оформления служебных записей таймлайна на портале
                    await apiService.EnsureTimelineBrandAsync(accessToken);

                    // An activity already stored for the reception is updated in place, so
                    // repeated syncs do not add duplicate entries.
                    int? existingActivityId = await mappingService.GetReceptionActivityIdAsync(rec.ID);
                    if (existingActivityId.HasValue)
                    {
                        var updateResult = await apiService.UpdateReceptionActivityAsync(accessToken, existingActivityId.Value, serviceLines);
                        // Updated means done. NotFound drops the stored ID and falls through to
                        // create a new activity. Any other result returns false and falls back to
                        // nothing, which keeps the existing entry from being duplicated.
                        switch (updateResult)
                        {
                            case Bitrix24ApiService.ActivityUpdateResult.Updated:
                                return true;
                            // Запись не найдена на портале - создаём заново
                            case Bitrix24ApiService.ActivityUpdateResult.NotFound:
                                await mappingService.DeleteReceptionActivityIdAsync(rec.ID);
                                break;
                            // Запись существует, но обновить не удалось - существующую запись не дублируем
                            default:
                                return false;
                        }
                    }

                    // A new activity is created on the deal and its ID is stored, so the next sync
                    // updates it instead of adding another.
                    int newActivityId = await apiService.AddReceptionActivityAsync(accessToken, dealId, serviceLines);
                    await mappingService.SaveReceptionActivityIdAsync(rec.ID, newActivityId);
                    return true;
                }
                catch (Exception ex)
                {
                    // Служебные записи таймлайна недоступны - переходим на обычные комментарии;
                    // повторная попытка не ранее чем через 10 минут
                    _timelineActivityRetryAfter = DateTime.Now.AddMinutes(10);
                    logger.DoLog($"ВНИМАНИЕ: служебные записи таймлайна недоступны на портале ({ex.Message})." +
                        $" Переходим на обычные комментарии, повторим попытку через 10 минут.", Logger.Types.INFO);
                }
            }

            // This is reached when activities are turned off, paused, failed with an exception, or
            // the stored activity was not found.
            return await AddOrUpdateNoteToDealAsync(accessToken, rec, dealId, servicesComment, apiService, mappingService, logger);
        }

        /// <summary>
        /// Добавление или обновление комментария со списком услуг в раздел "Дела" сделки.
        /// </summary>
        private async Task<bool> AddOrUpdateNoteToDealAsync(string accessToken, ReceptionRecord rec, int dealId,
            string servicesComment, Bitrix24ApiService apiService, Bitrix24MappingService mappingService, Logger logger)
        {
            // A stored comment is updated first. If the update fails, a new note is added below.
            int? existingCommentId = await mappingService.GetReceptionCommentIdAsync(rec.ID);
            if (existingCommentId.HasValue)
            {
                bool updated = await apiService.UpdateNoteToDealAsync(accessToken, existingCommentId.Value, servicesComment);
                if (updated)
                {
                    return true;
                }
                // Комментарий мог быть удалён пользователем - связка устарела, создадим заново
                await mappingService.DeleteReceptionActivityIdAsync(rec.ID);
            }

            int newCommentId = await apiService.AddNoteToDealAsync(accessToken, dealId, servicesComment);
            // The new comment ID is stored only when positive, and the return value tells whether
            // a note now exists.
            if (newCommentId > 0)
            {
                await mappingService.SaveReceptionCommentIdAsync(rec.ID, newCommentId);
            }

            return newCommentId > 0;
        }

        /// <summary>
        /// Наименование врача: для приёма ReceptionRecord.Doctor содержит ID сотрудника (DOCTORID),
        /// в сделке и в комментарии отображаем наименование (ФИО) вместо ID.
        /// </summary>
        private string ResolveDoctorName(ReceptionRecord rec, Database database, Logger logger)
        {
            // A null or whitespace doctor value yields an empty name, so no " | doctor" part is
            // added to the title.
            string raw = rec.Doctor?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            // This value is compared without regard to case and is treated as no doctor.
            if (raw.Equals("Не определено", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Only a positive integer is looked up as a staff ID. For example, "17" becomes that
            // employee's full name, while "0", "-3" or any text is returned as it is.
            if (int.TryParse(raw, out int staffId) && staffId > 0)
            {
                try
                {
                    var staff = new Staff(database, logger);
                    string fullName = staff.GetStaffFullName(staffId)?.Trim();
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        return fullName;
                    }
                }
                catch (Exception ex)
                {
                    // A failed lookup is logged, and the raw ID text is returned as the name.
                    logger.DoLog($"Не удалось получить ФИО врача (ID {staffId}) для приёма {rec.ID}: {ex.Message}",
                        Logger.Types.INFO);
                }
            }

            // Значение не числовое или сотрудник не найден - отдаём как есть
            return raw;
        }

        /// <summary>
        /// Конечный этап сделки приёма: связка приём -> сделка, наблюдатель, таймлайн, страховочная
        /// конверсия лида, привязка товарных строк.
        /// </summary>
        private async Task FinalizeReceptionDealAsync(PreparedDeal p, int dealId, bool isNew)
        {
            // Everything prepared earlier is unpacked from the PreparedDeal, so this method makes
            // no decisions about stage or pipeline itself.
            var rec = p.Rec;
            var logger = p.Logger;
            var apiService = p.ApiService;
            var mappingService = p.MappingService;
            var integration = p.Integration;
            string accessToken = p.AccessToken;
            var settingsService = p.SettingsService;

            // For a new deal the mapping is saved before the observer and timeline steps, so a
            // later failure in them still leaves the reception linked to the deal.
            if (isNew)
            {
                await mappingService.SaveReceptionMappingAsync(rec.ID, dealId, rec.IsPrimaryReception);

                // Врач приёма - наблюдатель сделки
                await TrySetDoctorObserverAsync(accessToken, apiService, integration, rec, dealId, settingsService, logger);

                // Состав записи на приём в разделе "Дела" (при включённом переключателе - служебная запись таймлайна)
                bool dealTimelineUpdated = string.IsNullOrEmpty(p.ServicesComment) ||
                    await AddServicesToTimelineAsync(accessToken, integration, rec, dealId, p.ServiceLines, p.ServicesComment,
                        apiService, mappingService, logger);
                logger.DoLog($"Сделка создана: ID={dealId}, приём {rec.ID}, пациент {rec.PatientID}, " +
                    $"стадия={p.StageId}, воронка={p.PipelineId} ({(rec.IsPrimaryReception ? "первичный" : "повторный")})" +
                    $"{(dealTimelineUpdated ? "" : " (запись таймлайна не добавлена)")}",
                    Logger.Types.INFO);
            }
            else
            {
                // After a pipeline move the deal is read back, and only a warning is written if
                // the portal kept the old category.
                if (p.MovedToCategory.HasValue)
                {
                    // Контроль переноса: портал может не применить перенос сделки в другую воронку
                    var actualDeal = await apiService.GetDealInfoAsync(accessToken, dealId);
                    if (actualDeal != null && actualDeal.Value.CategoryId != p.MovedToCategory.Value)
                    {
                        logger.DoLog($"Приём {rec.ID}: ВНИМАНИЕ - перенос сделки {dealId} в воронку {p.MovedToCategory.Value} " +
                            $"портал НЕ применил, сделка осталась в воронке {actualDeal.Value.CategoryId}",
                            Logger.Types.WARNING);
                    }
                }

                // Состав записи на приём в разделе "Дела"
                bool dealTimelineUpdated = string.IsNullOrEmpty(p.ServicesComment) ||
                    await AddServicesToTimelineAsync(accessToken, integration, rec, dealId, p.ServiceLines, p.ServicesComment,
                        apiService, mappingService, logger);
                // The logged stage depends on whether STAGE_ID was kept in the prepared field set.
                string stageNote = p.Fields.ContainsKey("STAGE_ID") ? p.StageId : "не обновлялась";
                string categoryNote = p.DealCategoryId?.ToString() ?? "?";
                if (p.MovedToCategory.HasValue)
                {
                    categoryNote += $" > {p.MovedToCategory.Value} (crm.item.update)";
                }
                logger.DoLog($"Сделка обновлена: ID={dealId}, приём {rec.ID}, " +
                    $"стадия={stageNote}, воронка {categoryNote}{(dealTimelineUpdated ? "" : " (запись таймлайна не добавлена)")}",
                    Logger.Types.INFO);

                // Existing deals are added to the per-run set; new deals are not added here.
                _syncedDealIdsInCurrentRun.Add(dealId);
            }

            // Страховка конверсии лида приёма в сделку
            if (integration.PrimaryReceptionMode == PrimaryReceptionMode.LeadAndDeal && p.ReceptionLeadId > 0)
            {
                try
                {
                    var convData = new Dictionary<string, object> { ["STATUS_ID"] = "CONVERTED" };
                    await apiService.UpdateLeadAsync(accessToken, p.ReceptionLeadId, convData);
                    await mappingService.DeleteReceptionLeadMappingAsync(rec.ID);
                    logger.DoLog($"Лид приёма {p.ReceptionLeadId} переведён в CONVERTED " +
                        $"(сделка {dealId}, приём {rec.ID})", Logger.Types.INFO);
                }
                catch (Exception ex)
                {
                    logger.DoLog($"Ошибка конвертации лида приёма {rec.ID} " +
                        $"(лид {p.ReceptionLeadId}): {ex.Message}", Logger.Types.WARNING);
                }
            }

            // Товарные строки услуг приёма в сделке - при включённом переключателе в настройках выгрузки
            // каталога (у новой сделки - после создания, у существующей - после обновления)
            if (integration.CatalogSyncEnabled && integration.CatalogSectionId >= 0)
            {
                // Product rows are attached only when catalog sync is enabled and a section is
                // chosen. Any error here is logged without affecting the deal already written.
                try
                {
                    // Services are grouped by ID, and IDs of zero or less are dropped. For
                    // example, two lines of service 7 with counts 1 and 2 and totals 100 and 200
                    // give count 3 and unit price 100; a total count of 0 gives price 0.
                    var serviceItems = p.Rec.Services?
                        .Where(s => s.ID > 0)
                        .GroupBy(s => s.ID)
                        .Select(g =>
                        {
                            int count = g.Sum(s => s.Count);
                            decimal sum = g.Sum(s => s.TotalPrice);
                            decimal unitPrice = count > 0 ? sum / count : 0m;
                            return (healId: g.Key, count, unitPrice);
                        })
                        .ToList();

                    // A null service list gives a null result, and it is logged the same way as an
                    // empty one.
                    if (serviceItems != null && serviceItems.Count > 0)
                    {
                        // Услуги без сохранённой связки с товаром ищутся в каталоге портала;
                        // найденные связки сохраняются
                        if (integration.CatalogIblockId > 0)
                        {
                            // Services with no known product are searched in the catalog by XML ID
                            // prefix-serviceId, for example "A-7". Hits are added to
                            // p.ExistingProducts for the row call below and collected here so they
                            // can be saved together.
                            var resolved = new Dictionary<int, int>();
                            foreach (var item in serviceItems)
                            {
                                if (!p.ExistingProducts.ContainsKey(item.healId))
                                {
                                    try
                                    {
                                        int found = await apiService.FindCatalogServiceIdByXmlIdAsync(
                                            accessToken, integration.CatalogIblockId,
                                            $"{integration.Prefix}-{item.healId}");
                                        if (found > 0)
                                        {
                                            p.ExistingProducts[item.healId] = found;
                                            resolved[item.healId] = found;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed search for one service is logged, and the loop
                                        // moves on to the next service.
                                        logger.DoLog($"Приём {rec.ID}: поиск товара услуги {item.healId} " +
                                            $"на портале не удался: {ex.Message}", Logger.Types.WARNING);
                                    }
                                }
                            }
                            if (resolved.Count > 0)
                            {
                                // Only newly found product links are saved, in a single call.
                                await p.MappingService.SaveProductMappingsAsync(resolved);
                            }
                        }

                        // The returned count can be lower than the number of services, as the log
                        // shows when some services had no product.
                        int linked = await apiService.SetDealProductRowsAsync(accessToken, dealId, serviceItems,
                            p.ExistingProducts);
                        logger.DoLog($"Товарные строки сделки {dealId}: привязано {linked} из {serviceItems.Count} услуг",
                            Logger.Types.INFO);
                    }
                    else
                    {
                        logger.DoLog($"Товарные строки сделки {dealId}: нет услуг для привязки", Logger.Types.INFO);
                    }
                }
                catch (Exception ex)
                {
                    logger.DoLog($"ОШИБКА привязки товарных строк к сделке {dealId}: {ex.Message}", Logger.Types.WARNING);
                }
            }
        }
    }
}
