/*
 * Keeps the sync lock alive through the proxy while a run is in progress and releases it
 * afterwards. It also checks that the Bitrix24 fields exist before a sync and links an IDENT
 * patient to an existing Bitrix24 contact found by phone. The heartbeat shares the run's
 * CancellationTokenSource: it cancels the run when the lock is lost, rejected with 401 or fails
 * fatally. After repeated transient failures it uses the optional pause signal to suspend the run
 * instead of cancelling it. Contact adoption searches by each distinct phone, skips contacts
 * already tagged for this integration and ranks the rest by name match. It then writes a
 * prefix-patientId token into ORIGIN_ID and re-reads it to confirm before returning the contact
 * id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.Services;
using System.Data;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;


namespace PriteNix.bitrix24.Services
{
    /// <summary>
    /// Фоновый сервис синхронизации пациентов IDENT с Bitrix24.
    /// </summary>
    public partial class Bitrix24SyncService : BackgroundService
    {



        private async Task StartLockHeartbeatAsync(amocrm.Services.Bitrix24ProxyService proxy, string ourInstanceId, CancellationTokenSource runCts, SyncRunPause? pause)
        {
            // These defaults stay in force when there is no configuration or reading it throws,
            // because the empty catch swallows the error.
            int maxFailures = 5;
            int retryDelaySec = DefaultHeartbeatRetryDelaySec;
            try
            {
                var cfg = GlobalConfig.configuration;
                if (cfg != null)
                {
                    maxFailures = GetCfgInt(cfg, "Bitrix24Proxy:HeartbeatMaxFailures", 5);
                    retryDelaySec = GetCfgInt(cfg, "Bitrix24Proxy:HeartbeatRetryDelaySec", DefaultHeartbeatRetryDelaySec);
                }
            }
            catch { }

            // Counts only transient acquire failures in a row; any successful renewal or confirmed
            // ownership resets it to zero.
            int consecutiveFailures = 0;
            while (!runCts.IsCancellationRequested)
            {
                try
                {
                    // The first renewal happens 60 seconds after start, not immediately.
                    // Cancellation during the wait ends the loop without another acquire call.
                    await Task.Delay(TimeSpan.FromSeconds(60), runCts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // The owner extends the lock by acquiring it again; acq.Extended reports whether
                // this call was an extension.
                var acq = await proxy.AcquireLockSafeAsync();
                if (acq.Status == LockFlowStatus.Acquired)
                {
                    if (consecutiveFailures > 0)
                        _logger.DoLog($"Lock: heartbeat восстановлен после {consecutiveFailures} сбоев (acquired, extended={acq.Extended}), timestamp={acq.Timestamp:yyyy-MM-dd HH:mm:ss}", Logger.Types.INFO);
                    else
                        _logger.DoLog($"Lock: продлён (acquired, extended={acq.Extended}), timestamp={acq.Timestamp:yyyy-MM-dd HH:mm:ss}", Logger.Types.INFO);
                    // Лок жив → плановый синк возобновляем: пауза разрешается только здесь.
                    pause?.Resume();
                    consecutiveFailures = 0;
                }
                else if (acq.Status == LockFlowStatus.Locked)
                {
                    // When the Locked response carries no owner id, the separate status call is
                    // used to find out who holds the lock.
                    string? ownerInstanceId = acq.InstanceId;
                    if (string.IsNullOrEmpty(ownerInstanceId))
                    {
                        var st = await proxy.GetLockStatusSafeAsync();
                        ownerInstanceId = st.InstanceId;
                    }
                    // The run continues only if the owner is provably this instance. An owner id
                    // that is still empty after the status lookup is treated as a lost lock.
                    if (!string.IsNullOrEmpty(ownerInstanceId) && ownerInstanceId == ourInstanceId)
                    {
                        pause?.Resume();
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        _logger.DoLog($"Lock: heartbeat фатально - лок потерян (текущий владелец {ownerInstanceId ?? "?"}:{acq.InstanceId ?? "?"}, наш {ourInstanceId ?? "?"}) - отмена синхронизации", Logger.Types.WARNING);
                        runCts.Cancel();
                        return;
                    }
                }
                else if (acq.Status == LockFlowStatus.Unauthorized)
                {
                    // 401 — connection_token отозван/просрочен: повторы бессмысленны, немедленный аборт.
                    _logger.DoLog("Lock: heartbeat фатально - POST /lock/acquire -> 401 (connection_token отозван) - отмена синхронизации, повторы бессмысленны", Logger.Types.WARNING);
                    runCts.Cancel();
                    return;
                }
                else
                {
                    // Прочие ошибки POST /lock/acquire: транспортные сбои и неожиданные ответы.
                    string shortErr = LockErrorClassifier.Short(acq.Error);
                    // Non-transient errors cancel at once and are not counted against maxFailures.
                    if (!LockErrorClassifier.IsTransient(acq.Error))
                    {
                        // Фатально — немедленная остановка.
                        _logger.DoLog($"Lock: heartbeat фатально (POST /lock/acquire, instance={ourInstanceId ?? "?"}): {acq.Status}: {shortErr} - отмена синхронизации", Logger.Types.WARNING);
                        runCts.Cancel();
                        return;
                    }

                    // Example with maxFailures=5: the fifth transient failure in a row cancels the
                    // run when pause is null. With a pause signal, the fifth and every later
                    // failure keep the run paused while the loop keeps trying.
                    consecutiveFailures++;
                    if (consecutiveFailures >= maxFailures && pause == null)
                    {
                        // Без pause-сигнала исчерпание лимита — немедленный аборт.
                        _logger.DoLog($"Lock: heartbeat исчерпал {consecutiveFailures}/{maxFailures} попыток (POST /lock/acquire, instance={ourInstanceId ?? "?"}; последняя: {shortErr}) - сервис недоступен слишком долго, отмена синхронизации", Logger.Types.WARNING);
                        runCts.Cancel();
                        return;
                    }
                    // pause is non-null here, because the branch above has already returned when
                    // it was null. The result of Pause() only selects between the first-pause
                    // message and the already-paused message.
                    if (consecutiveFailures >= maxFailures)
                    {
                        // Лимит попыток исчерпан, pause-сигнал есть: не отменяем синк, а приостанавливаем его.
                        // Heartbeat продолжает попытки; восстановление лока снимает паузу.
                        if (pause.Pause())
                            _logger.DoLog($"Lock: heartbeat {consecutiveFailures}/{maxFailures} попыток (POST /lock/acquire, transient, instance={ourInstanceId ?? "?"}; последняя: {shortErr}) - первый (полный) синк ПРИОСТАНОВЛЕН: пауза вместо отмены, новые пациенты не обрабатываются, связь пробую восстановить каждые ~80с", Logger.Types.WARNING);
                        else
                            _logger.DoLog($"Lock: heartbeat сбой {consecutiveFailures}/{maxFailures} (POST /lock/acquire, transient, instance={ourInstanceId ?? "?"}; последняя: {shortErr}) - пауза активна с {pause.PausedSince:yyyy-MM-dd HH:mm:ss}, продолжаю попытки", Logger.Types.WARNING);
                    }
                    else
                    {
                        _logger.DoLog($"Lock: heartbeat сбой {consecutiveFailures}/{maxFailures} (POST /lock/acquire, transient, instance={ourInstanceId ?? "?"}): {shortErr}; жду {retryDelaySec}с и повторяю - синхронизация продолжается", Logger.Types.WARNING);
                    }
                    // This delay comes on top of the 60-second wait at the top of the loop.
                    // Consecutive attempts after a transient failure are therefore spaced
                    // retryDelaySec + 60 seconds apart.
                    try { await Task.Delay(TimeSpan.FromSeconds(retryDelaySec), runCts.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }
        /// <summary>
        /// Makes a single release attempt and only logs the outcome. Nothing is retried, and no
        /// status is reported back to the caller.
        /// </summary>
        private async Task ReleaseSyncLockSafeAsync(amocrm.Services.Bitrix24ProxyService? proxy, string ourInstanceId)
        {
            // Without a proxy there is no lock to release.
            if (proxy == null) return;
            var rel = await proxy.ReleaseLockSafeAsync();
            switch (rel.Status)
            {
                case LockFlowStatus.Released:
                    // Falls back to our own instance id when the response does not name the
                    // instance.
                    _logger.DoLog("Lock: снят (released), instance_id=" + (rel.InstanceId ?? ourInstanceId ?? "?"), Logger.Types.INFO);
                    break;
                case LockFlowStatus.Locked:
                    _logger.DoLog($"Lock: снять не удалось - лок у инстанса {rel.InstanceId ?? "?"} (POST /lock/release -> 409, наш {ourInstanceId ?? "?"})", Logger.Types.WARNING);
                    break;
                case LockFlowStatus.Unauthorized:
                    _logger.DoLog("Lock: POST /lock/release -> 401 (невалидный connection_token)", Logger.Types.WARNING);
                    break;
                default:
                    _logger.DoLog("Lock: POST /lock/release не удался (transient, ошибка=" + LockErrorClassifier.Short(rel.Error) + ") - лок отвалится по TTL", Logger.Types.WARNING);
                    break;
            }
        }

        /// <summary>
        /// Only FieldsReady gates the sync. Creation can report errors (Success=false) while the
        /// fields still count as ready, and the reverse is also possible.
        /// </summary>
        private async Task<bool> EnsureFieldsBeforeSyncAsync(Bitrix24SettingsService settingsService, Bitrix24ApiService apiService)
        {
            try
            {
                var ensure = await settingsService.EnsureFieldsAndGroupsAsync(apiService);
                _logger.DoLog("Bitrix24: автосоздание полей " + (ensure.Success ? "ok" : "С ОШИБКАМИ") + ": " + ensure.Message, Logger.Types.INFO);
                if (!ensure.FieldsReady)
                    _logger.DoLog($"Bitrix24: не готовы поля базы ({ensure.NotReadyKeys.Count}): " + string.Join(", ", ensure.NotReadyKeys), Logger.Types.INFO);
                return ensure.FieldsReady;
            }
            catch (Exception ex)
            {
                // Any exception makes the method return false, so a failed check is treated as
                // fields not ready.
                _logger.DoLog("Bitrix24: не удалось проверить поля базы перед синхронизацией: " + ex.Message, Logger.Types.INFO);
                return false;
            }
        }

        /// <summary>
        /// Returns the id of the adopted contact, or 0 when none could be linked; per the log text,
        /// 0 means a new contact will be created.
        /// </summary>
        private async Task<int> TryAdoptContactByPhoneAsync(
            string accessToken,
            Models.Bitrix24Integration integration,
            ident.Models.PatientRecord patient,
            Bitrix24ApiService apiService,
            Logger logger)
        {
            // Without a prefix, no token can be built and this integration's own contacts cannot
            // be recognised, so adoption is skipped.
            if (string.IsNullOrWhiteSpace(integration.Prefix))
                return 0;

            // Duplicates are removed by exact string only, so the same number written in two
            // formats is searched twice. The candidate dictionary below absorbs the repeats.
            var phones = new[] { patient.Phone, patient.MobilePhone }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct()
                .ToList();
            if (phones.Count == 0)
                return 0;

            // TryAdd keeps the first candidate seen for each Id.
            var allCandidates = new Dictionary<int, ContactPhoneCandidate>(); //  поиск по обоим телефонам, дедуп по Id

            foreach (var phone in phones)
            {
                List<ContactPhoneCandidate> candidates;
                try
                {
                    candidates = await apiService.FindContactsByPhoneAsync(accessToken, phone);
                }
                catch (Exception ex)
                {
                    // A failed search for one phone does not stop the search for the other.
                    logger.DoLog("КОНТАКТЫ: поиск по телефону " + MaskPhoneLog(phone) + " не удался: " + ex.Message, Logger.Types.INFO);
                    continue;
                }
                foreach (var c in candidates)
                    allCandidates.TryAdd(c.Id, c);
            }

            if (allCandidates.Count == 0)
                return 0;

            var tier1 = new List<ContactPhoneCandidate>();
            var tier2 = new List<ContactPhoneCandidate>();
            int rejected = 0, skippedOurPrefix = 0, skippedOtherTokens = 0;
            foreach (var c in allCandidates.Values)
            {
                // A contact that already carries a |prefix-digits| token belongs to this
                // integration and is never re-linked.
                if (HasOurPrefixToken(c.OriginId, integration.Prefix))
                {
                    skippedOurPrefix++; //  наш контакт — не трогаем
                    continue;
                }
                // A contact carrying another system's ORIGIN_ID token is counted but remains
                // eligible for adoption.
                if (!string.IsNullOrWhiteSpace(c.OriginId))
                    skippedOtherTokens++; //  контакт с чужим токеном ORIGIN_ID

                var tier = MatchTier(
                    patient.LastName,
                    patient.FirstName,
                    patient.MiddleName,
                    c.LastName,
                    c.FirstName,
                    c.SecondName);
                if (tier == 1) tier1.Add(c);
                else if (tier == 2) tier2.Add(c);
                else rejected++;
            }

            // Full-name matches are tried first. If every write to a tier-1 contact fails, the
            // loop falls through to tier-2 contacts.
            var chosen = tier1.Concat(tier2).ToList();
            if (chosen.Count == 0)
            {
                logger.DoLog($"КОНТАКТЫ: пациент {patient.Id}: по телефону найдено {allCandidates.Count}, " +
                    $"но свободных с совпавшим ФИО нет (нашПрефикс={skippedOurPrefix}, " +
                    $"ФИО_не_совпало={rejected}) - привязка пропущена, будет создан новый контакт", Logger.Types.INFO);
                return 0;
            }

            // Shows the best tier present, not necessarily the tier of the contact finally linked.
            int chosenTier = tier1.Count > 0 ? 1 : 2;
            logger.DoLog($"КОНТАКТЫ: пациент {patient.Id}: кандидатов по телефону: " +
                $"тир1={tier1.Count}, тир2={tier2.Count}, отклонены_по_ФИО={rejected}, " +
                $"нашПрефикс={skippedOurPrefix}, чужиеТокены={skippedOtherTokens}; " +
                $"выбран тир {chosenTier}", Logger.Types.INFO);

            foreach (var candidate in chosen)
            {
                var token = $"{integration.Prefix}-{patient.Id}";

                bool set;
                try
                {
                    set = await apiService.SetContactOriginIdAsync(accessToken, candidate.Id, token);
                    // A write that returns false moves on to the next candidate without logging.
                    if (!set) continue; // не записано — пробуем следующий контакт
                }
                catch (Exception ex)
                {
                    logger.DoLog($"КОНТАКТЫ: не удалось записать ИД IDENT в контакт {candidate.Id}: {ex.Message}", Logger.Types.INFO);
                    continue;
                }

                //  верификация после записи: параллельная синхронизация могла перезаписать ORIGIN_ID
                var actualId = await apiService.GetContactOriginIdAsync(accessToken, candidate.Id);
                // The surrounding pipes keep token "p-12" from matching inside "|p-123|", matching
                // the delimited format that HasOurPrefixToken expects.
                var needle = "|" + token + "|";
                if (!actualId.Contains(needle, StringComparison.Ordinal))
                {
                    logger.DoLog(
                        $"КОНТАКТЫ: пациент {patient.Id}: контакт Б24 {candidate.Id} " +
                        $"занят параллельной синхронизацией (теперь [{actualId}]) - пробую следующий", Logger.Types.INFO);
                    continue;
                }

                // The phone is used only for the masked log line; an empty list yields "***".
                var phone = candidate.Phones.FirstOrDefault() ?? "";
                logger.DoLog(
                    $"КОНТАКТ ПРИСОЕДИНЁН ПО ТЕЛЕФОНУ (тир {chosenTier}): пациент IDENT {patient.Id} > " +
                    $"контакт Б24 {candidate.Id} ({MaskPhoneLog(phone)}), проставлен ORIGIN_ID {token}", Logger.Types.INFO);
                return candidate.Id;
            }

            return 0;
        }

        /// <summary>
        /// Returns 1 when surname, first name and patronymic are all non-empty and equal. Returns 2
        /// when only surname and first name are non-empty and equal, whatever the patronymics are.
        /// Otherwise returns 3. Example: patient Иванов Пётр Сергеевич against contact "иванов
        /// петр" with no patronymic gives tier 2.
        /// </summary>
        private static int MatchTier(string patientSurname, string patientName, string patientPatronymic, string contactSurname, string contactName, string contactPatronymic)
        {
            var ln1 = NormalizeFioPart(patientSurname);
            var fn1 = NormalizeFioPart(patientName);
            var pn1 = NormalizeFioPart(patientPatronymic);
            var ln2 = NormalizeFioPart(contactSurname);
            var fn2 = NormalizeFioPart(contactName);
            var pn2 = NormalizeFioPart(contactPatronymic);
            if (ln1.Length > 0 && fn1.Length > 0 && pn1.Length > 0 && ln1 == ln2 && fn1 == fn2 && pn1 == pn2)
                return 1;
            if (ln1.Length > 0 && fn1.Length > 0 && ln1 == ln2 && fn1 == fn2)
                return 2;
            return 3;
        }

        /// <summary>
        /// Splits only on spaces, drops empty pieces, lowercases invariantly and maps ё to е. For
        /// example, "  Пётр   Иваныч " becomes "петр иваныч".
        /// </summary>
        private static string NormalizeFioPart(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.ToLowerInvariant().Replace('\u0451', '\u0435')));
        }

        private static bool HasOurPrefixToken(string? originId, string prefix)
        {
            if (string.IsNullOrWhiteSpace(originId) || string.IsNullOrWhiteSpace(prefix))
                return false;
            // Regex.Escape makes every character of the prefix literal. With prefix "ab",
            // "|x-1|ab-42|" matches, while "ab-42" without pipes and "|ab-x|" do not.
            var pattern = @"\|" + Regex.Escape(prefix) + @"-\d+\|";
            return Regex.IsMatch(originId, pattern);
        }

        private static string MaskPhoneLog(string phone)
        {
            // Masks from digits alone. For example, "+7 (912) 345-67-89" has 11 digits and logs as
            // "*******6789"; four or fewer digits log as "***".
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length <= 4) return "***";
            return new string('*', digits.Length - 4) + digits[^4..];
        }
    }
}
