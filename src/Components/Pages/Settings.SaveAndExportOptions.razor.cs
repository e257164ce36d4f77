/*
 * Settings page handlers that save, test and toggle the CRM integration, branching everywhere on
 * selectedCrmType between AmoCRM and Bitrix24. Pipeline and stage data is loaded from the selected
 * CRM into the shared statuses and reception lists. Edits are collected in component fields and
 * written only when SaveSettings or SaveSqlSettings runs. The two save paths build the full
 * Bitrix24Integration from the same fields, so the SQL block save also writes the current values
 * of every other setting. isLoading, isTestingConnection and the various *Status strings are the
 * state the page shows while these calls run and after they finish.
 */
using Microsoft.AspNetCore.Components;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.bitrix24.Services;
using PriteNix.Models;
using PriteNix.Services;
using PriteNix.ident;

namespace PriteNix.Components.Pages
{
    public partial class Settings : ComponentBase
    {
        // Загрузка стадий сделок Bitrix24
        private async Task LoadBitrixStatuses(int pipelineId)
        {
            // Any failure from the settings or API call lands in the catch, so statusMessage shows
            // the error. If the stage fetch itself fails, statuses keeps its previous contents,
            // because it is replaced only after the fetch returns.
            try
            {
                var integration = await BitrixSettingsService.GetIntegrationAsync();
                // Without a stored integration there is no access token. The method returns
                // silently, leaving statuses untouched and triggering no re-render.
                if (integration == null) return;

                var stages = await Bitrix24ApiService.GetStagesByPipelineAsync(integration.AccessToken, pipelineId);
                // A fresh list replaces the old one rather than being cleared in place, so a list
                // reference held elsewhere still has the previous pipeline's stages.
                statuses = new List<Status>();

                // Stages arrive untyped, so id and name are resolved at runtime on each element.
                foreach (dynamic st in stages)
                {
                    // Each stage has its own try, so one element whose members cannot be read is
                    // skipped and the rest are still added. A null id becomes an empty string,
                    // while a null name stays null.
                    try
                    {
                        statuses.Add(new Status
                        {
                            Id = (string)st.id?.ToString() ?? "",
                            Name = (string)st.name?.ToString()
                        });
                    }
                    catch { }
                }

                // StateHasChanged goes through InvokeAsync because this code resumes after awaits
                // and may not be on the renderer's context.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                statusMessage = $"Ошибка загрузки стадий: {ex.Message}";
                _logger.DoLog($"LoadBitrixStatuses error: {ex.Message}", Logger.Types.INFO);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Flips the sync switch. The inverted value is persisted before the local flag changes, so
        /// if the save throws, syncstate still matches what is stored.
        /// </summary>
        private async Task StartSync()
        {
            if (selectedCrmType == CrmType.AmoCRM)
            {
                // Example: with syncstate false, true is saved and syncstate becomes true. AmoCRM
                // needs no field check, so the method returns here.
                await AmoSettingsService.SaveSyncSettings(!syncstate);
                syncstate = !syncstate;
                return;
            }

            // Bitrix24. При включении проверяем, что все поля созданы.
            await BitrixSettingsService.SaveSyncEnabledAsync(!syncstate);
            syncstate = !syncstate;
            // Switching off needs no field check, so only enabling goes on to the Bitrix24
            // verification.
            if (!syncstate)
                return;

            // The spinner is rendered before the potentially slow field check starts.
            isLoading = true;
            StateHasChanged();
            try
            {
                // res reports Success, FieldsReady and a Message. createFieldsOk follows Success
                // only, while the extra warning depends on FieldsReady.
                var res = await BitrixSettingsService.EnsureFieldsAndGroupsAsync(Bitrix24ApiService, force: true);
                createFieldsOk = res.Success;
                // Example: FieldsReady false with Message "X" shows "X" followed by the note that
                // sync will not start until the fields are ready.
                createFieldsStatus = res.FieldsReady
                    ? res.Message
                    : res.Message + " Пока поля не готовы, синхронизация не запустится.";
                // The portal data is reloaded after the check so the page shows whatever the check
                // created. A throw here is reported under the same field-check error text.
                await ReloadBitrixFromPortalAsync();
            }
            catch (Exception ex)
            {
                // The enabled flag has already been saved, so sync stays switched on in storage
                // even when this check fails; only the status text reflects the failure.
                createFieldsOk = false;
                createFieldsStatus = "Ошибка проверки полей Bitrix24: " + ex.Message;
                _logger.DoLog("StartSync: проверка полей не удалась: " + ex.Message, Logger.Types.INFO);
            }
            finally
            {
                // Runs on success and on failure, so the spinner is always cleared and the page
                // re-rendered.
                isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Resets sync state through the service for the selected CRM. resetStatus holds either the
        /// success mark or the exception message.
        /// </summary>
        private async Task ResetSync()
        {
            isLoading = true;
            try
            {
                if (selectedCrmType == CrmType.AmoCRM)
                {
                    await AmoSettingsService.ResetSyncAsync();
                }
                else
                {
                    await BitrixSettingsService.ResetSyncAsync();
                }
                resetStatus = "✅ Сброшено";
            }
            catch (Exception ex) { resetStatus = ex.Message; }
            isLoading = false;
        }

        /// <summary>
        /// Admin credentials are saved first for both CRMs, so if that call throws, no CRM settings
        /// are written.
        /// </summary>
        private async Task SaveSettings()
        {
            isLoading = true;
            try
            {
                await AdministrationService.SaveAdminCredentialsAsync(adminlogin, adminpassword);

                if (selectedCrmType == CrmType.AmoCRM)
                {
                    // int.Parse on each selected status id throws on any non-numeric id, which
                    // aborts the save into the catch. AmoCRM ids are filled from numeric Ids in
                    // LoadStatuses.
                    await AmoSettingsService.SaveUserSettingsAsync(minimalPrice, selectedPipelineId, selectedStatusIds.Select(x => int.Parse(x)).ToList(), tag,
                        exportTreatmentPlans, exportReceptions, ReceptionSyncStart, TreatmentPlansSyncStart, adminlogin, adminpassword);
                    // "не выгружать" (0) and unset stages are left out of the stored mapping.
                    await AmoSettingsService.SaveReceptionSettingsAsync(receptionPipelineId, receptionStatusMapping
                        .Where(x => int.TryParse(x.Value, out var id) && id > 0).ToDictionary(x => x.Key, x => int.Parse(x.Value)));
                }
                else
                    await BitrixSettingsService.SaveUserSettingsAsync(new Bitrix24Integration
                    {
                        ConnectionString = ConnectionString,
                        MinimalPrice = minimalPrice,
                        SelectedPipelineId = selectedPipelineId,
                        // Стадии Bitrix24 - строковые STATUS_ID; в список номеров попадают только числовые.
                        SelectedStatusIds = selectedStatusIds.Where(x => int.TryParse(x, out _)).Select(x => int.Parse(x)).ToList(),
                        Tag = tag,
                        Prefix = prefix,
                        CloudToken = bitrixCloudToken,
                        ExportTreatmentPlans = exportTreatmentPlans,
                        ExportReceptions = exportReceptions,
                        TreatmentStartSync = TreatmentPlansSyncStart,
                        ReceptionStartSync = ReceptionSyncStart,
                        GenderFieldCode = genderFieldId,
                        BirthDateFieldCode = birthDateFieldId,
                        VisitsFieldCode = visitsFieldId,
                        AgentFieldCode = agentFieldId,
                        PaidAmountFieldCode = paidAmountFieldId,
                        DoctorFieldCode = doctorFieldId,
                        SupervisorFieldCode = supervisorFieldId,
                        ReceptionDoctorFieldCode = receptionDoctorFieldId,
                        CardNumberFieldCode = cardNumberFieldId,
                        CommentAdditionalFieldId = commentAdditionalFieldId,
                        SMSReceiveFieldCode = SMSReceiveFieldCode,
                        InfoSourceFieldCode = infoSourceFieldId,
                        FirstConsultationFieldCode = firstConsultationFieldId,
                        FirstTreatFieldCode = firstTreatFieldId,
                        BranchFieldCode = branchFieldId,
                        ReceptionPipelineId = receptionPipelineId,
                        ReceptionSinglePipeline = receptionSinglePipeline,
                        ReceptionPrimaryPipelineId = receptionPipelineId,
                        ReceptionRepeatPipelineId = repeatReceptionPipelineId,
                        ReceptionStatusMapping = receptionStatusMapping,
                        ReceptionPrimaryAssignedUserId = receptionPrimaryAssignedUserId,
                        ReceptionRepeatAssignedUserId = receptionRepeatAssignedUserId,
                        ContactAssignedUserId = contactAssignedUserId,
                        ReceptionStatusMappingPrimary = primaryStatusMapping,
                        ReceptionStatusMappingRepeat = repeatStatusMapping,
                        PrimaryReceptionMode = primaryReceptionMode,
                        LeadStageMapping = leadStageMapping,
                        TerminalStageIds = terminalStageIds,
                        DealObserversEnabled = dealObserversEnabled,
                        CancelTag = cancelTag,
                        TransferTag = transferTag,
                        ReceptionTimelineActivity = receptionTimelineActivity,
                        ExportManualTickets = exportManualTickets,
                        LeadStatusId = leadStatusId,
                        LeadSourceId = leadSourceId,
                        ReceptionLeadSourceId = receptionLeadSourceId,
                        TicketSelectedGroupIds = ticketSelectedGroupIds,
                        LeadStartSync = LeadSyncStart,
                        LeadAssignedUserId = leadAssignedUserId,
                        ReUploadReceptions = reUploadReceptions,
                        ReUploadReceptionsFrom = ReUploadReceptionsFrom
                    });


                // Reached only if every save call above completed without throwing.
                saveStatus = "✅ Сохранено";

                // The re-upload note is added only for Bitrix24, because the AmoCRM branch never
                // passes reUploadReceptions to its service.
                if (reUploadReceptions && selectedCrmType == CrmType.Bitrix24)
                {
                    saveStatus += " · Перевыгрузка приёмов запланирована - выполнится на ближайшем цикле синхронизации (до 5 минут), переключатель снимется автоматически.";
                }
            }
            catch (Exception ex) { saveStatus = ex.Message; }
            isLoading = false;
        }

        /// <summary>
        /// Tests the connection by actually opening it. An invalid connection string, a network
        /// error or a failed login all end in the catch, with the exception text shown and
        /// isConnectionValid false.
        /// </summary>
        private async Task TestConnection()
        {
            isTestingConnection = true;
            try
            {
                // The using declaration disposes the connection when the try block ends, so the
                // test never keeps an open connection.
                using var connection = new Microsoft.Data.SqlClient.SqlConnection(ConnectionString);
                await connection.OpenAsync();
                connectionStatus = "✅ OK";
                isConnectionValid = true;
            }
            catch (Exception ex) { connectionStatus = ex.Message; isConnectionValid = false; }
            isTestingConnection = false;
        }

        /// <summary>
        /// Saves the SQL block. For AmoCRM that is the connection string plus field mapping. For
        /// Bitrix24 it is the connection string, then the whole user settings object, then the list
        /// values.
        /// </summary>
        private async Task SaveSqlSettings()
        {
            isLoading = true;
            if (selectedCrmType == CrmType.AmoCRM)
            {
                try
                {
                    // Admin credentials are written first here too, ahead of the connection
                    // string.
                    await AdministrationService.SaveAdminCredentialsAsync(adminlogin, adminpassword);
                    await AmoSettingsService.SaveSqlConnectionStringAsync(ConnectionString);

                    // The paid-amount field code is passed only when exportPaidAmount is on;
                    // otherwise null is sent in its place.
                    await AmoSettingsService.SaveFieldMappingAsync(
                        genderFieldId, birthDateFieldId, visitsFieldId,
                        exportPaidAmount ? paidAmountFieldId : null,
                        logLevel, ConnectionString, doctorFieldId, receptionDoctorFieldId);

                    sqlSaveStatus = "✅ Сохранено";
                }
                catch (Exception ex) { sqlSaveStatus = ex.Message; }
            }
            else
            {
                // The Bitrix24 branch has no catch of its own, so its success message is set only
                // if all three calls finish.
                await AdministrationService.SaveAdminCredentialsAsync(adminlogin, adminpassword);
                await BitrixSettingsService.SaveSqlConnectionStringAsync(ConnectionString);

                // Mirrors the object built in SaveSettings, with the same page fields mapped onto
                // the integration, so saving this block rewrites the other settings with their
                // current values.
                await BitrixSettingsService.SaveUserSettingsAsync(new Bitrix24Integration
                {
                    MinimalPrice = minimalPrice,
                    SelectedPipelineId = selectedPipelineId,
                    SelectedStatusIds = selectedStatusIds.Where(x => int.TryParse(x, out _)).Select(x => int.Parse(x)).ToList(),
                    Tag = tag,
                    Prefix = prefix,
                    ExportTreatmentPlans = exportTreatmentPlans,
                    ExportReceptions = exportReceptions,
                    TreatmentStartSync = TreatmentPlansSyncStart,
                    ReceptionStartSync = ReceptionSyncStart,
                    ReUploadReceptions = reUploadReceptions,
                    ReUploadReceptionsFrom = ReUploadReceptionsFrom,
                    GenderFieldCode = genderFieldId,
                    BirthDateFieldCode = birthDateFieldId,
                    VisitsFieldCode = visitsFieldId,
                    PaidAmountFieldCode = paidAmountFieldId,
                    DoctorFieldCode = doctorFieldId,
                    ReceptionDoctorFieldCode = receptionDoctorFieldId,
                    CardNumberFieldCode = cardNumberFieldId,
                    InfoSourceFieldCode = infoSourceFieldId,
                    FirstConsultationFieldCode = firstConsultationFieldId,
                    FirstTreatFieldCode = firstTreatFieldId,
                    BranchFieldCode = branchFieldId,
                    SupervisorFieldCode = supervisorFieldId,
                    AdditionalCommentFieldCode = commentAdditionalFieldId,
                    ReceptionPipelineId = receptionPipelineId,
                    ReceptionSinglePipeline = receptionSinglePipeline,
                    ReceptionPrimaryPipelineId = receptionPipelineId,
                    ReceptionRepeatPipelineId = repeatReceptionPipelineId,
                    ReceptionStatusMapping = receptionStatusMapping,
                    ReceptionPrimaryAssignedUserId = receptionPrimaryAssignedUserId,
                    ReceptionRepeatAssignedUserId = receptionRepeatAssignedUserId,
                    ContactAssignedUserId = contactAssignedUserId,
                    ReceptionStatusMappingPrimary = primaryStatusMapping,
                    ReceptionStatusMappingRepeat = repeatStatusMapping,
                    PrimaryReceptionMode = primaryReceptionMode,
                    LeadStageMapping = leadStageMapping,
                    ReceptionLeadSourceId = receptionLeadSourceId,
                    DealObserversEnabled = dealObserversEnabled,
                    CancelTag = cancelTag,
                    TransferTag = transferTag,
                    TerminalStageIds = terminalStageIds,
                    ReceptionTimelineActivity = receptionTimelineActivity,
                    // Остальные настройки сохраняются как есть - сохранение блока SQL их не сбрасывает.
                    AgentFieldCode = agentFieldId,
                    SMSReceiveFieldCode = SMSReceiveFieldCode,
                    ExportManualTickets = exportManualTickets,
                    LeadStatusId = leadStatusId,
                    LeadSourceId = leadSourceId,
                    TicketSelectedGroupIds = ticketSelectedGroupIds,
                    LeadStartSync = LeadSyncStart,
                    LeadAssignedUserId = leadAssignedUserId
                });
                sqlSaveStatus = "✅ Сохранено";
                // Runs after the connection string is saved because it reads ConnectionString to
                // query branches. It catches its own errors, so a failure here does not change
                // sqlSaveStatus.
                await FillEnumerationLists();
            }

            isLoading = false;
        }

        /// <summary>
        /// Заливает значения списков в пользовательские поля Bitrix24: пол и филиалы.
        /// </summary>
        private async Task FillEnumerationLists()
        {
            // All errors are logged and swallowed, so callers never see a failure from this
            // method.
            try
            {
                var integration = await BitrixSettingsService.GetIntegrationAsync();
                // The access token comes from the stored integration; with none stored, nothing is
                // sent.
                if (integration == null) return;

                // The gender list is fixed: two name/code pairs with codes M and F.
                var genderValues = new List<(string Name, string Code)>
                {
                    ("Мужской", "M"),
                    ("Женский", "F")
                };

                var branchValues = new List<(string Name, string Code)>();
                // The branch query has its own try, so if the database is unreachable branchValues
                // stays empty and the gender values are still sent.
                try
                {
                    var branchDb = new PriteNix.ident.Database(ConnectionString, _logger);
                    var branchModel = new PriteNix.ident.Branch(branchDb, _logger);
                    // Branches with ID 0 or below or a blank name are skipped, and each code is
                    // "BR" plus the ID. Example: branch ID 3 named "Центр" becomes ("Центр",
                    // "BR3").
                    branchValues = branchModel.GetBranches().Branches
                        .Where(b => b.ID > 0 && !string.IsNullOrWhiteSpace(b.Name))
                        .Select(b => ((string)b.Name, $"BR{b.ID}"))
                        .ToList();
                }
                catch (Exception bex) { _logger.DoLog("Не удалось получить список филиалов для заливки: " + bex.Message, Logger.Types.INFO); }

                // The third list argument is passed as null.
                await Bitrix24ApiService.SyncEnumerationListsAsync(
                    integration.AccessToken, integration,
                    genderValues, branchValues, null);

                // Reached only when the sync call returns without throwing; a failed sync leaves
                // the cache as it was.
                Bitrix24ApiService.InvalidateEnumerationCache();
            }
            catch (Exception ex)
            {
                _logger.DoLog("Ошибка заливки значений списков: " + ex.Message, Logger.Types.INFO);
            }
        }

        /// <summary>
        /// The choice is persisted through AmoSettingsService for both CRM types. Pipelines,
        /// statuses, custom fields and staff mapping rows are emptied so nothing from the previous
        /// CRM stays on screen while the new CRM's data loads.
        /// </summary>
        private async Task OnCrmTypeChanged()
        {
            await AmoSettingsService.SaveSelectedCrmTypeAsync(selectedCrmType);
            pipelines.Clear();
            statuses.Clear();
            customFields = new();
            leadCustomFields = new();
            staffMappingRows = new();

            if (selectedCrmType == CrmType.AmoCRM)
                await LoadAmoCrmData();
            else
                // Битрикс24 тут.
                await ReloadBitrixFromPortalAsync();
        }

        /// <summary>
        /// Loads AmoCRM stages for a pipeline and converts numeric ids to strings, so they share
        /// the Status shape with Bitrix24 stages. There is no local catch, so any exception reaches
        /// the caller.
        /// </summary>
        private async Task LoadStatuses(int pipelineId)
        {
            var integration = await AmoSettingsService.GetIntegrationAsync();
            var token = await AmoSettingsService.GetValidAccessTokenAsync(AmoApiService);
            var statusList = await AmoApiService.GetStatusesAsync(integration.AccountId, token, pipelineId);
            statuses = statusList.Select(s => new Status { Id = s.Id.ToString(), Name = s.Name }).ToList();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// An empty selection is ignored, so selectedStatusIds keeps its previous values and this
        /// handler can never clear the selection completely.
        /// </summary>
        private void OnStatusesChanged(ChangeEventArgs e)
        {
            var values = GetSelectedValues(e);
            if (values.Count == 0)
                return;
            selectedStatusIds = values;
        }

        /// <summary>
        /// Values that are not integers are ignored.
        /// </summary>
        private async Task OnPipelineChangedAfter(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out var newId))
                return;
            // AmoCRM needs a positive id, while Bitrix24 also accepts 0. Example: "0" is accepted
            // for Bitrix24 but ignored for AmoCRM.
            var isValid = selectedCrmType == CrmType.AmoCRM ? newId > 0 : newId >= 0;
            if (!isValid)
                return;
            selectedPipelineId = newId;
            // Selected stage ids belong to the old pipeline, so they are cleared before the new
            // pipeline's stages are loaded.
            selectedStatusIds.Clear();

            if (selectedCrmType == CrmType.AmoCRM)
            {
                await LoadStatuses(selectedPipelineId);
            }
            else
            {
                // Битрикс24
                _logger.DoLog($"OnPipelineChangedAfter: Loading Bitrix stages for pipeline {selectedPipelineId}", Logger.Types.INFO);
                await LoadBitrixStatuses(selectedPipelineId);
            }
        }

        /// <summary>
        /// The cast assumes the event value is a bool.
        /// </summary>
        private async Task OnExportTreatmentPlansChanged(ChangeEventArgs e)
        {
            exportTreatmentPlans = (bool)e.Value;
            // Stages reload only when enabling and the pipeline id is above 0 for both CRMs.
            // Unlike the pipeline-change handler, Bitrix24 pipeline 0 does not trigger a reload
            // here.
            if (exportTreatmentPlans && selectedPipelineId > 0)
            {
                if (selectedCrmType == CrmType.AmoCRM)
                {
                    await LoadStatuses(selectedPipelineId);
                }
                else
                {
                    await LoadBitrixStatuses(selectedPipelineId);
                }
            }
            await InvokeAsync(StateHasChanged);
        }

        private void OnReceptionTimelineActivityChanged(ChangeEventArgs e)
        {
            receptionTimelineActivity = (bool)e.Value;
        }

        private async Task OnExportReceptionsChanged(ChangeEventArgs e)
        {
            exportReceptions = (bool)e.Value;
            // The same per-CRM threshold applies: above 0 for AmoCRM and 0 or above for Bitrix24.
            // For Bitrix24, null is passed as the second argument, which is the primary-pipeline
            // call form used elsewhere in this class.
            if (exportReceptions && (selectedCrmType == CrmType.AmoCRM ? receptionPipelineId > 0 : receptionPipelineId >= 0))
            {
                // Нужны статусы и для AmoCRM, и для Bitrix24.
                if (selectedCrmType == CrmType.AmoCRM)
                    await LoadReceptionStatuses(receptionPipelineId);
                else
                    await LoadBitrixReceptionStatuses(receptionPipelineId, null);
            }
            await InvokeAsync(StateHasChanged);
        }

        private void OnReUploadReceptionsChanged(ChangeEventArgs e)
        {
            // Только сбор значения: перевыгрузка выполняется на ближайшем цикле синхронизации после сохранения настроек.
            reUploadReceptions = (bool)e.Value;
        }

        // Переключатель "одна воронка / отдельно" для первичных и повторных приёмов.
        private async Task OnReceptionSinglePipelineChanged(ChangeEventArgs e)
        {
            // The flag is stored here and persisted only by a later save.
            receptionSinglePipeline = (bool)e.Value;
            _logger.DoLog("Разделение воронок сделок: " + (receptionSinglePipeline ? "одна воронка" : "первичные и повторные отдельно"), Logger.Types.INFO);

            // Both the primary and repeat pipelines reload through the Bitrix24 loader, with no
            // check of the CRM type. The primary call passes null, the repeat call passes
            // repeatReceptionStatuses, and each call runs only for ids 0 or above.
            if (receptionPipelineId >= 0)
                await LoadBitrixReceptionStatuses(receptionPipelineId, null);
            if (repeatReceptionPipelineId >= 0)
                await LoadBitrixReceptionStatuses(repeatReceptionPipelineId, repeatReceptionStatuses);
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnReceptionPipelineChangedAfter(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out var newId))
                return;
            // Mappings are cleared only when the id actually changes, so reselecting the same
            // pipeline keeps them. primaryStatusMapping is cleared only in Bitrix24 mode.
            if (newId != receptionPipelineId)
            {
                // смена воронки - старые статусы чужой воронки теряют смысл: сбрасываем, чтобы не сохранить
                // в маппинг несуществующие ID стадий.
                receptionStatusMapping.Clear();
                if (selectedCrmType == CrmType.Bitrix24)
                    primaryStatusMapping.Clear();
                receptionStatuses = new List<Status>();
            }
            // The id is stored even when it fails the load threshold below. Stages load only for
            // ids above 0 in AmoCRM or 0 and above in Bitrix24.
            receptionPipelineId = newId;
            _logger.DoLog($"Воронка для приёмов изменена: receptionPipelineId={receptionPipelineId}", Logger.Types.INFO);
            if (selectedCrmType == CrmType.AmoCRM)
            {
                if (newId > 0)
                    await LoadReceptionStatuses(receptionPipelineId);
            }
            else if (newId >= 0) // >= 0 потому что Bitrix24 поддерживает pipeline 0
            {
                await LoadBitrixReceptionStatuses(receptionPipelineId, null);
            }
            await InvokeAsync(StateHasChanged);
        }
    }
}
