/*
 * Base class for services that read and write one encrypted settings file in the application
 * directory. LoadSettingsAsync decrypts and migrates the file once, repairs nested sections and
 * caches the result in a static field. Every later call from any subclass returns that same
 * AppSettings instance. Public setters change this shared object and then call SaveSettingsAsync,
 * which replaces the cache, serializes and encrypts the object, and rewrites the whole file. A
 * static semaphore serializes the first load and every save, so two file operations never overlap.
 */
using PriteNix.Models;
using PriteNix.amocrm.Models;
using PriteNix.bitrix24.Models;
using Newtonsoft.Json;

namespace PriteNix.Services;

/* БАЗОВЫЙ КЛАСС ДЛЯ ВСЕХ СЕРВИСОВ НАСТРОЕК */
public abstract class BaseSettingsService
{
    /* ОБЩИЙ МЬЮТЕКС ДЛЯ ВСЕХ ОПЕРАЦИЙ С ФАЙЛОМ */
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    /// <summary>
    /// The cache is static, so every subclass and instance shares one AppSettings object, and
    /// changes made through one service are visible to all the others.
    /// </summary>
    protected static AppSettings? _currentSettings;
    protected readonly string _settingsPath;
    protected readonly EncryptionService _encryption;
    protected readonly Logger _logger;

    protected BaseSettingsService(EncryptionService encryption, Logger logger)
    {
        _encryption = encryption;
        _logger = logger;
        // The path is resolved against the executable's directory, not the current working
        // directory.
        _settingsPath = Path.Combine(AppContext.BaseDirectory, CrmDefaults.SettingsFile);
    }

    public abstract Task<DateTime?> GetLastSyncTimeAsync();

    /* ЗАГРУЗКА СОХРАНЕННЫХ НАСТРОЕК */
    protected async Task<AppSettings> LoadSettingsAsync()
    {
        // This fast path skips the lock once settings are cached. The second check inside the lock
        // covers callers that waited while another caller loaded the file.
        if (_currentSettings != null)
            return _currentSettings;

        await _fileLock.WaitAsync();
        try
        {
            if (_currentSettings != null)
                return _currentSettings;

            // A missing file yields in-memory defaults, and nothing is written until a save.
            if (!File.Exists(_settingsPath))
            {
                _currentSettings = new AppSettings();
                return _currentSettings;
            }

            try
            {
                var encryptedSettings = await File.ReadAllTextAsync(_settingsPath);
                // A wrong key or a file that is not Base64 throws here and falls through to the
                // catch below, which substitutes defaults.
                var json = _encryption.Decrypt(encryptedSettings);

                _currentSettings = SettingsMigrator.Deserialize(json);

                /* ОБЕСПЕЧИВАЕМ ЧТО ВЛОЖЕННЫЕ ОБЪЕКТЫ НЕ NULL */
                _currentSettings.Ident ??= new IdentSettings();
                // Sections missing from the JSON deserialize as null and are filled here, so
                // callers can dereference them directly.
                _currentSettings.Ident.Database ??= new DatabaseSettings();
                _currentSettings.Administration ??= new AdministrationSettings();
                _currentSettings.Security ??= new SecuritySettings();
                if (_currentSettings.Security.AllowedIPs != null)
                {
                    // The IP list is trimmed, stripped of blank entries and deduplicated
                    // case-insensitively, so "  ::1" and "::1" collapse to one entry.
                    _currentSettings.Security.AllowedIPs = _currentSettings.Security.AllowedIPs
                        .Select(x => x?.Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                _currentSettings.Amo ??= new AmoCrmIntegration();
                _currentSettings.Bitrix ??= new Bitrix24Integration();
                // Group ids of zero or below are dropped and duplicates are removed, so [3, 0, 3,
                // -1] becomes [3].
                var ticketGroupIds = _currentSettings.Bitrix.TicketSelectedGroupIds;
                if (ticketGroupIds != null && ticketGroupIds.Count > 0)
                    _currentSettings.Bitrix.TicketSelectedGroupIds = ticketGroupIds.Where(id => id > 0).Distinct().ToList();

                return _currentSettings;
            }
            catch (Exception ex)
            {
                // The message carries an [ERROR] tag but is logged with the INFO type.
                _logger.DoLog($"[ERROR] Не удалось прочитать настройки ({_settingsPath}): {ex.Message}. Используются значения по умолчанию.", Logger.Types.INFO);

                try
                {
                    // The unreadable file is renamed with a timestamp suffix, for example
                    // oigw.enc.corrupt-20240101120000. The next save then writes a new file
                    // instead of overwriting it.
                    var backupPath = _settingsPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    // With overwrite set to false, a name that already exists makes Move throw.
                    // The empty catch swallows that, leaving the original file in place.
                    File.Move(_settingsPath, backupPath, overwrite: false);
                }
                catch { /* переименование не критично */ }

                // The defaults are cached, so later loads in this process do not retry the file.
                _currentSettings = new AppSettings();
                return _currentSettings;
            }
        }
        finally
        {
            // The lock is released on every path, including the early returns inside the try.
            _fileLock.Release();
        }
    }

    /* СОХРАНЕНИЕ ТЕКУЩЕГО КОНФИГА */
    protected async Task SaveSettingsAsync(AppSettings settings)
    {
        await _fileLock.WaitAsync();
        try
        {
            // The cache is replaced before the write, so later loads return this object even if
            // the write below throws.
            _currentSettings = settings;
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            var encryptedSettings = _encryption.Encrypt(json);
            // The whole file is rewritten with the encrypted Base64 text of the serialized object.
            await File.WriteAllTextAsync(_settingsPath, encryptedSettings);
        }
        catch (Exception ex)
        {
            _logger.DoLog($"[ERROR] Ошибка сохранения настроек: {ex.Message}", Logger.Types.INFO);
            // The exception is rethrown after logging, so callers see the failure.
            throw;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /* ПОЛУЧЕНИЕ ПОЛНЫХ НАСТРОЕК (ДЛЯ ADMIN PANEL) */
    public async Task<AppSettings> GetFullSettingsAsync()
    {
        return await LoadSettingsAsync();
    }

    /* ПОЛУЧЕНИЕ ВЫБРАННОГО ТИПА CRM */
    public async Task<CrmType> GetSelectedCrmTypeAsync()
    {
        var settings = await LoadSettingsAsync();
        return settings.SelectedCrmType;
    }

    /* СОХРАНЕНИЕ ВЫБРАННОГО ТИПА CRM */
    public async Task SaveSelectedCrmTypeAsync(CrmType crmType)
    {
        // This change is made on the shared cached object, so other services see it even before
        // the save completes.
        var settings = await LoadSettingsAsync();
        settings.SelectedCrmType = crmType;
        await SaveSettingsAsync(settings);
    }

    /* ПОЛУЧЕНИЯ КЛЮЧА ЛИЦЕНЗИИ {IDENT} */
    public async Task<string> GetLicenceKeyAsync()
    {
        var settings = await LoadSettingsAsync();
        return settings.LicenceKey ?? string.Empty;
    }

    /* СОХРАНЕНИЕ ТОЛЬКО НАСТРОЙКИ БАЗЫ ДАННЫХ */
    public async Task SaveSqlConnectionStringAsync(string connectionString)
    {
        // A blank connection string is ignored, so an empty form field keeps the stored value.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            _logger.DoLog("Строка подключения IDENT не задана в форме - сохранение пропущено, прежнее значение сохранено.", Logger.Types.INFO);
            return;
        }

        var settings = await LoadSettingsAsync();

        settings.Ident ??= new IdentSettings();
        settings.Ident.Database ??= new DatabaseSettings();
        settings.Ident.Database.ConnectionString = connectionString;

        await SaveSettingsAsync(settings);
    }

    /* ПОЛУЧЕНИЕ НАСТРОЙКИ БАЗЫ ДАННЫХ */
    public async Task<string> GetSqlConnectionStringAsync()
    {
        var settings = await LoadSettingsAsync();

        return settings.Ident?.Database?.ConnectionString ?? string.Empty;
    }

    /* ПОЛУЧЕНИЕ УЧЕТНЫХ ДАННЫХ АДМИНИСТРАТОРА */
    public async Task<(string username, string password)> GetAdminCredentialsAsync()
    {
        var settings = await LoadSettingsAsync();

        // This fills a missing section on the cached object without saving it.
        settings.Administration ??= new AdministrationSettings();

        // A null username or password falls back to its CrmDefaults value, one field at a time.
        return (
            settings.Administration.Username ?? CrmDefaults.AdminUsername,
            settings.Administration.Password ?? CrmDefaults.AdminPassword);
    }

    /* СОХРАНЕНИЕ УЧЕТНЫХ ДАННЫХ АДМИНИСТРАТОРА */
    public async Task SaveAdminCredentialsAsync(string username, string password)
    {
        var settings = await LoadSettingsAsync();

        settings.Administration ??= new AdministrationSettings();

        settings.Administration.Username = username;
        settings.Administration.Password = password;

        await SaveSettingsAsync(settings);
    }

    /* ПОЛУЧЕНИЕ НАСТРОЕК БЕЗОПАСНОСТИ */
    public async Task<(List<string> ips, string denyAction)> GetSecuritySettingsAsync()
    {
        var settings = await LoadSettingsAsync();

        settings.Security ??= new SecuritySettings();

        var allowedIps = settings.Security.AllowedIPs;
        // The defaults are returned to the caller but not stored in the settings.
        if (allowedIps == null || allowedIps.Count == 0)
        {
            /* ПО УМОЛЧАНИЮ ТОЛЬКО LOCALHOST - НИКАКИХ ВНЕШНИХ ЛОКАЛЬНЫХ СЕТЕЙ */
            allowedIps = ["127.0.0.1", "::1"];
        }

        allowedIps = [.. allowedIps.Distinct(StringComparer.OrdinalIgnoreCase)];

        // A blank deny action is reported as "403".
        var denyAction = string.IsNullOrWhiteSpace(settings.Security.DenyAction)
            ? "403"
            : settings.Security.DenyAction;

        return (allowedIps, denyAction);
    }

    /* СОХРАНЕНИЕ НАСТРОЕК БЕЗОПАСНОСТИ */
    public async Task SaveSecuritySettingsAsync(List<string> ips, string denyAction)
    {
        var settings = await LoadSettingsAsync();

        settings.Security ??= new SecuritySettings();

        // Дефолт при пустом списке: только localhost, без внешних IP из форм.
        var cleaned = (ips ?? ["127.0.0.1", "::1"])
            .Select(x => x?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (cleaned.Count == 0)
            cleaned = ["127.0.0.1", "::1"];

        settings.Security.AllowedIPs = cleaned;
        // The same "403" fallback is applied on save, so a blank value is never stored.
        settings.Security.DenyAction = string.IsNullOrWhiteSpace(denyAction) ? "403" : denyAction;

        await SaveSettingsAsync(settings);
    }
}
