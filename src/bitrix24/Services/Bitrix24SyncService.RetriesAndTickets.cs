/*
 * Handles admin-triggered resends of one contact or one reception, refreshes Bitrix24 access
 * tokens, checks the connection, and uploads manual tickets from IDENT as Bitrix24 leads. Both
 * retry methods use the same locking. They take _syncSemaphore only while a background run is busy
 * and not paused, and they run one at a time through _retrySemaphore. After that, each resolves
 * scoped services, loads the record from IDENT and gets a token through ResolveAccessTokenAsync.
 * It then pushes the record and clears or records entries in SyncConflictStore, returning null on
 * success and a message otherwise. SyncManualTickets reads tickets after a cursor, skips those
 * whose patient already has receptions, creates or updates leads through CreateOrUpdateLeadAsync,
 * and moves the cursor unless every attempted ticket failed.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {


        /// <summary>
        /// Получение Bitrix24-токена для ручных (admin) вызовов.
        /// </summary>
        private static async Task<(Bitrix24Integration? Integration, string? AccessToken, string? Error)>
            ResolveAccessTokenAsync(Bitrix24SettingsService settingsService, IConfiguration configuration)
        {
            // If no integration is stored, an error is returned at once. On every error path the
            // tuple carries a null integration and an empty token, and callers test both the
            // integration and the error text.
            Bitrix24Integration? integration = await settingsService.GetIntegrationAsync();
            if (integration == null)
                return (null, string.Empty, "Интеграция Bitrix24 не настроена");

            // The stored token is reused only while its expiry is still after local DateTime.Now.
            // An empty or expired token falls through to a refresh through the proxy.
            if (!string.IsNullOrEmpty(integration.AccessToken)
                && integration.AccessTokenExpiresAt > DateTime.Now)
                return (integration, integration.AccessToken, null);

            // A missing configuration key becomes an empty string, so the check below covers both
            // an absent and a blank proxy URL.
            string proxyUrl = configuration["Bitrix24Proxy:ProxyUrl"] ?? "";
            if (string.IsNullOrEmpty(proxyUrl))
                return (null, string.Empty,
                    "Не задан Bitrix24Proxy:ProxyUrl - токен обновить нельзя");

            try
            {
                // A new HttpClient is built for each refresh, and the proxy is addressed with the
                // integration's connection token. The portal domain returned next to the token is
                // discarded here.
                var proxyService = new Bitrix24ProxyService(
                    new HttpClient(), proxyUrl, integration.ConnectionToken);
                var (accessToken, _) =
                    await settingsService.GetValidAccessTokenAsync(proxyService);
                if (string.IsNullOrEmpty(accessToken))
                    return (null, string.Empty, "Не удалось получить AccessToken Bitrix24");
                // The integration object returned here is the one loaded at the start, and this
                // method does not update its AccessToken field. Callers use the returned token.
                return (integration, accessToken, null);
            }
            catch (Exception ex)
            {
                // Any exception from building the proxy or refreshing the token becomes an error
                // string carrying its message. Nothing is thrown to the caller.
                return (null, string.Empty,
                    "Не удалось получить AccessToken Bitrix24: " + ex.Message);
            }
        }

        /// <summary>
        /// Повторная отправка контакта после отказа портала (админ-панель):
        /// при идущей синхронизации без паузы занимается основной семафор,
        /// повторные отправки выполняются по одной.
        /// </summary>
        public async Task<string?> RetryContactAsync(int patientId)
        {
            // Non-positive ids are rejected before any semaphore is touched, so this early return
            // needs no release.
            if (patientId <= 0)
                return "Некорректный ID пациента";

            // Set only when this call owns a _syncSemaphore slot. Each exit path checks it, so the
            // slot is released once and a slot the call never took is never released.
            bool mainAcquired = false;
            // While a background run is busy and not paused, a zero-timeout attempt on the main
            // semaphore either takes it or returns the "sync in progress" message at once. When no
            // run is busy, or the run is paused, the retry goes ahead without the main semaphore.
            if (_isSyncBusy)
            {
                if (!(_currentRunPause?.IsPaused ?? false))
                {
                    if (!await _syncSemaphore.WaitAsync(0))
                        return "Сейчас идёт фоновая синхронизация - повторите через минуту";
                    mainAcquired = true;
                }
            }

            // Retries are serialized and wait up to 30 seconds. On timeout the main slot taken
            // above is returned first, because the finally block below is never reached from here.
            if (!await _retrySemaphore.WaitAsync(TimeSpan.FromSeconds(30)))
            {
                if (mainAcquired)
                    _syncSemaphore.Release();
                return "Повторная отправка уже выполняется - повторите через минуту";
            }

            try
            {
                // A fresh DI scope gives this retry its own scoped database, logger and services,
                // separate from the background loop's.
                using var scope = _serviceProvider.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<ident.Database>();
                var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();
                var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
                var conflicts = scope.ServiceProvider.GetRequiredService<SyncConflictStore>();

                var patientRepo = new ident.Patient(database, logger);
                var record = patientRepo.GetById(patientId);
                // A missing patient is detected by a non-positive Id on the returned record, not
                // by null. It is recorded as a "contact" conflict so it stays visible in the
                // conflict list.
                if (record.Id <= 0)
                {
                    string missing = $"Пациент {patientId} не найден в IDENT";
                    await conflicts.RecordAsync(
                        "contact", patientId, missing, 0);
                    return missing;
                }

                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                var (integration, accessToken, tokenError) =
                    await ResolveAccessTokenAsync(settingsService, configuration);
                // A token failure is also stored as a conflict for this patient before its text is
                // returned.
                if (integration == null || !string.IsNullOrEmpty(tokenError))
                {
                    string missing = tokenError ?? "Интеграция Bitrix24 не настроена";
                    await conflicts.RecordAsync(
                        "contact", patientId, missing, 0);
                    return missing;
                }

                // A new one-slot SemaphoreSlim is passed because only this single patient is sent.
                // The call runs without cancellation.
                await UpsertPatientContactAsync(
                    integration, record, apiService, patientRepo, logger,
                    accessToken!, new SemaphoreSlim(1, 1), CancellationToken.None);
                // On success every conflict entry for this patient is cleared, including ones
                // written by earlier failed attempts.
                await conflicts.ResolveByEntityAsync(
                    "contact", patientId);
                logger.DoLog(
                    $"ПОВТОРНАЯ ОТПРАВКА контакта: пациент {patientId} - успешно",
                    Logger.Types.INFO);
                return null;
            }
            catch (Exception ex)
            {
                // The service-level _logger is used because the scoped logger is out of scope
                // inside catch. A second scope is opened only to record the failure as a conflict.
                _logger.DoLog(
                    $"ПОВТОРНАЯ ОТПРАВКА контакта: пациент {patientId} - ошибка: {ex.Message}",
                    Logger.Types.WARNING);
                using var scope = _serviceProvider.CreateScope();
                var conflicts =
                    scope.ServiceProvider.GetRequiredService<SyncConflictStore>();
                await conflicts.RecordAsync("contact", patientId,
                    "Повторная отправка не удалась: " + ex.Message, 0);
                return ex.Message;
            }
            finally
            {
                // Always runs, including after the early returns inside try. The retry slot is
                // always released, and the main slot only when this call took it.
                _retrySemaphore.Release();
                if (mainAcquired)
                    _syncSemaphore.Release();
            }
        }

        /// <summary>
        /// Повторная отправка приёма - пересобирает сделку (или лид) заново
        /// с актуальным маппингом статусов.
        /// </summary>
        public async Task<string?> RetryReceptionAsync(int receptionId)
        {
            // Same validation and lock protocol as RetryContactAsync.
            if (receptionId <= 0)
                return "Некорректный ID приёма";

            bool mainAcquired = false;
            if (_isSyncBusy)
            {
                if (!(_currentRunPause?.IsPaused ?? false))
                {
                    if (!await _syncSemaphore.WaitAsync(0))
                        return "Сейчас идёт фоновая синхронизация - повторите через минуту";
                    mainAcquired = true;
                }
            }

            if (!await _retrySemaphore.WaitAsync(TimeSpan.FromSeconds(30)))
            {
                if (mainAcquired)
                    _syncSemaphore.Release();
                return "Повторная отправка уже выполняется - повторите через минуту";
            }

            try
            {
                using var scope = _serviceProvider.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<ident.Database>();
                var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();
                var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
                var mappingService = scope.ServiceProvider.GetRequiredService<Bitrix24MappingService>();
                var conflicts = scope.ServiceProvider.GetRequiredService<SyncConflictStore>();

                var reception = new ident.Reception(database, logger);
                // The reception is looked up by id through the change-time query, with every other
                // filter null or zero, and the first result is taken.
                var list = reception.GetReceptionsByChangeTime(
                    null, null, 0, 0, 0, receptionId, null);
                var rec = list.Receptions.FirstOrDefault();
                if (rec == null)
                {
                    string missing = $"Приём {receptionId} не найден в IDENT";
                    await conflicts.RecordAsync(
                        "reception", receptionId, missing, 0);
                    return missing;
                }

                // первичность по БД - иначе Lead+Deal заново создаст лид для
                // повторного приёма пациента
                var batch = new List<ident.Models.ReceptionRecord> { rec };
                MarkPrimaryReceptions(batch, reception, logger);

                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                var (integration, token, tokenError) =
                    await ResolveAccessTokenAsync(settingsService, configuration);
                if (integration == null || !string.IsNullOrEmpty(tokenError))
                {
                    string missing = tokenError ?? "Интеграция Bitrix24 не настроена";
                    await conflicts.RecordAsync(
                        "reception", receptionId, missing, 0);
                    return missing;
                }

                // Runs after the token step because it needs the loaded integration's settings.
                MarkFutureReceptionsAsRepeat(batch, reception, integration, logger, false);

                // Lead+Deal + первичный несостоявшийся - пакетная выгрузка
                // лида к контакту из Bitrix24, сделку не создаём
                if (integration.PrimaryReceptionMode == PrimaryReceptionMode.LeadAndDeal
                    && rec.IsPrimaryReception
                    && !IsArrivedReception(rec))
                {
                    // Each retry gets a new empty HashSet<int>. A null lead means preparation
                    // returned a skip reason instead.
                    var (skip, lead) = await PrepareReceptionLeadAsync(
                        token!, integration, rec, database, logger, apiService, mappingService, new HashSet<int>());
                    if (lead != null)
                    {
                        // The scoped conflict store is attached to the prepared lead before the
                        // flush.
                        lead.Conflicts = conflicts;
                        // A one-item batch is flushed. Any created or updated count above zero
                        // counts as success. For example, 0 created and 1 updated logs "обновлён"
                        // and returns null.
                        var (leadsCreated, leadsUpdated, _) = await FlushReceptionLeadsAsync(
                            token!, apiService, new List<PreparedLead> { lead });
                        if (leadsCreated + leadsUpdated > 0)
                        {
                            await conflicts.ResolveByEntityAsync(
                                "reception", receptionId);
                            logger.DoLog(
                                $"ПОВТОРНАЯ ОТПРАВКА приёма {receptionId}: лид {(leadsCreated > 0 ? "создан" : "обновлён")}",
                                Logger.Types.INFO);
                            return null;
                        }
                        // пакетная выгрузка ничего не выгрузила - запишем общий
                        // маркер, чтобы кнопка «Повторить» была в списке конфликтов
                        string flushMessage = "Приём не выгружен: ошибка пакетной выгрузки лида";
                        await conflicts.RecordAsync(
                            "reception", receptionId, flushMessage, 0);
                        return flushMessage;
                    }
                    // The skip reason is turned into a user message. Only SkipNoContact also
                    // writes a conflict; other reasons are returned without one.
                    string leadMissing = skip == SkipNoContact
                        ? "Контакт пациента не найден в Bitrix24 - сначала повторите отправку контакта"
                        : skip == SkipLeadDisabled
                            ? "Статус приёма исключён из выгрузки лидов - см. «Лид+Сделка» в настройках"
                            : $"Приём не выгружен: {skip}";
                    // при отсутствии контакта ретрай должен показать кнопку «Повторить»
                    // и после неуспешной попытки - запишем конфликт вручную
                    if (skip == SkipNoContact)
                        await conflicts.RecordAsync(
                            "reception", receptionId, leadMissing, 0);
                    return leadMissing;
                }

                // Every case except the Lead+Deal path for a primary reception that did not take
                // place goes through the deal upsert. Its string result is compared with "created"
                // and "updated".
                string action = await CreateOrUpdateReceptionDealAsync(
                    token!, integration, rec, database, logger, apiService, mappingService, settingsService);
                if (action == "created" || action == "updated")
                {
                    await conflicts.ResolveByEntityAsync(
                        "reception", receptionId);
                    logger.DoLog(
                        $"ПОВТОРНАЯ ОТПРАВКА приёма {receptionId}: {action}",
                        Logger.Types.INFO);
                    return null;
                }

                // Any action other than created or updated is a failure. Known skip codes get
                // readable text, and unknown ones are shown raw.
                string message = action == SkipNoContact
                    ? "Контакт пациента не найден в Bitrix24 - сначала повторите отправку контакта"
                    : action == SkipStageNotMapped
                        ? "Статус приёма не сопоставлен со стадией - настройте маппинг статусов"
                        : $"Приём не выгружен: {action}";
                // контакта нет - ретрай должен дать кнопку «Повторить»
                if (action == SkipNoContact)
                    await conflicts.RecordAsync(
                        "reception", receptionId, message, 0);
                return message;
            }
            catch (Exception ex)
            {
                // Exception path mirrors RetryContactAsync, writing a "reception" conflict with
                // the exception message.
                _logger.DoLog(
                    $"ПОВТОРНАЯ ОТПРАВКА приёма {receptionId} - ошибка: {ex.Message}",
                    Logger.Types.WARNING);
                using var scope = _serviceProvider.CreateScope();
                var conflicts =
                    scope.ServiceProvider.GetRequiredService<SyncConflictStore>();
                await conflicts.RecordAsync("reception", receptionId,
                    "Повторная отправка не удалась: " + ex.Message, 0);
                return ex.Message;
            }
            finally
            {
                // Releases the retry slot always, and the main slot only when taken above.
                _retrySemaphore.Release();
                if (mainAcquired)
                    _syncSemaphore.Release();
            }
        }

        /// <summary>отказ портала, который не имеет смысла повторять</summary>
        private static bool IsRejectedByPortal(Exception ex)
        {
            // Matching is case-sensitive on substrings of the message. Any of the portal error
            // codes or the Russian phone or e-mail validation phrases returns true.
            var msg = ex.Message;
            return msg.Contains("ERROR_CORE") || msg.Contains("ERROR_VALIDATION")
                || msg.Contains("некорректный телефон") || msg.Contains("некорректный мобильный")
                || msg.Contains("некорректный e-mail");
        }
        /// <summary>
        /// Returns true without a network call when the integration holds an unexpired token.
        /// Otherwise it refreshes through the proxy and writes the new token, portal domain and
        /// expiry into the passed object, so the caller continues with it. Every failure is logged
        /// at INFO and reported as false.
        /// </summary>
        private async Task<bool> IsBitrix24Connected(Bitrix24Integration? integration)
        {
            try
            {
                if (integration == null)
                {
                    _logger.DoLog("Bitrix24: настройки интеграции отсутствуют", Logger.Types.INFO);
                    return false;
                }

                // Если AccessToken истек или отсутствует, получаем новый через прокси
                if (string.IsNullOrEmpty(integration.AccessToken) || integration.AccessTokenExpiresAt <= DateTime.Now)
                {
                    // "пуст" means the token was empty and "истёк" means it expired. The
                    // distinction only changes the log text.
                    string reason = string.IsNullOrEmpty(integration.AccessToken) ? "пуст" : "истёк";
                    _logger.DoLog($"Bitrix24: AccessToken {reason}, получаем новый через приложение...", Logger.Types.INFO);

                    try
                    {
                        using var scope = _serviceProvider.CreateScope();
                        var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
                        var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();

                        string proxyUrl = configuration["Bitrix24Proxy:ProxyUrl"] ?? "";
                        if (string.IsNullOrEmpty(proxyUrl))
                        {
                            _logger.DoLog("Bitrix24: Proxy URL не настроен", Logger.Types.INFO);
                            return false;
                        }

                        // The refresh goes through the same proxy path as ResolveAccessTokenAsync,
                        // with a new HttpClient and the integration's connection token.
                        var proxyService = new Bitrix24ProxyService(new HttpClient(), proxyUrl, integration.ConnectionToken);
                        var (newAccessToken, portalDomain) = await settingsService.GetValidAccessTokenAsync(proxyService);

                        if (string.IsNullOrEmpty(newAccessToken))
                        {
                            _logger.DoLog("Bitrix24: приложение не вернуло AccessToken", Logger.Types.INFO);
                            return false;
                        }

                        integration.AccessToken = newAccessToken;
                        integration.PortalDomain = portalDomain;
                        // GetValidAccessTokenAsync has stored the token with its expiry; the copy takes that expiry.
                        integration.AccessTokenExpiresAt = (await settingsService.GetIntegrationAsync()).AccessTokenExpiresAt;
                        _logger.DoLog("Bitrix24: AccessToken получен (portal: " + portalDomain + ")", Logger.Types.INFO);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Refresh errors are swallowed here and turned into false, so the outer
                        // catch only sees errors from the earlier checks.
                        _logger.DoLog("Bitrix24: Ошибка получения AccessToken: " + ex.Message, Logger.Types.INFO);
                        return false;
                    }
                }

                // The stored token is still valid, so no refresh is needed.
                return true;
            }
            catch (Exception ex)
            {
                _logger.DoLog("Bitrix24 connection check error: " + ex.Message, Logger.Types.INFO);
                return false;
            }
        }

        // ручные обращения выбранных групп выгружаются в лиды
        private async Task SyncManualTickets(Bitrix24Integration integration, DateTime startTime,
            CancellationToken cancellationToken = default, SyncRunPause? pause = null)
        {
            string accessToken;

            try
            {
                // без выбранной стадии лид некуда выгружать
                if (string.IsNullOrEmpty(integration.LeadStatusId) || integration.LeadStatusId == "0")
                {
                    _logger.DoLog("Стадия лида не выбрана - синхронизация обращений пропущена", Logger.Types.INFO);
                    return;
                }

                using var scope = _serviceProvider.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<ident.Database>();
                var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();
                var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
                var mappingService = scope.ServiceProvider.GetRequiredService<Bitrix24MappingService>();
                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                var conflicts = scope.ServiceProvider.GetRequiredService<SyncConflictStore>();

                // токен из сохранённых настроек, при его отсутствии - через прокси
                var bitrix24Settings = await settingsService.GetIntegrationAsync();
                // Settings are reloaded from the store, not taken from the integration argument.
                // Only an empty stored token triggers a refresh; an expired but non-empty token is
                // used as is.
                accessToken = bitrix24Settings!.AccessToken;
                if (string.IsNullOrEmpty(accessToken))
                {
                    string proxyUrl = configuration["Bitrix24Proxy:ProxyUrl"];
                    var proxyService = new Bitrix24ProxyService(new HttpClient(), proxyUrl,
                        bitrix24Settings.ConnectionToken);
                    var (newAccessToken, _) = await settingsService.GetValidAccessTokenAsync(proxyService);
                    accessToken = newAccessToken;
                }

                // с момента последней синхронизации, иначе с даты старта выгрузки лидов
                DateTime syncFrom = integration.LeadLastSyncTime ?? (integration.LeadStartSync > DateTime.MinValue
                    ? integration.LeadStartSync
                    : DateTime.MinValue);
                var manualTickets = new ident.ManualTicket(database, logger);

                var tickets = manualTickets.GetTickets(syncFrom,
                    integration.TicketSelectedGroupIds, 0, 0, 0);   // группы, выбранные в настройках

                logger.DoLog($"Синхронизация обращений: {tickets.Tickets.Count()} записей с {syncFrom:yyyy-MM-dd HH:mm:ss}", Logger.Types.INFO);

                // The tickets are materialized once and reused by the lookups and the loop below.
                var ticketList = tickets.Tickets.ToList();

                // число приёмов у пациентов обращений - одним запросом
                var receptionCounts = manualTickets.GetReceptionCounts(
                    ticketList.Select(t => t.ID_CommunicationPatients));
                // обращения без пациента: подбираем пациента по телефону
                var phoneKeys = ticketList
                    .Where(t => t.ID_CommunicationPatients <= 0 && !string.IsNullOrWhiteSpace(t.Phone))
                    .Select(t => t.Phone);
                var phonePatientIds = manualTickets.GetPatientIdsByPhones(phoneKeys);
                // Counts for patients found by phone are fetched separately, because those ids
                // were not in the first query.
                var phoneReceptionCounts =
                    manualTickets.GetReceptionCounts(phonePatientIds.Values);

                // skipped counts both tickets passed over because of existing receptions and
                // upserts that returned anything other than created or updated.
                int created = 0, updated = 0, skipped = 0, failed = 0;
                foreach (var ticket in ticketList)
                {
                    // Cancellation and pause are checked between tickets, so a request already in
                    // flight finishes first.
                    cancellationToken.ThrowIfCancellationRequested();
                    await pause.WaitWhilePausedAsync(cancellationToken);

                    // у пациента уже есть записи на приём - обращение лидом не выгружаем
                    int patientId = ticket.ID_CommunicationPatients;
                    // Phone fallback. A key of zero or less is ignored, so a phone with no usable
                    // digits never matches a patient.
                    if (patientId <= 0 && !string.IsNullOrWhiteSpace(ticket.Phone))
                    {
                        long key = ident.ManualTicket.NormalizePhoneDigits(ticket.Phone);
                        if (key > 0 && phonePatientIds.TryGetValue(key, out int byPhone))
                            patientId = byPhone;
                    }
                    if (patientId > 0)
                    {
                        int receptions = 0;
                        // The direct count takes precedence, and the phone count is read only when
                        // the patient is absent from the first dictionary. For example, a ticket
                        // with no patient whose phone matches patient 42 with 3 receptions is
                        // skipped and logged.
                        if (!receptionCounts.TryGetValue(patientId, out receptions))
                            phoneReceptionCounts.TryGetValue(patientId, out receptions);
                        if (receptions > 0)
                        {
                            skipped++;
                            logger.DoLog($"Лид пропущен: обращение {ticket.ID}, " +
                                         $"у пациента {patientId} уже {receptions} записей на приём",
                                Logger.Types.INFO);
                            continue;
                        }
                    }

                    try
                    {
                        // повтор при временных сбоях
                        string action = await WithTransientRetryAsync(
                            () => CreateOrUpdateLeadAsync(accessToken, integration, ticket,
                                database, logger, apiService, mappingService),
                            cancellationToken, $"обращение {ticket.ID}");
                        // Any result other than created or updated, such as a skip code, is
                        // counted as skipped.
                        if (action == "created")
                            created++;
                        else if (action == "updated")
                            updated++;
                        else
                            skipped++;

                        // Conflict entries for leads are keyed by ticket id, not patient id.
                        if (action == "created" || action == "updated")
                            await conflicts.ResolveByEntityAsync(
                                "lead", ticket.ID);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failure of one ticket is counted and recorded as a conflict, and the
                        // loop moves on to the next ticket.
                        failed++;
                        logger.DoLog($"ОШИБКА синхронизации обращения {ticket.ID}: {ex.Message}", Logger.Types.INFO);
                        await conflicts.RecordAsync(
                            "lead", ticket.ID,
                            "Ошибка выгрузки лида: " + ex.Message, 0);
                    }
                }

                logger.DoLog($"Синхронизация обращений завершена: создано={created}, обновлено={updated}, пропущено={skipped}, ошибок={failed}", Logger.Types.INFO);

                // все упали - курсор не двигаем, следующий тик снова обработает тот же диапазон;
                // частичный сбой (часть выгружена, часть нет) курсор сдвигает
                if (failed > 0 && created + updated == 0)
                    throw new Exception($"Синхронизация обращений завершилась с ошибками: {failed} (ни один лид не выгружен)");

                // The cursor is set to the startTime passed in by the caller rather than to the
                // current time.
                await settingsService.SaveLeadLastSyncTimeAsync(startTime);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Logged with the service logger and rethrown, so the caller sees the failure.
                _logger.DoLog("Ошибка синхронизации обращений: " + ex.Message, Logger.Types.INFO);
                throw;
            }
        }

        /// <summary>
        /// Finds the contact, then searches for an existing lead in three steps: the saved mapping,
        /// the originId search, then adopting the patient's existing lead. It updates the lead when
        /// one is found and creates one otherwise, returning "updated" or "created". Errors
        /// propagate to the retry wrapper in SyncManualTickets.
        /// </summary>
        private async Task<string> CreateOrUpdateLeadAsync(string accessToken,
            Bitrix24Integration integration, ident.Models.ManualTicketRecord ticket,
            ident.Database database, Logger logger, Bitrix24ApiService apiService,
            Bitrix24MappingService mappingService)
        {
            // контакт, к которому привязывается лид
            int contactId = await ResolveLeadContactIdAsync(
                accessToken, integration, ticket, logger, apiService);

            // For example, prefix AB and ticket 17 give "|AB-TICKET-17|". The same string is
            // written into the lead fields and used to search for the lead.
            string originId = $"|{integration.Prefix}-TICKET-{ticket.ID}|";

            // поиск лида: маппинг -> поиск по originId -> поиск уже созданного лида пациента
            int leadId = 0;
            // A mapped id is trusted only after the portal confirms the lead still exists.
            int? mappedLeadId = await mappingService.GetLeadIdAsync(ticket.ID);
            if (mappedLeadId.HasValue)
            {
                bool exists = await apiService.LeadExistsAsync(accessToken, mappedLeadId.Value);
                if (exists)
                    leadId = mappedLeadId.Value;
                else
                {
                    // лид удалён в Bitrix24 - убираем устаревший маппинг и создаём заново
                    logger.DoLog($"ЛИД УДАЛЕН ИЗ Bitrix24: обращение {ticket.ID}, лид {mappedLeadId.Value} - пересоздаём", Logger.Types.INFO);
                    // After the stale mapping is removed, leadId stays 0, so the originId search
                    // and adoption below still run before a new lead is created.
                    await mappingService.DeleteLeadMappingAsync(ticket.ID);
                }
            }
            if (leadId == 0)
            {
                // A lead found by originId is written back to the mapping, so the next run finds
                // it at the first step.
                leadId = await apiService.CheckLeadAsync(accessToken, originId);
                if (leadId > 0)
                    await mappingService.SaveLeadMappingAsync(ticket.ID, leadId);
            }
            if (leadId == 0)
                leadId = await TryAdoptLeadForTicketAsync(
                    accessToken, ticket, contactId, logger, apiService, mappingService);

            // The fields are built once for both the update and the create path.
            string leadTitle = BuildLeadTitle(ticket);
            var fields = await BuildLeadFieldsAsync(integration, ticket, leadTitle, contactId, originId, apiService);

            if (leadId > 0)
            {
                // при правке не перекладываем ответственного и не трогаем дату создания
                fields.Remove("ASSIGNED_BY_ID");
                fields.Remove("DATE_CREATE");
                await apiService.UpdateLeadAsync(accessToken, leadId, fields);
                logger.DoLog($"Лид обновлён: ID={leadId}, обращение {ticket.ID}", Logger.Types.INFO);
                return "updated";
            }

            // Only on create does a positive LeadAssignedUserId override the responsible user.
            // Otherwise whatever BuildLeadFieldsAsync set is kept.
            if (integration.LeadAssignedUserId > 0)
                fields["ASSIGNED_BY_ID"] = integration.LeadAssignedUserId;
            // источник из настроек, по умолчанию OTHER
            fields["SOURCE_ID"] = string.IsNullOrWhiteSpace(integration.LeadSourceId) ? "OTHER" : integration.LeadSourceId;

            int newLeadId = await apiService.CreateLeadAsync(accessToken, fields);
            // The returned id is mapped to the ticket, so later runs update this lead instead of
            // creating another.
            await mappingService.SaveLeadMappingAsync(ticket.ID, newLeadId);
            logger.DoLog($"Лид создан: ID={newLeadId}, обращение {ticket.ID}, " +
                         $"пациент={ticket.ID_CommunicationPatients}, контакт={contactId}", Logger.Types.INFO);
            return "created";
        }
    }
}
