/*
 * Runs the Bitrix24 export as a long-lived background loop. Each pass opens a DI scope and checks,
 * in order: the selected CRM, the licence, the sync settings, MSSQL connectivity and Bitrix24
 * connectivity. It then takes a local semaphore and a Lock held on the proxy, and exports
 * contacts, treatment plans, the catalog, receptions, manual tickets and paid amounts.
 * TryAcquireSyncLockAsync gets the Lock with a status check and then an acquire call, retrying
 * with a 1/3/9/27 s backoff. A heartbeat tied to a linked cancellation source keeps the Lock, and
 * it is released in finally. The remaining helpers resolve the product map and the service-code
 * field, parse batch errors and retry actions up to three times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.Models;
using PriteNix.Services;
using PriteNix.Services.Licensing;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {
        /// <summary>
        /// Both string sets compare keys ignoring case, so "Key" and "KEY" count as the same entry.
        /// </summary>
        private readonly HashSet<string> _warnedChairMisses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _warnedDealKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<int> _syncedDealIdsInCurrentRun = new HashSet<int>();
        // Семафор исключает параллельные циклы синка ещё до чтения SQL.
        private readonly SemaphoreSlim _syncSemaphore = new(1, 1);
        private readonly SemaphoreSlim _retrySemaphore = new(1, 1);
        private DateTime _timelineActivityRetryAfter = DateTime.MinValue;
        private DateTime _dealFieldsLoggedAt = DateTime.MinValue;

        /// <summary>
        /// Scoped services are not injected here; each pass of ExecuteAsync resolves them from a
        /// fresh scope created from this provider.
        /// </summary>
        public Bitrix24SyncService(IServiceProvider serviceProvider, Logger logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Every branch of the loop ends in a delay. Delays that take stoppingToken throw
        /// OperationCanceledException when the host stops. The outer catch then logs it, and its
        /// own delay throws again, which ends the method.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.DoLog("Bitrix24SyncService запущен", Logger.Types.INFO);
            
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The scope and everything resolved from it are disposed at the end of each
                    // iteration, including on every continue.
                    using var scope = _serviceProvider.CreateScope();
                    var settingsService = scope.ServiceProvider.GetRequiredService<Bitrix24SettingsService>();
                    var syncStatusService = scope.ServiceProvider.GetRequiredService<SyncStatusService>();
                    var apiService = scope.ServiceProvider.GetRequiredService<Bitrix24ApiService>();

                    // Settings are loaded before the CRM check, but they are only used after the
                    // licence check has passed.
                    var fullSettings = await settingsService.GetIntegrationAsync();
                    var selectedCrm = await settingsService.GetSelectedCrmTypeAsync();

                    // Another CRM is selected, so this service idles for 5 minutes and checks
                    // again.
                    if (selectedCrm != CrmType.Bitrix24)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                        continue;
                    }

                    var licenceKey = await settingsService.GetLicenceKeyAsync();
                    var licenceTokenService = scope.ServiceProvider.GetRequiredService<TokenService>();
                    
                    // GetValidTokenAsync is awaited for its effect on the token service.
                    // IsLicenceValid is read only after it, so the order of these two steps
                    // matters.
                    if (!string.IsNullOrWhiteSpace(licenceKey))
                    {
                        await licenceTokenService.GetValidTokenAsync(licenceKey);
                    }

                    // A blank key or an invalid licence gives a longer 15-minute wait than the
                    // other skip cases.
                    if (string.IsNullOrWhiteSpace(licenceKey) || !licenceTokenService.IsLicenceValid)
                    {
                        _logger.DoLog("[!] Bitrix24 активна, но лицензионный ключ отсутствует или недействителен. Ожидание 15 минут.", Logger.Types.INFO);
                        await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken);
                        continue;
                    }

                    // Missing settings or a disabled sync skip the pass with a 5-minute wait.
                    if (fullSettings == null || !fullSettings.SyncEnabled)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                        continue;
                    }

                    // Если цикл уже идёт, ждём 0,1 с; не освободился - следующая
                    // попытка через 5 минут.
                    var loopReserved = await _syncSemaphore.WaitAsync(TimeSpan.FromMilliseconds(100));
                    // Another cycle still holds the semaphore after 100 ms, so this pass backs off
                    // for 300 s instead of queueing.
                    if (!loopReserved)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(300), stoppingToken);
                        continue;
                    }

                    // This try starts only after the semaphore was acquired, so the matching
                    // finally releases it exactly once per successful reservation. Every continue
                    // below passes through it.
                    try
                    {
                        // startTime is taken before any export. It is passed to the reception,
                        // ticket and paid-amount steps and is later saved as the last sync time.
                        var startTime = DateTime.Now;
                        var dbStatus = await syncStatusService.GetDBSyncStatusAsync();
                        
                        // No SQL connection means a 5-minute wait. The continue still runs the
                        // outer finally, which releases the semaphore.
                        if (!dbStatus.IsConnected)
                        {
                            _logger.DoLog("Нет подключения к базе MSSQL", Logger.Types.INFO);
                            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                            continue;
                        }
                    

                        // If Bitrix24 is not reachable, the else branch waits 5 minutes without
                        // touching the Lock.
                        bool isConnected = await IsBitrix24Connected(fullSettings);

                        if (isConnected)
                        {
                            // Configuration comes from the same scope and supplies the
                            // Bitrix24Proxy:* Lock keys.
                            var configuration = scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();

                            // LockMode="off" - синк без Lock; "strict" (умолчание) -
                            // синк только под Lock.
                            var (sync, lockProxy, instanceId) = await TryAcquireSyncLockAsync(settingsService, configuration, fullSettings!);
                            
                            // The Lock was refused, so the pass retries after 60 s; no heartbeat
                            // has been started yet.
                            if (!sync)
                            {
                                // Чужой инстанс держит Lock или старт не удался: ждём
                                // минуту и пробуем снова.
                                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                                continue;
                            }

                            // The busy flag is cleared both in the inner finally and again in the
                            // outer finally, so it is false after any outcome.
                            _isSyncBusy = true;
                            // Первый (полный) синк при сетевых сбоях ставится на паузу,
                            // а не отменяется.
                            var runPause = fullSettings.LastSyncTime == null
                                ? new SyncRunPause()
                                : null;
                            // The pause object is stored in a field so that code outside this
                            // method can reach the current run's pause. The outer finally resets
                            // it to null.
                            _currentRunPause = runPause;
                            if (runPause != null)
                                _logger.DoLog("Первый (полный) синк: при длительных сетевых сбоях heartbeat синк будет ставиться на паузу, а не отменяться", Logger.Types.INFO);
                            // Heartbeat Lock на время синка; при потере Lock цикл
                            // отменяется через runCts.
                            using var runCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                            // In LockMode off the proxy is null, so no heartbeat runs. Otherwise
                            // the heartbeat owns runCts and cancels it when the Lock is lost,
                            // which stops every step that takes runCts.Token.
                            var heartbeat = lockProxy != null
                                ? StartLockHeartbeatAsync(lockProxy, instanceId, runCts, runPause)
                                : null;
                            try
                            {
                                // Поля проверяются до выгрузки контактов; не готовы -
                                // синк не запускается.
                                var fieldsReady = await EnsureFieldsBeforeSyncAsync(settingsService, apiService);
                                // The exception skips all exports. Because it is thrown inside
                                // this try, the finally still stops the heartbeat and releases the
                                // Lock.
                                if (!fieldsReady)
                                {
                                    throw new FieldsNotReadyException();
                                }
                                // Перечитываем настройки после проверки полей. Режим
                                // «Перезалить приёмы» выгружает только приёмы, без пациентов.
                                fullSettings = await settingsService.GetIntegrationAsync();
                                // This returns the re-upload flag and an optional start date for
                                // receptions.
                                var (reUploadReceptions, reUploadReceptionsFrom) =
                                    await settingsService.GetReUploadReceptionsSettingsAsync();
                                // Re-upload path: receptions are exported from the chosen date,
                                // the flag is reset, and only the reception watermark is saved.
                                // LastSyncTime is not saved. The continue runs both finally blocks
                                // and skips the 300 s wait below. Its 60 s delay uses
                                // runCts.Token, so losing the Lock during it lands in the
                                // cancellation catch.
                                if (reUploadReceptions)
                                {
                                    await SyncReceptions(fullSettings, startTime, reUploadReceptionsFrom, runCts.Token, runPause);
                                    await settingsService.SaveReUploadReceptionsSettingsAsync(false, null);
                                    await settingsService.SaveReceptionLastSyncTimeAsync(startTime);
                                    _logger.DoLog("Перевыгрузка приёмов завершена (пациенты не выгружались)", Logger.Types.INFO);
                                    await Task.Delay(TimeSpan.FromSeconds(60), runCts.Token);
                                    continue;
                                }
                                // A cancellation or a failure here leaves all later steps and the
                                // LastSyncTime save undone.
                                await SyncContacts(fullSettings, runCts.Token, runPause);
                                // Планы лечения - после контактов, под тем же Lock.
                                if (fullSettings.ExportTreatmentPlans)
                                {
                                    // This call is given no cancellation token, so losing the Lock
                                    // does not interrupt it.
                                    await SyncTreatmentPlansAsync(fullSettings!);
                                }
                                // Каталог услуг
                                await SyncCatalogAsync(fullSettings!);
                                // Settings are read again, so the reception and lead flags reflect
                                // what is stored after the earlier steps.
                                fullSettings = await settingsService.GetIntegrationAsync();
                                if (fullSettings.ExportReceptions)
                                {
                                    // Поля сделки создаются до синхронизации приёмов
                                    var (dealFieldsReady, dealFieldsDetails) = await settingsService.EnsureDealFieldsAsync(apiService, false);
                                    _logger.DoLog("Bitrix24: поля сделки " + (dealFieldsReady ? "готовы" : "НЕ ГОТОВЫ") + ": " + dealFieldsDetails, Logger.Types.INFO);
                                    fullSettings = await settingsService.GetIntegrationAsync();
                                    if (dealFieldsReady)
                                    {
                                        // A null start date makes this the regular incremental
                                        // reception export, as opposed to the re-upload call
                                        // above.
                                        await SyncReceptions(fullSettings!, startTime, null, runCts.Token, runPause);
                                    }
                                    else
                                    {
                                        _logger.DoLog("Bitrix24: синхронизация сделок пропущена - поля сделки не созданы. Причина в журнале выше.", Logger.Types.INFO);
                                    }
                                }
                                // Ручные тикеты -> лиды Bitrix24
                                if (fullSettings.ExportManualTickets)
                                {
                                    // Lead fields are checked the same way as deal fields; if they
                                    // are not ready, tickets are skipped.
                                    var (leadFieldsReady, leadFieldsDetails) = await settingsService.EnsureLeadFieldsAsync(apiService, false);
                                    _logger.DoLog("Bitrix24: поля лида " + (leadFieldsReady ? "готовы" : "НЕ ГОТОВЫ") + ": " + leadFieldsDetails, Logger.Types.INFO);
                                    fullSettings = await settingsService.GetIntegrationAsync();
                                    if (leadFieldsReady)
                                    {
                                        await SyncManualTickets(fullSettings!, startTime, runCts.Token, runPause);
                                    }
                                    else
                                    {
                                        _logger.DoLog("Bitrix24: синхронизация лидов пропущена - поля лида не созданы. Причина в журнале выше.", Logger.Types.INFO);
                                    }
                                }
                                // Оплаченные суммы приёмов - после всех выгрузок
                                await SyncReceptionPaidAmountsAsync(fullSettings, startTime, runCts.Token);
                                // This is reached only when every earlier step finished without an
                                // exception, so a failed or cancelled run keeps the previous
                                // watermark.
                                await settingsService.SaveLastSyncTimeAsync(startTime);

                                _logger.DoLog("Синхронизация с Bitrix24 выполнена успешно", Logger.Types.INFO);
                            }
                            catch (FieldsNotReadyException)
                            {
                                // The reasons were already logged by EnsureFieldsBeforeSyncAsync;
                                // this line only marks the pass as skipped.
                                _logger.DoLog("Bitrix24: синхронизация не запускалась - поля базы IDENT не готовы. Причины в журнале выше, исправляются в настройках (раздел «Синхронизация контактов»).", Logger.Types.INFO);
                            }
                            catch (OperationCanceledException)
                            {
                                // The cause is worked out from the two tokens. If stoppingToken is
                                // set, the service is stopping. If only runCts is set, the
                                // heartbeat cancelled it after losing the Lock. If neither is set,
                                // the cancellation came from some other token inside a step.
                                var reason = stoppingToken.IsCancellationRequested
                                    ? "остановка сервиса"
                                    : (runCts.IsCancellationRequested ? "потеря лока/heartbeat (подробности в строках Lock: выше)" : "внешняя отмена");
                                _logger.DoLog("Синхронизация отменена (" + reason + ")", Logger.Types.WARNING);
                            }
                            finally
                            {
                                // runCts is cancelled first so the heartbeat loop ends. It is then
                                // awaited with all exceptions swallowed, so the Lock release below
                                // always runs.
                                runCts.Cancel();
                                if (heartbeat != null)
                                {
                                    try { await heartbeat; }
                                    catch { }
                                }

                                // Освобождаем Lock
                                await ReleaseSyncLockSafeAsync(lockProxy, instanceId);
                                // Exceptions other than the two caught above still pass through
                                // this finally and then reach the outer catch, which waits 1
                                // minute instead of 300 s.
                                _isSyncBusy = false;
                            }

                            // After a full run, a fields-not-ready skip or a cancellation, the
                            // next pass starts 300 s later.
                            await Task.Delay(TimeSpan.FromSeconds(300), stoppingToken);
                            continue;
                        }
                        else
                        {
                            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                            continue;
                        }
                    }
                    finally
                    {
                        _isSyncBusy = false;
                        _currentRunPause = null;
                        _syncSemaphore.Release();
                    }
                }
                catch (Exception ex)
                {
                    // Any unexpected error ends only the current pass; the loop retries after 1
                    // minute.
                    _logger.DoLog("Ошибка в Bitrix24SyncService: " + ex.Message, Logger.Types.INFO);
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
        }

        /// <summary>
        /// Backoff steps for the Lock status and acquire retries, indexed by attempt number minus
        /// one.
        /// </summary>
        private static readonly int[] LockRetryBackoffSec = { 1, 3, 9, 27 };

        /// <summary>
        /// Решение о Lock перед итерацией: GET /lock/status и POST /lock/acquire
        /// с повторами при временной недоступности прокси. 401 от acquire не ретраится.
        /// </summary>
        private async Task<(bool Sync, Bitrix24ProxyService? Proxy, string? InstanceId)> TryAcquireSyncLockAsync(
            Bitrix24SettingsService settingsService,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            Bitrix24Integration integration)
        {
            // A missing key defaults to strict. The value is trimmed and lower-cased, so " OFF "
            // also counts as off, and any other value behaves as strict.
            var mode = (configuration["Bitrix24Proxy:LockMode"] ?? "strict").Trim().ToLowerInvariant();
            if (mode == "off")
            {
                _logger.DoLog("Lock: режим off - синхронизация без лока", Logger.Types.INFO);
                return (true, null, null);
            }

            // Strict mode without a proxy URL cannot check the Lock, so the pass is refused.
            var proxyUrl = configuration["Bitrix24Proxy:ProxyUrl"];
            if (string.IsNullOrEmpty(proxyUrl))
            {
                _logger.DoLog("Lock: Proxy URL не настроен - цикл пропущен (строгий режим)", Logger.Types.INFO);
                return (false, null, null);
            }

            // The returned proxy is reused by the caller for the heartbeat and the release.
            var proxy = new Bitrix24ProxyService(new System.Net.Http.HttpClient(), proxyUrl, integration.ConnectionToken);
            // A missing, non-numeric, zero or negative setting falls back to 5 attempts.
            var maxRetries = GetCfgInt(configuration, "Bitrix24Proxy:LockAcquireRetries", 5);

            // Шаг 1: GET /lock/status с повторами при временной недоступности прокси
            LockStatusResult? status = null;
            string? lastStatusError = null;
            var statusAttempts = 0;
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                // statusAttempts remembers how many attempts were made, for the final failure
                // message.
                statusAttempts = attempt;
                status = await proxy.GetLockStatusSafeAsync();
                if (status.Success)
                {
                    if (attempt > 1)
                        _logger.DoLog($"Lock: GET /lock/status удался с попытки {attempt}/{maxRetries}", Logger.Types.INFO);
                    break;
                }

                lastStatusError = status.Error;
                // "unauthorized" is fatal even if the classifier would call it transient, because
                // retrying the same token gives the same answer.
                var fatal = !LockErrorClassifier.IsTransient(lastStatusError)
                    || string.Equals(lastStatusError, "unauthorized", StringComparison.OrdinalIgnoreCase);
                if (fatal)
                {
                    _logger.DoLog(
                        $"Lock: GET /lock/status фатально (ошибка={LockErrorClassifier.Short(lastStatusError, 500)}) - цикл пропущен, повторы бессмысленны (строгий режим)",
                        Logger.Types.INFO);
                    return (false, null, null);
                }

                // No wait follows the last attempt.
                if (attempt >= maxRetries)
                    break;
                // With the default 5 attempts, the waits are 1, 3, 9 and 27 s, at most 40 s before
                // giving up.
                var waitSec = StatusWaitSec(attempt);
                _logger.DoLog(
                    $"Lock: GET /lock/status попытка {attempt}/{maxRetries} не удалась (transient, ошибка={LockErrorClassifier.Short(lastStatusError, 500)}); жду {waitSec}с - сервис временно недоступен",
                    Logger.Types.WARNING);
                try
                {
                    // This delay has no token; if it throws anyway, the pass is refused rather
                    // than continuing without a status.
                    await Task.Delay(TimeSpan.FromSeconds(waitSec));
                }
                catch
                {
                    return (false, null, null);
                }
            }

            // This handles the case where the attempts ran out while every failure was transient.
            if (status == null || !status.Success)
            {
                _logger.DoLog(
                    $"Lock: GET /lock/status не удался после {statusAttempts} попыток (последняя ошибка={LockErrorClassifier.Short(lastStatusError, 500)}) - цикл пропущен (строгий режим)",
                    Logger.Types.WARNING);
                return (false, null, null);
            }

            // A Lock that reports our own stored InstanceId is treated as ours and reused. An
            // empty InstanceId is treated as someone else's.
            if (status.Locked)
            {
                if (!string.IsNullOrEmpty(status.InstanceId) && status.InstanceId == integration.InstanceId)
                {
                    _logger.DoLog($"Lock: уже удерживается нашим инстансом ({status.InstanceId}) - продолжаем", Logger.Types.INFO);
                    return (true, proxy, status.InstanceId);
                }

                _logger.DoLog($"Lock: занят инстансом {status.InstanceId ?? "?"} - цикл пропущен", Logger.Types.INFO);
                return (false, null, null);
            }

            // Шаг 2: POST /lock/acquire с повторами (transient, бэкофф)
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                // This is reached only when the status showed the Lock as free.
                var acq = await proxy.AcquireLockSafeAsync();
                switch (acq.Status)
                {
                    case LockFlowStatus.Acquired:
                        // The proxy may assign a new instance id. It is stored both on the
                        // integration object and in settings, so the next status check at the
                        // ownership comparison above recognises the Lock as ours.
                        if (!string.IsNullOrEmpty(acq.InstanceId) && acq.InstanceId != integration.InstanceId)
                        {
                            integration.InstanceId = acq.InstanceId;
                            await settingsService.SaveInstanceIdAsync(acq.InstanceId);
                        }
                        _logger.DoLog($"Lock: захвачен, instance_id={acq.InstanceId}, timestamp={acq.Timestamp:yyyy-MM-dd HH:mm:ss}"
                            + (attempt > 1 ? $" (попытка {attempt}/{maxRetries})" : ""), Logger.Types.INFO);
                        // If the proxy returned no id, the stored id is used for the heartbeat and
                        // the release.
                        return (true, proxy, acq.InstanceId ?? integration.InstanceId);
                    case LockFlowStatus.Locked:
                        // Гонка: между GET status и POST acquire Lock захватил
                        // другой инстанс - не вмешиваемся.
                        if (!string.IsNullOrEmpty(acq.InstanceId) && acq.InstanceId == integration.InstanceId)
                        {
                            _logger.DoLog($"Lock: занят нашим инстансом ({acq.InstanceId}) - продолжаем", Logger.Types.INFO);
                            return (true, proxy, acq.InstanceId);
                        }

                        _logger.DoLog($"Lock: занят инстансом {acq.InstanceId ?? "?"} - цикл пропущен", Logger.Types.INFO);
                        return (false, null, null);
                    // The connection token was rejected; retrying with the same token cannot
                    // succeed.
                    case LockFlowStatus.Unauthorized:
                        // 401 не ретраится
                        _logger.DoLog(
                            "Lock: POST /lock/acquire -> 401 (невалидный connection_token) - цикл пропущен, повторы бессмысленны (строгий режим)",
                            Logger.Types.INFO);
                        return (false, null, null);
                    // Any other result is either a fatal error, which refuses the pass, or a
                    // transient one, which is retried with the same backoff as the status call.
                    default:
                        {
                            if (!LockErrorClassifier.IsTransient(acq.Error))
                            {
                                _logger.DoLog(
                                    $"Lock: POST /lock/acquire фатально (ошибка={LockErrorClassifier.Short(acq.Error, 500)}) - цикл пропущен (строгий режим)",
                                    Logger.Types.INFO);
                                return (false, null, null);
                            }

                            if (attempt >= maxRetries)
                            {
                                _logger.DoLog(
                                    $"Lock: POST /lock/acquire не удался после {attempt} попыток (transient, последняя ошибка={LockErrorClassifier.Short(acq.Error, 500)}) - цикл пропущен (строгий режим)",
                                    Logger.Types.WARNING);
                                return (false, null, null);
                            }

                            var waitSec = StatusWaitSec(attempt);
                            _logger.DoLog(
                                $"Lock: POST /lock/acquire попытка {attempt}/{maxRetries} не удалась (transient, ошибка={LockErrorClassifier.Short(acq.Error, 500)}); жду {waitSec}с",
                                Logger.Types.WARNING);
                            try
                            {
                                await Task.Delay(TimeSpan.FromSeconds(waitSec));
                            }
                            catch
                            {
                                return (false, null, null);
                            }

                            // break leaves only the switch, so the for loop goes on to the next
                            // acquire attempt.
                            break;
                        }
                }
            }

            return (false, null, null);
        }

        /// <summary>
        /// attempt must be 1 or more. For example, attempt 2 gives 3 s, and attempt 6 falls past
        /// the table and gets the last step, 27 s.
        /// </summary>
        private static int StatusWaitSec(int attempt)
        {
            // 1с, 3с, 9с, 27с; для заведомо больших попыток - последний шаг бэкоффа
            return attempt <= LockRetryBackoffSec.Length
                ? LockRetryBackoffSec[attempt - 1]
                : LockRetryBackoffSec[^1];
        }

        /// <summary>
        /// Only positive integers are accepted: "7" gives 7, while "0", "-2", "abc" or a missing
        /// key give def.
        /// </summary>
        private int GetCfgInt(Microsoft.Extensions.Configuration.IConfiguration cfg, string key, int def)
        {
            var raw = cfg[key];
            if (!int.TryParse(raw, out var value) || value <= 0)
                return def;
            return value;
        }

        /// <summary>
        /// Карта «услуга -> товар каталога». Если каталог ещё не сканировался или
        /// версия схемы карты не 2 - полный скан каталога и замена карты.
        /// </summary>
        private async Task<Dictionary<int, int>> GetProductServiceMapAsync(
            Bitrix24ApiService apiService,
            Bitrix24MappingService mappingService,
            Bitrix24SettingsService settingsService,
            Bitrix24Integration integration,
            string accessToken,
            Logger logger)
        {
            // The stored map is trusted only if a scan has been recorded and the schema version is
            // exactly 2. A null version reads as 0 and forces a rescan.
            var productMap = await mappingService.GetProductMapAsync();
            if (integration.ProductMapScannedAt.HasValue && integration.ProductMapSchemaVersion.GetValueOrDefault() == 2)
                return productMap;

            // Products are keyed by Item1; a repeated key makes ToDictionary throw before the
            // stored map is replaced.
            var existing = await apiService.GetExistingProductsAsync(accessToken, integration.CatalogIblockId, integration.Prefix);
            var scanned = existing.ToDictionary(p => p.Item1, p => p.Item2);
            // The stored map is fully replaced, not merged, so entries missing from the scan are
            // dropped.
            await mappingService.ReplaceProductMapAsync(scanned);

            var scannedAt = DateTime.Now;
            // Both the stored settings and the in-memory integration are updated, so later calls
            // in the same run return the cached map without rescanning.
            await settingsService.SaveProductMapScannedAtAsync(scannedAt, 2);
            integration.ProductMapScannedAt = scannedAt;
            integration.ProductMapSchemaVersion = 2;
            logger.DoLog($"Карта товаров: полный скан каталога, {scanned.Count} услуг", Logger.Types.INFO);
            return scanned;
        }

        /// <summary>
        /// Ключ поля товара, в которое пишется код услуги; null - код не выгружается.
        /// В авто-режиме используется (или создаётся) свойство SERVICE_CODE, его ключ
        /// сохраняется в настройки каталога.
        /// </summary>
        private async Task<string?> ResolveServiceCodeFieldAsync(
            Bitrix24ApiService apiService,
            Bitrix24SettingsService settingsService,
            Bitrix24Integration integration,
            string accessToken,
            Logger logger)
        {
            // An empty value or the "none" code disables service-code export without calling the
            // API.
            var setting = integration.CatalogServiceCodeFieldCode?.Trim();
            if (string.IsNullOrEmpty(setting) || ContactFieldCatalog.IsNoneCode(setting))
                return null;

            var isAuto = ContactFieldCatalog.IsAutoCode(setting);
            var iblockId = integration.CatalogIblockId;

            List<Bitrix24ApiService.CatalogProductPropertyInfo> properties;
            try
            {
                // A failure to read the properties disables the code export for this run instead
                // of failing the catalog sync.
                properties = await apiService.GetCatalogProductPropertiesAsync(accessToken, iblockId);
            }
            catch (Exception ex)
            {
                logger.DoLog("Каталог: не удалось получить свойства инфоблока (" + ex.Message + ") - код услуги не выгружается", Logger.Types.INFO);
                return null;
            }

            if (isAuto)
            {
                // In auto mode the SERVICE_CODE property is looked up by code, ignoring case. If
                // it is absent, it is created. A creation error is logged and leaves propId at 0.
                var propId = properties.FirstOrDefault(p => string.Equals(p.Code, "SERVICE_CODE", StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
                if (propId <= 0)
                {
                    try
                    {
                        propId = await apiService.EnsureServiceCodePropertyAsync(accessToken, iblockId);
                        if (propId > 0)
                            logger.DoLog($"Каталог: создано свойство SERVICE_CODE (id={propId})", Logger.Types.INFO);
                    }
                    catch (Exception ex)
                    {
                        logger.DoLog("Каталог: не удалось создать свойство SERVICE_CODE: " + ex.Message, Logger.Types.INFO);
                    }
                }

                if (propId <= 0)
                {
                    logger.DoLog("Каталог: свойство кода услуги недоступно - код не выгружается", Logger.Types.INFO);
                    return null;
                }

                // Only a property present in the list fetched above is type-checked here. One just
                // created by EnsureServiceCodePropertyAsync is not in that list.
                var autoProperty = properties.FirstOrDefault(p => p.Id == propId);
                if (autoProperty != null && !autoProperty.IsStringSingle)
                {
                    logger.DoLog("Каталог: свойство SERVICE_CODE (" + autoProperty.Label + ") не строковое или множественное - код не выгружается", Logger.Types.INFO);
                    return null;
                }

                // The key has the form property{id}; for example, id 57 gives "property57". It
                // replaces the auto setting in memory and in the stored catalog settings. A save
                // failure is only logged, and the key is still returned.
                var fieldKey = $"property{propId}";
                integration.CatalogServiceCodeFieldCode = fieldKey;
                try
                {
                    await settingsService.SaveCatalogSettingsAsync(integration.CatalogSyncEnabled, integration.CatalogIblockId, integration.CatalogSectionId, fieldKey);
                }
                catch (Exception ex)
                {
                    logger.DoLog("Каталог: не удалось сохранить код поля услуги в настройки: " + ex.Message, Logger.Types.INFO);
                }
                return fieldKey;
            }

            // Настройка может быть ключом поля, id или кодом свойства
            var property = properties.FirstOrDefault(p =>
                string.Equals(p.FieldKey, setting, StringComparison.OrdinalIgnoreCase)
                || p.Id.ToString() == setting
                || string.Equals(p.Code, setting, StringComparison.OrdinalIgnoreCase));
            // The setting may match a property's field key, its numeric id or its code. The first
            // property matching any of them wins.
            if (property == null)
            {
                logger.DoLog("Каталог: свойство кода услуги «" + setting + "» не найдено в инфоблоке (или оно не строковое/множественное) - код не выгружается", Logger.Types.INFO);
                return null;
            }

            // Only a single-valued string property can hold the code.
            if (!property.IsStringSingle)
            {
                logger.DoLog("Каталог: свойство «" + property.Label + "» не строковое или множественное - код не выгружается", Logger.Types.INFO);
                return null;
            }

            return property.FieldKey;
        }

        /// <summary>
        /// Ошибки batch вида "cmdN: текст" -> индекс команды (N-1) и текст ошибки.
        /// </summary>
        private static Dictionary<int, string> ParseBatchCommandErrors(List<string> errors)
        {
            // Example: "cmd3: Deal not found" has its colon at index 4, so the number is parsed
            // from "3" and the entry is stored as result[2] = "Deal not found".
            var result = new Dictionary<int, string>();
            foreach (var error in errors)
            {
                var colon = error.IndexOf(':');
                // Entries such as "cmd: x" (colon at index 3), "cmd0: x" or ones without the "cmd"
                // prefix are skipped. A repeated command number keeps the last text.
                if (colon > 3
                    && error.StartsWith("cmd", StringComparison.Ordinal)
                    && int.TryParse(error.Substring(3, colon - 3), out var cmdNumber)
                    && cmdNumber > 0)
                {
                    result[cmdNumber - 1] = error.Substring(colon + 1).Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive substring checks for English and Russian "not found" wordings in an
        /// error text.
        /// </summary>
        private static bool IsMissingEntityError(string error)
        {
            return error.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                || error.Contains("not found", StringComparison.OrdinalIgnoreCase)
                || error.Contains("не найден", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The non-generic form wraps the action to return a dummy 0, so both forms share one retry
        /// loop.
        /// </summary>
        private static Task RetryAsync(Func<Task> action, Logger logger, string what)
        {
            return RetryAsync<int>(async () =>
            {
                await action();
                return 0;
            }, logger, what);
        }

        /// <summary>
        /// До 3 попыток с паузой 1 с; исключение последней попытки пробрасывается.
        /// </summary>
        private static async Task<T> RetryAsync<T>(Func<Task<T>> action, Logger logger, string what)
        {
            // The exception filter catches attempts 1 and 2 only, so the third failure propagates
            // to the caller. At most 2 s are spent waiting, and the delays cannot be cancelled.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await action();
                }
                catch (Exception ex) when (attempt < 3)
                {
                    logger.DoLog($"{what}: попытка {attempt} не удалась ({ex.Message}), повтор через 1с", Logger.Types.INFO);
                    await Task.Delay(1000);
                }
            }
        }
    }
}
