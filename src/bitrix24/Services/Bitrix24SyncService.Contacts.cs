/*
 * Pushes patient records from the local database to Bitrix24 as CRM contacts. SyncContacts gets a
 * token through the proxy when the integration has none, picks a full or incremental run from the
 * last sync time, fills the portal's list fields, checks that ORIGIN_ID filtering works, and
 * registers each distinct representative in advance. It then runs PreparePatientContactAsync over
 * the patients, up to four at once. It splits the results into updates and creates and sends each
 * group in one batch call. Each contact then gets its representative link, patient id append and
 * conflict bookkeeping. UpsertPatientContactAsync uses the same preparation but writes one contact
 * at once with single calls.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident;
using PriteNix.ident.Models;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {



        /// <summary>
        /// Runs one contact sync pass. The run stops with OperationCanceledException when the proxy
        /// URL is missing, when no token can be obtained, when the lookup check fails and is
        /// required, or when not a single contact reaches the portal.
        /// </summary>
        private async Task SyncContacts(Bitrix24Integration integration, CancellationToken cancellationToken = default, SyncRunPause? pause = null)
        {
            // The scope lives until the method returns, so every service resolved from it belongs
            // to this run only.
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<Database>();
            var logger = scope.ServiceProvider.GetRequiredService<Logger>();
            var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();
            var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
            var configuration = scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
            var conflicts = scope.ServiceProvider.GetRequiredService<SyncConflictStore>();

            // A null integration ends the run quietly, after the services were already resolved.
            if (integration == null)
            {
                return;
            }

            var proxyUrl = configuration["Bitrix24Proxy:ProxyUrl"];
            // Every portal call here goes through the proxy, so a missing ProxyUrl setting stops
            // the run as a cancellation.
            if (string.IsNullOrEmpty(proxyUrl))
            {
                throw new OperationCanceledException("Proxy URL не настроен");
            }
            
            var accessToken = integration.AccessToken;

            if (string.IsNullOrEmpty(accessToken))
            {
                logger.DoLog("AccessToken пуст, попытка перезапроса токена", Logger.Types.INFO);
                
                try
                {
                    // Token refresh uses a separate proxy client built from the integration's
                    // connection token. The integration is then read again, so later steps use the
                    // stored record rather than the one passed in.
                    var tokenProxyService = new Bitrix24ProxyService(
                        new HttpClient(),
                        proxyUrl,
                        integration.ConnectionToken);
                    
                    var (validAccessToken, _) = await settingsService.GetValidAccessTokenAsync(tokenProxyService);
                    accessToken = validAccessToken;
                    
                    // Получаем обновленную интеграцию
                    integration = await settingsService.GetIntegrationAsync()!;
                }
                catch(Exception ex)
                {
                    logger.DoLog("Ошибка перезапроса токена: " + ex.Message, Logger.Types.INFO);
                    // Any refresh failure is logged and rethrown as a cancellation, with the
                    // original exception kept as the inner one.
                    throw new OperationCanceledException("Не удалось получить токен, синхронизация отменена", ex);
                }
            }

            // With LastSyncTime set, only patients from that time on are loaded. Without it,
            // DateTime.MinValue as startDate loads them all.
            DateTime? lastSyncTime = integration.LastSyncTime;
            bool isFullSync = !lastSyncTime.HasValue;

            var patient = new Patient(database, logger);
            var branch = new Branch(database, logger);
            var startDate = isFullSync ? DateTime.MinValue : lastSyncTime!.Value;
            var patientList = patient.GetPatients(startDate, 0);

            logger.DoLog($"Начало {(isFullSync ? "полной" : "инкрементальной")} синхронизации. Количество пациентов: {patientList.Total}", Logger.Types.INFO);

            // currentAccessToken starts as the resolved token. Workers and the batch phase read it
            // through GetCurrentAccessToken under tokenLockObj, and the integration through
            // GetCurrentIntegration under the same lock.
            string? currentAccessToken = accessToken;
            int successCount = 0;
            int totalCount = patientList.Patients.Count();

            // Учет контактов, не доставленных на портал
            int skippedCount = 0;
            // The success, skip and failure counters are changed only under lockObj.
            int failedCount = 0;
            var skippedIds = new List<int>();
            var lockObj = new object();

            var tokenLockObj = new object();

            string GetCurrentAccessToken()
            {
                lock (tokenLockObj) return currentAccessToken!;
            }

            Bitrix24Integration GetCurrentIntegration()
            {
                lock (tokenLockObj) return integration;
            }

            // ConcurrentBag collects results from the parallel workers in no fixed order. Each
            // entry carries its own PatientRecord, so order does not matter later.
            var preparedContacts = new ConcurrentBag<PreparedPatientContact>();
            // A semaphore with a count of one lets only one worker at a time run
            // EnsureRepresentativeAsync, so representative lookups and creations never overlap.
            var representativeSemaphore = new SemaphoreSlim(1, 1);
            var proxyService = new Bitrix24ProxyService(new HttpClient(), proxyUrl, integration.ConnectionToken);

            try
            {
                // List values are pairs of display name and XML id. Genders use the fixed ids M
                // and F. Branches get BR plus the branch ID, so branch 7 becomes BR7, and branches
                // with blank names are dropped. Ad channels get AD plus the channel id.
                var genders = new List<(string name, string xmlId)>
                {
                    ("Мужской", "M"),
                    ("Женский", "F")
                };
                var branches = branch.GetBranches().Branches
                    .Select(b => (name: b.Name, xmlId: "BR" + b.ID))
                    .Where(b => !string.IsNullOrWhiteSpace(b.name))
                    .ToList();
                var adChannels = patient.GetAdChannels()
                    .Select(c => (name: c.name, xmlId: "AD" + c.id))
                    .ToList();
                // After the lists are pushed, the enumeration cache is cleared so field building
                // reads the new values. Any failure in this block is only logged, and the sync
                // goes on.
                await apiService.SyncEnumerationListsAsync(currentAccessToken!, integration, genders, branches, adChannels);
                apiService.InvalidateEnumerationCache();
            }
            catch (Exception ex)
            {
                logger.DoLog("Не удалось залить значения в поля-списки: " + ex.Message, Logger.Types.INFO);
            }

            // Проверяем, что фильтрация в поиске работает. Если фильтр не работает — идентифицировать пациента в CRM
            // нельзя, и синхронизация прекращается.
            {
                var requireWorkingLookup = true;
                var requireConfigured = configuration["Bitrix24Proxy:RequireWorkingLookup"];
                if (!string.IsNullOrEmpty(requireConfigured))
                {
                    // The check is required by default. Only the value false, in any letter case
                    // and with surrounding spaces, turns it off: "FALSE " disables it, while "no"
                    // or "0" keep it on.
                    requireWorkingLookup = requireConfigured.Trim().ToLowerInvariant() != "false";
                }

                // The result has three states. False means the portal ignores the filter, null
                // means the check itself could not be done, and true means filtering works. Only
                // false can stop the run, and only when the check is required.
                var lookupWorks = await apiService.ValidateLookupFieldAsync(currentAccessToken!, "ORIGIN_ID");
                if (lookupWorks == false)
                {
                    var message = "Поле поиска ORIGIN_ID не фильтрует на портале - дедупликация невозможна, синхронизация остановлена";
                    logger.DoLog("КРИТИЧНО: " + message, Logger.Types.INFO);
                    if (requireWorkingLookup)
                    {
                        throw new OperationCanceledException(message);
                    }
                }
                else if (lookupWorks == null)
                {
                    logger.DoLog("ВНИМАНИЕ: не удалось проверить работу поля поиска - возможны дубли", Logger.Types.INFO);
                }
                else
                {
                    logger.DoLog("Проверка поля поиска ORIGIN_ID: фильтрация работает", Logger.Types.INFO);
                }
            }

            // Предварительная синхронизация представителей
            {
                // Each positive agent id is taken once, so three patients sharing agent 12 give a
                // single EnsureRepresentativeAsync call for 12.
                var allAgents = patientList.Patients
                    .Where(p => p.ID_Agent.HasValue && p.ID_Agent.Value > 0)
                    .Select(p => p.ID_Agent!.Value)
                    .Distinct()
                    .ToList();

                if (allAgents.Count > 0)
                {
                    logger.DoLog($"Предварительная синхронизация представителей: найдено уникальных агентов {allAgents.Count}", Logger.Types.INFO);
                    foreach (var item in allAgents)
                    {
                        var agentId = item;
                        // Agents are handled one after another, with a cancellation check before
                        // each. A failure for one agent is logged as a warning and does not stop
                        // the others.
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            await apiService.EnsureRepresentativeAsync(currentAccessToken!, agentId, integration, patient);
                        }
                        catch (Exception ex)
                        {
                            logger.DoLog($"Не удалось предварительно синхронизировать представителя ID={agentId}: {ex.Message}", Logger.Types.WARNING);
                        }
                    }
                }
            }

            // Parallel ограничивает количество одновременных задач.
            await Parallel.ForEachAsync(patientList.Patients, new ParallelOptions
            {
                MaxDegreeOfParallelism = 4,
                CancellationToken = cancellationToken
            }, async (patientRecord, ct) => preparedContacts.Add(await PreparePatientContactAsync(
                integration,
                patientRecord,
                apiService,
                patient,
                logger,
                GetCurrentAccessToken(),
                representativeSemaphore,
                ct)));

            // Отправка подготовленных контактов на портал пакетными запросами.
            var token = GetCurrentAccessToken();
            // Token and integration are read once, after all preparation has finished, so both
            // batch phases use the same values.
            var cfg = GetCurrentIntegration();

            // A positive ExistingContactId found during preparation means update. Zero or below
            // means create.
            var updates = preparedContacts.Where(esc => esc.ExistingContactId > 0).ToList();
            var creates = preparedContacts.Where(esc => esc.ExistingContactId <= 0).ToList();

            logger.DoLog(
                $"Подготовлено контактов для пакетной выгрузки: {preparedContacts.Count} " +
                $"(обновления {updates.Count}, создания {creates.Count})",
                Logger.Types.INFO);

            if (updates.Count > 0)
            {
                try
                {
                    var batchUpdateFields = new List<Dictionary<string, object>>();
                    foreach (var prepared in updates)
                    {
                        // Each update works on a copy of the prepared fields. ORIGIN_ID is removed
                        // so the existing contact's value is not overwritten, and the contact id
                        // goes in under the key id.
                        var updateFields = new Dictionary<string, object>(prepared.Fields);
                        updateFields.Remove("ORIGIN_ID");
                        updateFields["id"] = prepared.ExistingContactId;
                        batchUpdateFields.Add(updateFields);
                    }

                    // Results are keyed by position in batchUpdateFields, which matches position
                    // in updates, so index j links a result back to its patient.
                    var updateResults = await apiService.UpdateContactsBatchAsync(token, batchUpdateFields);

                    for (int j = 0; j < updates.Count; j++)
                    {
                        var prepared = updates[j];
                        // A missing result counts as a failure and is recorded as a conflict for
                        // that patient. The loop then moves on to the next one.
                        if (!updateResults.ContainsKey(j))
                        {
                            lock (lockObj) failedCount++;
                            await conflicts.RecordAsync("contact", prepared.PatientRecord.Id,
                                "Не получен результат обновления контакта в batch");
                            continue;
                        }

                        // The representative link is written as C_ plus the contact id, so contact
                        // 345 becomes C_345. It is set only when an agent field code is
                        // configured.
                        if (!string.IsNullOrEmpty(cfg.AgentFieldCode) && prepared.RepresentativeContactId > 0)
                        {
                            await apiService.UpdateContactCrmFieldAsync(token, prepared.ExistingContactId, cfg.AgentFieldCode,
                                "C_" + prepared.RepresentativeContactId);
                        }
                        await apiService.AppendPatientIdAsync(token, prepared.ExistingContactId, cfg.Prefix, prepared.PatientRecord.Id);
                        logger.DoLog($"Контакт обновлен: ID={prepared.ExistingContactId}, пациент ID={prepared.PatientRecord.Id}", Logger.Types.INFO);
                        lock (lockObj) successCount++;
                        // A success clears any earlier conflict stored for this patient.
                        await conflicts.ResolveByEntityAsync("contact", prepared.PatientRecord.Id);
                    }
                }
                catch (Exception batchEx)
                {
                    // An exception from the batch call or from any follow-up call counts every
                    // update in the group as failed and records a conflict for each.
                    logger.DoLog($"Ошибка пакетного обновления контактов: {batchEx.Message}", Logger.Types.WARNING);
                    foreach (var prepared in updates)
                    {
                        lock (lockObj) failedCount++;
                        await conflicts.RecordAsync("contact", prepared.PatientRecord.Id,
                            "Не удалось обновить контакт: " + batchEx.Message);
                    }
                }
            }

            if (creates.Count > 0)
            {
                try
                {
                    var fields = new List<Dictionary<string, object>>();
                    foreach (var prepared in creates)
                    {
                        // Source id and assigned user are added only on create, each time to a
                        // copy of the prepared fields.
                        var createFields = new Dictionary<string, object>(prepared.Fields);
                        createFields = Bitrix24ApiService.AddSourceIdOnCreate(createFields);
                        createFields = Bitrix24ApiService.AddAssignedByOnCreate(createFields, cfg.ContactAssignedUserId);
                        fields.Add(createFields);
                    }

                    // As with updates, result keys are positions in the fields list, which line up
                    // with creates.
                    var createResults = await apiService.CreateContactsBatchAsync(token, fields);

                    for (int j = 0; j < creates.Count; j++)
                    {
                        var prepared = creates[j];
                        // The new id may come back as a JSON token or as another value. A missing
                        // entry, a value Convert.ToInt32 rejects, or zero leaves newId at 0 or
                        // below, and that counts as a failure. For example, "812" gives 812 and
                        // "abc" gives 0.
                        var rawResult = createResults.ContainsKey(j) ? createResults[j] : null;
                        int newId = 0;
                        if (rawResult is JToken jt)
                        {
                            newId = jt.ToObject<int>();
                        }
                        else if (rawResult != null)
                        {
                            try { newId = Convert.ToInt32(rawResult); } catch { newId = 0; }
                        }

                        if (newId <= 0)
                        {
                            lock (lockObj) failedCount++;
                            await conflicts.RecordAsync("contact", prepared.PatientRecord.Id,
                                "Не получен ID созданного контакта в batch");
                            continue;
                        }

                        if (!string.IsNullOrEmpty(cfg.AgentFieldCode) && prepared.RepresentativeContactId > 0)
                        {
                            await apiService.UpdateContactCrmFieldAsync(token, newId, cfg.AgentFieldCode,
                                "C_" + prepared.RepresentativeContactId);
                        }
                        await apiService.AppendPatientIdAsync(token, newId, cfg.Prefix, prepared.PatientRecord.Id);
                        // Maps this patient to the new contact, so later
                        // TryGetRepresentativeContactId calls for the patient return it.
                        apiService.SetRepresentativeContactId(prepared.PatientRecord.Id, newId);
                        logger.DoLog($"Контакт создан: ID={newId}, пациент ID={prepared.PatientRecord.Id}", Logger.Types.INFO);
                        lock (lockObj) successCount++;
                        await conflicts.ResolveByEntityAsync("contact", prepared.PatientRecord.Id);
                    }
                }
                catch (Exception batchEx)
                {
                    // As with updates, one exception marks the whole create group as failed, with
                    // a conflict recorded for each patient.
                    logger.DoLog($"Ошибка пакетного создания контактов: {batchEx.Message}", Logger.Types.WARNING);
                    foreach (var prepared in creates)
                    {
                        lock (lockObj) failedCount++;
                        await conflicts.RecordAsync("contact", prepared.PatientRecord.Id,
                            "Не удалось создать контакт: " + batchEx.Message);
                    }
                }
            }

            // Ни один контакт не выгружен - прерываем
            if (successCount == 0 && totalCount > 0)
            {
                // If patients were loaded but none succeeded, the run stops. An empty patient list
                // passes this check.
                logger.DoLog(
                    $"КРИТИЧНО: не синхронизирован ни один контакт из {totalCount} " +
                    $"(пропущено {skippedCount}, ошибок {failedCount}). Синхронизация остановлена.",
                    Logger.Types.INFO);
                throw new OperationCanceledException($"Не синхронизирован ни один контакт из {totalCount}");
            }

            if (skippedCount > 0 || failedCount > 0)
            {
                // Skipped ids are joined for the log, with a dash when there are none. The ", ..."
                // suffix is added when skippedCount exceeds MaxSkippedInLog.
                var skippedSample = skippedIds.Count > 0
                    ? string.Join(", ", skippedIds)
                    : "—";
                logger.DoLog(
                    $"ВНИМАНИЕ: контакты выгружены частично. Успешно: {successCount} из {totalCount}, " +
                    $"пропущено порталом: {skippedCount} (ID: {skippedSample}{(skippedCount > MaxSkippedInLog ? ", ..." : "")}), " +
                    $"ошибок связи: {failedCount}. Остальные контакты выгружены, синхронизация продолжается.",
                    Logger.Types.INFO);
            }

            // The final summary is logged on every run that gets this far, including partial ones.
            logger.DoLog(
                $"Контакты обработаны: успешно {successCount} из {totalCount}, " +
                $"пропущено {skippedCount}, ошибок связи {failedCount}",
                Logger.Types.INFO);
        }

        // Подготовка карты пациента к пакетной выгрузке: поиск существующего контакта, контакта представителя, сборка полей
        private async Task<PreparedPatientContact> PreparePatientContactAsync(
            Bitrix24Integration cfg, PatientRecord patientRecord, Bitrix24ApiService apiService,
            Patient patient, Logger logger, string token, SemaphoreSlim representativeSemaphore,
            CancellationToken cancellationToken)
        {
            // The ORIGIN_ID identity is the prefix, a dash and the patient id, so prefix P and
            // patient 57 give P-57.
            var identity = cfg.Prefix + "-" + patientRecord.Id;
            int existingContactId = 0;

            // A patient already created as someone's representative comes from the cache and skips
            // the portal search.
            if (apiService.TryGetRepresentativeContactId(patientRecord.Id, out var cachedRepId))
            {
                existingContactId = cachedRepId;
                logger.DoLog($"Пациент ID={patientRecord.Id} уже есть как контакт представителя: ID={cachedRepId}", Logger.Types.INFO);
            }
            else
            {
                existingContactId = await apiService.CheckContactAsync(token, "ORIGIN_ID", identity);
            }

            // The phone fallback is tried only when both the cache and the ORIGIN_ID search give
            // 0. Its result may also be 0, which later means create.
            if (existingContactId == 0)
            {
                logger.DoLog(
                    $"Контакт не найден по {"ORIGIN_ID"} = {identity}, ищем через fallback",
                    Logger.Types.INFO);
                existingContactId = await TryAdoptContactByPhoneAsync(token, cfg, patientRecord, apiService, logger);
            }

            int representativeContactId = 0;
            if (patientRecord.ID_Agent.HasValue && patientRecord.ID_Agent.Value > 0)
            {
                // The wait honours cancellation. The finally block releases the slot even when
                // EnsureRepresentativeAsync throws, so other workers are not blocked.
                await representativeSemaphore.WaitAsync(cancellationToken);
                try
                {
                    representativeContactId = await apiService.EnsureRepresentativeAsync(
                        token, patientRecord.ID_Agent.Value, cfg, patient);
                }
                finally
                {
                    representativeSemaphore.Release();
                }

                if (representativeContactId > 0)
                {
                    logger.DoLog($"Представитель ID={patientRecord.ID_Agent.Value} найден в Bitrix24: ID={representativeContactId}", Logger.Types.INFO);
                }
                else
                {
                    logger.DoLog($"Представитель ID={patientRecord.ID_Agent.Value} не найден в Bitrix24", Logger.Types.INFO);
                }
            }

            // Contact stats are loaded only when user field codes are configured. Otherwise null
            // is passed to field building.
            var stats = cfg.UserFieldCodes != null && cfg.UserFieldCodes.Count > 0
                ? patient.GetContactStats(patientRecord.Id)
                : null;
            var fields = await apiService.BuildContactFieldsAsync(patientRecord, cfg, representativeContactId, stats);

            // If the built fields are not a Dictionary<string, object>, an empty dictionary is
            // used in their place.
            return new PreparedPatientContact
            {
                PatientRecord = patientRecord,
                ExistingContactId = existingContactId,
                Fields = fields as Dictionary<string, object> ?? new Dictionary<string, object>(),
                RepresentativeContactId = representativeContactId
            };
        }

        // Подготовка и немедленная выгрузка одного контакта пациента
        private async Task UpsertPatientContactAsync(
            Bitrix24Integration cfg, PatientRecord patientRecord, Bitrix24ApiService apiService,
            Patient patient, Logger logger, string token, SemaphoreSlim representativeSemaphore,
            CancellationToken cancellationToken)
        {
            // Uses the same preparation as the batch path, then writes at once with single calls.
            var prepared = await PreparePatientContactAsync(cfg, patientRecord, apiService, patient, logger, token,
                representativeSemaphore, cancellationToken);
            var existingContactId = prepared.ExistingContactId;
            var fields = prepared.Fields;
            int representativeContactId = prepared.RepresentativeContactId;

            if (existingContactId > 0)
            {
                var updateFields = new Dictionary<string, object>(fields);
                // Same as the batch path: ORIGIN_ID is kept out of updates, and the link and
                // patient id are written after the update.
                updateFields.Remove("ORIGIN_ID");
                await apiService.UpdateContactAsync(token, existingContactId, updateFields);
                if (!string.IsNullOrEmpty(cfg.AgentFieldCode) && representativeContactId > 0)
                {
                    await apiService.UpdateContactCrmFieldAsync(token, existingContactId, cfg.AgentFieldCode,
                        "C_" + representativeContactId);
                }
                await apiService.AppendPatientIdAsync(token, existingContactId, cfg.Prefix, patientRecord.Id);
                logger.DoLog($"Контакт обновлен: ID={existingContactId}, пациент ID={patientRecord.Id}", Logger.Types.INFO);
            }
            else
            {
                // Here the prepared dictionary goes to AddSourceIdOnCreate directly, not a copy.
                var createFields = Bitrix24ApiService.AddSourceIdOnCreate(fields);
                createFields = Bitrix24ApiService.AddAssignedByOnCreate(createFields, cfg.ContactAssignedUserId);
                var contactId = await apiService.CreateContactAsync(token, createFields);
                if (!string.IsNullOrEmpty(cfg.AgentFieldCode) && representativeContactId > 0)
                {
                    await apiService.UpdateContactCrmFieldAsync(token, contactId, cfg.AgentFieldCode,
                        "C_" + representativeContactId);
                }
                // Registers the new contact for this patient, so a later preparation for the same
                // patient finds it without a search.
                apiService.SetRepresentativeContactId(patientRecord.Id, contactId);
                await apiService.AppendPatientIdAsync(token, contactId, cfg.Prefix, patientRecord.Id);
                logger.DoLog($"Контакт создан: ID={contactId}, пациент ID={patientRecord.Id}", Logger.Types.INFO);
            }
        }
    }
}
