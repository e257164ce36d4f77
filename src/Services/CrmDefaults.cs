namespace PriteNix.Services
{
    /// <summary>
    /// Fallbacks used when stored settings or configuration give no value. The settings file name
    /// is resolved against AppContext.BaseDirectory.
    /// </summary>
    public static class CrmDefaults
    {
        /* УЧЕТНЫЕ ДАННЫЕ АДМИНИСТРАТОРА ПО УМОЛЧАНИЮ */
        public const string AdminUsername = "admin";
        public const string AdminPassword = "admin";

        /* ФАЙЛ НАСТРОЕК */
        public const string SettingsFile = "oigw.enc";

        /* КЛЮЧ ШИФРОВАНИЯ КОНФИГА ПО УМОЛЧАНИЮ */
        public const string EncryptionKey = "<ENCRYPTION_KEY>";
    }
}
