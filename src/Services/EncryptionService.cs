/*
 * Encrypts and decrypts the settings text with AES and returns Base64. The key and IV are both
 * derived from the same configured string, Encryption:Key, or from the CrmDefaults value when that
 * setting is absent. Because both values are fixed for the lifetime of the service, Decrypt
 * reverses Encrypt only when the file was written with the same key string.
 */
using System.Security.Cryptography;
using System.Text;

namespace PriteNix.Services
{
    /* СЕРВИС ДЛЯ ШИФРОВАНИЯ И ДЕШИФРОВАНИЯ КОНФИГА */
    public class EncryptionService(IConfiguration configuration)
    {
        /// <summary>
        /// SHA-256 yields 32 bytes, which selects AES-256.
        /// </summary>
        private readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes(
            configuration["Encryption:Key"] ?? CrmDefaults.EncryptionKey));
        /// <summary>
        /// MD5 yields 16 bytes, which matches the AES block size that the IV requires.
        /// </summary>
        private readonly byte[] _iv = MD5.HashData(Encoding.UTF8.GetBytes(
            configuration["Encryption:Key"] ?? CrmDefaults.EncryptionKey));

        public byte[] Key => _key;
        public byte[] IV => _iv;

        /* ШИФРОВАНИЕ */
        public string Encrypt(string plainText)
        {
            using var aes = Aes.Create();

            aes.Key = _key;
            aes.IV = _iv;

            using var encryptor = aes.CreateEncryptor();
            using var msEncrypt = new MemoryStream();
            using var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
            using (var swEncrypt = new StreamWriter(csEncrypt))
            {
                swEncrypt.Write(plainText);
                // Closing the writer flushes the final padded block through the CryptoStream, so
                // the memory stream is read only after the ciphertext is complete.
                swEncrypt.Close();
                return Convert.ToBase64String(msEncrypt.ToArray());
            }
        }

        /* ДЕШИФРОВАНИЕ */
        public string Decrypt(string cipherText)
        {
            using var aes = Aes.Create();

            aes.Key = _key;
            aes.IV = _iv;

            using var decryptor = aes.CreateDecryptor();
            // The input must be valid Base64; otherwise FromBase64String throws before decryption
            // starts.
            using var msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText));
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var srDecrypt = new StreamReader(csDecrypt);
            return srDecrypt.ReadToEnd();
        }
    }
}
