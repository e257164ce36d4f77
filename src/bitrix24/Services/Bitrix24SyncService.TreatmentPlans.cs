/*
 * This part of the sync service holds the helpers that fill Bitrix24 deal fields through
 * configured codes, the holder classes for prepared deal, lead and contact data, and a
 * treatment-plan pass. Deal values flow through DealFieldContext. SetDealString drops blank text,
 * and SetDealField turns a logical key into its configured code and stores the value under that
 * code. A key with no code is logged by WarnMissingDealField at most once per key, because all
 * calls share _warnedDealKeys. SyncTreatmentPlansAsync opens a DI scope, reads treatment plans
 * from the configured start and logs how many it found; exceptions are logged and swallowed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using PriteNix.ident.Models;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Background service that syncs dental receptions to Bitrix24 CRM.
/// </summary>
public partial class Bitrix24SyncService : BackgroundService
{

    /// <summary>
    /// Коды полей сделки и заполняемые значения.
    /// </summary>
    private struct DealFieldContext
    {
        /// <summary>
        /// Maps logical keys, as listed in DealFieldCatalog, to the actual Bitrix24 field codes;
        /// fields collects code-to-value pairs ready to be sent.
        /// </summary>
        public Dictionary<string, string> codes;
        public Dictionary<string, object?> fields;
        public Bitrix24Integration integration;
    }

    // ------------------------------------------------------------------
    // БЕЗОПАСНАЯ УСТАНОВКА ПОЛЯ
    // ------------------------------------------------------------------
    // Если в настройках нет кода для ключа, значение в сделку не пишется,
    // отсутствующий код только логируется.

    private void SetDealField(string key, object? value, ref DealFieldContext context)
    {
        // Null values are skipped silently, so a missing value never overwrites a field and never
        // triggers a missing-code warning.
        if (value == null)
        {
            return;
        }

        if (context.codes.TryGetValue(key, out var v) && DealFieldCatalog.IsWritableCode(v))
        {
            // If two keys map to the same code, the later call overwrites the earlier value.
            context.fields[v] = value;
            return;
        }

        // A key whose code exists but fails IsWritableCode is neither written nor warned about;
        // only keys absent from codes reach the warning.
        if (!context.codes.ContainsKey(key))
        {
            WarnMissingDealField(key, value, ref context);
        }
    }

    private void WarnMissingDealField(string key, object? value, ref DealFieldContext context)
    {
        // When Add reports the key was already recorded, the warning was logged before, so each
        // key is reported once for the lifetime of _warnedDealKeys.
        if (!_warnedDealKeys.Add(key))
        {
            return;
        }

        // Если код всё же задан (но дефектный) - показываем его, а не
        // маскируем дефолтом префикса (вводило в заблуждение при диагностике).
        var code = context.codes.TryGetValue(key, out var c) && !string.IsNullOrWhiteSpace(c)
            ? c.Trim()
            : DealFieldCatalog.BuildFieldName(context.integration.Prefix,
                DealFieldCatalog.All.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase))
                    ?? new ContactFieldDef());

        // The hint checks the catalog with a case-sensitive key match, while the default field
        // name above is looked up case-insensitively.
        _logger.DoLog(
            $"Bitrix24: в сделку не записано поле «{key}» со значением «{value}»: " +
            $"нет кода {code} в настройках (каталог: {(DealFieldCatalog.All.Any(f => f.Key == key) ? "есть, выполните обновление полей сделки" : "нет ключа в каталоге")}).",
            Logger.Types.INFO);
    }

    /// <summary>
    /// Записывает строку поля сделки, только если она непустая.
    /// </summary>
    private void SetDealString(string key, string? value, ref DealFieldContext context)
    {
        // Whitespace-only text counts as empty, so "  " writes nothing and logs nothing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        SetDealField(key, value, ref context);
    }

    /// <summary>
    /// Код пользовательского поля сделки для ключа или null, если задавать это поле нельзя.
    /// </summary>
    private string? GetWritableDealCode(string key, ref DealFieldContext context)
    {
        // Applies the same writability rule as SetDealField but without logging, for callers that
        // need the code itself rather than a stored value.
        return context.codes.TryGetValue(key, out var code) && DealFieldCatalog.IsWritableCode(code)
            ? code
            : null;
    }

    /// <summary>
    /// Контакт пациента, подготовленный к выгрузке.
    /// </summary>
    private sealed class PreparedPatientContact
    {
        public PatientRecord PatientRecord { get; set; } = null!;
        public int ExistingContactId { get; set; }
        public int RepresentativeContactId { get; set; }
        public Dictionary<string, object?> Fields { get; set; } = new();
    }

    /// <summary>
    /// Поля базы IDENT не готовы - синхронизацию пропускаем.
    /// </summary>
    private sealed class FieldsNotReadyException : Exception
    {
        public FieldsNotReadyException()
            : base("Поля базы IDENT не готовы - синхронизация пропущена")
        {
        }
    }

    // ==================================================================
    // PREPARED DEAL - подготовленные данные для параллельной обработки
    // ==================================================================

    private class PreparedDeal
    {
        /// <summary>
        /// A DealId of zero or below means the deal does not exist yet; IsNewDeal below is a
        /// separate stored flag and is not derived from DealId.
        /// </summary>
        public bool IsNew => DealId <= 0;
        public ReceptionRecord Rec = null!;
        public Bitrix24Integration Integration = null!;
        public Database Database = null!;
        public Logger Logger = null!;
        public Bitrix24ApiService ApiService = null!;
        public Bitrix24MappingService MappingService = null!;
        public Bitrix24SettingsService SettingsService = null!;
        public int ContactId;
        public int DealId;
        public bool IsNewDeal;
        public string AccessToken = "";
        public string StageId = "";
        public string OriginId = "";
        public Dictionary<string, object?> Fields = new();
        public List<ReceptionServiceLine> ServiceLines = new();
        public string ServicesComment = "";
        public Dictionary<int, int> ExistingProducts = new();
        public int? DealCategoryId;
        public int PipelineId;
        public bool IsPrimaryForDeal;
        public int? MovedToCategory;
        public int ReceptionLeadId;
    }

    // ==================================================================
    // PREPARED LEAD - подготовленные данные для лида
    // ==================================================================

    private class PreparedLead
    {
        /// <summary>
        /// Same rule as for deals: a LeadId of zero or below marks a lead that has not been
        /// created.
        /// </summary>
        public bool IsNewLead => LeadId <= 0;
        public ReceptionRecord Rec = null!;
        public Logger Logger = null!;
        public Bitrix24MappingService MappingService = null!;
        public int ContactId;
        public int LeadId;
        public string StageId = "";
        public string OriginId = "";
        public Dictionary<string, object?> Fields = new();
        public int AdoptedTicketId;
        public SyncConflictStore? Conflicts;
    }

    private async Task SyncTreatmentPlansAsync(Bitrix24Integration integration)
    {
        try
        {
            _logger.DoLog("Начало синхронизации планов лечения в Bitrix24", Logger.Types.INFO);

            // Only negative values mean no pipeline is chosen; a SelectedPipelineId of 0 counts as
            // selected.
            if (integration.SelectedPipelineId < 0)
            {
                _logger.DoLog("Воронка для планов лечения не выбрана", Logger.Types.INFO);
                return;
            }

            // The scope is disposed when the method returns, so the Database and Logger resolved
            // from it are valid only for this pass.
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<Database>();
            var logger = scope.ServiceProvider.GetRequiredService<Logger>();

            var treatmentPlan = new TreatementPlan(database, logger);
            // Plans are read from TreatmentStartSync onward; this pass only counts and logs them
            // and sends nothing to Bitrix24.
            var plans = treatmentPlan.GetList(integration.TreatmentStartSync, null, 0, 0);

            logger.DoLog($"Найдено планов лечения для Bitrix24: {plans.TreatementPlans.Count()}", Logger.Types.INFO);
        }
        catch (Exception ex)
        {
            // Only the message is logged, at INFO level, and the exception is not rethrown, so the
            // caller's sync loop continues.
            _logger.DoLog("Ошибка синхронизации планов лечения: " + ex.Message, Logger.Types.INFO);
        }
    }
}
