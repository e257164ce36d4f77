/*
 * Defines the object tree that Newtonsoft.Json reads from and writes to appsettings.json.
 * AppSettings is the root and nests identity-database, administration, security and
 * CRM-integration groups, each initialised with new(), so a file lacking a section still yields a
 * non-null group. The connection string is stored in one place, Ident.Database.ConnectionString,
 * and the root property only forwards to it. The remaining classes are plain groups of connection,
 * sync, contact-field, reception and runtime values for the AmoCRM and Bitrix24 integrations.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PriteNix.amocrm.Models;
using PriteNix.bitrix24.Models;
using PriteNix.ident;

namespace PriteNix.Models;

public class AppSettings
{
    // ========== СХЕМА appsettings.json ==========
    public int SchemaVersion { get; set; } = 2;

    public string? LicenceKey { get; set; }

    // ========== СТРОКА ПОДКЛЮЧЕНИЯ ==========
    [JsonIgnore]
    public string? DbConnectionString
    {
        // Both the getter and the setter go through Ident, and JsonIgnore keeps the value from
        // being serialized twice: it appears in the JSON only under Ident.Database.
        get => Ident.Database.ConnectionString;
        set => Ident.Database.ConnectionString = value!;
    }

    public CrmType SelectedCrmType { get; set; } = CrmType.AmoCRM;

    // ========== ГРУППЫ НАСТРОЕК ==========
    public IdentSettings Ident { get; set; } = new();
    public AdministrationSettings Administration { get; set; } 
                = new ();    
    public SecuritySettings Security { get; set; } = new();

    // ========== ИНТЕГРАЦИИ ==========

    public AmoCrmIntegration Amo { get; set; } = new();
    public Bitrix24Integration Bitrix { get; set; } = new();
}

/// <summary>
/// Both widget tabs default to enabled and the tab title has a fixed default, so a missing widget
/// section still shows both tabs.
/// </summary>
public class BitrixWidgetSettings
{
    public bool DealTabEnabled { get; set; } = true;
    public bool ContactTabEnabled { get; set; } = true;
    public string TabTitle { get; set; } = "Пациент IDENT";
    // Публичный базовый URL сервиса (например https://your-ident-host:port); пусто =
    // взять из текущего запроса
    public string HandlerBaseUrl { get; set; } = "";
    public DateTime? RegisteredAt { get; set; }
}

public class IdentSettings
{
    public DatabaseSettings Database { get; set; } = new();
}

public class DatabaseSettings
{
    public string ConnectionString { get; set; } = string.Empty;
}

public class AdministrationSettings
{
    public string Username { get; set; } = "admin";
    public string Password { get; set; } = "admin";
}

public class SecuritySettings
{
    /// <summary>
    /// Replace makes a loaded list take the place of these two loopback entries instead of being
    /// added after them.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> AllowedIPs { get; set; } = new() { "127.0.0.1", "::1" };
    /// <summary>
    /// Kept as text rather than a number; "403" applies whenever the file gives no value.
    /// </summary>
    public string DenyAction { get; set; } = "403";
}

// ========== ИНТЕГРАЦИИ ==========

public class AmoConnectionSettings
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
}

public class AmoSyncSettings
{
    public int SelectedPipelineId { get; set; }
    public List<int>? SelectedStatusIds { get; set; }       // только ID, без имён
    public bool ExportTreatmentPlans { get; set; }
    public bool ExportReceptions { get; set; }
    public decimal MinimalPrice { get; set; } = 1000;
    public string Tag { get; set; } = string.Empty;
    public DateTime? LastSyncTime { get; set; }
    /// <summary>
    /// DateTime.Now is read when the object is constructed, so a settings object without a saved
    /// value starts from the moment it was created.
    /// </summary>
    public DateTime TreatmentStartSync { get; set; } = DateTime.Now;
    public bool SyncEnabled { get; set; }
    public int LogLevel { get; set; } = 1;
}

public class AmoContactFieldSettings
{
    public string? GenderFieldCode { get; set; }
    public string? BirthDateFieldCode { get; set; }
    public string? VisitsFieldCode { get; set; }
    public string? PaidAmountFieldCode { get; set; }
    public string? DoctorFieldCode { get; set; }
    public string? ReceptionDoctorFieldCode { get; set; }
}

public class AmoReceptionSettings
{
    public int PipelineId { get; set; }
    /// <summary>
    /// The values here are ints, while the page keeps its reception status mappings with string
    /// values.
    /// </summary>
    public Dictionary<int, int>? StatusMapping { get; set; }  // ReceptionStatusId → StatusId
    public DateTime StartSync { get; set; } = DateTime.Now;
}

/// <summary>
/// CreatedAt takes the construction time; UpdatedAt stays null until something assigns it.
/// </summary>
public class AmoRuntimeSettings
    {
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? UpdatedAt { get; set; }
    }

    // ========== BITRIX24 — группы настроек ==========
public class BitrixConnectionSettings
{
    public string PortalDomain { get; set; } = string.Empty;
    public string WebhookUrl { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public DateTime AccessTokenExpiresAt { get; set; }
    public string CloudToken { get; set; } = string.Empty;
    public string ConnectionToken { get; set; } = string.Empty;
}

public class BitrixSyncSettings
{
    public int SelectedPipelineId { get; set; }              // 0 — не выбрана
    /// <summary>
    /// Replace makes deserialization build a new list from the JSON instead of adding the loaded
    /// IDs to a list already assigned.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<int>? SelectedStatusIds { get; set; }      // только ID, без имён
    public string Prefix { get; set; } = string.Empty;
    public decimal MinimalPrice { get; set; } = 1000;
    public bool ExportTreatmentPlans { get; set; }
    public bool ExportReceptions { get; set; }
    public string Tag { get; set; } = string.Empty;
    public DateTime TreatmentStartSync { get; set; } = DateTime.Now;
    public DateTime? LastSyncTime { get; set; }
    public DateTime? LastPaidAmountSync { get; set; }        // Отметка синхронизации оплаченной суммы
    public bool SyncEnabled { get; set; }
}

public class BitrixContactFieldSettings
{
    /// <summary>
    /// Unlike the nullable codes below, these two start with fixed field codes, so they hold a
    /// value even when the file omits them.
    /// </summary>
    public string ExportFieldCode { get; set; } = "ORIGIN_ID";
    public string CommentFieldCode { get; set; } = "COMMENTS";
    public string? GenderFieldCode { get; set; }
    public string? BirthDateFieldCode { get; set; }
    public string? VisitsFieldCode { get; set; }
    public string? AgentFieldCode { get; set; }
    public string? PaidAmountFieldCode { get; set; }
    public string? DoctorFieldCode { get; set; }
    public string? ReceptionDoctorFieldCode { get; set; }
    public string? CardNumberFieldCode { get; set; }
    public string? SmsReceiveFieldCode { get; set; }
    public string? SupervisorFieldCode { get; set; }
    public string? AdditionalCommentFieldCode { get; set; }
    public string? InfoSourceFieldCode { get; set; }
    public string? FirstConsultationFieldCode { get; set; }
    public string? FirstTreatFieldCode { get; set; }
    public string? BranchFieldCode { get; set; }
    public Dictionary<string, string>? BranchEnumerationMap { get; set; }
    public Dictionary<string, string>? UserFieldCodes { get; set; }
    public DateTime? FieldsEnsuredAt { get; set; }
    public string? FieldsEnsuredPrefix { get; set; }
}
