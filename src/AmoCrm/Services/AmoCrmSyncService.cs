/*
 * Runs a background loop that pushes clinic data from the local database into AmoCRM, roughly
 * every five minutes. Each pass checks, in order, that AmoCRM is the selected CRM, that a licence
 * key exists and validates, that sync is enabled, that the MSSQL database answers and that an
 * access token can be obtained. It then upserts patients as contacts, and optionally treatment
 * plans and receptions as leads. Finally it stores the pass start time as the base for the next
 * incremental pass. The mapping service keeps local-to-AmoCRM id links, so later passes update
 * records instead of duplicating them, while helpers build the anonymous payload objects and
 * normalize phones and e-mails.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PriteNix.amocrm.Models;
using PriteNix.ident.Models;
using PriteNix.Models;
using PriteNix.Services;
using System.Text.RegularExpressions;
using PriteNix.amocrm.Dto;

namespace PriteNix.amocrm.Services
{
    /// <summary>
    /// The injected provider is used to open a new DI scope for each loop iteration and inside most
    /// helpers, so the scoped settings, API and mapping services are resolved afresh rather than
    /// kept in fields.
    /// </summary>
    public class AmoCrmSyncService(IServiceProvider serviceProvider, Logger logger) : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider = serviceProvider;
        /// <summary>
        /// Root logger used by ExecuteAsync and BuildCustomFields; most other helpers resolve their
        /// own Logger from a scope instead.
        /// </summary>
        private readonly Logger _logger = logger;
        /// <summary>
        /// Single-slot gate around the sync body, so at most one pass of contacts, plans and
        /// receptions runs at a time through this loop; it is released in the finally block even
        /// when a step throws.
        /// </summary>
        private readonly SemaphoreSlim _syncSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Each iteration re-reads settings, so a change of CRM type, licence or sync toggle takes
        /// effect on the next iteration. The wait depends on why the iteration ended: 5 minutes
        /// when another CRM is selected, 15 when the licence is missing or invalid, 300 seconds
        /// after a normal pass and 1 minute after an exception.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.DoLog("AmoCrmSyncService запущен", Logger.Types.INFO);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The scope and everything resolved from it are disposed when the iteration
                    // ends, including on each continue.
                    using var scope = _serviceProvider.CreateScope();
                    var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
                    var syncStatusService = scope.ServiceProvider.GetRequiredService<SyncStatusService>();

                    // Проверяем, выбрана ли AmoCRM
                    var settings = await settingsService.GetFullSettingsAsync();
                    // With another CRM type selected, no licence check or AmoCRM call happens; the
                    // service just checks again after five minutes.
                    if (settings.SelectedCrmType != CrmType.AmoCRM)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                        continue;
                    }

                    // Проверяем наличие лицензионного ключа
                    var licenceKey = await settingsService.GetLicenceKeyAsync();
                    // A null or empty key skips validation entirely and retries after fifteen
                    // minutes.
                    if (string.IsNullOrEmpty(licenceKey))
                    {
                        _logger.DoLog("[!] AmoCRM активна, но лицензионный ключ не найден. Ожидание 15 минут.", Logger.Types.INFO);
                        await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken);
                        continue;
                    }

                    // Проверяем валидность лицензии
                    var licenceTokenService = scope.ServiceProvider.GetRequiredService<PriteNix.Services.Licensing.TokenService>();
                    // The same TokenService instance is asked IsLicenceValid right after, so this
                    // validation call must come first; the token it returns is not used here.
                    await licenceTokenService.GetValidTokenAsync(licenceKey);

                    if (!licenceTokenService.IsLicenceValid)
                    {
                        _logger.DoLog("[!] AmoCRM активна, но лицензионный ключ недействителен. Ожидание 15 минут.", Logger.Types.INFO);
                        await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken);
                        continue;
                    }

                    // A boolean taken from the sync settings; when false the iteration goes
                    // straight to the 300-second wait without touching the database or AmoCRM.
                    var isAmoCrmEnabled = await settingsService.GetSyncSettings();
                    if (isAmoCrmEnabled)
                    {
                        // If the gate is not free within 100 ms the iteration restarts from the
                        // top with no delay, re-checking settings and licence immediately.
                        if (!await _syncSemaphore.WaitAsync(100))
                        {
                            continue;
                        }

                        try
                        {
                            // Captured before any data is read, so records changed while this pass
                            // runs have a later change time than the saved value and are picked up
                            // again by the next incremental pass.
                            var startTime = DateTime.Now;
                            var dbStatus = await syncStatusService.GetDBSyncStatusAsync();
                            // A missing database connection is only logged; isConnected then
                            // becomes false, nothing is synced and the last sync time stays
                            // unchanged.
                            if (!dbStatus.IsConnected)
                            {
                                _logger.DoLog("Нет подключения к базе MSSQL", Logger.Types.INFO);
                            }

                            // Short-circuits, so the AmoCRM token check runs only when the
                            // database is reachable.
                            var isConnected = dbStatus.IsConnected && await IsAmoCrmConnected();
                            if (isConnected)
                            {
                                // Синхронизируем контакты
                                await SyncContacts();

                                // Синхронизируем планы лечения как сделки (если включено)
                                var shouldSyncPlans = await ShouldSyncTreatmentPlans();
                                // Contacts are synced before plans and receptions because those
                                // leads are linked only to patients that already have a contact
                                // mapping; a patient whose contact failed is skipped by both later
                                // steps.
                                if (shouldSyncPlans)
                                {
                                    await SyncTreatmentPlans();
                                }

                                // Синхронизируем приемы как сделки (если включено)
                                var shouldSyncReceptions = await ShouldSyncReceptions();
                                if (shouldSyncReceptions)
                                {
                                    await SyncReceptions();
                                }

                                // Reached only when every enabled step returned normally. If an
                                // exception escapes SyncContacts, SyncTreatmentPlans or
                                // SyncReceptions, the outer catch takes over and the next pass
                                // reuses the older time. Per-record failures are caught inside
                                // those methods and do not prevent this save.
                                await settingsService.SaveLastSyncTimeAsync(startTime);
                                _logger.DoLog("Синхронизация с AmoCRM выполнена успешно", Logger.Types.INFO);
                            }
                        }
                        finally
                        {
                            // Release must match the successful WaitAsync above; it is skipped for
                            // the 100 ms timeout path because that path continues before entering
                            // the try.
                            _syncSemaphore.Release();
                        }
                    }

                    // Ждём до следующей синхронизации
                    await Task.Delay(TimeSpan.FromSeconds(300), stoppingToken);
                }
                catch (Exception ex)
                {
                    // Any failure in the checks or the sync is logged and retried after one
                    // minute. On shutdown a cancelled Task.Delay throws into this catch, and the
                    // delay below, using the same cancelled token, throws again, which ends
                    // ExecuteAsync.
                    _logger.DoLog($"Ошибка в AmoCrmSyncService: {ex.Message}", Logger.Types.INFO);
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
        }

        /// <summary>
        /// Returns true only when an integration record exists and a non-empty access token comes
        /// back. GetValidAccessTokenAsync is handed the API service. Any exception is reported as
        /// not connected instead of propagating.
        /// </summary>
        private async Task<bool> IsAmoCrmConnected()
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
                var apiService = scope.ServiceProvider.GetRequiredService<AmoCrmApiService>();

                var integration = await settingsService.GetIntegrationAsync();
                if (integration == null) return false;

                var accessToken = await settingsService.GetValidAccessTokenAsync(apiService);
                return !string.IsNullOrEmpty(accessToken);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the fifth element of the ten-item user settings tuple; a failure to read settings
        /// counts as disabled.
        /// </summary>
        private async Task<bool> ShouldSyncTreatmentPlans()
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
                var (_, _, _, _, syncTreatmentPlans, _, _, _, _, _) = await settingsService.GetUserSettingsAsync();
                return syncTreatmentPlans;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the sixth element of the same ten-item user settings tuple; errors count as
        /// disabled.
        /// </summary>
        private async Task<bool> ShouldSyncReceptions()
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
                var (_, _, _, _, _, syncReceptions, _, _, _, _) = await settingsService.GetUserSettingsAsync();
                return syncReceptions;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends every patient changed since the last sync time as an AmoCRM contact. The
        /// integration and access token are fetched once and shared by all items. A missing
        /// integration or empty token returns silently.
        /// </summary>
        private async Task SyncContacts()
        {
            using var scope = _serviceProvider.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
            var apiService = scope.ServiceProvider.GetRequiredService<AmoCrmApiService>();
            var mappingService = scope.ServiceProvider.GetRequiredService<AmoCrmMappingService>();
            var database = scope.ServiceProvider.GetRequiredService<ident.Database>();
            var logger = scope.ServiceProvider.GetRequiredService<Logger>();

            try
            {
                var integration = await settingsService.GetIntegrationAsync();
                // No integration record means nothing to push to; the caller still goes on to
                // plans and receptions.
                if (integration == null) return;

                var accessToken = await settingsService.GetValidAccessTokenAsync(apiService);
                if (string.IsNullOrEmpty(accessToken)) return;

                // Получаем время последней синхронизации
                var lastSyncTime = await settingsService.GetLastSyncTimeAsync();
                // The first-ever pass has no saved time, so the filter starts at DateTime.MinValue
                // and covers all patients. Later passes start at the previous pass's start time.
                var isFirstSync = !lastSyncTime.HasValue;

                // Получаем пациентов для синхронизации
                var patientService = new ident.Patient(database, logger);
                var syncFromDate = isFirstSync ? DateTime.MinValue : lastSyncTime.Value;
                // Only the date argument varies here; the result exposes both the patient list and
                // a Total used in the log line.
                var patients = patientService.GetPatients(syncFromDate, 0, 0, 0, 0);

                // Логируем
                logger.DoLog($"Начало {(isFirstSync ? "полной" : "инкрементальной")} синхронизации. Количество пациентов: {patients.Total}", Logger.Types.INFO);

                // Two patients are processed at a time, sharing this scope's API service, mapping
                // service and logger. A failure for one patient is logged with its id and does not
                // stop the others or fail the pass.
                await Parallel.ForEachAsync(patients.Patients,
                    new ParallelOptions { MaxDegreeOfParallelism = 2 },
                    async (patientRecord, cancellationToken) =>
                    {
                        try
                        {
                            await CreateOrUpdateContact(apiService, integration.AccountId, accessToken, patientRecord, mappingService, logger, integration);
                        }
                        catch (Exception ex)
                        {
                            logger.DoLog($"ОШИБКА синхронизации: ID={patientRecord.Id} - {ex.Message}", Logger.Types.INFO);
                        }
                    });
            }
            finally
            {

            }
        }

        /// <summary>
        /// Upserts one patient, and the mapping service decides between create and update. If an
        /// update fails with a message containing 'Contact not found', the stale mapping is removed
        /// and a new contact is created and mapped. Other update failures reach the caller without
        /// a log line here, while create failures are logged and rethrown. A create returning an id
        /// of 0 or less saves no mapping, so the next pass tries to create again.
        /// </summary>
        private async Task CreateOrUpdateContact(
            AmoCrmApiService apiService,
            string accountId,
            string accessToken,
            PatientRecord patient,
            AmoCrmMappingService mappingService,
            Logger logger,
            AmoCrmIntegration integration)
        {
            var patientName = BuildFullName(patient);
            var existingAmoCrmId = await mappingService.GetAmoCrmContactIdAsync(patient.Id);

            // Подготавливаем данные контакта
            var custom_fields = await BuildCustomFields(patient, integration);


            // request_id carries the local patient id as text. The tag list is empty when the
            // integration has no tag, otherwise it holds one tag with that name.
            var contactData = new
            {
                name = patientName,
                request_id = patient.Id.ToString(),
                custom_fields_values = custom_fields,
                _embedded = new
                {
                    tags = string.IsNullOrEmpty(integration.Tag)
                    ? Array.Empty<object>()
                    : new[] { new { name = integration.Tag } }.ToArray<object>()
                }
            };
            // A stored mapping chooses the update path even if the contact was changed or removed
            // on the AmoCRM side; removal is handled by the catch below.
            if (existingAmoCrmId.HasValue)
            {
                // Обновляем существующий контакт
                try
                {
                    // The update runs through ExecuteWithRetry, so an HttpRequestException gets up
                    // to three attempts. The 'Contact not found' filter below sees only the
                    // exception that escapes the last attempt.
                    await ExecuteWithRetry(
                        () => apiService.UpdateContactAsync(accountId, accessToken, existingAmoCrmId.Value, contactData),
                        logger);
                    logger.DoLog($"ОБНОВЛЕН: ID={patient.Id}, AmoCRM_ID={existingAmoCrmId.Value}", Logger.Types.INFO);
                }
                catch (Exception ex) when (ex.Message.Contains("Contact not found"))
                {
                    // Контакт удален из AmoCRM, удаляем маппинг и создаем новый
                    logger.DoLog($"КОНТАКТ УДАЛЕН ИЗ AmoCRM: ID={patient.Id}, AmoCRM_ID={existingAmoCrmId.Value}, создаем новый", Logger.Types.INFO);
                    // The old mapping is deleted before the create. If the create then throws, the
                    // patient is left unmapped and the next pass takes the create branch.
                    await mappingService.DeleteMappingAsync(patient.Id);

                    // Создаем новый контакт
                    var newAmoCrmContactId = await ExecuteWithRetry(
                        () => apiService.CreateContactAsync(accountId, accessToken, contactData),
                        logger);

                    // An id of 0 or less leaves the patient unmapped, and in this branch nothing
                    // is logged about it.
                    if (newAmoCrmContactId > 0)
                    {
                        await mappingService.SaveMappingAsync(patient.Id, newAmoCrmContactId);
                        logger.DoLog($"ПЕРЕСОЗДАН: ID={patient.Id}, новый AmoCRM_ID={newAmoCrmContactId}", Logger.Types.INFO);
                    }
                }
            }
            else
            {
                // Создаем новый контакт
                try
                {
                    // The create also gets up to three attempts on HTTP errors, with the same
                    // backoff as updates.
                    var amoCrmContactId = await ExecuteWithRetry(
                        () => apiService.CreateContactAsync(accountId, accessToken, contactData),
                        logger);

                    if (amoCrmContactId > 0)
                    {
                        await mappingService.SaveMappingAsync(patient.Id, amoCrmContactId);
                        logger.DoLog($"СОЗДАН: ID={patient.Id}, AmoCRM_ID={amoCrmContactId}", Logger.Types.INFO);
                    }
                    else
                    {
                        logger.DoLog($"ОШИБКА создания: ID={patient.Id} - получен невалидный AmoCRM_ID: {amoCrmContactId}", Logger.Types.INFO);
                    }
                }
                catch (Exception ex)
                {
                    logger.DoLog($"ОШИБКА создания контакта: ID={patient.Id} - {ex.Message}", Logger.Types.INFO);
                    // Rethrown so the SyncContacts loop logs it a second time with its own prefix.
                    throw;
                }
            }
        }

        /// <summary>
        /// Joins last, first and middle name with single spaces, skipping null or blank parts. For
        /// example last 'A', first null and middle 'C' gives 'A C', and an all-blank name gives an
        /// empty string.
        /// </summary>
        private static string BuildFullName(PatientRecord patient)
        {
            var parts = new[] { patient.LastName, patient.FirstName, patient.MiddleName }
                .Where(part => !string.IsNullOrWhiteSpace(part));
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Builds the contact's custom_fields_values array. EMAIL is added only when the sanitized
        /// address validates, and PHONE only when at least one number survives normalization.
        /// Gender and birth date are added only when the integration names their fields. Those two
        /// go through GetFieldInfo, which re-reads the integration and the account's contact field
        /// list from the API on every call; a failure there is logged and the field is left out.
        /// </summary>
        private async Task<object[]> BuildCustomFields(PatientRecord patient, AmoCrmIntegration integration)
        {
            var fields = new List<object>();

            var email = patient.Email ?? string.Empty;
            // Sanitizing and validation use the e-mail rules from the bitrix24 namespace. A
            // sanitized address that differs from the stored one is still sent, but the change is
            // logged. An invalid non-empty address is logged and omitted, and an empty one is
            // omitted silently.
            var sanitizedEmail = bitrix24.Services.ContactEmailRules.Sanitize(email);
            if (bitrix24.Services.ContactEmailRules.IsValid(sanitizedEmail))
            {
                fields.Add(new
                {
                    field_code = "EMAIL",
                    values = new[] { new { value = sanitizedEmail, enum_code = "WORK" } }
                });

                // Ordinal comparison, so even a case-only change made by the sanitizer is
                // reported.
                if (!string.Equals(sanitizedEmail, email, StringComparison.Ordinal))
                {
                    _logger.DoLog($"ВНИМАНИЕ: у пациента ID={patient.Id} e-mail '{email}' вычищен до '{sanitizedEmail}' перед выгрузкой в AmoCRM", Logger.Types.INFO);
                }
            }
            else if (!string.IsNullOrEmpty(sanitizedEmail))
            {
                _logger.DoLog($"ВНИМАНИЕ: у пациента ID={patient.Id} некорректный e-mail '{sanitizedEmail}' - поле EMAIL не заполнено в AmoCRM", Logger.Types.INFO);
            }

            var phones = new List<object>();

            // Home and mobile numbers are normalized separately, and each is added with its enum
            // code only when NormalizePhone returns a value.
            var home = NormalizePhone(patient.Phone);
            if (!string.IsNullOrEmpty(home))
                phones.Add(new { value = home, enum_code = "HOME" });

            var mob = NormalizePhone(patient.MobilePhone);
            if (!string.IsNullOrEmpty(mob))
                phones.Add(new { value = mob, enum_code = "MOB" });

            // One valid number is enough for a PHONE entry; with none, the field is left out
            // rather than sent empty.
            if (phones.Count > 0)
            {
                fields.Add(new
                {
                    field_code = "PHONE",
                    values = phones.ToArray()
                });
            }

            if (integration != null)
            {
                // Sex must be positive to send gender. The value passed on is the patient.Gender
                // text, which GetFieldInfo matches against the field's enum values or enum ids.
                if (!string.IsNullOrEmpty(integration.GenderFieldCode) && patient.Sex > 0)
                {
                    try
                    {
                        var fieldInfo = await GetFieldInfo(integration.GenderFieldCode, patient.Gender);
                        if (fieldInfo != null)
                            fields.Add(fieldInfo);
                    }
                    catch (Exception ex)
                    {
                        using var scope = _serviceProvider.CreateScope();
                        var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                        logger.DoLog($"Ошибка обработки поля пола ID={integration.GenderFieldCode}: {ex.Message}", Logger.Types.INFO);
                    }
                }

                if (!string.IsNullOrEmpty(integration.BirthDateFieldCode))
                {
                    if (patient.BirthDate.HasValue)
                    {
                        try
                        {
                            // The pattern includes the UTC offset, so the result carries the
                            // machine's local offset for local or unspecified dates, as in
                            // 'yyyy-MM-ddT00:00:00+03:00'. If the target field has enums, this
                            // text must equal one of them or nothing is sent.
                            var fieldInfo = await GetFieldInfo(integration.BirthDateFieldCode, patient.BirthDate.Value.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                            if (fieldInfo != null)
                                fields.Add(fieldInfo);
                        }
                        catch (Exception ex)
                        {
                            using var scope = _serviceProvider.CreateScope();
                            var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                            logger.DoLog($"Ошибка обработки поля даты рождения ID={integration.BirthDateFieldCode}: {ex.Message}", Logger.Types.INFO);
                        }
                    }
                }
            }

            return fields.ToArray();
        }

        /// <summary>
        /// Resolves one contact custom field from its numeric id string and shapes the value to
        /// send. It returns null when the id is not numeric, when there is no integration or token,
        /// or when no field has that id. For an enum field the text must match an enum, and the
        /// result carries that enum_id; a non-enum field gets the raw text as value. An enum field
        /// with no matching enum also yields null, as does any exception, which is logged.
        /// </summary>
        private async Task<object?> GetFieldInfo(string fieldId, string textValue)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
                var apiService = scope.ServiceProvider.GetRequiredService<AmoCrmApiService>();
                var logger = scope.ServiceProvider.GetRequiredService<Logger>();

                var integration = await settingsService.GetIntegrationAsync();
                if (integration == null) return null;

                var accessToken = await settingsService.GetValidAccessTokenAsync(apiService);
                if (string.IsNullOrEmpty(accessToken)) return null;

                // The configured code must be an integer field id; a name or other text makes the
                // field silently absent.
                if (!int.TryParse(fieldId, out int fieldIdInt)) return null;

                // This list is fetched from AmoCRM on every call, so one contact with both gender
                // and birth date fields costs two field-list requests.
                var fields = await apiService.GetCustomFieldsAsync(integration.AccountId, accessToken, "contacts");
                var field = fields.FirstOrDefault(f => f.Id == fieldIdInt);
                if (field == null) return null;

                // A null or empty Enums collection takes the plain-value branch.
                if (field.Enums != null && field.Enums.Any())
                {
                    // Example: enums {Id 5, Value 'Male'} with text 'male' or '5' both return
                    // enum_id 5, while 'M' matches nothing and the method returns null.
                    var enumValue = field.Enums.FirstOrDefault(e =>
                        (!string.IsNullOrEmpty(e.Value) && e.Value.Equals(textValue, StringComparison.OrdinalIgnoreCase)) ||
                        e.Id.ToString() == textValue);

                    if (enumValue != null)
                    {
                        return new
                        {
                            field_id = field.Id,
                            values = new[] { new { enum_id = enumValue.Id } }
                        };
                    }
                }
                else
                {
                    return new
                    {
                        field_id = field.Id,
                        values = new[] { new { value = textValue } }
                    };

                }
                return null;
            }
            catch (Exception ex)
            {
                using var scope = _serviceProvider.CreateScope();
                var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                logger.DoLog($"Ошибка в GetFieldInfo: {ex.Message}", Logger.Types.INFO);
                return null;
            }
        }

        /// <summary>
        /// Strips every character except digits and '+', then turns 11-digit numbers starting with
        /// 8 or 7 into the +7 form. Returns null for a null or blank input.
        /// </summary>
        private static string? NormalizePhone(string? phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) return null;

            var normalized = System.Text.RegularExpressions.Regex.Replace(phone, @"[^\d+]", "");

            // Trace: '8-900-111-22-33' becomes '89001112233', then '+79001112233'. The result
            // starts with '+', so the next check no longer applies.
            if (normalized.StartsWith("8") && normalized.Length == 11)
                normalized = "+7" + normalized.Substring(1);

            // Trace: '7 900 111 22 33' becomes '79001112233', then '+79001112233'.
            if (normalized.StartsWith("7") && normalized.Length == 11)
                normalized = "+" + normalized;

            // The length count includes any '+'. For example '12345' returns null, while other
            // numbers of 10 or more characters are kept as stripped, with any '+' left where it
            // was.
            return normalized.Length >= 10 ? normalized : null;
        }

        /// <summary>
        /// Retries only HttpRequestException, and only on attempts 1 and 2. Between attempts it
        /// waits 2 and then 4 seconds (2 to the power of the attempt), or 60 seconds when the
        /// message mentions 429 or Too Many Requests. On attempt 3 the filter is false and the
        /// exception reaches the caller, and other exception types are never retried. The delay is
        /// not given a cancellation token.
        /// </summary>
        private static async Task<T> ExecuteWithRetry<T>(Func<Task<T>> operation, Logger logger)
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    return await operation();
                }
                catch (HttpRequestException ex) when (attempt < 3)
                {
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    // Rate limiting is recognised only by text in the exception message, not by a
                    // status code property.
                    if (ex.Message.Contains("429") || ex.Message.Contains("Too Many Requests"))
                    {
                        delay = TimeSpan.FromSeconds(60);
                        logger.DoLog($"Превышен лимит API, попытка {attempt}/{3}, ожидание {delay.TotalSeconds}с", Logger.Types.INFO);
                    }
                    else
                    {
                        logger.DoLog($"Ошибка API, попытка {attempt}/{3}, ожидание {delay.TotalSeconds}с: {ex.Message}", Logger.Types.INFO);
                    }
                    await Task.Delay(delay);
                }
            }
            return await operation();
        }

        /// <summary>
        /// Turns treatment plans changed since the last sync into one lead per patient in the
        /// configured pipeline. Nothing is sent when plan sync is off, the pipeline id is 0 or the
        /// token is empty. Plans priced below the minimal price are dropped before grouping, so a
        /// patient whose plans are all below it gets no lead work this pass.
        /// </summary>
        private async Task SyncTreatmentPlans()
        {
            using var scope = _serviceProvider.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
            var apiService = scope.ServiceProvider.GetRequiredService<AmoCrmApiService>();
            var mappingService = scope.ServiceProvider.GetRequiredService<AmoCrmMappingService>();
            var database = scope.ServiceProvider.GetRequiredService<ident.Database>();
            var logger = scope.ServiceProvider.GetRequiredService<Logger>();

            try
            {

                // Reads IsLicenceValid from the TokenService resolved in this method's own scope;
                // no validation call is made here.
                var tokenService = scope.ServiceProvider.GetRequiredService<PriteNix.Services.Licensing.TokenService>();

                if (!tokenService.IsLicenceValid)
                {
                    logger.DoLog("Синхронизация планов лечения пропущена - лицензия недействительна", Logger.Types.INFO);
                    return;
                }

                var integration = await settingsService.GetIntegrationAsync();
                // From the ten-item tuple this takes the minimal price, pipeline id, allowed
                // status ids, the plan sync flag and the plan start date.
                var (minimalPrice, pipelineId, statusIds, _, syncTreatmentPlans, _, treatmentStartSync, _, _, _) = await settingsService.GetUserSettingsAsync();

                if (!syncTreatmentPlans || pipelineId == 0)
                {
                    // Нет настроек воронки, пропускаем
                    return;
                }

                var accessToken = await settingsService.GetValidAccessTokenAsync(apiService);
                if (string.IsNullOrEmpty(accessToken)) return;

                var lastSyncTime = await settingsService.GetLastSyncTimeAsync();
                // On the first pass the configured plan start date is used when it is later than
                // DateTime.MinValue. Once a last sync time exists, it always takes precedence.
                var syncFromDate = lastSyncTime ?? (treatmentStartSync > DateTime.MinValue ? treatmentStartSync : DateTime.MinValue);
                var isFirstSync = !lastSyncTime.HasValue;

                logger.DoLog($"{(isFirstSync ? "Первая" : "Инкрементальная")} синхронизация планов лечения с даты: {syncFromDate:yyyy-MM-dd HH:mm:ss}", Logger.Types.INFO);

                var treatmentPlan = new ident.TreatementPlan(database, logger);
                // Plans are selected from syncFromDate onward, and each returned record carries
                // its patient id, total price, creation time and doctor name.
                var plans = treatmentPlan.GetList(syncFromDate, null, 0, 0);

                logger.DoLog($"Найдено планов лечения: {plans.TreatementPlans.Count()}", Logger.Types.INFO);

                // Example: a minimal price of 1000 with plans of 800, 1200 and 1500 for one
                // patient leaves one group holding the two larger plans.
                var patientGroups = plans.TreatementPlans
                    .Where(p => p.TotalPrice >= minimalPrice)
                    .GroupBy(p => p.PatientID)
                    .ToList();

                foreach (var patientGroup in patientGroups)
                {
                    try
                    {
                        await CreateOrUpdatePatientTreatmentPlanLead(
                            apiService, integration.AccountId, accessToken,
                            patientGroup.ToList(), treatmentPlan, mappingService, logger,
                            pipelineId, statusIds, integration.Tag, database);
                    }
                    catch (Exception ex)
                    {
                        logger.DoLog($"Ошибка синхронизации планов пациента {patientGroup.Key}: {ex.Message}", Logger.Types.INFO);
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Builds or updates the single lead for one patient's plans. The lead name ends in
        /// '{tag}-{patientId}', and that suffix is the search key for the patient's existing lead
        /// in the pipeline. Only found leads whose status is in the configured list count as
        /// existing. Patients without a contact mapping are skipped, since the lead is linked to
        /// that contact.
        /// </summary>
        private async Task CreateOrUpdatePatientTreatmentPlanLead(
            AmoCrmApiService apiService,
            string accountId,
            string accessToken,
            List<TreatementPlanRecord> plans,
            ident.TreatementPlan treatmentPlanService,
            AmoCrmMappingService mappingService,
            Logger logger,
            int pipelineId,
            List<int> statusIds,
            string tag,
            ident.Database database)
        {
            // All plans in the list belong to one patient, so the first one gives the id; the list
            // is never empty because it comes from a GroupBy group.
            var patientId = plans.First().PatientID;
            var patientAmoCrmId = await mappingService.GetAmoCrmContactIdAsync(patientId);
            if (patientAmoCrmId == null) return;

            // Получаем данные пациента
            var patient = new ident.Patient(database, logger);
            var patientInfo = patient.GetById(patientId);
            // Only the ends are trimmed, so an empty middle part leaves a double space inside the
            // name.
            var fullName = $"{patientInfo.LastName} {patientInfo.FirstName} {patientInfo.MiddleName}".Trim();

            // Формируем название лида для пациента
            var leadName = $"{fullName} | {tag}-{patientId}";

            // Ищем существующие планы пациента
            var existingLeads = await apiService.SearchLeadsByNameAsync(accountId, accessToken, $"{tag}-{patientId}", pipelineId);
            // Example: tag 'T' and patient 42 give the lead name 'Full Name | T-42' and the search
            // text 'T-42'; a found lead in a status outside statusIds is ignored and a new lead is
            // created.
            var existingLeadsList = existingLeads
                .Where(lead => statusIds.Contains(lead.StatusId))
                .ToList();

            // Находим максимальную цену среди всех планов
            var maxPricePlan = plans.OrderByDescending(p => p.TotalPrice).First();
            // The highest-priced plan sets the budget, the creation time and the doctor field, and
            // the cast truncates, so 15000.75 becomes 15000.
            var maxPrice = (int)maxPricePlan.TotalPrice;

            using var scope = _serviceProvider.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
            var integration = await settingsService.GetIntegrationAsync();

            // Empty when the integration has no tag, otherwise a single tag object; reused by both
            // the create and the update payloads.
            var tagsList = string.IsNullOrEmpty(tag) ? Array.Empty<object>() : new[] { new { name = tag } }.ToArray<object>();


            // Used only for a new lead. status_id is the first configured status, or 0 for an
            // empty list. created_at is the plan's creation time converted through DateTimeOffset,
            // or DateTime's default value when the plan has none.
            var leadData = new
            {
                name = leadName,
                price = maxPrice,
                pipeline_id = pipelineId,
                status_id = statusIds.FirstOrDefault(),
                created_at = ((DateTimeOffset)maxPricePlan.DateTimeCreated.GetValueOrDefault()).ToUnixTimeSeconds(),
                custom_fields_values = await BuildTreatmentPlanCustomFields(patientId, maxPricePlan.DateTimeCreated ?? default, integration, maxPricePlan.DoctorName),
                _embedded = new
                {
                    contacts = new[] { new { id = patientAmoCrmId.Value } },
                    tags = tagsList
                }
            };

            // Формируем комментарий со всеми планами (по желанию)
            var allPlansComments = new List<string>();
            foreach (var plan in plans)
            {
                // Plan elements are read from the database once per plan, and amounts use the
                // current culture's currency format.
                var planServices = treatmentPlanService.GetElementsById(plan.ID);
                var serviceDetails = string.Join("\n", planServices.Select(s => $"  {s.Name} - {s.Price:C}"));
                allPlansComments.Add($"План '{plan.Name}' (общая стоимость: {plan.TotalPrice:C}):\n{serviceDetails}");
            }
            var fullComment = string.Join("\n\n", allPlansComments);

            if (existingLeadsList.Any())
            {
                // Берем первую сделку и добавляем комментарий со всеми планами пациента
                var existingLead = existingLeadsList.First();


                // Обновляем бюджет если новая сумма выше
                var newPrice = (int)maxPricePlan.TotalPrice;
                // The budget only grows, and an update keeps the lead's current status. For
                // example, existing 12000 with new 15000 updates the lead, while existing 15000
                // with new 12000 leaves it as is.
                if (newPrice > existingLead.Price)
                {
                    var updatedLeadData = new
                    {
                        name = leadName,
                        price = newPrice, // Только числовое значение
                        pipeline_id = pipelineId,
                        status_id = existingLead.StatusId,
                        custom_fields_values = await BuildTreatmentPlanCustomFields(patientId, maxPricePlan.DateTimeCreated ?? default, integration, maxPricePlan.DoctorName),
                        _embedded = new
                        {
                            contacts = new[] { new { id = patientAmoCrmId.Value } },
                            tags = tagsList
                        }
                    };

                    // The update also rewrites the name, custom fields, contact link and tags from
                    // the current plan data.
                    await apiService.UpdateLeadAsync(accountId, accessToken, existingLead.Id, updatedLeadData);
                    logger.DoLog($"Увеличен бюджет сделки для пациента {patientId}: {existingLead.Price:C} → {newPrice:C}", Logger.Types.INFO);
                }

                // A note listing all of the patient's plans is added on every pass that sees them,
                // whether or not the budget changed.
                await apiService.AddNoteToLeadAsync(accountId, accessToken, existingLead.Id, $"Обновленные планы лечения:\n{fullComment}");
                logger.DoLog($"Добавлен комментарий к сделке пациента {patientId} ({plans.Count} планов)", Logger.Types.INFO);

                // Обновляем контакт пациента после обновления плана лечения
                await UpdatePatientContact(apiService, integration.AccountId, accessToken, patientId, mappingService, logger, database);
            }
            else
            {
                // Создаем одну сделку со всеми планами
                var leadId = await apiService.CreateLeadAsync(accountId, accessToken, leadData);
                // No lead id is stored for plans, so the next pass finds this lead again only
                // through the name search. A non-positive id is neither logged nor noted.
                if (leadId > 0)
                {
                    // Добавляем комментарий со всеми планами
                    await apiService.AddNoteToLeadAsync(accountId, accessToken, leadId, $"Планы лечения:\n{fullComment}");
                    logger.DoLog($"Создана сделка для пациента {patientId} ({plans.Count} планов)", Logger.Types.INFO);

                    // Обновляем контакт пациента после создания плана лечения
                    await UpdatePatientContact(apiService, integration.AccountId, accessToken, patientId, mappingService, logger, database);
                }
            }
        }

        /// <summary>
        /// Синхронизирует приемы как сделки
        /// </summary>
        private async Task SyncReceptions()
        {
            // Receptions are handled one at a time, unlike contacts. The pipeline and the map from
            // local reception status to AmoCRM status come from GetReceptionSettingsAsync. The
            // first-pass start date is the eighth element of the user settings tuple.
            using var scope = _serviceProvider.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();
            var apiService = scope.ServiceProvider.GetRequiredService<AmoCrmApiService>();
            var mappingService = scope.ServiceProvider.GetRequiredService<AmoCrmMappingService>();
            var database = scope.ServiceProvider.GetRequiredService<ident.Database>();
            var logger = scope.ServiceProvider.GetRequiredService<Logger>();

            try
            {
                var tokenService = scope.ServiceProvider.GetRequiredService<PriteNix.Services.Licensing.TokenService>();

                if (!tokenService.IsLicenceValid)
                {
                    logger.DoLog("Синхронизация приемов пропущена - лицензия недействительна", Logger.Types.INFO);
                    return;
                }

                var integration = await settingsService.GetIntegrationAsync();
                // statusMapping keys are local reception status codes and values are AmoCRM status
                // ids.
                var (receptionPipelineId, statusMapping) = await settingsService.GetReceptionSettingsAsync();

                // Получаем дату начала синхронизации приемов из настроек
                var (_, _, _, _, _, _, _, receptionStartSync, _, _) = await settingsService.GetUserSettingsAsync();

                logger.DoLog($"SyncReceptions: pipelineId={receptionPipelineId}, statusMappingCount={statusMapping?.Count ?? 0}", Logger.Types.INFO);

                // A pipeline and at least one status mapping are both required; without them no
                // reception is sent.
                if (receptionPipelineId == 0 || statusMapping.Count == 0)
                {
                    logger.DoLog("SyncReceptions: выход - pipelineId=0 или нет маппинга статусов", Logger.Types.INFO);
                    // Нет настроек воронки или маппинга статусов, пропускаем
                    return;
                }

                var accessToken = await settingsService.GetValidAccessTokenAsync(apiService);
                // Checked after the settings so that an unconfigured pipeline never triggers a
                // token request.
                if (string.IsNullOrEmpty(accessToken)) return;

                var lastSyncTime = await settingsService.GetLastSyncTimeAsync();

                // Same precedence as for plans: the saved last sync time wins, and the reception
                // start date applies only on the first pass.
                var syncFromDate = lastSyncTime ?? (receptionStartSync > DateTime.MinValue ? receptionStartSync : DateTime.MinValue);
                var isFirstSync = !lastSyncTime.HasValue;

                logger.DoLog($"{(isFirstSync ? "Первая" : "Инкрементальная")} синхронизация приемов с даты: {syncFromDate:yyyy-MM-dd HH:mm:ss}", Logger.Types.INFO);

                var receptionService = new ident.Reception(database, logger);
                // Receptions are selected by change time, so an edited reception is sent again and
                // updates its existing lead.
                var receptions = receptionService.GetReceptionsByChangeTime(syncFromDate, null, 0, 0, 0, 0);

                logger.DoLog($"Найдено приемов: {receptions.Receptions.Count()}", Logger.Types.INFO);

                foreach (var receptionRecord in receptions.Receptions)
                {
                    try
                    {
                        // integration is used without a null check here; any resulting exception
                        // is caught below and logged per reception.
                        await CreateOrUpdateReceptionLead(
                            apiService, integration.AccountId, accessToken,
                            receptionRecord, mappingService, logger,
                            receptionPipelineId, statusMapping, integration?.Tag, database, integration);
                    }
                    catch (Exception ex)
                    {
                        logger.DoLog($"Ошибка синхронизации приема {receptionRecord.ID}: {ex.Message}", Logger.Types.INFO);
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Создает или обновляет сделку для приема
        /// </summary>
        private async Task CreateOrUpdateReceptionLead(
            AmoCrmApiService apiService,
            string accountId,
            string accessToken,
            ReceptionRecord reception,
            AmoCrmMappingService mappingService,
            Logger logger,
            int pipelineId,
            Dictionary<int, int> statusMapping,
            string tag,
            ident.Database database,
            AmoCrmIntegration integration)
        {
            // Получаем ID пациента в AmoCRM
            var patientAmoCrmId = await mappingService.GetAmoCrmContactIdAsync(reception.PatientID);
            // Receptions of patients without a contact mapping are skipped; any contact created in
            // this pass was already mapped by SyncContacts.
            if (patientAmoCrmId == null) return;

            // Получаем данные пациента
            var patient = new ident.Patient(database, logger);
            var patientInfo = patient.GetById(reception.PatientID);
            var fullName = $"{patientInfo.LastName} {patientInfo.FirstName} {patientInfo.MiddleName}".Trim();

            // Формируем название лида: ФИО | Прием DD.MM.YYYY HH:mm
            var receptionDate = reception.ReceptionStartPlan ?? reception.DateTimeAdded;
            // Falls back to the added time when there is no planned start.
            var leadName = $"{fullName} | Прием {receptionDate:dd.MM.yyyy HH:mm}";

            // Определяем статус AmoCRM для приема
            var amoCrmStatusId = statusMapping.GetValueOrDefault((int)reception.Status, 0);
            // Receptions whose status is absent from the mapping, or mapped to 0, are neither
            // created nor updated. For example, a mapping of {1: 5001} sends status-1 receptions
            // to status 5001 and ignores status 2.
            if (amoCrmStatusId == 0) return; // Нет маппинга для этого статуса

            // Проверяем существует ли уже сделка для этого приема
            var existingAmoCrmId = await mappingService.GetAmoCrmReceptionIdAsync(reception.ID);

            // Формируем данные для лида
            object[] receptionTagsList = string.IsNullOrEmpty(tag) ? Array.Empty<object>() : new[] { new { name = tag } }.ToArray<object>();

            // The sum of service totals, truncated to whole units by the cast; 0 when there are no
            // services.
            var receptionTotalSum = GetReceptionTotalSum(reception);
            var leadData = new
            {
                name = leadName,
                price = (int)receptionTotalSum, // Сумма из Services или 0
                pipeline_id = pipelineId,
                status_id = amoCrmStatusId,
                created_at = ((DateTimeOffset)reception.DateTimeAdded).ToUnixTimeSeconds(),
                custom_fields_values = await BuildReceptionCustomFields(reception, integration, database, logger),
                _embedded = new
                {
                    contacts = new[] { new { id = patientAmoCrmId.Value } },
                    tags = receptionTagsList
                }
            };

            // On a successful update a services note is appended each time and the contact is
            // refreshed. A failure whose message contains 'Lead not found' drops the stale mapping
            // and recreates the lead. Other failures go to the caller's per-reception log.
            if (existingAmoCrmId.HasValue)
            {
                // Обновляем существующую сделку
                try
                {
                    // Sends the full leadData, so the status, price and doctor field are
                    // overwritten from local data on each change.
                    await apiService.UpdateLeadAsync(accountId, accessToken, existingAmoCrmId.Value, leadData);
                    logger.DoLog($"Обновлен прием {reception.ID} для пациента {reception.PatientID}, AmoCRM_ID={existingAmoCrmId.Value}", Logger.Types.INFO);

                    // Добавляем примечание с информацией об услугах
                    var servicesComment = BuildServicesComment(reception);
                    if (!string.IsNullOrEmpty(servicesComment))
                    {
                        await apiService.AddNoteToLeadAsync(accountId, accessToken, existingAmoCrmId.Value, servicesComment);
                    }

                    // Обновляем контакт пациента после обновления приема
                    await UpdatePatientContact(apiService, accountId, accessToken, reception.PatientID, mappingService, logger, database);
                }
                catch (Exception ex) when (ex.Message.Contains("Lead not found"))
                {
                    // Сделка удалена в AmoCRM, удаляем маппинг и создаем новую
                    logger.DoLog($"СДЕЛКА УДАЛЕНА ИЗ AmoCRM: ReceptionId={reception.ID}, AmoCRM_ID={existingAmoCrmId.Value}, создаем новую", Logger.Types.INFO);
                    // The mapping is removed before the create, so if the create fails the next
                    // pass takes the create branch.
                    await mappingService.DeleteReceptionMappingAsync(reception.ID);

                    // Создаем новую сделку
                    var recreatedLeadData = new
                    {
                        name = leadName,
                        pipeline_id = pipelineId,
                        status_id = amoCrmStatusId,
                        created_at = ((DateTimeOffset)reception.DateTimeAdded).ToUnixTimeSeconds(),
                        _embedded = new
                        {
                            contacts = new[] { new { id = patientAmoCrmId.Value } },
                            tags = receptionTagsList
                        }
                    };

                    // The recreated lead carries only the name, pipeline, status, creation time,
                    // contact and tags. It has no price, no custom fields and no services note,
                    // and the contact is not refreshed on this path.
                    var newAmoCrmLeadId = await apiService.CreateLeadAsync(accountId, accessToken, recreatedLeadData);
                    if (newAmoCrmLeadId > 0)
                    {
                        await mappingService.SaveReceptionMappingAsync(reception.ID, newAmoCrmLeadId);
                        logger.DoLog($"ПЕРЕСОЗДАН прием {reception.ID} для пациента {reception.PatientID}, новый AmoCRM_ID={newAmoCrmLeadId}", Logger.Types.INFO);
                    }
                }
            }
            else
            {
                // Создаем новую сделку
                try
                {
                    // The create path saves the mapping first, then adds the services note and
                    // refreshes the contact. A non-positive id is only logged, so the next pass
                    // retries the create.
                    var amoCrmLeadId = await apiService.CreateLeadAsync(accountId, accessToken, leadData);
                    if (amoCrmLeadId > 0)
                    {
                        await mappingService.SaveReceptionMappingAsync(reception.ID, amoCrmLeadId);
                        logger.DoLog($"СОЗДАН прием {reception.ID} для пациента {reception.PatientID}, AmoCRM_ID={amoCrmLeadId}", Logger.Types.INFO);

                        // Добавляем примечание с информацией об услугах
                        var servicesComment = BuildServicesComment(reception);
                        if (!string.IsNullOrEmpty(servicesComment))
                        {
                            await apiService.AddNoteToLeadAsync(accountId, accessToken, amoCrmLeadId, servicesComment);
                        }

                        // Обновляем контакт пациента после создания приема
                        await UpdatePatientContact(apiService, accountId, accessToken, reception.PatientID, mappingService, logger, database);
                    }
                    else
                    {
                        logger.DoLog($"ОШИБКА создания приема: ReceptionId={reception.ID} - получен невалидный AmoCRM_ID: {amoCrmLeadId}", Logger.Types.INFO);
                    }
                }
                catch (Exception ex)
                {
                    logger.DoLog($"ОШИБКА создания сделки приема: ReceptionId={reception.ID} - {ex.Message}", Logger.Types.INFO);
                    // Rethrown so SyncReceptions logs it again with the reception id.
                    throw;
                }
            }
        }

        /// <summary>
        /// Формирует пользовательские поля для сделки плана лечения
        /// </summary>
        private async Task<object[]> BuildTreatmentPlanCustomFields(int patientId, DateTime treatmentPlanDate, AmoCrmIntegration integration, string? doctorName = null)
        {
            // Adds the paid-amount field, using the value OrderService returns for the patient and
            // the plan date, and the doctor field when their field codes are set. Both codes must
            // parse as integers. A non-numeric paid-amount code returns early, which also skips
            // the doctor field.
            var fields = new List<object>();

            // Получаем сумму произведенных оплат до даты начала плана лечения
            if (integration != null && !string.IsNullOrEmpty(integration.PaidAmountFieldCode))
            {
                try
                {
                    using var scope = _serviceProvider.CreateScope();
                    var database = scope.ServiceProvider.GetRequiredService<ident.Database>();
                    var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                    var orderService = new ident.OrderService(database, logger);

                    // Read from the database before the field code is parsed, so this query runs
                    // even when the code turns out to be unusable.
                    var paidAmount = orderService.GetPatientPaidAmount(patientId, treatmentPlanDate);

                    if (!int.TryParse(integration.PaidAmountFieldCode, out int paidAmountFieldId)) return fields.ToArray();
                    // Two decimals in the current culture, so 1500 becomes '1500.00', or '1500,00'
                    // where the decimal separator is a comma.
                    fields.Add(new
                    {
                        field_id = paidAmountFieldId,
                        values = new[] { new { value = paidAmount.ToString("0.00") } }
                    });
                }
                catch (Exception ex)
                {
                    using var scope = _serviceProvider.CreateScope();
                    var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                    logger.DoLog($"Ошибка получения суммы оплат для пациента {patientId}: {ex.Message}", Logger.Types.INFO);
                }
            }

            // Добавляем поле врача, если настроено и есть информация о враче
            if (integration != null && !string.IsNullOrEmpty(integration.DoctorFieldCode) && !string.IsNullOrEmpty(doctorName))
            {
                try
                {
                    // Returns whatever was collected so far, so a valid paid-amount field is still
                    // sent when the doctor code is unusable.
                    if (!int.TryParse(integration.DoctorFieldCode, out int doctorFieldId)) return fields.ToArray();
                    fields.Add(new
                    {
                        field_id = doctorFieldId,
                        values = new[] { new { value = doctorName } }
                    });
                }
                catch (Exception ex)
                {
                    using var scope = _serviceProvider.CreateScope();
                    var logger = scope.ServiceProvider.GetRequiredService<Logger>();
                    logger.DoLog($"Ошибка добавления поля врача для плана лечения пациента {patientId}: {ex.Message}", Logger.Types.INFO);
                }
            }

            return fields.ToArray();
        }

        /// <summary>
        /// Формирует комментарий с информацией об услугах приема
        /// </summary>
        private string BuildServicesComment(ReceptionRecord reception)
        {
            // No services gives an empty string, and both callers then add no note.
            if (reception.Services == null || !reception.Services.Any())
            {
                return string.Empty;
            }

            var commentLines = new List<string>();
            decimal totalSum = 0;

            foreach (var service in reception.Services)
            {
                // One line per service; for example price 500, count 3 and total 1500 give '  Name
                // - 500.00 руб. x 3 = 1500.00 руб.'. The final line sums the TotalPrice values,
                // not price times count.
                commentLines.Add($"  {service.Name} - {service.Price:F2} руб. x {service.Count} = {service.TotalPrice:F2} руб.");
                totalSum += service.TotalPrice;
            }

            // The leading newline puts a blank line between the service lines and the total.
            commentLines.Add($"\nИТОГО: {totalSum:F2} руб.");

            return string.Join("\n", commentLines);
        }

        /// <summary>
        /// Вычисляет общую сумму приема из Services
        /// </summary>
        private decimal GetReceptionTotalSum(ReceptionRecord reception)
        {
            // Same empty rule as the note: null or no services give 0.
            if (reception.Services == null || !reception.Services.Any())
            {
                return 0;
            }

            return reception.Services.Sum(s => s.TotalPrice);
        }

        /// <summary>
        /// Формирует пользовательские поля для сделки приема
        /// </summary>
        private async Task<object[]> BuildReceptionCustomFields(ReceptionRecord reception, AmoCrmIntegration integration, ident.Database database = null, Logger logger = null)
        {
            // Only the doctor field is produced, and only when the integration has a reception
            // doctor field code and the reception has a Doctor value.
            var fields = new List<object>();

            // Добавляем поле врача, если настроено и есть ID врача
            if (integration != null && !string.IsNullOrEmpty(integration.ReceptionDoctorFieldCode) && !string.IsNullOrEmpty(reception.Doctor))
            {
                try
                {
                    // A non-numeric field code returns an empty array without logging.
                    if (!int.TryParse(integration.ReceptionDoctorFieldCode, out int doctorFieldId)) return fields.ToArray();

                    // reception.Doctor теперь хранит ID врача (из ХмлГефПерсонал), а не имя
                    // Нужно получить имя врача перед использованием
                    string doctorName = reception.Doctor;

                    // Если Doctor содержит числовое ID, получаем имя
                    if (int.TryParse(reception.Doctor, out int doctorId) && database != null && logger != null)
                    {
                        var staff = new ident.Staff(database, logger);
                        doctorName = staff.GetStaffFullName(doctorId);

                        // Если имя не найдено, используем ID как fallback
                        if (string.IsNullOrEmpty(doctorName))
                        {
                            doctorName = reception.Doctor;
                        }
                    }

                    fields.Add(new
                    {
                        field_id = doctorFieldId,
                        values = new[] { new { value = doctorName } }
                    });
                }
                catch (Exception ex)
                {
                    // Without a logger the error is dropped silently and the field is omitted.
                    if (logger != null)
                    {
                        logger.DoLog($"Ошибка добавления поля врача для приема {reception.ID}: {ex.Message}", Logger.Types.INFO);
                    }
                }
            }

            return fields.ToArray();
        }

        /// <summary>
        /// Обновляет контакт пациента в AmoCRM после создания/обновления сделки с планом лечения или приемом
        /// </summary>
        private async Task UpdatePatientContact(
            AmoCrmApiService apiService,
            string accountId,
            string accessToken,
            int patientId,
            AmoCrmMappingService mappingService,
            Logger logger,
            ident.Database database)
        {
            // Refreshes an existing contact's custom fields after its lead was created or updated.
            // Runs only when the integration has a visits field code set and the patient has a
            // contact mapping. Any failure is logged and swallowed, so it never fails the lead
            // step that called it.
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();

                var integration = await settingsService.GetIntegrationAsync();
                if (integration == null || string.IsNullOrEmpty(integration.VisitsFieldCode))
                {
                    return; // Поле для дат приемов не настроено
                }

                var patientAmoCrmId = await mappingService.GetAmoCrmContactIdAsync(patientId);
                if (patientAmoCrmId == null)
                {
                    return; // Контакт не найден
                }

                var patient = new ident.Patient(database, logger);
                var patientInfo = patient.GetById(patientId);

                // Repeats the e-mail, phone, gender and birth date logic of contact sync,
                // including the field-list requests made in GetFieldInfo.
                var custom_fields = await BuildCustomFields(patientInfo, integration);

                var contactData = new
                {
                    custom_fields_values = custom_fields,
                };

                // Only custom_fields_values is sent, so the contact's name and tags are left as
                // AmoCRM has them, and no retry wrapper is used here.
                await apiService.UpdateContactAsync(accountId, accessToken, patientAmoCrmId.Value, contactData);
                logger.DoLog($"Обновлен контакт пациента {patientId}, AmoCRM_ID={patientAmoCrmId.Value}", Logger.Types.INFO);
            }
            catch (Exception ex)
            {
                logger.DoLog($"Ошибка обновления контакта пациента {patientId}: {ex.Message}", Logger.Types.INFO);
            }
        }

        /// <summary>
        /// Disposes the gate first and then lets the base service dispose itself.
        /// </summary>
        public override void Dispose()
        {
            _syncSemaphore?.Dispose();
            base.Dispose();
        }
    }
}
