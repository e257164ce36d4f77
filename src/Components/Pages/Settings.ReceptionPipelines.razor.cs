/*
 * Holds the state and handlers behind the settings page. The state covers the injected services,
 * the form values for the connection, sync, field-mapping, staff-mapping, ticket and widget tabs,
 * and the row and lookup types the markup binds to. When the repeat-patient pipeline select
 * changes, OnRepeatReceptionPipelineChangedAfter parses the new id and drops the old status
 * mapping and status list only if the id really changed. It then records the id, logs it and, for
 * Bitrix24, loads that pipeline's statuses before asking Blazor to re-render. Status-select
 * changes go through OnReceptionStatusMappingChanged, which writes into whichever of the three
 * mapping dictionaries the markup passes in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using PriteNix.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriteNix.ident;
using PriteNix.ident.Models;
using PriteNix.bitrix24.Models;
using PriteNix.bitrix24.Services;
using PriteNix.amocrm.Services;
using PriteNix.Models;

namespace PriteNix.Components.Pages;

public partial class Settings : ComponentBase
{
    /// <summary>
    /// One row of the lead-field state table; both computed properties derive from the same two
    /// flags, so the text and its CSS class always agree.
    /// </summary>
    private class LeadFieldStateRow
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string TypeLabel { get; set; } = "";
        public string FieldName { get; set; } = "";
        public bool ExistsOnPortal { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// Disabled is checked first, so a field that is disabled and also present on the portal
        /// still shows as disabled; ExistsOnPortal only chooses between the other two texts.
        /// </summary>
        public string StateText => Disabled
            ? "🚫 отключено"
            : ExistsOnPortal ? "✓ есть на портале" : "✨ будет создано при первой синхронизации";
        /// <summary>
        /// Same precedence as StateText: disabled gives text-muted, otherwise an existing field
        /// gives text-success and a missing one text-warning.
        /// </summary>
        public string StateClass => Disabled
            ? "text-muted"
            : ExistsOnPortal ? "text-success" : "text-warning";
    }

    /// <summary>
    /// Contact-field mapping row whose only mutable choice is SelectedCode; IsAuto and IsEnabled
    /// are recomputed from it through ContactFieldCatalog on every read, so changing the selection
    /// updates both.
    /// </summary>
    private class IdentFieldRow
    {
        public string Key { get; set; } = "";              // ключ маппинга
        public string Label { get; set; } = "";            // человекочитаемое имя
        public string Type { get; set; } = "";             // ident типизация
        public string UserTypeId { get; set; } = "";       // string/integer/double/datetime/file
        public bool Multiple { get; set; }                 // множественное
        public string ExpectedCode { get; set; } = "";     // код, ожидаемый системой
        /// <summary>
        /// A new row starts with the value the trailing comment marks as the automatic choice,
        /// until a saved selection is assigned.
        /// </summary>
        public string SelectedCode { get; set; } = "__AUTO__"; // выбранный код/автомат
        public bool IsAuto => ContactFieldCatalog.IsAutoCode(SelectedCode);
        public bool IsEnabled => !ContactFieldCatalog.IsNoneCode(SelectedCode);
    }

    /// <summary>
    /// Same members as IdentFieldRow, but the auto and none checks go through DealFieldCatalog, so
    /// contact rows and deal rows are not interchangeable.
    /// </summary>
    private class DealFieldRow
    {
        public string Key { get; set; } = "";              // ключ маппинга
        public string Label { get; set; } = "";            // человекочитаемое имя
        public string Type { get; set; } = "";             // ident типизация
        public string UserTypeId { get; set; } = "";       // string/integer/double/datetime/file
        public bool Multiple { get; set; }                 // множественное
        public string ExpectedCode { get; set; } = "";     // код, ожидаемый системой
        public string SelectedCode { get; set; } = "__AUTO__"; // выбранный код/автомат
        public bool IsAuto => DealFieldCatalog.IsAutoCode(SelectedCode);
        public bool IsEnabled => !DealFieldCatalog.IsNoneCode(SelectedCode);
    }

    /// <summary>
    /// No explicit values are given, so the members number from Connection = 0 in declaration
    /// order.
    /// </summary>
    private enum SettingsTab
    {
        Connection,
        Common,
        Sync,
        Fields,
        StaffMapping,
        Tickets,
        Widget
    }


    [Inject]
    private Database Database { get; set; } = default!;

    [Inject]
    private Logger _logger { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AdministrationService AdministrationService { get; set; } = default!;

    [Inject]
    private StaffUserMapService StaffUserMapService { get; set; } = default!;

    [Inject]
    private B24PlacementService BitrixPlacementService { get; set; } = default!;

    [Inject]
    private Bitrix24ApiService Bitrix24ApiService { get; set; } = default!;

    [Inject]
    private Bitrix24SettingsService BitrixSettingsService { get; set; } = default!;

    [Inject]
    private AmoCrmApiService AmoApiService { get; set; } = default!;

    [Inject]
    private AmoCrmSettingsService AmoSettingsService { get; set; } = default!;

    private string bitrixCloudToken = "";
    private string bitrixWebhook = "";
    private string bitrixStatus = "";
    public string ServerIp { get; set; } = "localhost";
    public string InstanceName { get; set; } = "PZ";
    public int Port { get; set; } = 15000;
    public string DatabaseName { get; set; } = "master";
    public string UserId { get; set; } = "sa";
    public string Password { get; set; } = string.Empty;
    public string adminpassword { get; set; } = string.Empty;
    public string adminlogin { get; set; } = string.Empty;
    public bool TrustServerCertificate { get; set; } = true;
    private string connectionStatus = "";
    private string amoCrmDomain = "";
    private List<Pipeline> pipelines = new();
    private List<Status> statuses = new();
    private List<Status> receptionStatuses = new();
    private List<Status> repeatReceptionStatuses = new();
    private List<CustomField> customFields = new();
    private List<CustomField> leadCustomFields = new();
    private decimal minimalPrice = 1000;
    private string tag = "";

    // ========== BITRIX24 WIDGET ==========
    private string prefix = "";
    private bool widgetDealTab = true;
    private bool widgetContactTab = true;
    private string widgetTabTitle = "Пациент IDENT";
    private string widgetHandlerBaseUrl = ""; // публичный домен приёмника handler.aspx (пусто = авто из URI)
    private string widgetStatus = "";

    // ========== НОВЫЕ ПОЛЯ СИНХРОНИЗАЦИИ ==========
    private DateTime TreatmentPlansSyncStart = DateTime.Now;
    private DateTime ReceptionSyncStart = DateTime.Now;
    private string leadStatusId = "";
    private string leadSourceId = "";
    private string receptionLeadSourceId = "";
    private List<int> ticketSelectedGroupIds = new();
    private bool receptionSinglePipeline = true;
    private DateTime ReUploadReceptionsFrom = DateTime.Now;
    private DateTime LeadSyncStart = DateTime.Now; // Новое поле (ЛИДЫ)
    private List<object> leadStatuses = new();
    private List<object> leadSources = new();
    private List<ContactGroupRecord> ticketContactGroups = new();
    private List<LeadFieldStateRow> leadFieldRows = new();
    private string leadFieldsMessage = "";
    private Dictionary<int, string> leadStageMapping = new();
    private List<LeadFieldStateRow> receptionLeadFieldRows = new();
    private string receptionLeadFieldsMessage = "";
    private string genderFieldId = "";
    private string birthDateFieldId = "";
    private string visitsFieldId = "";
    private string agentFieldId = "";
    private string paidAmountFieldId = "";
    private string doctorFieldId = "";
    private string receptionDoctorFieldId = "";
    private string cardNumberFieldId = "";
    private string commentAdditionalFieldId = "";
    private string infoSourceFieldId = "";
    private string firstConsultationFieldId = "";
    private string firstTreatFieldId = "";
    private string SMSReceiveFieldCode = "";
    private string supervisorFieldId = "";
    private string branchFieldId = "";
    private string createFieldsStatus = "";
    private string mappingSaveStatus = "";
    private List<IdentFieldRow> identFieldRows = new();
    private List<DealFieldRow> dealFieldRows = new();
    private List<CustomField> dealCustomFields = new();
    /// <summary>
    /// Case-insensitive keys: a selection stored under "gender" is found again when looked up as
    /// "Gender".
    /// </summary>
    private Dictionary<string, string> dealFieldSelections = new(StringComparer.OrdinalIgnoreCase);
    private string dealMappingStatus = "";
    private bool dealMappingOk = true;
    /// <summary>
    /// The tuple elements are unnamed, so readers reach them as Item1, Item2 and Item3.
    /// </summary>
    private List<(int, string, string)> medicalCardCustoms = new();
    private List<int> selectedRecommendationCustoms = new();
    private List<int> selectedNoteCustoms = new();
    private string medicalCustomsStatus = "";
    private bool medicalCustomsOk = true;
    /// <summary>
    /// Uses the same case-insensitive comparer as dealFieldSelections.
    /// </summary>
    private Dictionary<string, string> identFieldSelections = new(StringComparer.OrdinalIgnoreCase);
    private int logLevel = 1;
    private bool dealObserversEnabled = true;
    private string cancelTag = "Отмена";
    private string transferTag = "Перенос";
    private List<string> terminalStageIds = new();
    private List<Status> bitrixAllStages = new();
    // Сопоставление сотрудников: пользователи IDENT → пользователи портала Битрикс24
    private List<StaffMappingRow> staffMappingRows = new();
    private List<PortalUser> portalUsers = new();
    private string staffMapStatus = string.Empty;
    private bool staffMapStatusOk = true;
    // Сотрудник по умолчанию — наблюдатель созданных из IDENT лидов/сделок
    private string defaultObserverStatus = string.Empty;
    private bool defaultObserverStatusOk = true;
    // Фильтр строк сопоставления по ФИО. Пусто = все.
    private string staffSearch = string.Empty;
    private List<string> selectedStatusIds = new();
    /// <summary>
    /// Maps a reception-status key to the chosen CRM status id as text;
    /// OnReceptionStatusMappingChanged fills it and stores "0" when the select reports no value.
    /// </summary>
    private Dictionary<int, string> receptionStatusMapping = new();
    private Dictionary<int, string> primaryStatusMapping = new();
    /// <summary>
    /// OnRepeatReceptionPipelineChangedAfter clears this map whenever the repeat pipeline id
    /// changes, so that choices made for the previous pipeline's statuses are not kept.
    /// </summary>
    private Dictionary<int, string> repeatStatusMapping = new();

    /// <summary>
    /// Handles a change of the repeat-patient pipeline select and, for Bitrix24, loads the statuses
    /// of the newly chosen pipeline.
    /// </summary>
    private async Task OnRepeatReceptionPipelineChangedAfter(ChangeEventArgs e)
    {
        // A null or non-numeric value, such as an empty option, returns at once and leaves all
        // state untouched.
        if (!int.TryParse(e.Value?.ToString(), out int id)) return;
        // Resets only on a real change. Example: switching from 3 to 5 clears the mapping and the
        // list, while choosing 5 again keeps both.
        if (id != repeatReceptionPipelineId)
        {
            repeatStatusMapping.Clear();
            // A new list instance is assigned rather than the old one being cleared, so the loader
            // below receives a fresh list after a change.
            repeatReceptionStatuses = new();
        }

        repeatReceptionPipelineId = id;

        _logger.DoLog(
            $"Воронка для повторных пациентов изменена: " +
            $"repeatReceptionPipelineId={repeatReceptionPipelineId}",
            Logger.Types.INFO
        );

        // Statuses are loaded only for Bitrix24 and a non-negative id; for AmoCRM the id is stored
        // and logged, but nothing is fetched here.
        if (selectedCrmType == CrmType.Bitrix24 && id >= 0)
        {
            await LoadBitrixReceptionStatuses(id, repeatReceptionStatuses);
        }

        // Runs StateHasChanged through the component's dispatcher, so the re-render after the
        // awaited load happens on the renderer's context.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Sets the CRM status chosen for one reception status in target, replacing any earlier choice
    /// under the same key; a null select value becomes "0".
    /// </summary>
    private void OnReceptionStatusMappingChanged(int receptionStatusKey, ChangeEventArgs e, Dictionary<int, string> target)
    {
        target[receptionStatusKey] = e.Value?.ToString() ?? "0";
    }

    private string statusMessage = "";
    private string saveStatus = "";
    private string resetStatus = "";
    private bool isPageLoading = true;
    private string bitrixReloadNote = "";

    private CrmType selectedCrmType = CrmType.AmoCRM;
    private string sqlSaveStatus = "";

    /// <summary>
    /// Status ids are strings while Pipeline ids are ints, which matches the string-valued status
    /// mapping dictionaries above.
    /// </summary>
    public class Status
    {
        public string Id = "";
        public string Name = "";
    }

    public class Pipeline
    {
        public int Id;
        public string Name = "";
    }

    /// <summary>
    /// Carries both a numeric Id and a Bitrix24 Code, so the same type serves both CRMs' field
    /// lists.
    /// </summary>
    public class CustomField
    {
        public int Id;
        public string Name = "";
        public string Type = "";
        public bool Multiple;
        // Битрикс24: кастомное поле контакта храним по символьному коду;
        // userTypeId — строковый идентификатор типа поля портала
        public string Code = "";
        public string UserTypeId = "";
    }

}
