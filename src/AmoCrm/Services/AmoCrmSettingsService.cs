/*
 * Stores and reads the AmoCRM part of the application settings, plus the licence key, the selected
 * CRM type and the database connection string. Every async getter reloads the settings through the
 * base class. Every save method loads the whole settings object, changes a few fields and writes
 * the whole object back. The synchronous getters read only the cached _currentSettings from the
 * base class and fall back to defaults when it or a field is null. The licence key is passed to
 * TokenService both at startup and whenever a new key is saved.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriteNix.amocrm.Models;
using PriteNix.Models;
using PriteNix.Services;
using PriteNix.Services.Licensing;

namespace PriteNix.amocrm.Services
{
    public class AmoCrmSettingsService : BaseSettingsService
    {
        private readonly TokenService _tokenService;

        public AmoCrmSettingsService(EncryptionService encryption, TokenService tokenService, Logger logger)
            : base(encryption, logger)
        {
            _tokenService = tokenService;
            // The licence check runs on the thread pool and the constructor does not wait for it,
            // so the object can be used before GetValidTokenAsync or ResetLicenceStatus has
            // finished.
            _ = Task.Run(async () => await InitializeLicenceAsync());
        }

        /// <summary>
        /// A null or empty key makes TokenService reset its licence status instead of requesting a
        /// token.
        /// </summary>
        private async Task InitializeLicenceAsync()
        {
            var settings = await LoadSettingsAsync();
            var licenceKey = settings.LicenceKey;

            if (!string.IsNullOrEmpty(licenceKey))
            {
                await _tokenService.GetValidTokenAsync(licenceKey);
            }
            else
            {
                _logger.DoLog("[WARNING] Лицензионный ключ отсутствует — синхронизация CRM работать не будет.", Logger.Types.INFO);
                _tokenService.ResetLicenceStatus();
            }
        }

        // SYNC METHODS — только на чтение из кеша
        public (string Username, string Password) GetUser()
        {
            // Administration credentials win only when both the username and the password are
            // non-empty. Otherwise each AmoCRM value is used on its own and defaults to "admin"
            // when null. For example, an Amo username "u" with a null password gives ("u",
            // "admin").
            var credentials = _currentSettings?.Administration;
            if (credentials != null && !string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                return (credentials.Username, credentials.Password);
            }
            // Fallback на AmoCRM credentials
            var amoSettings = _currentSettings?.Amo;
            return (amoSettings?.Username ?? "admin", amoSettings?.Password ?? "admin");
        }

        public string GetKey()
        {
            // Returns an empty string, not null, when there is no cached settings object or no
            // key.
            return _currentSettings?.LicenceKey ?? string.Empty;
        }

        public async Task<string> GetLicenceKeyAsync()
        {
            var settings = await LoadSettingsAsync();
            return settings.LicenceKey;
        }

        public string GetCurrentConnectionString()
        {
            // Reads the top-level DbConnectionString written by SaveFieldMappingAsync.
            return _currentSettings?.DbConnectionString ?? "";
        }

        public async Task<AmoCrmIntegration> GetIntegrationAsync()
        {
            var s = await LoadSettingsAsync();
            return s.Amo;
        }

        // --- Save Methods ---

        public async Task SaveKeyAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                _logger.DoLog("[WARNING] Попытка сохранить пустой лицензионный ключ — сохранение пропущено.", Logger.Types.INFO);
                return;
            }

            var settings = await LoadSettingsAsync();
            settings.LicenceKey = key;
            await SaveSettingsAsync(settings);

            // Инициализируем проверку токена
            if (!string.IsNullOrEmpty(key))
            {
                await _tokenService.GetValidTokenAsync(key);
            }
        }

        /// <summary>
        /// Saving client credentials also switches the selected CRM to AmoCRM.
        /// </summary>
        public async Task SaveIntegrationAsync(string clientId, string clientSecret, string accountId)
        {
            var s = await LoadSettingsAsync();
            var amo = s.Amo;
            amo.ClientId = clientId;
            amo.ClientSecret = clientSecret;
            amo.AccountId = accountId;
            amo.UpdatedAt = DateTime.Now;
            s.SelectedCrmType = CrmType.AmoCRM; // Ensure CRM type is AMO
            await SaveSettingsAsync(s);
        }

        public async Task SaveTokenAsync(AmoCrmTokenResponse token)
        {
            var s = await LoadSettingsAsync();
            var amo = s.Amo;
            amo.AccessToken = token.access_token;
            amo.RefreshToken = token.refresh_token;
            // expires_in is in seconds; for example, 86400 sets ExpiresAt one day after the
            // current local time.
            amo.ExpiresAt = DateTime.Now.AddSeconds(token.expires_in);
            amo.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(s);
        }

        public async Task<string?> GetValidAccessTokenAsync(AmoCrmApiService apiService)
        {
            var s = await LoadSettingsAsync();
            var amo = s.Amo;

            // The stored token is reused only while it has more than five minutes left. With
            // ExpiresAt at 10:30, a call at 10:20 returns it (10:25 < 10:30), while a call at
            // 10:26 refreshes (10:31 > 10:30). A missing ExpiresAt always leads to a refresh.
            if (amo.ExpiresAt.HasValue && amo.ExpiresAt.Value > DateTime.Now.AddMinutes(5))
            {
                return amo.AccessToken;
            }

            // Any exception from the refresh or from saving the new token ends in null. Without a
            // refresh token the result is also null.
            if (!string.IsNullOrEmpty(amo.RefreshToken))
            {
                try
                {
                    var newToken = await apiService.RefreshTokenAsync(amo.AccountId, amo.ClientId, amo.ClientSecret, amo.RefreshToken);
                    await SaveTokenAsync(newToken);
                    return newToken.access_token;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Overwrites every listed field, so omitted optional arguments replace stored values with
        /// their defaults.
        /// </summary>
        public async Task SaveUserSettingsAsync(decimal minimalPrice, int selectedPipelineId, List<int> selectedStatusIds, string tag = "", bool exportTreatmentPlans = false, bool exportReceptions = false, DateTime receptionStartSync = default, DateTime treatmentStartSync = default, string username = "admin", string password = "admin")
        {
            var s = await LoadSettingsAsync();
            var amo = s.Amo;
            amo.MinimalPrice = minimalPrice;
            amo.SelectedPipelineId = selectedPipelineId;
            amo.SelectedStatusIds = selectedStatusIds;
            amo.Tag = tag;
            amo.ExportTreatmentPlans = exportTreatmentPlans;
            amo.ExportReceptions = exportReceptions;
            amo.treatementStartSync = treatmentStartSync;
            amo.receptionStartSync = receptionStartSync;
            amo.Username = username;
            amo.Password = password;
            amo.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(s);
        }

        public async Task<bool> GetSyncSettings()
        {
            var settings = await LoadSettingsAsync();
            return settings.Amo?.SyncEnabled ?? false;
        }
        public async Task SaveSyncSettings(bool syncEnabled)
        {
            var s = await LoadSettingsAsync();
            s.Amo.SyncEnabled = syncEnabled;
            s.Amo.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(s);
        }

        public async Task<(decimal MinimalPrice, int SelectedPipelineId, List<int> SelectedStatusIds, string Tag, bool ExportTreatmentPlans, bool ExportReceptions, DateTime treatementStartSync, DateTime receptionStartSync, string Username, string Password)> GetUserSettingsAsync()
        {
            var amo = (await LoadSettingsAsync()).Amo;
            // A null status list or tag comes back empty.
            return (amo.MinimalPrice, amo.SelectedPipelineId, amo.SelectedStatusIds ?? new List<int>(), amo.Tag ?? "", amo.ExportTreatmentPlans, amo.ExportReceptions, amo.treatementStartSync, amo.receptionStartSync, amo.Username, amo.Password);
        }
        public async Task SaveLastSyncTimeAsync(DateTime syncTime)
        {
            var s = await LoadSettingsAsync();
            s.Amo.LastSyncTime = syncTime;
            s.Amo.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(s);
        }
        public async Task ResetSyncAsync()
        {
            var s = await LoadSettingsAsync();
            s.Amo.LastSyncTime = null;
            s.Amo.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(s);
        }

        /// <summary>
        /// A restart here only logs and clears LastSyncTime through ResetSyncAsync; nothing else is
        /// stopped or started in this method.
        /// </summary>
        public async Task RestartSyncServiceAsync()
        {
            _logger.DoLog("AmoCRM: Перезапуск сервиса синхронизации", Logger.Types.INFO);
            await ResetSyncAsync();
        }

        /// <summary>
        /// The connection string goes to the top level of the settings, while the field codes and
        /// log level go under Amo.
        /// </summary>
        public async Task SaveFieldMappingAsync(string genderField, string birthDate, string visits, string paidAmount, int level, string connectionString, string doctorField, string receptionDoctorField)
        {
            var s = await LoadSettingsAsync();
            s.DbConnectionString = connectionString;
            s.Amo.GenderFieldCode = genderField;
            s.Amo.BirthDateFieldCode = birthDate;
            s.Amo.VisitsFieldCode = visits;
            s.Amo.PaidAmountFieldCode = paidAmount;
            s.Amo.LogLevel = level;
            s.Amo.DoctorFieldCode = doctorField;
            s.Amo.ReceptionDoctorFieldCode = receptionDoctorField;
            await SaveSettingsAsync(s);
        }

        public async Task SaveReceptionSettingsAsync(int receptionPipelineId, Dictionary<int, int> statusMapping)
        {
            var s = await LoadSettingsAsync();
            s.Amo.ReceptionPipelineId = receptionPipelineId;
            // The mapping dictionary is stored as given; GetReceptionSettingsAsync returns an
            // empty dictionary in its place if it is null.
            s.Amo.ReceptionStatusMapping = statusMapping;
            s.Amo.UpdatedAt = DateTime.Now;
            await SaveSettingsAsync(s);
        }
        public override async Task<DateTime?> GetLastSyncTimeAsync()
        {
            var s = await LoadSettingsAsync();
            return s.Amo.LastSyncTime;
        }

        public async Task<(int ReceptionPipelineId, Dictionary<int, int> ReceptionStatusMapping)> GetReceptionSettingsAsync()
        {
            var amo = (await LoadSettingsAsync()).Amo;
            return (amo.ReceptionPipelineId, amo.ReceptionStatusMapping ?? new Dictionary<int, int>());
        }

        public async Task<int> GetLogLevelAsync()
        {
            var amo = (await LoadSettingsAsync()).Amo;
            // Returns level 1 when the settings have no Amo section.
            return amo?.LogLevel ?? 1;
        }
        public async Task<CrmType> GetSelectedCrmTypeAsync()
        {
            var s = await LoadSettingsAsync();
            return s.SelectedCrmType;
        }

        public async Task SaveSelectedCrmTypeAsync(CrmType crmType)
        {
            var s = await LoadSettingsAsync();
            s.SelectedCrmType = crmType;
            await SaveSettingsAsync(s);
        }

        }
}
