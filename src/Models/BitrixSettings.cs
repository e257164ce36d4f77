/*
 * Settings sections for a Bitrix24 CRM integration that Newtonsoft.Json builds from the settings
 * file, with SettingsMigrator filling the same keys from an older flat layout before
 * deserializing. Deal fields and staff mapping, reception pipelines and status mappings, lead sync
 * options and integration timestamps each sit in their own class. Property initializers supply
 * defaults only for keys that are absent from the JSON.
 */
using Newtonsoft.Json;

namespace PriteNix.Models
{
    public class BitrixDealFieldSettings
    {
        /* ПОЛЯ СДЕЛОК */
        public Dictionary<string, string> UserFieldCodes { get; set; }
        public DateTime? FieldsEnsuredAt { get; set; }
        public string? FieldsEnsuredPrefix { get; set; }

        /* СОТРУДНИКИ СДЕЛОК */
        public Dictionary<string, int> StaffUserMap { get; set; }
        /// <summary>
        /// The migrator also writes true when the key is missing from the DealFields section, so
        /// older files keep observers on.
        /// </summary>
        public bool ObserversEnabled { get; set; } = true;
        public int DefaultObserverUserId { get; set; }

        /* ПАЙПЛАЙН СДЕЛОК */
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> TerminalStageIds { get; set; } = [];
        /// <summary>
        /// The migrator writes these same tag strings back when the stored value is empty, so an
        /// empty string in the file does not survive a load.
        /// </summary>
        public string CancelTag { get; set; } = "Отмена";
        public string TransferTag { get; set; } = "Перенос";
    }

    public class BitrixReceptionSettings
    {
        /* НАСТРОЙКИ ПРИЁМОВ */
        public int PipelineId { get; set; }
        /// <summary>
        /// When this key is absent but PipelineId is present, the migrator copies PipelineId here
        /// and turns SinglePipelineEnabled on.
        /// </summary>
        public int PrimaryPipelineId { get; set; }
        public int RepeatPipelineId { get; set; }
        public int PrimaryAssignedUserId { get; set; }
        public int RepeatAssignedUserId { get; set; }
        public Dictionary<int, string> StatusMapping { get; set; }
        /// <summary>
        /// The initializer runs when the object is constructed, so a file with no start date gets
        /// the moment of loading, not a fixed date.
        /// </summary>
        public DateTime StartSync { get; set; } = DateTime.Now;
        public DateTime? LastSyncTime { get; set; }

        /* СТАТУСЫ ЗАПИСЕЙ */
        public Dictionary<int, string> StatusMappingPrimary { get; set; }
        public Dictionary<int, string> StatusMappingRepeat { get; set; }
        public bool TimelineActivityEnabled { get; set; }
        public bool ReUploadReceptions { get; set; }
        public DateTime? ReUploadReceptionsFrom { get; set; }

        /* ОДИН ПАЙПЛАЙН */
        public bool SinglePipelineEnabled { get; set; } = true;
        public PrimaryReceptionMode PrimaryReceptionMode { get; set; }
        public Dictionary<int, string> LeadStageMapping { get; set; }
    }

    public class BitrixLeadSettings
    {
        /* НАСТРОЙКИ ЛИДОВ */
        public bool ExportManualTickets { get; set; }
        public List<int> SelectedGroupIds { get; set; }
        public string StatusId { get; set; } = string.Empty;
        public DateTime StartSync { get; set; } = DateTime.Now;
        public string SourceId { get; set; } = string.Empty;
        public string ReceptionLeadSourceId { get; set; } = string.Empty;
        public DateTime? LastSyncTime { get; set; }
        public int AssignedUserId { get; set; }
        public Dictionary<string, string> UserFieldCodes { get; set; }
        public DateTime? FieldsEnsuredAt { get; set; }
        public string? FieldsEnsuredPrefix { get; set; }
        public Dictionary<string, string>? ReceptionLeadUserFieldCodes { get; set; }
        public DateTime? ReceptionLeadFieldsEnsuredAt { get; set; }
        public string? ReceptionLeadFieldsEnsuredPrefix { get; set; }
    }

    public class BitrixRuntimeSettings
    {
        /* ОБЩИЕ НАСТРОЙКИ ИНТЕГРАЦИИ */
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string? InstanceId { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
