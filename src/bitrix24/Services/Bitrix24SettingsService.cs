/*
 * Stores and reads the Bitrix24 section of the shared application settings, and runs the setup of
 * custom fields and card sections on the portal. Every mutator follows the same pattern: it loads
 * the whole settings object through the base class, changes the Bitrix part, stamps UpdatedAt in
 * most cases and saves the whole object back. The four ensure workflows (contact, deal, lead and
 * reception lead) share one shape. Each reads branch, ad-channel or chair lists from the IDENT
 * database to fill list values, asks Bitrix24ApiService to create or resolve the fields, merges
 * the resolved codes into the stored map, records when and under which prefix this happened, and
 * then rebuilds the card section only when something changed or it is missing. Saving a new
 * mapping clears the matching EnsuredAt stamp, so the next contact ensure cannot take its cooldown
 * shortcut. Token methods get and refresh portal access through Bitrix24ProxyService.
 */
using System.Data;
using System.Text;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.Models;
using PriteNix.Services;
using PriteNix.Services.Licensing;
using Newtonsoft.Json;

namespace PriteNix.bitrix24.Services
{
    public class Bitrix24SettingsService : BaseSettingsService
    {
        /// <summary>
        /// Cap on how many failure or skip descriptions EnsureDealFieldsAsync puts into its result
        /// message.
        /// </summary>
        private const int MaxProblemsInMessage = 5;

        private readonly TokenService _tokenService;

        private readonly HttpClient _http = new();
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Length of the window after a full contact-field ensure during which a non-forced
        /// EnsureFieldsAndGroupsAsync may use the presence-check shortcut instead of full creation.
        /// </summary>
        public const int EnsureCooldownHours = 24;
        /// <summary>
        /// Hands encryption and logger to the base settings service, which uses them for load and
        /// save, and keeps the token service and configuration.
        /// </summary>
        public Bitrix24SettingsService(
            EncryptionService encryption,
            TokenService tokenService,
            Logger logger,
            IConfiguration configuration)
            : base(encryption, logger)
        {
            _tokenService = tokenService;
            _configuration = configuration;
        }
        public async Task<(bool success, string message)> ValidateCloudTokenAsync(string connectionToken)
        {
            try
            {
                // The proxy address comes only from configuration; when it is missing or empty the
                // method fails before any network call.
                var proxyUrl = _configuration["Bitrix24Proxy:ProxyUrl"];

                if (string.IsNullOrEmpty(proxyUrl))
                {
                    return (false, "Proxy URL не настроен");
                }

                // A fresh proxy service with its own HttpClient is built for each call from the
                // configured URL and the token under test, so a token can be checked before it is
                // stored.
                var proxyService = new Bitrix24ProxyService(new HttpClient(), proxyUrl, connectionToken);

                // ValidateConnectionTokenAsync saves the token, access data and webhook URL itself
                // when it succeeds.
                var result = await ValidateConnectionTokenAsync(proxyService, connectionToken);

                var (success, message) = result;

                if (success)
                {
                    // Settings are loaded again because the validation step has just saved token
                    // data; saving a copy loaded earlier would lose those values.
                    var settings = await LoadSettingsAsync();
                    settings.SelectedCrmType = CrmType.Bitrix24;
                    await SaveSettingsAsync(settings);
                }

                return (success, message);
            }
            catch (Exception ex)
            {
                // Validation catches its own errors, so this handler mainly covers failures in
                // reading configuration, building the proxy, or the settings load and save; they
                // become a failed result carrying the exception text.
                _logger.DoLog($"Bitrix token error: {ex.Message}", Logger.Types.INFO);

                return (false, ex.Message);
            }
        }
        /// <summary>
        /// Clears LastSyncTime, so GetLastSyncTimeAsync returns null until SaveLastSyncTimeAsync
        /// stores a new value.
        /// </summary>
        public async Task ResetSyncAsync()
        {
            var settings = await LoadSettingsAsync();
            settings.Bitrix.LastSyncTime = null;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }
        public async Task<Bitrix24Integration> GetIntegrationAsync()
        {
            // Each call loads settings anew and returns their Bitrix part.
            var settings = await LoadSettingsAsync();
            return settings.Bitrix;
        }
        public override async Task<DateTime?> GetLastSyncTimeAsync()
        {
            var settings = await LoadSettingsAsync();
            return settings.Bitrix.LastSyncTime;
        }

        public async Task<DateTime?> GetLastPaidAmountSyncAsync()
        {
            // Null means no paid-amount sync time has been stored, or it was cleared through
            // SaveLastPaidAmountSyncAsync(null).
            var settings = await LoadSettingsAsync();
            return settings.Bitrix.LastPaidAmountSync;
        }

        public async Task SaveLastPaidAmountSyncAsync(DateTime? time)
        {
            var settings = await LoadSettingsAsync();
            // Null is accepted and clears the stored time.
            settings.Bitrix.LastPaidAmountSync = time;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }
        public async Task SaveWebhookAsync(string url)
        {
            var settings = await LoadSettingsAsync();
            settings.Bitrix.WebhookUrl = url;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            // Saving a webhook also makes Bitrix24 the selected CRM, as a successful token
            // validation does.
            settings.SelectedCrmType = CrmType.Bitrix24;
            await SaveSettingsAsync(settings);
        }

        public async Task SaveUserSettingsAsync(Bitrix24Integration model)
        {
            // Copies the form model into stored settings. Tokens are handled first, then plain
            // values, then the contact code map, which is reconciled with the individual code
            // properties, then reception, lead and ticket options.
            var settings = await LoadSettingsAsync();

            // Precedence example: ConnectionToken "A" and CloudToken "B" store "A"; a blank
            // ConnectionToken with CloudToken "B" stores "B"; both blank leave the stored token
            // unchanged.
            if (!string.IsNullOrWhiteSpace(model.ConnectionToken))
            {
                settings.Bitrix.ConnectionToken = model.ConnectionToken;
            }
            else if (!string.IsNullOrWhiteSpace(model.CloudToken))
            {
                settings.Bitrix.ConnectionToken = model.CloudToken;
            }

            // CloudToken is kept equal to ConnectionToken whenever a token is stored, including
            // one kept from earlier settings.
            if (!string.IsNullOrWhiteSpace(settings.Bitrix.ConnectionToken))
            {
                settings.Bitrix.CloudToken = settings.Bitrix.ConnectionToken;
            }

            // These assignments copy the model as is, so null or blank values in the model
            // overwrite stored ones.
            settings.Bitrix.MinimalPrice = model.MinimalPrice;
            settings.Bitrix.SelectedPipelineId = model.SelectedPipelineId;
            settings.Bitrix.SelectedStatusIds = model.SelectedStatusIds;
            settings.Bitrix.Tag = model.Tag;
            settings.Bitrix.Prefix = model.Prefix;
            settings.Bitrix.ExportTreatmentPlans = model.ExportTreatmentPlans;
            settings.Bitrix.ExportReceptions = model.ExportReceptions;
            settings.Bitrix.CardNumberFieldCode = model.CardNumberFieldCode;
            settings.Bitrix.TreatmentStartSync = model.TreatmentStartSync;
            settings.Bitrix.ReceptionStartSync = model.ReceptionStartSync;
            settings.Bitrix.ReUploadReceptions = model.ReUploadReceptions;
            settings.Bitrix.ReUploadReceptionsFrom = model.ReUploadReceptionsFrom;
            settings.Bitrix.GenderFieldCode = model.GenderFieldCode;
            settings.Bitrix.BirthDateFieldCode = model.BirthDateFieldCode;
            settings.Bitrix.VisitsFieldCode = model.VisitsFieldCode;
            settings.Bitrix.AgentFieldCode = model.AgentFieldCode;
            settings.Bitrix.SupervisorFieldCode = model.SupervisorFieldCode;
            settings.Bitrix.SMSReceiveFieldCode = model.SMSReceiveFieldCode;
            settings.Bitrix.CommentAdditionalFieldId = model.CommentAdditionalFieldId;
            settings.Bitrix.PaidAmountFieldCode = model.PaidAmountFieldCode;
            settings.Bitrix.DoctorFieldCode = model.DoctorFieldCode;
            settings.Bitrix.ReceptionDoctorFieldCode = model.ReceptionDoctorFieldCode;
            settings.Bitrix.CardNumberFieldCode = model.CardNumberFieldCode;
            settings.Bitrix.CommentFieldCode = model.CommentFieldCode;
            settings.Bitrix.InfoSourceFieldCode = model.InfoSourceFieldCode;
            settings.Bitrix.FirstConsultationFieldCode = model.FirstConsultationFieldCode;
            settings.Bitrix.FirstTreatFieldCode = model.FirstTreatFieldCode;
            settings.Bitrix.BranchFieldCode = model.BranchFieldCode;
            settings.Bitrix.BranchEnumerationMap = model.BranchEnumerationMap;

            // A null map in the model keeps the stored contact map; a non-null one replaces it as
            // a whole.
            if (model.UserFieldCodes != null)
                settings.Bitrix.UserFieldCodes = model.UserFieldCodes;
            // A null stamp makes the cooldown comparison in EnsureFieldsAndGroupsAsync false, so
            // the next non-forced ensure goes straight to full creation.
            settings.Bitrix.FieldsEnsuredAt = null;

            // Runs after the individual codes were copied from the model, so any writable or none
            // entry in UserFieldCodes overrides what the model carried in those properties.
            SyncLegacyFieldCodes(settings.Bitrix);

            settings.Bitrix.ReceptionPipelineId = model.ReceptionPipelineId;
            settings.Bitrix.ReceptionStatusMapping = model.ReceptionStatusMapping;
            settings.Bitrix.ReceptionStatusMappingPrimary = model.ReceptionStatusMappingPrimary;
            settings.Bitrix.ReceptionStatusMappingRepeat = model.ReceptionStatusMappingRepeat;
            settings.Bitrix.TerminalStageIds = model.TerminalStageIds;
            settings.Bitrix.DealObserversEnabled = model.DealObserversEnabled;
            settings.Bitrix.CancelTag = model.CancelTag;
            settings.Bitrix.TransferTag = model.TransferTag;
            settings.Bitrix.ReceptionTimelineActivity = model.ReceptionTimelineActivity;
            settings.Bitrix.ReceptionSinglePipeline = model.ReceptionSinglePipeline;
            settings.Bitrix.ReceptionPrimaryPipelineId = model.ReceptionPrimaryPipelineId;
            settings.Bitrix.ReceptionRepeatPipelineId = model.ReceptionRepeatPipelineId;
            settings.Bitrix.ReceptionPrimaryAssignedUserId = model.ReceptionPrimaryAssignedUserId;
            settings.Bitrix.ReceptionRepeatAssignedUserId = model.ReceptionRepeatAssignedUserId;
            settings.Bitrix.ContactAssignedUserId = model.ContactAssignedUserId;
            // Overwrites the ReceptionPipelineId copied a few lines above, so the stored value
            // always ends up equal to ReceptionPrimaryPipelineId.
            settings.Bitrix.ReceptionPipelineId = model.ReceptionPrimaryPipelineId;
            settings.Bitrix.ExportManualTickets = model.ExportManualTickets;
            settings.Bitrix.LeadStatusId = model.LeadStatusId;
            settings.Bitrix.TicketSelectedGroupIds = model.TicketSelectedGroupIds;
            settings.Bitrix.LeadStartSync = model.LeadStartSync;
            settings.Bitrix.LeadAssignedUserId = model.LeadAssignedUserId;
            settings.Bitrix.LeadSourceId = model.LeadSourceId;
            settings.Bitrix.ReceptionLeadSourceId = model.ReceptionLeadSourceId;
            // As with the contact map, a null lead or reception-lead map in the model keeps the
            // stored one.
            if (model.LeadUserFieldCodes != null)
                settings.Bitrix.LeadUserFieldCodes = model.LeadUserFieldCodes;
            if (model.ReceptionLeadUserFieldCodes != null)
                settings.Bitrix.ReceptionLeadUserFieldCodes = model.ReceptionLeadUserFieldCodes;
            settings.Bitrix.PrimaryReceptionMode = model.PrimaryReceptionMode;
            settings.Bitrix.LeadStageMapping = model.LeadStageMapping;

            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        /// <summary>
        /// Copies codes from the UserFieldCodes map into the older per-field properties so that
        /// code reading those properties sees the same choices. Each catalog key is tied to one
        /// property; a null map leaves every property unchanged.
        /// </summary>
        private static void SyncLegacyFieldCodes(Bitrix24Integration b)
        {
            if (b.UserFieldCodes == null) return;

            // Yields the trimmed code only when the key exists and ContactFieldCatalog accepts the
            // value as writable; otherwise null.
            string? writableCode(string key)
                => b.UserFieldCodes.TryGetValue(key, out var v) &&
                   ContactFieldCatalog.IsWritableCode(v) ? v.Trim() : null;

            // True when the stored value for the key is the catalog's marker for a deliberately
            // unused field.
            bool isNoneCode(string key)
                => b.UserFieldCodes.TryGetValue(key, out var v) &&
                   ContactFieldCatalog.IsNoneCode(v);

            // Example for "SEX": a none value stores null in GenderFieldCode; a writable value "
            // UF_X " stores "UF_X"; a missing key or a non-writable value keeps the current
            // GenderFieldCode.
            string? resolve(string key, string? current)
                => isNoneCode(key) ? null : (writableCode(key) ?? current);

            b.BirthDateFieldCode = resolve("BIRTHDAY", b.BirthDateFieldCode);
            b.GenderFieldCode = resolve("SEX", b.GenderFieldCode);
            b.AgentFieldCode = resolve("AGENT", b.AgentFieldCode);
            b.SupervisorFieldCode = resolve("SUPERVISOR", b.SupervisorFieldCode);
            b.SMSReceiveFieldCode = resolve("SMS_REJECT", b.SMSReceiveFieldCode);
            b.CardNumberFieldCode = resolve("CARD", b.CardNumberFieldCode);
            b.VisitsFieldCode = resolve("VISITS", b.VisitsFieldCode);
            b.PaidAmountFieldCode = resolve("TOTAL_PAID", b.PaidAmountFieldCode);
            b.InfoSourceFieldCode = resolve("INFO_SOURCE", b.InfoSourceFieldCode);
            b.BranchFieldCode = resolve("BRANCH", b.BranchFieldCode);
            b.AdditionalCommentFieldCode = resolve("COMMENT2", b.AdditionalCommentFieldCode);
            b.FirstConsultationFieldCode = resolve("FIRST_VISIT", b.FirstConsultationFieldCode);
            b.FirstTreatFieldCode = resolve("LAST_VISIT", b.FirstTreatFieldCode);
        }


        /// <summary>
        /// Lists contact catalog keys that still have no usable field after an ensure. A key counts
        /// as ready when the portal run disabled it, resolved it into the mapping, or the saved map
        /// marks it as deliberately unused.
        /// </summary>
        private static List<string> ComputeNotReadyKeys(
    Dictionary<string, string>? saved, FieldEnsureResult fields)
        {
            // Disabled keys are compared case-insensitively, so "sex" in Disabled covers catalog
            // key "SEX".
            var anyMissingPortalKey = new HashSet<string>(fields.Disabled, StringComparer.OrdinalIgnoreCase);
            var notReady = new List<string>();
            foreach (var def in ContactFieldCatalog.All)
            {
                if (anyMissingPortalKey.Contains(def.Key)) continue;
                if (fields.Mapping.ContainsKey(def.Key)) continue;
                // A saved none marker means the user chose to skip the field, so it must not block
                // readiness.
                if (saved != null &&
                    saved.TryGetValue(def.Key, out var value) &&
                    ContactFieldCatalog.IsNoneCode(value)) continue;
                notReady.Add(def.Key);
            }
            return notReady;
        }

        /// <summary>
        /// Result of EnsureFieldsAndGroupsAsync: Success and FieldsReady report whether contact
        /// fields can be used, Message is the text for the user and NotReadyKeys lists the catalog
        /// keys still missing.
        /// </summary>
        public sealed class EnsureFieldsOutcome
        {
            public bool Success { get; init; }
            /// <summary>
            /// Defaults to true only for instances built directly; both factories below set it
            /// explicitly.
            /// </summary>
            public bool FieldsReady { get; init; } = true;
            public string Message { get; init; } = "";
            public IReadOnlyList<string> NotReadyKeys { get; init; } = Array.Empty<string>();
            /// <summary>
            /// Both factories set Success and FieldsReady to the same value, true for Ok and false
            /// for NotReady.
            /// </summary>
            public static EnsureFieldsOutcome Ok(string message)
                => Ready(message);

            public static EnsureFieldsOutcome NotReady(string message, IEnumerable<string> keys)
                => Blocked(message, keys);
            private static EnsureFieldsOutcome Ready(string message)
                => new() { Success = true, FieldsReady = true, Message = message };

            /// <summary>
            /// The keys are copied into a list, so later changes to the caller's sequence do not
            /// alter the outcome.
            /// </summary>
            private static EnsureFieldsOutcome Blocked(string message, IEnumerable<string> keys)
                => new()
                {
                    Success = false,
                    FieldsReady = false,
                    Message = message,
                    NotReadyKeys = keys.ToList()
                };
        }



        /// <summary>
        /// Makes sure the contact custom fields and their card section exist for the current
        /// prefix. It can stop at a fast presence check, repair only the section, or run full
        /// creation, and in the full case it stores the resolved codes. Each failure is turned into
        /// an outcome rather than thrown.
        /// </summary>
        public async Task<EnsureFieldsOutcome> EnsureFieldsAndGroupsAsync(
    Bitrix24ApiService apiService, bool force = true)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            // Without a prefix the field codes cannot be built, so nothing is called on the portal
            // and nothing is saved.
            if (string.IsNullOrWhiteSpace(b.Prefix))
                return EnsureFieldsOutcome.NotReady(
                    "Не задан префикс инстанса - коды полей построить нельзя", Array.Empty<string>());

            // Prefix is not blank here, so a never-set FieldsEnsuredPrefix counts as a change; the
            // comparison ignores letter case.
            bool prefixChanged = !string.Equals(b.FieldsEnsuredPrefix, b.Prefix, StringComparison.OrdinalIgnoreCase);
            bool hasMapping = b.UserFieldCodes != null && b.UserFieldCodes.Count > 0;

            // Быстрая проверка: поля с этим префиксом уже создавались не позднее EnsureCooldownHours назад
            if (!force && !prefixChanged && hasMapping
                && b.FieldsEnsuredAt > DateTime.Now.AddHours(-EnsureCooldownHours))
            {
                // A null FieldsEnsuredAt makes the lifted comparison above false, so the shortcut
                // needs a recorded ensure. Example: ensured 10 hours ago with a 24-hour cooldown
                // qualifies; 30 hours ago does not.
                try
                {
                    var fieldsReport = await apiService.CheckContactFieldsPresenceAsync(b, null);

                    // Nothing is saved on this return, so FieldsEnsuredAt keeps its old value and
                    // the cooldown still counts from the last full run.
                    if (!fieldsReport.HasProblems)
                        return EnsureFieldsOutcome.Ok(
                            $"Поля базы {b.Prefix} на месте, секция в порядке (быстрая проверка)");

                    // Поля на месте, нарушена только секция - чиним её без полной проверки
                    if (fieldsReport.MissingKeys.Count == 0
                        && fieldsReport.UnresolvedManualKeys.Count == 0
                        && (fieldsReport.SectionMissing || fieldsReport.SectionMissingFields.Count > 0)
                        && b.UserFieldCodes != null)
                    {
                        // The repair is tried only when every field is present and just the
                        // section is missing or incomplete. If it returns false, or the report
                        // shows other problems, control leaves this block and full creation below
                        // runs.
                        if (await apiService.RepairContactCardSectionAsync(b, b.UserFieldCodes))
                            return EnsureFieldsOutcome.Ok(
                                $"Поля базы {b.Prefix} на месте, секция карточки отремонтирована");
                    }
                }
                catch (Exception ex)
                {
                    _logger.DoLog(
                        $"Bitrix24: быстрая проверка полей не удалась: {ex.Message}",
                        Logger.Types.INFO);
                    // An error during the quick check returns success without running full
                    // creation, so an unreachable portal does not block the caller.
                    return EnsureFieldsOutcome.Ok(
                        "Быстрая проверка полей пропущена (портал недоступен)");
                }
            }
            else if (!force && (!hasMapping || prefixChanged || !b.FieldsEnsuredAt.HasValue))
            {
                // This branch only logs why the shortcut was not taken; full creation below runs
                // in every case that reaches it. With force true, neither branch runs.
                _logger.DoLog(
                    $"Bitrix24: лёгкая проверка пропущена — нужно полное создание " +
                    $"(mapping={(hasMapping ? b.UserFieldCodes!.Count : 0)}, " +
                    $"prefixChanged={prefixChanged})", Logger.Types.INFO);
            }

            try
            {
                // Branch names use the default case-sensitive comparer, while ad-channel names are
                // matched ignoring case.
                var branchMap = new Dictionary<string, string>();
                var adMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Without an IDENT connection string both maps stay empty, and list fields are
                // created without values.
                var connectionString = settings.Ident?.Database?.ConnectionString;
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    try
                    {
                        var identDb = new PriteNix.ident.Database(connectionString, _logger);
                        var branchService = new PriteNix.ident.Branch(identDb, _logger);

                        // Only branches with a positive ID and a non-blank name are used; a branch
                        // named "Main" with ID 7 maps to "BR7", and a later branch with the same
                        // name overwrites it.
                        foreach (var br in branchService.GetBranches().Branches)
                            if (br.ID > 0 && !string.IsNullOrWhiteSpace(br.Name))
                                branchMap[br.Name] = "BR" + br.ID;

                        var patientRepo = new PriteNix.ident.Patient(identDb, _logger);
                        // The first channel seen for a name wins, so channel 3 named "Site" gives
                        // "AD3" and a later "site" is ignored.
                        foreach (var (adId, adName) in patientRepo.GetAdChannels())
                            if (!adMap.ContainsKey(adName))
                                adMap[adName] = "AD" + adId;
                    }
                    catch (Exception exIdent)
                    {
                        // The failure is only logged; ensure continues with whatever entries were
                        // added to the maps before the error.
                        _logger.DoLog(
                            $"Bitrix24: справочники IDENT не прочитаны, поля филиала и рекламного канала " +
                            $"создадутся без значений: {exIdent.Message}", Logger.Types.INFO);
                    }
                }

                // The returned result carries the resolved Mapping plus the Created, Recreated,
                // Existing, Manual, Disabled, Failed and Skipped groups that the message below
                // reports.
                var fields = await apiService.EnsureContactUserFieldsAsync(b, branchMap, adMap, force);

                bool groupOk = true;
                // The section is rebuilt when forced or when any field was created, recreated or
                // taken from a manual mapping. An exception here goes to the outer catch before
                // the save, so nothing from this run is stored.
                if (force || fields.Created.Count > 0 || fields.Recreated.Count > 0
                    || fields.Manual.Count > 0)
                    
                    groupOk = await apiService.EnsureContactCardSectionAsync(b, fields.Mapping);
                
                else if (!force) {
                    // Поля не менялись: секцию карточки сверяем и чиним только если она нарушена
                    try
                    {
                        // Reached only when nothing changed and force is false. The section is
                        // repaired only if the presence report finds it missing or incomplete, and
                        // an error here is logged while groupOk stays true.
                        var presence = await apiService.CheckContactFieldsPresenceAsync(
                            b, fields.Mapping);
                        if (presence.SectionMissing
                            || presence.SectionMissingFields.Count > 0)
                        {
                            groupOk = await apiService.RepairContactCardSectionAsync(
                                b, fields.Mapping);
                        }
                    }
                    catch (Exception exPresence)
                    {
                        _logger.DoLog(
                            $"Bitrix24: проверка секции после ensure не удалась: {exPresence.Message}",
                            Logger.Types.INFO);
                    }
                }

                // The merged codes, the time stamp and the prefix are saved even when some fields
                // failed. The stored prefix is what makes a later prefix change detectable.
                b.UserFieldCodes = MergeFieldCodes(b.UserFieldCodes, fields.Mapping);
                b.FieldsEnsuredAt = DateTime.Now;
                b.FieldsEnsuredPrefix = b.Prefix;
                // Refreshes the older per-field properties from the merged map before saving.
                SyncLegacyFieldCodes(b);
                b.UpdatedAt = DateTime.Now;
                await SaveSettingsAsync(settings);

                // The last sentence depends on the result: with an empty mapping no group is
                // needed, otherwise it reports whether the section step succeeded.
                var msg =
                    $"Создано полей: {fields.Created.Count}, уже было: {fields.Existing.Count}, " +
                    $"из сопоставления: {fields.Manual.Count}, " +
                    $"выключено: {fields.Disabled.Count}, " +
                    $"ошибок: {fields.Failed.Count}, пропущено: {fields.Skipped.Count}. " +
                    (fields.Mapping.Count == 0
                        ? "Все поля базы выключены: группа в карточке не нужна."
                        : groupOk
                            ? "Группа полей в карточке создана."
                            : "ГРУППУ СОЗДАТЬ НЕ УДАЛОСЬ - поля созданы, но в карточке лежат без группировки.");

                // Failures and skips are listed together; with 8 problems the first five are
                // shown, followed by "и ещё 3".
                var problems = fields.Failed
                    .Select(f => $"{f.name}: {f.message}")
                    .Concat(fields.Skipped.Select(s => $"{s.name}: {s.reason}"))
                    .ToList();
                if (problems.Count > 0)
                    msg += $" Проблемы: {string.Join("; ", problems.Take(5))}" +
                           (problems.Count > 5 ? $" и ещё {problems.Count - 5} (подробности в логе)." : "");

                // Readiness is judged against the merged map, so none markers saved earlier still
                // excuse their keys.
                var notReady = ComputeNotReadyKeys(b.UserFieldCodes, fields);
                if (notReady.Count > 0)
                {
                    _logger.DoLog(
                        $"Bitrix24: не готовы поля базы {b.Prefix} ({notReady.Count}): " +
                        string.Join(", ", notReady), Logger.Types.INFO);

                    // The hint is added only when no problems were already listed in the message.
                    if (problems.Count == 0)
                        msg += " Поля не готовы - добавьте сопоставление или включите пропуск поля.";

                    return EnsureFieldsOutcome.NotReady(msg, notReady);
                }

                // At this point notReady is empty, so a run where every key is usable but some
                // creation failed returns NotReady with no keys.
                return fields.Failed.Count == 0
                    ? EnsureFieldsOutcome.Ok(msg)
                    : EnsureFieldsOutcome.NotReady(msg, notReady);
            }
            catch (Exception ex)
            {
                // Interpolating the exception logs its full text including the stack trace, while
                // the user sees only the message.
                _logger.DoLog($"Bitrix24: ошибка создания полей: {ex}", Logger.Types.INFO);
                return EnsureFieldsOutcome.NotReady("Ошибка проверки полей: " + ex.Message, Array.Empty<string>());
            }
        }


        /// <summary>
        /// Builds a case-insensitive map where freshly resolved codes override older ones. Example:
        /// previous {"SEX": " UF_A ", "CARD": "UF_C"} and resolved {"sex": "UF_B"} give {"SEX":
        /// "UF_B", "CARD": "UF_C"}.
        /// </summary>
        private static Dictionary<string, string> MergeFieldCodes(
    Dictionary<string, string> previous,
    IReadOnlyDictionary<string, string> resolved)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // 1) Старый маппинг (независимо от префикса - нужен для поиска
            //    уже созданных полей со старым кодом)
            if (previous != null)
            {
                foreach (var (key, value) in previous)
                {
                    // Blank old values are dropped and the rest are trimmed; old entries are kept
                    // whatever prefix they were built for.
                    if (!string.IsNullOrWhiteSpace(value))
                        fields[key] = value.Trim();
                }
            }

            // 2) Разрешённый маппинг - он только что проверен/создан
            foreach (var (key, value) in resolved)
            {
                // Resolved values overwrite old ones for the same key in any letter case; they are
                // stored without trimming, and blank ones never replace an older code.
                if (!string.IsNullOrWhiteSpace(value))
                    fields[key] = value;
            }
            return fields;
        }

        /// <summary>Добавить или удалить сопоставление сотрудника IDENT с пользователем Portal.</summary>
        public async Task SetStaffUserMappingAsync(int staffId, int userId)
        {
            // The staff ID must be positive; a user ID of 0 or less removes the entry instead of
            // storing it.
            if (staffId <= 0)
                throw new ArgumentOutOfRangeException(nameof(staffId), "ID сотрудника IDENT должен быть больше нуля");

            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;
            // A missing map is created as case-insensitive; a map loaded from settings is used as
            // it is.
            b.StaffUserMap ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            var key = staffId.ToString();
            // The previous value is kept only for the log line and is 0 when the staff member had
            // no entry.
            var before = b.StaffUserMap.TryGetValue(key, out var prev) ? prev : 0;

            // Unlike SaveStaffUserMapAsync, which keeps explicit 0 entries, this removes them;
            // ResolvePortalUserId returns 0 either way.
            if (userId > 0)
                b.StaffUserMap[key] = userId;
            else
                b.StaffUserMap.Remove(key);

            b.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);

            _logger.DoLog(
                $"Bitrix24: сопоставление сотрудника IDENT {staffId} изменено {before} -> {userId}. " +
                $"Всего записей в карте: {b.StaffUserMap.Count}", Logger.Types.INFO);
        }

        public async Task SaveDefaultObserverUserIdAsync(int userId)
        {
            // Zero is allowed and means no default observer, as the log text below shows; negative
            // IDs are rejected before anything is loaded.
            if (userId < 0)
                throw new ArgumentOutOfRangeException(nameof(userId), "ID пользователя портала не может быть отрицательным");

            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;
            var before = b.DealFields.DefaultObserverUserId;

            b.DealFields.DefaultObserverUserId = userId;

            b.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);

            // Both sides of the log line show "не назначать" for 0, and also for any value of 0 or
            // less stored earlier.
            var afterText = userId > 0 ? $"ID {userId}" : "не назначать";
            var beforeText = before > 0 ? $"ID {before}" : "не назначать";

            _logger.DoLog(
                $"Bitrix24: сотрудник по умолчанию для несопоставленных врачей изменён {beforeText} -> {afterText}",
                Logger.Types.INFO);
        }

        /// <summary>
        /// Сохранить сопоставление строк "Сотрудник ↔ Пользователь" одним проходом.
        /// </summary>
        public async Task SaveStaffUserMapAsync(List<StaffMappingRow> rows)
        {
            // Replaces the whole staff map, so staff members missing from rows lose their mapping.
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // Rows with a staff ID of 0 or less are skipped; when a staff ID repeats, the last
                // row wins.
                if (row.StaffId <= 0)
                    continue;
                // Строки без пользователя тоже пишем: 0 значит "явно не сопоставлен"
                map[row.StaffId.ToString()] = row.UserId;
            }

            b.StaffUserMap = map;
            b.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);

            // Only positive user IDs count as mapped in the log; explicit 0 entries count toward
            // the total.
            var withUser = map.Values.Count(v => v > 0);
            _logger.DoLog(
                $"Bitrix24: сохранено сопоставление сотрудников - всего {map.Count}, " +
                $"сопоставлено с пользователями портала {withUser}", Logger.Types.INFO);
        }

        /// <summary>Взять ID пользователя портала для сотрудника IDENT из сохранённой карты.</summary>
        public int ResolvePortalUserId(Bitrix24Integration? integration, int staffId)
        {
            // Returns 0 for a missing integration or map, a staff ID of 0 or less, an unmapped
            // staff member, or an entry stored as 0.
            if (integration?.StaffUserMap == null || staffId <= 0)
                return 0;

            return integration.StaffUserMap.TryGetValue(staffId.ToString(), out var userId)
                ? userId
                : 0;
        }

        /// <summary>
        /// Идентификатор элемента кабинета для Portal: имя кабинета латиницей
        /// (не длиннее 20 символов) и хэш FNV-1a полного имени.
        /// </summary>
        private static string BuildChairXmlId(string name)
        {
            // Non-ASCII letters such as Cyrillic, and every non-alphanumeric character, become
            // '_', so names that differ only in those characters share this part and differ only
            // by hash.
            var sb = new StringBuilder("AR");
            foreach (var ch in name)
                sb.Append(char.IsLetterOrDigit(ch) && ch < 128
                    ? char.ToUpperInvariant(ch)
                    : '_');
            // The 20-character limit includes the "AR" prefix, so at most 18 characters of the
            // name survive.
            if (sb.Length > 20) sb.Length = 20;
            // These are the 32-bit FNV-1a offset basis and prime; each UTF-16 character is XORed
            // in and the product keeps only 32 bits.
            uint hash = 2166136261;
            foreach (var ch in name)
            {
                hash ^= ch;
                hash *= 16777619;
            }
            // The hash is appended as eight uppercase hex digits, so the result is at most 29
            // characters, for example "ARROOM_1_" followed by eight digits for "Room 1".
            sb.Append('_').Append(hash.ToString("X8"));
            return sb.ToString();
        }

        /// <summary>
        /// Creates or resolves deal custom fields with branch and chair list values, stores their
        /// codes, and then checks the deal card section. Success requires every catalog key to be
        /// ready and no field to have failed.
        /// </summary>
        public async Task<(bool success, string message)> EnsureDealFieldsAsync(
            Bitrix24ApiService apiService, bool force = false)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            if (string.IsNullOrWhiteSpace(b.Prefix))
                return (false, "Не задан префикс инстанса - коды полей сделки построить нельзя");

            try
            {
                // Keys "BRANCH" and "CHAIR" name the list fields whose values come from IDENT;
                // each inner map goes from display name to value ID.
                var listValueMaps =
        new Dictionary<string, Dictionary<string, string>>();
                var connectionString = settings.Ident?.Database?.ConnectionString;
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    try
                    {
                        var identDb = new PriteNix.ident.Database(connectionString, _logger);

                        var branchMap = new Dictionary<string, string>();
                        var branchService = new PriteNix.ident.Branch(identDb, _logger);
                        foreach (var br in branchService.GetBranches().Branches)
                            if (br.ID > 0 && !string.IsNullOrWhiteSpace(br.Name))
                                branchMap[br.Name] = "BR" + br.ID;
                        listValueMaps["BRANCH"] = branchMap;

                        var chairMap = new Dictionary<string, string>();
                        var chairService = new PriteNix.ident.Armchair(identDb, _logger);
                        // Chair values take their IDs from BuildChairXmlId, so the same chair name
                        // always yields the same ID.
                        foreach (var name in chairService.GetNames())
                            chairMap[name] = BuildChairXmlId(name);
                        listValueMaps["CHAIR"] = chairMap;
                    }
                    catch (Exception exIdent)
                    {
                        // If IDENT cannot be read, the maps filled before the error are still
                        // passed on and the rest of the fields are created without values.
                        _logger.DoLog(
                            "Bitrix24: справочники IDENT для списочных полей сделки не прочитаны, " +
                            "поля создадутся без значений: " + exIdent.Message, Logger.Types.INFO);
                    }
                }

                // The field step always receives false, so force on this method only decides
                // whether the card section is rebuilt.
                var fields = await apiService.EnsureDealUserFieldsAsync(b, listValueMaps, false);
                // Codes are merged and saved before the section step, so a section failure does
                // not lose resolved codes.
                b.DealUserFieldCodes = MergeFieldCodes(b.DealUserFieldCodes, fields.Mapping);
                b.DealFieldsEnsuredAt = DateTime.Now;
                b.DealFieldsEnsuredPrefix = b.Prefix;
                b.UpdatedAt = DateTime.Now;
                await SaveSettingsAsync(settings);

             
                // Секцию карточки сделки пересоздаём только когда она нужна 
                bool groupOk = true;
                bool groupChecked = false;
                try
                {
                    // The short-circuit means the portal is asked whether the section exists only
                    // when nothing is forced and no field changed; a failed existence query counts
                    // as missing and causes a rebuild.
                    if (force
                        || fields.Created.Count > 0
                        || fields.Recreated.Count > 0
                        || fields.Manual.Count > 0
                        || !await DealCardSectionExistsAsync(apiService, b))
                    {
                        groupOk = await apiService.EnsureDealCardSectionAsync(b, fields.Mapping);
                        groupChecked = true;
                    }
                }
                catch (Exception exGroup)
                {
                    // An exception while rebuilding counts as a checked but failed section, so the
                    // message reports the failure instead of the not-checked text.
                    groupOk = false;
                    groupChecked = true;
                    _logger.DoLog(
                        "Bitrix24: группа полей сделки не обновлена: " + exGroup.Message,
                        Logger.Types.INFO);
                }

                // Если группу не проверяли (поля стабильны) - не пугаем владельца ложной ошибкой
                var groupInfo = !groupChecked
                    ? "Группа в карточке сделки не проверялась - поля не менялись с прошлой проверки."
                    : groupOk
                        ? "Группа в карточке сделки на месте."
                        : "ГРУППУ В КАРТОЧКЕ СДЕЛКИ СОЗДАТЬ НЕ УДАЛОСЬ - поля есть, но в карточке их не видно.";

                var msg =
                    $"Поля сделки: создано {fields.Created.Count}, уже было {fields.Existing.Count}, " +
                    $"выключено {fields.Disabled.Count}, ошибок {fields.Failed.Count}. {groupInfo}";

                // Not-ready keys are checked before failures; the log lists all of them, the
                // returned message only the first five.
                var notReadyKeys = ComputeNotReadyDealKeys(b.DealUserFieldCodes, fields);
                if (notReadyKeys.Count > 0)
                {
                    _logger.DoLog(
                        $"Bitrix24: не готовы поля сделки ({notReadyKeys.Count}): " +
                        string.Join(", ", notReadyKeys), Logger.Types.INFO);
                    return (false, msg + " Не готовы: " + string.Join(", ", notReadyKeys.Take(5)));
                }

                if (fields.Failed.Count > 0)
                {
                    // Failures and skips together are capped at MaxProblemsInMessage entries;
                    // skips alone do not make the result fail.
                    var problems = fields.Failed.Select(f => $"{f.name}: {f.message}")
                        .Concat(fields.Skipped.Select(s => $"{s.name}: {s.reason}"))
                        .Take(MaxProblemsInMessage);
                    return (false, msg + " Проблемы: " + string.Join("; ", problems));
                }

                return (true, msg);
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24: ошибка создания полей сделки: " + ex.Message, Logger.Types.INFO);
                return (false, "Ошибка проверки полей сделки: " + ex.Message);
            }
        }

        private async Task<bool> DealCardSectionExistsAsync(
    Bitrix24ApiService apiService, Bitrix24Integration integration)
        {
            // The section name is derived from the prefix, and a case-insensitive name match
            // counts as found.
            var sectionName = DealFieldCatalog.BuildSectionName(integration.Prefix);
            try
            {
                var sections = await apiService.GetDealCardSectionsAsync();
                return sections.Any(s => string.Equals(
                    s.Name, sectionName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                _logger.DoLog(
                    "Bitrix24: проверка группы сделки не удалась: " + ex.Message,
                    Logger.Types.INFO);
                // Any error counts as missing, which makes EnsureDealFieldsAsync rebuild the
                // section.
                return false;
            }
        }

        private async Task<bool> LeadCardSectionExistsAsync(
            Bitrix24ApiService apiService, Bitrix24Integration integration)
        {
            // The section must be present for entity types 1 and 2; the first type without it
            // returns false at once.
            var sectionName = LeadFieldCatalog.BuildSectionName(integration.Prefix);
            try
            {
                foreach (var entityTypeId in new[] { 1, 2 })
                {
                    var sections = await apiService.GetLeadCardSectionsAsync(entityTypeId);
                    if (!sections.Any(s => string.Equals(
                            s.Name, sectionName, StringComparison.OrdinalIgnoreCase)))
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any error in the lookup counts as missing, so the lead ensure rebuilds the
                // section.
                _logger.DoLog("Bitrix24: не удалось создать поля лида: " + ex.Message, Logger.Types.INFO);
                return false;
            }
        }

        /// <summary>
        /// Same readiness rule as ComputeNotReadyKeys, applied to the deal catalog: disabled,
        /// resolved or deliberately unused keys are ready.
        /// </summary>
        private static List<string> ComputeNotReadyDealKeys(
            Dictionary<string, string>? saved, FieldEnsureResult fields)
        {
            var disabled = new HashSet<string>(fields.Disabled, StringComparer.OrdinalIgnoreCase);
            var notReady = new List<string>();

            foreach (var def in DealFieldCatalog.All)
            {
                if (disabled.Contains(def.Key)) continue;
                if (fields.Mapping.ContainsKey(def.Key)) continue;
                if (saved != null &&
                    saved.TryGetValue(def.Key, out var value) &&
                    DealFieldCatalog.IsNoneCode(value)) continue;
                notReady.Add(def.Key);
            }

            return notReady;
        }

        /// <summary>
        /// Stores only these six individual codes; the contact map and its ensure stamp are left
        /// unchanged.
        /// </summary>
        public async Task SaveFieldMappingAsync(Bitrix24Integration mapping)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            b.GenderFieldCode = mapping.GenderFieldCode;
            b.BirthDateFieldCode = mapping.BirthDateFieldCode;
            b.VisitsFieldCode = mapping.VisitsFieldCode;
            b.PaidAmountFieldCode = mapping.PaidAmountFieldCode;
            b.DoctorFieldCode = mapping.DoctorFieldCode;
            b.ReceptionDoctorFieldCode = mapping.ReceptionDoctorFieldCode;
            b.UpdatedAt = DateTime.Now;

            await SaveSettingsAsync(settings);
        }
        public async Task SaveDealUserFieldMappingAsync(Dictionary<string, string> mapping)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            // Every deal catalog key receives a value; keys outside the catalog are dropped, and
            // blank or missing entries become "__AUTO__". Example: {"BRANCH": " UF_B "} stores
            // "UF_B" for BRANCH and "__AUTO__" for each other key.
            var normalized =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var def in DealFieldCatalog.All)
            {
                if (mapping.TryGetValue(def.Key, out var code) &&
                    !string.IsNullOrWhiteSpace(code))
                {
                    normalized[def.Key] = code.Trim();
                }
                else
                {
                    // Пустое значение сбрасывает прежнюю ручную привязку
                    normalized[def.Key] = "__AUTO__";
                }
            }

            b.DealUserFieldCodes = normalized;
            // Clearing the stamp records that the deal fields have not been ensured against this
            // new mapping.
            b.DealFieldsEnsuredAt = null;
            b.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }
        public async Task SaveMedicalCardCustomsAsync(
    List<int> recommendationIds, List<int> noteIds)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            // Null lists are stored as empty lists.
            b.RecommendationToReceptionCustoms =
                recommendationIds ?? new List<int>();
            b.NoteToReceptionCustoms =
                noteIds ?? new List<int>();

            b.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }
        public async Task SaveUserFieldMappingAsync(Dictionary<string, string> mapping)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            // Rebuilds the contact map from the catalog with the same rule as the deal mapping:
            // trimmed code or "__AUTO__", with keys outside the catalog dropped.
            b.UserFieldCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in ContactFieldCatalog.All)
            {
                if (mapping.TryGetValue(def.Key, out var code) && !string.IsNullOrWhiteSpace(code))
                    b.UserFieldCodes[def.Key] = code.Trim();
                else
                    b.UserFieldCodes[def.Key] = "__AUTO__";
            }

            // A null stamp means the next non-forced EnsureFieldsAndGroupsAsync skips its shortcut
            // and runs full creation.
            b.FieldsEnsuredAt = null;

            // Applies the new map to the per-field properties; for each key, a none marker clears
            // its property and a writable code replaces it.
            SyncLegacyFieldCodes(b);

            b.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }
        public async Task SaveSyncEnabledAsync(bool enabled)
        {
            var settings = await LoadSettingsAsync();
            // Changes only the sync switch.
            settings.Bitrix.SyncEnabled = enabled;
            await SaveSettingsAsync(settings);
        }
        public async Task SaveLastSyncTimeAsync(DateTime syncTime)
        {
            var settings = await LoadSettingsAsync();
            // SaveLastSyncTimeAsync and ResetSyncAsync are the writers of the value
            // GetLastSyncTimeAsync returns.
            settings.Bitrix.LastSyncTime = syncTime;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        public async Task SaveInstanceIdAsync(string instanceId)
        {
            var settings = await LoadSettingsAsync();
            // Stores the instance ID as given.
            settings.Bitrix.InstanceId = instanceId;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        public async Task SaveReceptionLastSyncTimeAsync(DateTime syncTime)
        {
            var settings = await LoadSettingsAsync();
            // Stores the reception sync time separately from the contact sync time.
            settings.Bitrix.ReceptionLastSyncTime = syncTime;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        /// <summary>
        /// Допроверка приёмов, внесённых задним числом: флаг и дата, с которой проверять.
        /// </summary>
        public async Task<(bool enabled, DateTime? fromDate)> GetReUploadReceptionsSettingsAsync()
        {
            // Reads the flag and start date from the Receptions sub-object, which
            // SaveReUploadReceptionsSettingsAsync writes.
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix.Receptions;
            return (b.ReUploadReceptions, b.ReUploadReceptionsFrom);
        }

        public async Task SaveReUploadReceptionsSettingsAsync(bool enabled, DateTime? fromDate)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix.Receptions;
            // A null date is stored as null.
            b.ReUploadReceptions = enabled;
            b.ReUploadReceptionsFrom = fromDate;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        public async Task SaveLeadLastSyncTimeAsync(DateTime syncTime)
        {
            var settings = await LoadSettingsAsync();
            // Stores the lead sync time separately from the contact and reception sync times.
            settings.Bitrix.LeadLastSyncTime = syncTime;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        public async Task<(bool success, string message)> EnsureLeadFieldsAsync(
     Bitrix24ApiService apiService, bool force = false)
        {
            // Creates or resolves lead custom fields with source and branch list values, stores
            // their codes, then checks both lead card sections. Success depends only on the field
            // result's HasErrors; there is no not-ready check here.
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            if (string.IsNullOrWhiteSpace(b.Prefix))
                return (false, "Не задан префикс инстанса - коды полей лида построить нельзя");

            try
            {
                var listValueMaps =
                    new Dictionary<string, Dictionary<string, string>>();

                var connectionString = settings.Ident?.Database?.ConnectionString;
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    try
                    {
                        var identDb = new PriteNix.ident.Database(connectionString, _logger);

                        var adMap = new Dictionary<string, string>();
                        var patientRepo =
                            new PriteNix.ident.Patient(identDb, _logger);
                        // Only channels with a positive ID and a non-blank name are used, and the
                        // first one seen for each name wins, using a case-sensitive comparison.
                        foreach (var (adId, adName) in patientRepo.GetAdChannels())
                            if (adId > 0 && !string.IsNullOrWhiteSpace(adName) &&
                                !adMap.ContainsKey(adName))
                                adMap[adName] = "AD" + adId;
                        // Ad channels fill the "SOURCE" list here, while the contact ensure passes
                        // them as a separate map.
                        listValueMaps["SOURCE"] = adMap;

                        var branchMap = new Dictionary<string, string>();
                        var branchService = new PriteNix.ident.Branch(identDb, _logger);
                        foreach (var br in branchService.GetBranches().Branches)
                            if (br.ID > 0 && !string.IsNullOrWhiteSpace(br.Name))
                                branchMap[br.Name] = "BR" + br.ID;
                        listValueMaps["BRANCH"] = branchMap;
                    }
                    catch (Exception exIdent)
                    {
                        _logger.DoLog(
                            "Bitrix24: справочники IDENT для списочных полей лида не прочитаны, " +
                            "поля создадутся без значений: " + exIdent.Message, Logger.Types.INFO);
                    }
                }

                // Unlike the deal ensure, force reaches the field step as well as the section
                // decision.
                var fields = await apiService.EnsureLeadUserFieldsAsync(b, listValueMaps, force);

                // Codes are saved before the section step, so a section failure keeps the resolved
                // codes.
                b.LeadUserFieldCodes = MergeFieldCodes(b.LeadUserFieldCodes, fields.Mapping);
                b.LeadFieldsEnsuredAt = DateTime.Now;
                b.LeadFieldsEnsuredPrefix = b.Prefix;
                b.UpdatedAt = DateTime.Now;
                await SaveSettingsAsync(settings);

                bool groupOk = true;
                bool groupChecked = false;
                try
                {
                    // A section missing from either entity type causes a rebuild, as does any
                    // forced run or field change.
                    if (force || fields.Created.Count > 0 || fields.Recreated.Count > 0
                        || fields.Manual.Count > 0 || !await LeadCardSectionExistsAsync(apiService, b))
                    {
                        groupOk = await apiService.EnsureLeadCardSectionAsync(b, fields.Mapping);
                        groupChecked = true;
                    }
                }
                catch (Exception exGroup)
                {
                    groupOk = false;
                    groupChecked = true;
                    _logger.DoLog(
                        "Bitrix24: ошибка создания секции карточки лида: " + exGroup.Message,
                        Logger.Types.INFO);
                }

                var groupInfo = !groupChecked
                    ? "Группа в карточке лида не проверялась - поля не менялись с прошлой проверки."
                    : groupOk
                        ? "Группа в карточке лида на месте."
                        : "ГРУППУ В КАРТОЧКЕ ЛИДА СОЗДАТЬ НЕ УДАЛОСЬ - поля есть, но в карточке их не видно.";

                var msg =
                    $"Поля лида: создано {fields.Created.Count}, уже было {fields.Existing.Count}, " +
                    $"выключено {fields.Disabled.Count}, ошибок {fields.Failed.Count}. {groupInfo}";

                // The message is returned in both cases; only the flag differs.
                return !fields.HasErrors ? (true, msg) : (false, msg);
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24: ошибка проверки полей лида: " + ex.Message, Logger.Types.INFO);
                // Unlike the other ensure methods, the failure text here is the bare exception
                // message.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Создать пользовательские поля лида для первичных приёмов.
        /// Поля создаются только в режиме LeadAndDeal.
        /// </summary>
        public async Task<(bool success, string message)> EnsureReceptionLeadFieldsAsync(
            Bitrix24ApiService apiService, bool force = false)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            // The mode check runs before the prefix check, so in any other mode that message is
            // returned even when the prefix is missing.
            if (b.PrimaryReceptionMode != PrimaryReceptionMode.LeadAndDeal)
                return (false, "Поля лида приёма создаются только в режиме «Лид+Сделка» - " +
                               "сначала переключите режим приёма первичных пациентов в настройках");

            if (string.IsNullOrWhiteSpace(b.Prefix))
                return (false, "Не задан префикс инстанса - коды полей лида приёма построить нельзя");

            try
            {
                var listValueMaps =
                    new Dictionary<string, Dictionary<string, string>>();

                // Reception lead fields use branch and chair lists, built the same way as for
                // deals.
                var connectionString = settings.Ident?.Database?.ConnectionString;
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    try
                    {
                        var identDb = new PriteNix.ident.Database(connectionString, _logger);

                        var branchMap = new Dictionary<string, string>();
                        var identBranch = new PriteNix.ident.Branch(identDb, _logger);
                        foreach (var br in identBranch.GetBranches().Branches)
                            if (br.ID > 0 && !string.IsNullOrWhiteSpace(br.Name))
                                branchMap[br.Name] = "BR" + br.ID;
                        listValueMaps["BRANCH"] = branchMap;

                        var chairMap = new Dictionary<string, string>();
                        var identChair = new PriteNix.ident.Armchair(identDb, _logger);
                        foreach (var name in identChair.GetNames())
                            chairMap[name] = BuildChairXmlId(name);
                        listValueMaps["CHAIR"] = chairMap;
                    }
                    catch (Exception exIdent)
                    {
                        _logger.DoLog(
                            "Bitrix24: справочники IDENT для списочных полей лида приёма не прочитаны, " +
                            "поля создадутся без значений: " + exIdent.Message, Logger.Types.INFO);
                    }
                }

                // As for leads, force is passed through to the field step.
                var fields = await apiService.EnsureReceptionLeadUserFieldsAsync(b, listValueMaps, force);

                // Resolved codes go to their own map, stamp and prefix, separate from the plain
                // lead fields.
                b.ReceptionLeadUserFieldCodes = MergeFieldCodes(b.ReceptionLeadUserFieldCodes, fields.Mapping);
                b.ReceptionLeadFieldsEnsuredAt = DateTime.Now;
                b.ReceptionLeadFieldsEnsuredPrefix = b.Prefix;
                b.UpdatedAt = DateTime.Now;
                await SaveSettingsAsync(settings);

                bool groupOk = true;
                bool groupChecked = false;
                try
                {
                    // The existence check uses the reception-lead section name, not the plain lead
                    // one.
                    if (force || fields.Created.Count > 0 || fields.Recreated.Count > 0
                        || fields.Manual.Count > 0 || !await ReceptionLeadCardSectionExistsAsync(apiService, b))
                    {
                        groupOk = await apiService.EnsureReceptionLeadCardSectionAsync(b, fields.Mapping);
                        groupChecked = true;
                    }
                }
                catch (Exception exGroup)
                {
                    groupOk = false;
                    groupChecked = true;
                    _logger.DoLog(
                        "Bitrix24: ошибка создания секции карточки лида приёма: " + exGroup.Message,
                        Logger.Types.INFO);
                }

                var groupInfo = !groupChecked
                    ? "Группа в карточке лида не проверялась - поля не менялись с прошлой проверки."
                    : groupOk
                        ? "Группа в карточке лида на месте."
                        : "ГРУППУ В КАРТОЧКЕ ЛИДА СОЗДАТЬ НЕ УДАЛОСЬ - поля есть, но в карточке их не видно.";

                var msg =
                    $"Поля лида приёма: создано {fields.Created.Count}, уже было {fields.Existing.Count}, " +
                    $"выключено {fields.Disabled.Count}, ошибок {fields.Failed.Count}. {groupInfo}";

                // Success follows HasErrors only, as in EnsureLeadFieldsAsync.
                return !fields.HasErrors ? (true, msg) : (false, msg);
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24: ошибка проверки полей лида приёма: " + ex.Message, Logger.Types.INFO);
                return (false, ex.Message);
            }
        }

        private async Task<bool> ReceptionLeadCardSectionExistsAsync(
            Bitrix24ApiService apiService, Bitrix24Integration integration)
        {
            // The section name comes from ReceptionLeadFieldCatalog, so it differs from the plain
            // lead section even though the same lookup serves both.
            var sectionName = ReceptionLeadFieldCatalog.BuildSectionName(integration.Prefix);
            try
            {
                // Both entity types 1 and 2 must hold the section for it to count as present.
                foreach (var entityTypeId in new[] { 1, 2 })
                {
                    var sections = await apiService.GetLeadCardSectionsAsync(entityTypeId);
                    if (!sections.Any(s => string.Equals(
                            s.Name, sectionName, StringComparison.OrdinalIgnoreCase)))
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24: проверка группы лида приёма не удалась: " + ex.Message, Logger.Types.INFO);
                // Any error counts as missing, which triggers a rebuild in
                // EnsureReceptionLeadFieldsAsync.
                return false;
            }
        }

        /// <summary>
        /// Сохранить ключ подключения
        /// </summary>
        public async Task SaveConnectionTokenAsync(string connectionToken)
        {
            var settings = await LoadSettingsAsync();
            // Stores only ConnectionToken; CloudToken is not updated here, unlike in
            // SaveUserSettingsAsync.
            settings.Bitrix.ConnectionToken = connectionToken;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        public async Task SaveWidgetSettingsAsync(BitrixWidgetSettings widget, bool registered)
        {
            var settings = await LoadSettingsAsync();

            // A missing widget block is created so that the assignments below can run.
            settings.Bitrix.Widget ??= new BitrixWidgetSettings();

            // Включение и подпись - решает пользователь; RegisteredAt -
            // то, что мы установили на портале
            settings.Bitrix.Widget.DealTabEnabled = widget.DealTabEnabled;
            settings.Bitrix.Widget.ContactTabEnabled = widget.ContactTabEnabled;
            // A blank title falls back to "Пациент IDENT"; any other title is trimmed.
            settings.Bitrix.Widget.TabTitle = string.IsNullOrWhiteSpace(widget.TabTitle)
                ? "Пациент IDENT"
                : widget.TabTitle.Trim();

            // A null URL becomes empty, and trailing slashes are removed, so " /handler// " is
            // stored as "/handler".
            settings.Bitrix.Widget.HandlerBaseUrl =
                (widget.HandlerBaseUrl ?? string.Empty).Trim().TrimEnd('/');

            // A successful registration stamps the current time; a failed one clears the stamp
            // only when both tabs are off, and otherwise keeps the earlier stamp.
            if (registered)
                settings.Bitrix.Widget.RegisteredAt = DateTime.Now;
            else if (!widget.DealTabEnabled && !widget.ContactTabEnabled)
                settings.Bitrix.Widget.RegisteredAt = null;

            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        /// <summary>
        /// Сохранить access token и срок его действия
        /// </summary>
        public async Task SaveAccessTokenAsync(string accessToken, DateTime expiresAt, string portalDomain)
        {
            var settings = await LoadSettingsAsync();
            // Also stores the portal domain that came with the token.
            settings.Bitrix.AccessToken = accessToken;
            settings.Bitrix.AccessTokenExpiresAt = expiresAt;
            settings.Bitrix.PortalDomain = portalDomain;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        /// <summary>
        /// Проверить ключ подключения через прокси и сохранить полученный доступ к порталу
        /// </summary>
        public async Task<(bool success, string message)> ValidateConnectionTokenAsync(
            Bitrix24ProxyService proxyService, string connectionToken)
        {
            try
            {
                // The proxy uses the token it was built with; the connectionToken argument is only
                // stored.
                var tokenResponse = await proxyService.GetAccessTokenAsync();

                // Both checks run before anything is saved, so a response without a token or
                // portal leaves settings unchanged.
                if (string.IsNullOrEmpty(tokenResponse.access_token))
                {
                    return (false, "Не получен access token");
                }

                if (string.IsNullOrEmpty(tokenResponse.portal))
                {
                    return (false, "Не получен portal domain");
                }

                // The REST base is built from the portal value: "portal/" gives "portal/rest/",
                // and this replaces any stored webhook URL.
                var webhookUrl = tokenResponse.portal.TrimEnd('/') + "/rest/";

                var settings = await LoadSettingsAsync();
                // All access data is saved in one write, so the token, expiry, portal and webhook
                // URL are stored together.
                settings.Bitrix.ConnectionToken = connectionToken;
                settings.Bitrix.AccessToken = tokenResponse.access_token;
                settings.Bitrix.AccessTokenExpiresAt = tokenResponse.expires_at;
                settings.Bitrix.PortalDomain = tokenResponse.portal;
                settings.Bitrix.WebhookUrl = webhookUrl;
                settings.Bitrix.UpdatedAt = DateTime.Now;

                await SaveSettingsAsync(settings);

                return (true, "Токен успешно проверен");
            }
            catch (Exception ex)
            {
                // Proxy and save errors become a failed result with the exception text instead of
                // being thrown.
                _logger.DoLog($"Connection token validation error: {ex.Message}", Logger.Types.INFO);
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Получить актуальный access token, обновляя при необходимости
        /// </summary>
        public async Task<(string accessToken, string portalDomain)> GetValidAccessTokenAsync(
            Bitrix24ProxyService proxyService)
        {
            var settings = await LoadSettingsAsync();
            var b = settings.Bitrix;

            // A stored token is reused only with more than five minutes of validity left. Example:
            // expiry at 12:03 checked at 12:00 fails 12:03 > 12:05 and triggers a refresh; a null
            // expiry always refreshes.
            if (!string.IsNullOrEmpty(b.AccessToken) &&
                b.AccessTokenExpiresAt > DateTime.Now.AddMinutes(5))
            {
                return (b.AccessToken, b.PortalDomain);
            }

            // The refreshed token is saved and returned exactly as the proxy sent it; refresh
            // errors reach the caller.
            var tokenResponse = await proxyService.GetAccessTokenAsync();
            await SaveAccessTokenAsync(tokenResponse.access_token, tokenResponse.expires_at, tokenResponse.portal);

            return (tokenResponse.access_token, tokenResponse.portal);
        }

        /// <summary>
        /// Сохранить настройки синхронизации каталога услуг
        /// </summary>
        public async Task SaveCatalogSettingsAsync(bool enabled, int iblockId, int sectionId, string serviceCodeFieldCode)
        {
            var settings = await LoadSettingsAsync();
            // Stores all four catalog settings in one save.
            settings.Bitrix.CatalogSyncEnabled = enabled;
            settings.Bitrix.CatalogIblockId = iblockId;
            settings.Bitrix.CatalogSectionId = sectionId;
            settings.Bitrix.CatalogServiceCodeFieldCode = serviceCodeFieldCode;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        /// <summary>
        /// Сохранить время последней синхронизации каталога услуг
        /// </summary>
        public async Task SaveCatalogLastSyncTimeAsync(DateTime syncTime)
        {
            var settings = await LoadSettingsAsync();
            // Stores the time of the last catalog sync.
            settings.Bitrix.CatalogLastSyncTime = syncTime;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }
        public async Task SaveCatalogStructureVersionAsync(int version)
        {
            var settings = await LoadSettingsAsync();
            // Stores the version number as given.
            settings.Bitrix.CatalogStructureVersion = version;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }

        public async Task SaveProductMapScannedAtAsync(
        DateTime? scannedAt, int? schemaVersion = null)
        {
            var settings = await LoadSettingsAsync();
            // A null time is stored as null; the schema version changes only when a value is
            // passed, so omitting it keeps the stored version.
            settings.Bitrix.ProductMapScannedAt = scannedAt;
            if (schemaVersion.HasValue)
                settings.Bitrix.ProductMapSchemaVersion = schemaVersion;
            settings.Bitrix.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(settings);
        }
    }
}
