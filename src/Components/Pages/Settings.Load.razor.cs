/*
 * Builds the settings page state when it opens, branching on the selected CRM type (AmoCRM or
 * Bitrix24). OnInitializedAsync reads that type first, loads stored settings, and fetches AmoCRM
 * pipelines when AmoCRM is selected. It then splits the stored SQL connection string into server,
 * port, instance, database and credential fields. For Bitrix24 it ends by reloading the stored
 * integration and portal metadata through ReloadBitrixFromPortalAsync. Busy flags such as
 * isPageLoading, isReloadingPortal, isTestingBitrix and isWidgetBusy wrap the asynchronous work,
 * and the widget and connection actions refresh fields from storage after a successful call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.bitrix24.Services;
using PriteNix.Models;
using PriteNix.Services;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;


namespace PriteNix.Components.Pages
{
    public partial class Settings
    {
        /// <summary>
        /// The order matters. selectedCrmType must be set before LoadSettings, which branches on
        /// it. LoadSettings must run before LoadAmoCrmData, which reads selectedPipelineId and
        /// receptionPipelineId from the loaded settings.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            isPageLoading = true;
            selectedCrmType = await AmoSettingsService.GetSelectedCrmTypeAsync();
            await LoadSettings();
            // The string stays empty when the CRM type is neither AmoCRM nor Bitrix24, which
            // leaves isConnectionValid false.
            string connectionString = "";

            if (selectedCrmType == CrmType.AmoCRM)
            {
                await LoadAmoCrmData();
                connectionString = await AmoSettingsService.GetSqlConnectionStringAsync();
            }

            if (selectedCrmType == CrmType.Bitrix24)
            {
                connectionString = await BitrixSettingsService.GetSqlConnectionStringAsync();
            }

            if (!string.IsNullOrEmpty(connectionString))
            {
                // The builder parses the keywords of the stored string, so the page fields show
                // the same values the string holds.
                var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);

                DatabaseName = builder.InitialCatalog;
                UserId = builder.UserID;
                Password = builder.Password;
                TrustServerCertificate = builder.TrustServerCertificate;

                // Обработка порта
                string dataSource = builder.DataSource;
                var portMatch = System.Text.RegularExpressions.Regex.Match(dataSource, @",(\d+)$");
                string serverPart = dataSource;
                if (portMatch.Success)
                {
                    serverPart = dataSource.Substring(0, portMatch.Index);
                    // TryParse fails on digit runs too large for an int, so those also fall back
                    // to 1433.
                    if (int.TryParse(portMatch.Groups[1].Value, out int port))
                        Port = port;
                    else
                        Port = 1433;
                }
                else
                {
                    Port = 1433;
                }

                // IP и инстанс
                if (serverPart.Contains('\\'))
                {
                    var parts = serverPart.Split('\\', 2);
                    ServerIp = parts[0];
                    InstanceName = parts[1];
                }
                else
                {
                    ServerIp = serverPart;
                    InstanceName = "";
                }

                // This flag only records that a non-empty connection string was stored. No
                // connection to the server is attempted here.
                isConnectionValid = true;
            }
            else
            {
                isConnectionValid = false;
            }

            // The portal reload runs after the connection fields are filled. It raises and clears
            // its own isReloadingPortal flag and redraws the page itself.
            if (selectedCrmType == CrmType.Bitrix24)
            {
                await ReloadBitrixFromPortalAsync();
            }

            isPageLoading = false;
            // InvokeAsync runs the redraw on the component's renderer context after the awaited
            // calls above.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Admin credentials are read for every CRM type. Any type other than AmoCRM takes the
        /// Bitrix24 branch.
        /// </summary>
        private async Task LoadSettings()
        {
            (adminlogin, adminpassword) = await AdministrationService.GetAdminCredentialsAsync();
            
            if (selectedCrmType == CrmType.AmoCRM)
            {
                // The settings tuple has ten elements. The last two are discarded here.
                var (minPrice, pipelineId, statusIds, tagValue, exportPlans, exportRecept, treatSync, receptSync, _, _) = await AmoSettingsService.GetUserSettingsAsync();

                minimalPrice = minPrice;
                selectedPipelineId = pipelineId;
                // Status ids are held as strings in selectedStatusIds. For example, 142 becomes
                // "142".
                selectedStatusIds = statusIds.Select(x => x.ToString()).ToList();
                tag = tagValue;

                exportTreatmentPlans = exportPlans;
                exportReceptions = exportRecept;
                TreatmentPlansSyncStart = treatSync;
                ReceptionSyncStart = receptSync;

                var (receptPipelineId, receptMapping) = await AmoSettingsService.GetReceptionSettingsAsync();
                receptionPipelineId = receptPipelineId;
                // Mapping values are converted with ToString while keeping their keys, so
                // receptionStatusMapping holds string values.
                receptionStatusMapping = receptMapping.ToDictionary(x => x.Key, x => x.Value.ToString());

                syncstate = await AmoSettingsService.GetSyncSettings();
            }
            else
            {
                var integration = await BitrixSettingsService.GetIntegrationAsync();
                // With no stored integration, every field keeps its current value.
                if (integration != null)
                {
                    minimalPrice = integration.MinimalPrice;
                    selectedPipelineId = integration.SelectedPipelineId;
                    selectedStatusIds = (integration.SelectedStatusIds ?? new List<int>()).Select(x => x.ToString()).ToList();
                    tag = integration.Tag;
                    prefix = integration.Prefix ?? "";
                    exportTreatmentPlans = integration.ExportTreatmentPlans;
                    exportReceptions = integration.ExportReceptions;
                    bitrixCloudToken = integration.CloudToken;
                    syncstate = integration.SyncEnabled;

                    bitrixCloudToken = integration.CloudToken;
                    syncstate = integration.SyncEnabled;
                    bitrixUserFieldCodes = integration.UserFieldCodes;
                    LoadIdentFieldRows();
                    // ToList gives the page its own list, so edits on the page don't change the
                    // integration's lists. A null list becomes empty.
                    selectedRecommendationCustoms = (integration.RecommendationToReceptionCustoms ?? new List<int>()).ToList();
                    selectedNoteCustoms = (integration.NoteToReceptionCustoms ?? new List<int>()).ToList();
                }
            }
        }

        /// <summary>
        /// Returns quietly, leaving pipelines unchanged, when there is no integration, no account
        /// id or no valid token. Any exception is shown through statusMessage instead of being
        /// rethrown.
        /// </summary>
        private async Task LoadAmoCrmData()
        {
            try
            {
                var integration = await AmoSettingsService.GetIntegrationAsync();
                if (integration == null || string.IsNullOrEmpty(integration.AccountId))
                    return;

                // The domain is built from the account id. For example, account "clinic" gives
                // "clinic.amocrm.ru".
                amoCrmDomain = $"{integration.AccountId}.amocrm.ru";

                // The API service is passed in so the settings service can obtain a valid token
                // through it.
                var token = await AmoSettingsService.GetValidAccessTokenAsync(AmoApiService);
                if (string.IsNullOrEmpty(token))
                    return;

                var pipelines = await AmoApiService.GetPipelinesAsync(integration.AccountId, token);
                this.pipelines = pipelines.Select(p => new Pipeline
                {
                    Id = p.Id,
                    Name = p.Name
                }).ToList();

                // Only ids above zero trigger a status load. Zero or negative ids leave the status
                // lists untouched.
                if (selectedPipelineId > 0)
                    await LoadStatuses(selectedPipelineId);

                if (receptionPipelineId > 0)
                    await LoadReceptionStatuses(receptionPipelineId);
            }
            catch (Exception ex)
            {
                statusMessage = ex.Message;
            }
        }

        /// <summary>
        /// The stored integration counts as valid only when both AccessToken and WebhookUrl are
        /// non-empty. Otherwise only isBitrixValid is cleared and every other field keeps its
        /// value.
        /// </summary>
        private async Task LoadBitrixFromStorage()
        {
           
            var integration = await BitrixSettingsService.GetIntegrationAsync();
            if (integration != null && !string.IsNullOrEmpty(integration.AccessToken) && !string.IsNullOrEmpty(integration.WebhookUrl))
            {
                isBitrixValid = true;
                bitrixWebhook = integration.WebhookUrl;
                // ConnectionToken is preferred, then CloudToken, then an empty string.
                bitrixCloudToken = integration.ConnectionToken ?? integration.CloudToken ?? "";
                minimalPrice = integration.MinimalPrice;
                selectedPipelineId = integration.SelectedPipelineId;
                selectedStatusIds = (integration.SelectedStatusIds ?? new List<int>()).Select(x => x.ToString()).ToList();
                tag = integration.Tag;
                exportTreatmentPlans = integration.ExportTreatmentPlans;
                exportReceptions = integration.ExportReceptions;
                TreatmentPlansSyncStart = integration.TreatmentStartSync;
                ReceptionSyncStart = integration.ReceptionStartSync;

                var (reUpload, reUploadFrom) = await BitrixSettingsService.GetReUploadReceptionsSettingsAsync();
                reUploadReceptions = reUpload;
                // This falls back to ReceptionSyncStart, so it must come after ReceptionSyncStart
                // is assigned above.
                ReUploadReceptionsFrom = reUploadFrom ?? ReceptionSyncStart;
                genderFieldId = integration.GenderFieldCode ?? "";
                birthDateFieldId = integration.BirthDateFieldCode ?? "";
                visitsFieldId = integration.VisitsFieldCode ?? "";
                cardNumberFieldId = integration.CardNumberFieldCode ?? "";
                agentFieldId = integration.AgentFieldCode ?? "";
                supervisorFieldId = integration.SupervisorFieldCode ?? "";
                SMSReceiveFieldCode = integration.SMSReceiveFieldCode ?? "";
                paidAmountFieldId = integration.PaidAmountFieldCode ?? "";
                doctorFieldId = integration.DoctorFieldCode ?? "";
                receptionDoctorFieldId = integration.ReceptionDoctorFieldCode ?? "";

                // The primary reception pipeline id wins when it is non-zero. Otherwise
                // ReceptionPipelineId is used.
                receptionPipelineId = integration.ReceptionPrimaryPipelineId != 0
                    ? integration.ReceptionPrimaryPipelineId
                    : integration.ReceptionPipelineId;
                receptionSinglePipeline = integration.ReceptionSinglePipeline;
                repeatReceptionPipelineId = integration.ReceptionRepeatPipelineId;
                receptionPrimaryAssignedUserId = integration.ReceptionPrimaryAssignedUserId;
                receptionRepeatAssignedUserId = integration.ReceptionRepeatAssignedUserId;
                contactAssignedUserId = integration.ContactAssignedUserId;
                receptionTimelineActivity = integration.ReceptionTimelineActivity;
                dealObserversEnabled = integration.DealObserversEnabled;
                defaultObserverUserId = integration.DefaultObserverUserId;
                cancelTag = integration.CancelTag;
                transferTag = integration.TransferTag;
                // Drops blank ids and the literal "System.String[]", which is the text a string
                // array's ToString produces, so such stored entries never reach the stage list.
                terminalStageIds = (integration.TerminalStageIds ?? new List<string>())
                    .Where(id => !string.IsNullOrWhiteSpace(id) &&
                        !string.Equals(id.Trim(), "System.String[]", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Staff mapping rows are reset to empty on every load.
                staffMappingRows = new List<StaffMappingRow>();
                receptionStatusMapping = integration.ReceptionStatusMapping ?? new Dictionary<int, string>();
                exportManualTickets = integration.ExportManualTickets;
                leadStatusId = integration.LeadStatusId ?? "";
                leadSourceId = integration.LeadSourceId ?? "";
                receptionLeadSourceId = integration.ReceptionLeadSourceId ?? "";
                ticketSelectedGroupIds = integration.TicketSelectedGroupIds ?? new List<int>();
                leadAssignedUserId = integration.LeadAssignedUserId;
                // DateTime.MinValue, or anything not later than it, counts as unset and is
                // replaced by the current local time.
                LeadSyncStart = integration.LeadStartSync > DateTime.MinValue ? integration.LeadStartSync : DateTime.Now;
                primaryStatusMapping = integration.ReceptionStatusMappingPrimary ?? new Dictionary<int, string>();
                repeatStatusMapping = integration.ReceptionStatusMappingRepeat ?? new Dictionary<int, string>();
                primaryReceptionMode = integration.PrimaryReceptionMode;
                leadStageMapping = integration.LeadStageMapping ?? new Dictionary<int, string>();
                // Emptied here and refilled by ReloadBitrixFromPortalAsync when it loads the
                // repeat pipeline's statuses.
                repeatReceptionStatuses = new List<Status>();
                // Runs after receptionStatusMapping and the primary and repeat mappings are
                // assigned above.
                InitializeReceptionStatusMapping();
                genderFieldId = integration.GenderFieldCode ?? "";
                birthDateFieldId = integration.BirthDateFieldCode ?? "";
                visitsFieldId = integration.VisitsFieldCode ?? "";
                paidAmountFieldId = integration.PaidAmountFieldCode ?? "";
                doctorFieldId = integration.DoctorFieldCode ?? "";
                receptionDoctorFieldId = integration.ReceptionDoctorFieldCode ?? "";
                cardNumberFieldId = integration.CardNumberFieldCode ?? "";
                commentAdditionalFieldId = integration.CommentAdditionalFieldId ?? "";
                infoSourceFieldId = integration.InfoSourceFieldCode ?? "";
                firstConsultationFieldId = integration.FirstConsultationFieldCode ?? "";
                firstTreatFieldId = integration.FirstTreatFieldCode ?? "";
                branchFieldId = integration.BranchFieldCode ?? "";

                // When no widget settings are stored, both tabs default to enabled, the title
                // defaults to "Пациент IDENT", and widgetRegisteredAt becomes null.
                widgetDealTab = integration.Widget?.DealTabEnabled ?? true;
                widgetContactTab = integration.Widget?.ContactTabEnabled ?? true;
                widgetTabTitle = integration.Widget?.TabTitle ?? "Пациент IDENT";
                widgetHandlerBaseUrl = integration.Widget?.HandlerBaseUrl ?? "";
                widgetRegisteredAt = integration.Widget?.RegisteredAt;
                syncstate = integration.SyncEnabled;
            }
            else
            {
                isBitrixValid = false;
            }
        }

        /// <summary>
        /// Подтягивает ключ портала и метаданные с Bitrix24 без ручного ввода.
        /// </summary>
        private async Task ReloadBitrixFromPortalAsync()
        {
            // The synchronous StateHasChanged shows the busy state before the first await.
            isReloadingPortal = true;
            StateHasChanged();
            try
            {
                await LoadBitrixFromStorage();
                // isBitrixValid comes from LoadBitrixFromStorage just above. The early return
                // still passes through finally, which clears the busy flag.
                if (!isBitrixValid)
                {
                    bitrixReloadNote = "Bitrix24 не подключён: укажите Cloud Token и нажмите «Проверить подключение».";
                    return;
                }

                bitrixReloadNote = "";
                await LoadBitrixPipelines();
                // Unlike the AmoCRM path, which requires an id above zero, an id of 0 also loads
                // statuses here.
                if (selectedPipelineId >= 0)
                    await LoadBitrixStatuses(selectedPipelineId);
                if (receptionPipelineId >= 0)
                    await LoadBitrixReceptionStatuses(receptionPipelineId);

                await LoadBitrixLeadStatuses();
                await LoadBitrixLeadSources();
                await LoadTicketContactGroups();
                await LoadLeadFieldStates();
                await LoadReceptionLeadFieldStates();

                // The repeat pipeline's statuses go into repeatReceptionStatuses, which
                // LoadBitrixFromStorage has just emptied.
                if (repeatReceptionPipelineId >= 0)
                    await LoadBitrixReceptionStatuses(repeatReceptionPipelineId, repeatReceptionStatuses);

                await LoadAllBitrixStagesAsync();

                // A failure reading deal fields does not stop the reload. It marks the mapping as
                // failed, records the message and still builds the field rows.
                try
                {
                    dealCustomFields = await LoadDealCustomFieldsAsync();
                }
                catch (Exception crmEx)
                {
                    dealMappingOk = false;
                    dealMappingStatus = "Не удалось прочитать поля сделок: " + crmEx.Message;
                    BuildDealFieldRows();
                }

                // A failure here is only logged, and loading continues with portal users.
                try
                {
                    await LoadMedicalCardCustomsAsync();
                }
                catch (Exception ex)
                {
                    _logger.DoLog("ReloadBitrixFromPortalAsync: медицинские кастомы не загружены: " + ex.Message);
                }

                await LoadPortalUsersAsync();
            }
            catch (Exception ex)
            {
                bitrixReloadNote = "Не удалось обновить данные с портала: " + ex.Message;
                _logger.DoLog("ReloadBitrixFromPortalAsync: " + ex.Message);
            }
            finally
            {
                isReloadingPortal = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Uses the configured base URL when one is set, otherwise the app's own base URI.
        /// Surrounding whitespace and all trailing slashes are removed, so exactly one slash comes
        /// before "b24/widget".
        /// </summary>
        private string widgetHandlerUrl =>
            (string.IsNullOrWhiteSpace(widgetHandlerBaseUrl)
                ? Navigation.BaseUri.TrimEnd('/')
                : widgetHandlerBaseUrl!.Trim().TrimEnd('/'))
            + "/b24/widget";

        private async Task RegisterWidgetTab()
        {
            isWidgetBusy = true;
            widgetStatus = "";
            try
            {
                // Both the configured base URL and the app's base URI are passed, together with
                // the tab choices and the title.
                var (ok, message) = await BitrixPlacementService.RegisterAsync(
                    widgetHandlerBaseUrl, Navigation.BaseUri, widgetDealTab, widgetContactTab, widgetTabTitle);
                widgetStatus = message;
                widgetStatusOk = ok;
                if (ok)
                {
                    // Settings are stored only when the portal accepted the registration.
                    // registered: true marks the registration time.
                    await BitrixSettingsService.SaveWidgetSettingsAsync(new BitrixWidgetSettings
                    {
                        DealTabEnabled = widgetDealTab,
                        ContactTabEnabled = widgetContactTab,
                        TabTitle = widgetTabTitle,
                        HandlerBaseUrl = widgetHandlerBaseUrl
                    }, registered: true);
                    // Reloading from storage refreshes widgetRegisteredAt and the other widget
                    // fields from the saved record.
                    await LoadBitrixFromStorage();
                }
            }
            catch (Exception ex)
            {
                _logger.DoLog("Ошибка регистрации вкладки карточки пациента: " + ex.Message);
                widgetStatus = "Ошибка регистрации: " + ex.Message;
                widgetStatusOk = false;
            }
            finally
            {
                isWidgetBusy = false;
            }
        }

        /// <summary>
        /// Mirrors RegisterWidgetTab. Only a successful removal saves the settings, with both tabs
        /// disabled and the current title kept.
        /// </summary>
        private async Task UnregisterWidgetTab()
        {
            isWidgetBusy = true;
            widgetStatus = "";
            try
            {
                var (ok, message) = await BitrixPlacementService.UnregisterAsync();
                widgetStatus = message;
                widgetStatusOk = ok;
                if (ok)
                {
                    // No HandlerBaseUrl is set in these saved settings.
                    await BitrixSettingsService.SaveWidgetSettingsAsync(new BitrixWidgetSettings
                    {
                        DealTabEnabled = false,
                        ContactTabEnabled = false,
                        TabTitle = widgetTabTitle
                    }, registered: false);
                    // Only the local timestamp is cleared. Storage is not reloaded here.
                    widgetRegisteredAt = null;
                }
            }
            catch (Exception ex)
            {
                _logger.DoLog("Ошибка снятия вкладки карточки пациента: " + ex.Message);
                widgetStatus = "Ошибка отключения: " + ex.Message;
                widgetStatusOk = false;
            }
            finally
            {
                isWidgetBusy = false;
            }
        }

        /// <summary>
        /// The status text is prefixed with a check mark on success or a cross on failure. A
        /// successful test reads the stored webhook and then runs the full portal reload.
        /// </summary>
        private async Task TestBitrixConnection()
        {
            isTestingBitrix = true;
            var (success, message) = await BitrixSettingsService.ValidateCloudTokenAsync(bitrixCloudToken);
            bitrixStatus = success ? "✅ " + message : "❌ " + message;
            isBitrixValid = success;

            if (success)
            {
                var integration = await BitrixSettingsService.GetIntegrationAsync();
                bitrixWebhook = integration?.WebhookUrl ?? "";
                await ReloadBitrixFromPortalAsync();
            }
            isTestingBitrix = false;
        }

        /// <summary>
        /// Without a stored access token, this logs the problem, clears isBitrixValid and returns
        /// without touching the pipelines.
        /// </summary>
        private async Task LoadBitrixPipelines()
        {
            try
            {
                var integration = await BitrixSettingsService.GetIntegrationAsync();
                if (integration == null || string.IsNullOrEmpty(integration.AccessToken))
                {
                    _logger.DoLog("LoadBitrixPipelines: Integration or AccessToken is null");
                    isBitrixValid = false;
                    return;
                }
                var rawPipelines = await Bitrix24ApiService.GetPipelinesAsync(integration.AccessToken);
                // Each raw pipeline is read through a dynamic indexer. A missing key or a
                // non-numeric "id" throws, which the catch below turns into a status message with
                // isBitrixValid set to false.
                pipelines = rawPipelines.Select(p => new Pipeline
                {
                    Id = int.Parse(((dynamic)p)["id"].ToString()),
                    Name = ((dynamic)p)["name"].ToString()
                }).ToList();

                // Custom fields load only after the pipelines have been read without error.
                await LoadBitrixCustomFields();
            }
            catch (Exception ex)
            {
                statusMessage = "Ошибка загрузки воронок: " + ex.Message;
                _logger.DoLog("LoadBitrixPipelines error: " + ex.Message);
                isBitrixValid = false;
            }
        }
    }
}
