/*
 * Keeps every Bitrix24 integration setting in eight group objects and exposes many of their values
 * again as flat properties. The getters and setters of those flat properties read and write the
 * group objects directly, so a change made through either path is seen by both. Json.NET
 * serializes the flat properties under their own names. Non-nullable string setters turn null into
 * an empty string, and list properties marked Replace get a fresh list on load.
 * ContactAssignedUserId, ConnectionString and the catalog values are stored on this class itself.
 * ReceptionPipelineFor and ReceptionAssignedUserFor pick primary or repeat values from Receptions.
 */
using Newtonsoft.Json;
using PriteNix.Models;

namespace PriteNix.bitrix24.Models;

/// <summary>
/// Модель настроек интеграции с Bitrix24.
///
/// Поля разделены на группы (Connection, Sync, ContactFields, Receptions, Leads, DealFields,
/// Runtime, Widget). Плоские свойства ниже делегируют в группы и сериализуются под своими
/// именами, поэтому код, обращающийся к плоским именам (Integration.Tag,
/// Integration.ReceptionPipelineId, …), работает без изменений.
/// </summary>
public class Bitrix24Integration
{
    // Связь с приложением/порталом.
    public BitrixConnectionSettings Connection { get; set; } = new();

    // Синхронизация свойств пациентов → Bitrix24 Contacts.
    public BitrixSyncSettings Sync { get; set; } = new();

    // Привязка полей пациентов к полям контакта.
    public BitrixContactFieldSettings ContactFields { get; set; } = new();

    // Привязка рекомендаций и заметок к пользовательским полям приёма.
    public List<int> RecommendationToReceptionCustoms { get; set; } = new();
    /// <summary>
    /// Held directly on this class, not in a group; the initializer gives an empty list rather than
    /// null after construction.
    /// </summary>
    public List<int> NoteToReceptionCustoms { get; set; } = new();

    // Синхронизация приёмов → Bitrix24 Deals.
    public BitrixReceptionSettings Receptions { get; set; } = new();

    // Синхронизация обращений → Bitrix24 Leads.
    public BitrixLeadSettings Leads { get; set; } = new();

    // Пользовательские (UF_CRM_…) поля сделок и привязка сотрудников.
    public BitrixDealFieldSettings DealFields { get; set; } = new();

    // Рантайм-состояние приложения.
    public BitrixRuntimeSettings Runtime { get; set; } = new();

    // Пользовательский интерфейс Bitrix24 / UI-состояние.
    public BitrixWidgetSettings Widget { get; set; } = new();

    /// <summary>
    /// Field initializers run before this body, so Runtime already exists when CreatedAt is
    /// assigned and the delegated setter has a target.
    /// </summary>
    public Bitrix24Integration()
    {
        // Local time, not UTC; Json.NET calls this parameterless constructor first, so a saved
        // CreatedAt read afterwards overwrites this value.
        CreatedAt = DateTime.Now;
    }

    // ==================== ПЛОСКИЕ СВОЙСТВА (обратная совместимость) ====================
    // Делегируют в группы; JSON-ключи совпадают с именами свойств.

    // --- Connection ---
    [JsonProperty]
    public string CloudToken { get => Connection.CloudToken; set => Connection.CloudToken = value ?? string.Empty; }

    /// <summary>
    /// Like the other non-nullable string setters here, a null assigned from code or JSON is stored
    /// in the group as an empty string.
    /// </summary>
    [JsonProperty]
    public string ConnectionToken { get => Connection.ConnectionToken; set => Connection.ConnectionToken = value ?? string.Empty; }

    [JsonProperty]
    public string PortalDomain { get => Connection.PortalDomain; set => Connection.PortalDomain = value ?? string.Empty; }

    [JsonProperty]
    public string WebhookUrl { get => Connection.WebhookUrl; set => Connection.WebhookUrl = value ?? string.Empty; }

    /// <summary>
    /// Stored in Connection next to AccessTokenExpiresAt; the two are set independently, and
    /// nothing here ties the expiry to the token value.
    /// </summary>
    [JsonProperty]
    public string AccessToken { get => Connection.AccessToken; set => Connection.AccessToken = value ?? string.Empty; }

    /// <summary>
    /// Plain DateTime with no null handling or conversion; the value passes through to Connection
    /// unchanged.
    /// </summary>
    [JsonProperty]
    public DateTime AccessTokenExpiresAt { get => Connection.AccessTokenExpiresAt; set => Connection.AccessTokenExpiresAt = value; }

    // --- Runtime ---
    [JsonProperty]
    public DateTime CreatedAt { get => Runtime.CreatedAt; set => Runtime.CreatedAt = value; }

    /// <summary>
    /// Nullable, unlike CreatedAt, so a settings object can carry no update time at all.
    /// </summary>
    [JsonProperty]
    public DateTime? UpdatedAt { get => Runtime.UpdatedAt; set => Runtime.UpdatedAt = value; }

    // --- Sync ---
    [JsonProperty]
    public decimal MinimalPrice { get => Sync.MinimalPrice; set => Sync.MinimalPrice = value; }

    [JsonProperty]
    public int SelectedPipelineId { get => Sync.SelectedPipelineId; set => Sync.SelectedPipelineId = value; }

    /// <summary>
    /// Replace makes Json.NET build a new list and hand it to the setter; without it, items read
    /// from JSON would be appended to whatever list Sync already holds. The setter does not
    /// coalesce, so a JSON null leaves Sync.SelectedStatusIds null.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<int> SelectedStatusIds { get => Sync.SelectedStatusIds; set => Sync.SelectedStatusIds = value; }

    [JsonProperty]
    public string Tag { get => Sync.Tag; set => Sync.Tag = value ?? string.Empty; }

    [JsonProperty]
    public string Prefix { get => Sync.Prefix; set => Sync.Prefix = value ?? string.Empty; }

    [JsonProperty]
    public bool ExportTreatmentPlans { get => Sync.ExportTreatmentPlans; set => Sync.ExportTreatmentPlans = value; }

    [JsonProperty]
    public bool ExportReceptions { get => Sync.ExportReceptions; set => Sync.ExportReceptions = value; }

    [JsonProperty]
    public DateTime? LastSyncTime { get => Sync.LastSyncTime; set => Sync.LastSyncTime = value; }

    [JsonProperty]
    public DateTime? LastPaidAmountSync { get => Sync.LastPaidAmountSync; set => Sync.LastPaidAmountSync = value; }

    /// <summary>
    /// Non-nullable, unlike the two timestamps above, so it always holds some date and passes
    /// through unchanged.
    /// </summary>
    [JsonProperty]
    public DateTime TreatmentStartSync { get => Sync.TreatmentStartSync; set => Sync.TreatmentStartSync = value; }

    [JsonProperty]
    public bool SyncEnabled { get => Sync.SyncEnabled; set => Sync.SyncEnabled = value; }

    // --- Настройки БД / Export ---
    [JsonProperty]
    public string? ConnectionString { get; set; }

    // --- ContactFields ---
    [JsonProperty]
    public string? ExportFieldCode { get => ContactFields.ExportFieldCode; set => ContactFields.ExportFieldCode = value; }

    /// <summary>
    /// Nullable field codes in this block pass through without coalescing, so a null stays null in
    /// ContactFields.
    /// </summary>
    [JsonProperty]
    public string? GenderFieldCode { get => ContactFields.GenderFieldCode; set => ContactFields.GenderFieldCode = value; }

    [JsonProperty]
    public string? BirthDateFieldCode { get => ContactFields.BirthDateFieldCode; set => ContactFields.BirthDateFieldCode = value; }

    [JsonProperty]
    public string? VisitsFieldCode { get => ContactFields.VisitsFieldCode; set => ContactFields.VisitsFieldCode = value; }

    [JsonProperty]
    public string? AgentFieldCode { get => ContactFields.AgentFieldCode; set => ContactFields.AgentFieldCode = value; }

    [JsonProperty]
    public string? PaidAmountFieldCode { get => ContactFields.PaidAmountFieldCode; set => ContactFields.PaidAmountFieldCode = value; }

    [JsonProperty]
    public string? DoctorFieldCode { get => ContactFields.DoctorFieldCode; set => ContactFields.DoctorFieldCode = value; }

    [JsonProperty]
    public string? ReceptionDoctorFieldCode { get => ContactFields.ReceptionDoctorFieldCode; set => ContactFields.ReceptionDoctorFieldCode = value; }

    [JsonProperty]
    public string? CardNumberFieldCode { get => ContactFields.CardNumberFieldCode; set => ContactFields.CardNumberFieldCode = value; }

    /// <summary>
    /// The JSON key follows this flat spelling, SMSReceiveFieldCode, not the group property name
    /// SmsReceiveFieldCode.
    /// </summary>
    [JsonProperty]
    public string? SMSReceiveFieldCode { get => ContactFields.SmsReceiveFieldCode; set => ContactFields.SmsReceiveFieldCode = value; }

    [JsonProperty]
    public string? CommentFieldCode { get => ContactFields.CommentFieldCode; set => ContactFields.CommentFieldCode = value; }

    [JsonProperty]
    public string? SupervisorFieldCode { get => ContactFields.SupervisorFieldCode; set => ContactFields.SupervisorFieldCode = value; }

    /// <summary>
    /// Second flat name for ContactFields.AdditionalCommentFieldCode: this key and
    /// AdditionalCommentFieldCode are both written with the same value, and on load whichever one
    /// Json.NET sets last decides the stored code.
    /// </summary>
    [JsonProperty]
    public string? CommentAdditionalFieldId { get => ContactFields.AdditionalCommentFieldCode; set => ContactFields.AdditionalCommentFieldCode = value; }

    [JsonProperty]
    public string? AdditionalCommentFieldCode { get => ContactFields.AdditionalCommentFieldCode; set => ContactFields.AdditionalCommentFieldCode = value; }

    [JsonProperty]
    public string? InfoSourceFieldCode { get => ContactFields.InfoSourceFieldCode; set => ContactFields.InfoSourceFieldCode = value; }

    [JsonProperty]
    public string? FirstConsultationFieldCode { get => ContactFields.FirstConsultationFieldCode; set => ContactFields.FirstConsultationFieldCode = value; }

    [JsonProperty]
    public string? FirstTreatFieldCode { get => ContactFields.FirstTreatFieldCode; set => ContactFields.FirstTreatFieldCode = value; }

    [JsonProperty]
    public string? BranchFieldCode { get => ContactFields.BranchFieldCode; set => ContactFields.BranchFieldCode = value; }

    /// <summary>
    /// Assigned by reference, so the caller's dictionary and ContactFields share one instance; no
    /// Replace handling is set here.
    /// </summary>
    [JsonProperty]
    public Dictionary<string, string>? BranchEnumerationMap { get => ContactFields.BranchEnumerationMap; set => ContactFields.BranchEnumerationMap = value; }

    [JsonProperty]
    public Dictionary<string, string>? UserFieldCodes { get => ContactFields.UserFieldCodes; set => ContactFields.UserFieldCodes = value; }

    /// <summary>
    /// Stored as a pair with FieldsEnsuredPrefix below; each is set separately, and nothing here
    /// updates one when the other changes.
    /// </summary>
    [JsonProperty]
    public DateTime? FieldsEnsuredAt { get => ContactFields.FieldsEnsuredAt; set => ContactFields.FieldsEnsuredAt = value; }

    [JsonProperty]
    public string? FieldsEnsuredPrefix { get => ContactFields.FieldsEnsuredPrefix; set => ContactFields.FieldsEnsuredPrefix = value; }

    // --- Receptions ---
    [JsonProperty]
    public int ReceptionPipelineId { get => Receptions.PipelineId; set => Receptions.PipelineId = value; }

    /// <summary>
    /// When true, ReceptionPipelineFor and ReceptionAssignedUserFor return the primary values for
    /// every patient, whatever isPrimaryPatient is.
    /// </summary>
    [JsonProperty]
    public bool ReceptionSinglePipeline { get => Receptions.SinglePipelineEnabled; set => Receptions.SinglePipelineEnabled = value; }

    /// <summary>
    /// Returned by ReceptionPipelineFor for primary patients or in single-pipeline mode;
    /// ReceptionPipelineId above is a separate value that method never reads.
    /// </summary>
    [JsonProperty]
    public int ReceptionPrimaryPipelineId { get => Receptions.PrimaryPipelineId; set => Receptions.PrimaryPipelineId = value; }

    /// <summary>
    /// Used only when single-pipeline mode is off and the patient is not primary: with Primary 10,
    /// Repeat 20, single false and isPrimaryPatient false, ReceptionPipelineFor returns 20.
    /// </summary>
    [JsonProperty]
    public int ReceptionRepeatPipelineId { get => Receptions.RepeatPipelineId; set => Receptions.RepeatPipelineId = value; }

    // True => первичная воронка, иначе — повторный приём.
    public int ReceptionPipelineFor(bool isPrimaryPatient)
        => (Receptions.SinglePipelineEnabled || isPrimaryPatient)
            ? Receptions.PrimaryPipelineId
            : Receptions.RepeatPipelineId;

    // Ответственный для сделки по приёму с учётом активной воронки.
    public int ReceptionAssignedUserFor(bool isPrimaryPatient)
        => (Receptions.SinglePipelineEnabled || isPrimaryPatient)
            ? Receptions.PrimaryAssignedUserId
            : Receptions.RepeatAssignedUserId;

    /// <summary>
    /// Stored on this class itself, not in Receptions or any other group, so it is not reachable
    /// through the group objects.
    /// </summary>
    [JsonProperty]
    public int ContactAssignedUserId { get; set; }

    /// <summary>
    /// Returned by ReceptionAssignedUserFor under the same condition that selects the primary
    /// pipeline, so pipeline and responsible user switch together.
    /// </summary>
    [JsonProperty]
    public int ReceptionPrimaryAssignedUserId {
        get => Receptions.PrimaryAssignedUserId;
        set => Receptions.PrimaryAssignedUserId = value;
    }

    /// <summary>
    /// Counterpart returned only for non-primary patients with single-pipeline mode off.
    /// </summary>
    [JsonProperty]
    public int ReceptionRepeatAssignedUserId {
        get => Receptions.RepeatAssignedUserId;
        set => Receptions.RepeatAssignedUserId = value;
    }

    /// <summary>
    /// One of three status dictionaries in Receptions, alongside the primary and repeat maps
    /// further down; each is read and written separately.
    /// </summary>
    [JsonProperty]
    public Dictionary<int, string>? ReceptionStatusMapping { get => Receptions.StatusMapping; set => Receptions.StatusMapping = value; }

    /// <summary>
    /// Non-nullable start date kept in Receptions, apart from the Sync group's TreatmentStartSync.
    /// </summary>
    [JsonProperty]
    public DateTime ReceptionStartSync { get => Receptions.StartSync; set => Receptions.StartSync = value; }

    [JsonProperty]
    public bool ReceptionTimelineActivity { get => Receptions.TimelineActivityEnabled; set => Receptions.TimelineActivityEnabled = value; }

    /// <summary>
    /// Kept in the Runtime group even though it sits among the reception settings.
    /// </summary>
    [JsonProperty]
    public string? InstanceId { get => Runtime.InstanceId; set => Runtime.InstanceId = value; }

    /// <summary>
    /// Reception-specific last sync time, separate from the Sync group's LastSyncTime.
    /// </summary>
    [JsonProperty]
    public DateTime? ReceptionLastSyncTime { get => Receptions.LastSyncTime; set => Receptions.LastSyncTime = value; }

    [JsonProperty]
    public bool ReUploadReceptions { get => Receptions.ReUploadReceptions; set => Receptions.ReUploadReceptions = value; }

    /// <summary>
    /// Stored independently of ReUploadReceptions; nothing here clears the date when the flag is
    /// false.
    /// </summary>
    [JsonProperty]
    public DateTime? ReUploadReceptionsFrom {
        get => Receptions.ReUploadReceptionsFrom;
        set => Receptions.ReUploadReceptionsFrom = value;
    }

    // ==================== ПОЛЬЗОВАТЕЛЬСКИЕ ПОЛЯ СДЕЛОК ====================
    [JsonProperty]
    public Dictionary<string, string>? DealUserFieldCodes {
        // Deal codes live in DealFields, separate from contact codes in ContactFields and lead
        // codes in Leads.
        get => DealFields.UserFieldCodes;
        set => DealFields.UserFieldCodes = value;
    }

    /// <summary>
    /// Deal counterpart of the contact ensured-at and prefix pair; each entity type keeps its own
    /// pair.
    /// </summary>
    [JsonProperty]
    public DateTime? DealFieldsEnsuredAt {
        get => DealFields.FieldsEnsuredAt;
        set => DealFields.FieldsEnsuredAt = value;
    }

    [JsonProperty]
    public string? DealFieldsEnsuredPrefix {
        get => DealFields.FieldsEnsuredPrefix;
        set => DealFields.FieldsEnsuredPrefix = value;
    }

    /// <summary>
    /// Maps string keys to integer user IDs; the setter assigns by reference, so DealFields keeps
    /// whatever instance is passed.
    /// </summary>
    [JsonProperty]
    public Dictionary<string, int>? StaffUserMap {
        get => DealFields.StaffUserMap;
        set => DealFields.StaffUserMap = value;
    }

    // ==================== НАСТРОЙКИ ВЫГРУЗКИ ОБРАЩЕНИЙ (BITRIX24) ====================
    [JsonProperty]
    public bool ExportManualTickets {
        get => Leads.ExportManualTickets;
        set => Leads.ExportManualTickets = value;
    }

    /// <summary>
    /// Null becomes an empty string; the Leads group stores this value under the shorter name
    /// StatusId.
    /// </summary>
    [JsonProperty]
    public string LeadStatusId {
        get => Leads.StatusId;
        set => Leads.StatusId = value ?? string.Empty;
    }

    /// <summary>
    /// Replace handling for the same reason as SelectedStatusIds: the loaded list replaces
    /// Leads.SelectedGroupIds instead of being appended to it.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<int> TicketSelectedGroupIds {
        get => Leads.SelectedGroupIds;
        set => Leads.SelectedGroupIds = value;
    }

    /// <summary>
    /// Non-nullable start date for leads, distinct from ReceptionStartSync and TreatmentStartSync.
    /// </summary>
    [JsonProperty]
    public DateTime LeadStartSync {
        get => Leads.StartSync;
        set => Leads.StartSync = value;
    }

    [JsonProperty]
    public DateTime? LeadLastSyncTime {
        get => Leads.LastSyncTime;
        set => Leads.LastSyncTime = value;
    }

    /// <summary>
    /// Responsible user for leads, separate from ContactAssignedUserId and the two reception user
    /// IDs.
    /// </summary>
    [JsonProperty]
    public int LeadAssignedUserId {
        get => Leads.AssignedUserId;
        set => Leads.AssignedUserId = value;
    }

    [JsonProperty]
    public string LeadSourceId {
        get => Leads.SourceId;
        set => Leads.SourceId = value ?? string.Empty;
    }

    /// <summary>
    /// Kept in Leads, not Receptions, despite its name.
    /// </summary>
    [JsonProperty]
    public string ReceptionLeadSourceId {
        get => Leads.ReceptionLeadSourceId;
        set => Leads.ReceptionLeadSourceId = value ?? string.Empty;
    }

    // ==================== ПОЛЬЗОВАТЕЛЬСКИЕ ПОЛЯ ЛИДОВ ====================
    [JsonProperty]
    public Dictionary<string, string>? LeadUserFieldCodes {
        // Lead field codes; the reception-lead set below has its own codes and its own ensured-at
        // and prefix values.
        get => Leads.UserFieldCodes;
        set => Leads.UserFieldCodes = value;
    }

    [JsonProperty]
    public DateTime? LeadFieldsEnsuredAt {
        get => Leads.FieldsEnsuredAt;
        set => Leads.FieldsEnsuredAt = value;
    }

    [JsonProperty]
    public string? LeadFieldsEnsuredPrefix {
        get => Leads.FieldsEnsuredPrefix;
        set => Leads.FieldsEnsuredPrefix = value;
    }

    /// <summary>
    /// Also stored in Leads, not Receptions.
    /// </summary>
    [JsonProperty]
    public Dictionary<string, string>? ReceptionLeadUserFieldCodes {
        get => Leads.ReceptionLeadUserFieldCodes;
        set => Leads.ReceptionLeadUserFieldCodes = value;
    }

    [JsonProperty]
    public DateTime? ReceptionLeadFieldsEnsuredAt {
        get => Leads.ReceptionLeadFieldsEnsuredAt;
        set => Leads.ReceptionLeadFieldsEnsuredAt = value;
    }

    [JsonProperty]
    public string? ReceptionLeadFieldsEnsuredPrefix {
        get => Leads.ReceptionLeadFieldsEnsuredPrefix;
        set => Leads.ReceptionLeadFieldsEnsuredPrefix = value;
    }

    // ==================== НАСТРОЙКИ ВЫГРУЗКИ ПРИЁМОВ В LEADS ====================
    [JsonProperty]
    public PriteNix.Models.PrimaryReceptionMode PrimaryReceptionMode {
        // Both settings in this section live in Receptions although they concern leads; the type
        // is written with its namespace, and the property carries the same name as the type.
        get => Receptions.PrimaryReceptionMode;
        set => Receptions.PrimaryReceptionMode = value;
    }

    /// <summary>
    /// Separate from the reception status dictionaries and assigned by reference into Receptions.
    /// </summary>
    [JsonProperty]
    public Dictionary<int, string>? LeadStageMapping {
        get => Receptions.LeadStageMapping;
        set => Receptions.LeadStageMapping = value;
    }

    // ==================== ФЛАГИ/НАСТРОЙКИ НАБЛЮДАТЕЛЕЙ СДЕЛОК ====================
    [JsonProperty]
    public bool DealObserversEnabled {
        // The flag and the default observer user are stored in DealFields independently; turning
        // the flag off does not clear the user ID.
        get => DealFields.ObserversEnabled;
        set => DealFields.ObserversEnabled = value;
    }

    [JsonProperty]
    public int DefaultObserverUserId {
        get => DealFields.DefaultObserverUserId;
        set => DealFields.DefaultObserverUserId = value;
    }

    // ==================== НАСТРОЙКИ СТАДИЙ СДЕЛОК ДЛЯ ЗАКРЫТЫХ СТАТУСОВ ====================
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> TerminalStageIds {
        // Replace handling keeps the loaded stage list from being appended to the list DealFields
        // already holds.
        get => DealFields.TerminalStageIds;
        set => DealFields.TerminalStageIds = value;
    }

    /// <summary>
    /// Null becomes an empty string, as with TransferTag below.
    /// </summary>
    [JsonProperty]
    public string CancelTag {
        get => DealFields.CancelTag;
        set => DealFields.CancelTag = value ?? string.Empty;
    }

    [JsonProperty]
    public string TransferTag {
        get => DealFields.TransferTag;
        set => DealFields.TransferTag = value ?? string.Empty;
    }

    // ==================== КАРТА СТАТУСОВ ПРИЁМА ПО ВОРОНКАМ (PrimaryReception / RepeatReception) ====================
    [JsonProperty]
    public Dictionary<int, string>? ReceptionStatusMappingPrimary {
        // Primary-side status map; the general ReceptionStatusMapping above stays a separate
        // dictionary, and nothing here copies values between them.
        get => Receptions.StatusMappingPrimary;
        set => Receptions.StatusMappingPrimary = value;
    }

    /// <summary>
    /// Repeat counterpart; all three status maps are assigned by reference, and each may be null.
    /// </summary>
    [JsonProperty]
    public Dictionary<int, string>? ReceptionStatusMappingRepeat {
        get => Receptions.StatusMappingRepeat;
        set => Receptions.StatusMappingRepeat = value;
    }

    // ==================== ЭКСПОРТ КАТАЛОГА УСЛУГ ====================
    // Флаг экспорта каталога; по умолчанию false — выгрузка не включена.
    [JsonProperty]
    public bool CatalogSyncEnabled { get; set; }

    // ID инфоблока каталога процедур.
    [JsonProperty]
    public int CatalogIblockId { get; set; }

    // ID раздела каталога, в который идёт выгрузка.
    [JsonProperty]
    public int CatalogSectionId { get; set; }

    // Момент последней синхронизации каталога.
    [JsonProperty]
    public DateTime? CatalogLastSyncTime { get; set; }

    // Версия структуры выгрузки каталога.
    [JsonProperty]
    public int? CatalogStructureVersion { get; set; }

    // Кэш ProductID → ServiceID процедур каталога.
    [JsonProperty]
    public Dictionary<int, int>? ProductServiceMap { get; set; }

    // Момент последнего построения кэша ProductServiceMap.
    [JsonProperty]
    public DateTime? ProductMapScannedAt { get; set; }

    // Версия схемы кэша ProductServiceMap.
    [JsonProperty]
    public int? ProductMapSchemaVersion { get; set; }

    // Код UF-поля элемента каталога, в котором хранится код услуги.
    [JsonProperty]
    public string? CatalogServiceCodeFieldCode { get; set; }
}
