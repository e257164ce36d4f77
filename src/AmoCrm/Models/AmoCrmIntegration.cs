/*
 * Stores amoCRM integration settings in five nested groups, and only those groups are serialized
 * by Newtonsoft.Json, because every flat property carries JsonIgnore. Most flat properties have no
 * storage of their own. They read and write straight through to a group, so code can work with one
 * flat shape while the JSON keeps the grouped one. ConnectionString, Username and Password are the
 * exceptions: they hold their own values and stay out of the JSON.
 */
using Newtonsoft.Json;
using PriteNix.Models;

namespace PriteNix.amocrm.Models
{
    public class AmoCrmIntegration
    {
        /// <summary>
        /// Each group starts as a new instance, so the pass-through properties work on a fresh
        /// object. A group missing from the JSON also keeps this default. Setting a group to null
        /// makes its pass-through properties throw NullReferenceException.
        /// </summary>
        public AmoConnectionSettings Connection { get; set; } = new();
        public AmoSyncSettings Sync { get; set; } = new();
        public AmoContactFieldSettings ContactFields { get; set; } = new();
        public AmoReceptionSettings Receptions { get; set; } = new();
        public AmoRuntimeSettings Runtime { get; set; } = new();
        [JsonIgnore]
        public string ConnectionString { get; set; } = null!;
        /// <summary>
        /// Writing a flat property such as ClientId writes Connection directly, so the flat and
        /// grouped views always agree.
        /// </summary>
        [JsonIgnore]
        public string ClientId { get => Connection.ClientId; set => Connection.ClientId = value; }
        [JsonIgnore]
        public string ClientSecret { get => Connection.ClientSecret; set => Connection.ClientSecret = value; }
        [JsonIgnore]
        public string AccountId { get => Connection.AccountId; set => Connection.AccountId = value; }
        [JsonIgnore]
        public string AccessToken { get => Connection.AccessToken; set => Connection.AccessToken = value; }
        [JsonIgnore]
        public string RefreshToken { get => Connection.RefreshToken; set => Connection.RefreshToken = value; }
        [JsonIgnore]
        public DateTime? ExpiresAt { get => Connection.ExpiresAt; set => Connection.ExpiresAt = value; }

        [JsonIgnore]
        public DateTime CreatedAt { get => Runtime.CreatedAt; set => Runtime.CreatedAt = value; }

        [JsonIgnore]
        public DateTime? UpdatedAt { get => Runtime.UpdatedAt; set => Runtime.UpdatedAt = value; }

        [JsonIgnore]
        public decimal MinimalPrice { get => Sync.MinimalPrice; set => Sync.MinimalPrice = value; }

        [JsonIgnore]
        public int SelectedPipelineId { get => Sync.SelectedPipelineId; set => Sync.SelectedPipelineId = value; }

        /// <summary>
        /// The getter hands out the same list object that Sync holds, so adding to it edits the
        /// sync settings in place.
        /// </summary>
        [JsonIgnore]
        public List<int> SelectedStatusIds { get => Sync.SelectedStatusIds; set => Sync.SelectedStatusIds = value; }

        [JsonIgnore]
        public string Tag { get => Sync.Tag; set => Sync.Tag = value; }

        [JsonIgnore]
        public bool ExportTreatmentPlans { get => Sync.ExportTreatmentPlans; set => Sync.ExportTreatmentPlans = value; }

        [JsonIgnore]
        public bool ExportReceptions { get => Sync.ExportReceptions; set => Sync.ExportReceptions = value; }

        [JsonIgnore]
        public DateTime? LastSyncTime { get => Sync.LastSyncTime; set => Sync.LastSyncTime = value; }

        /// <summary>
        /// Backed by Sync.TreatmentStartSync, so in the JSON this value appears under the group's
        /// property name, not this one.
        /// </summary>
        [JsonIgnore]
        public DateTime treatementStartSync { get => Sync.TreatmentStartSync; set => Sync.TreatmentStartSync = value; }

        [JsonIgnore]
        public bool SyncEnabled { get => Sync.SyncEnabled; set => Sync.SyncEnabled = value; }

        [JsonIgnore]
        public int LogLevel { get => Sync.LogLevel; set => Sync.LogLevel = value; }

        [JsonIgnore]
        public string GenderFieldCode { get => ContactFields.GenderFieldCode; set => ContactFields.GenderFieldCode = value; }

        [JsonIgnore]
        public string BirthDateFieldCode { get => ContactFields.BirthDateFieldCode; set => ContactFields.BirthDateFieldCode = value; }

        [JsonIgnore]
        public string VisitsFieldCode { get => ContactFields.VisitsFieldCode; set => ContactFields.VisitsFieldCode = value; }

        [JsonIgnore]
        public string PaidAmountFieldCode { get => ContactFields.PaidAmountFieldCode; set => ContactFields.PaidAmountFieldCode = value; }

        [JsonIgnore]
        public string DoctorFieldCode { get => ContactFields.DoctorFieldCode; set => ContactFields.DoctorFieldCode = value; }

        [JsonIgnore]
        public string ReceptionDoctorFieldCode { get => ContactFields.ReceptionDoctorFieldCode; set => ContactFields.ReceptionDoctorFieldCode = value; }

        [JsonIgnore]
        public int ReceptionPipelineId { get => Receptions.PipelineId; set => Receptions.PipelineId = value; }

        /// <summary>
        /// Returns the dictionary instance stored in Receptions, so changes to it are visible
        /// through both properties.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, int> ReceptionStatusMapping { get => Receptions.StatusMapping; set => Receptions.StatusMapping = value; }

        [JsonIgnore]
        public DateTime receptionStartSync { get => Receptions.StartSync; set => Receptions.StartSync = value; }

        [JsonIgnore]
        public string Username { get; set; } = "admin";
        [JsonIgnore]
        public string Password { get; set; } = "admin";
    }
}
