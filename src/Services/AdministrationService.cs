using PriteNix.Models;

namespace PriteNix.Services;

/* СЕРВИС АДМИНИСТРИРОВАНИЯ - управляет настройками CRM и администрированием */
public class AdministrationService(EncryptionService encryption, Logger logger) : BaseSettingsService(encryption, logger)
{
    /// <summary>
    /// Always returns null, so callers going through this service get no last sync time.
    /// </summary>
    public override Task<DateTime?> GetLastSyncTimeAsync()
    {
        /* СЕРВИС СИНХРОНИЗАЦИИ ВЕДЕТ СОБСТВЕННЫЕ ОТМЕТКИ ВРЕМЕНИ СИНХРОНИЗАЦИИ */
        return Task.FromResult<DateTime?>(null);
    }
}
