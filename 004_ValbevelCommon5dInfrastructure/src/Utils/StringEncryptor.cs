using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valbevel.Common5d.Infrastructure.Utils
{
    /// <summary>
    /// Шифрование строк (пароля БД в настройках) ключом-паролем: AES и HMAC-SHA256, ключи из пароля и
    /// случайной соли (PBKDF2); всё это защищено ещё и ключом текущего пользователя системы (DPAPI),
    /// так что одного ключа-пароля для расшифровки мало. Результат — шестнадцатеричная строка, в ней
    /// нет '=' и ';'.
    /// </summary>
    public static class StringEncryptor
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string key)
        {
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);

            byte[] aesKey, macKey;
            DeriveKeys(key, salt, out aesKey, out macKey);
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(macKey))
            {
                aes.Key = aesKey;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                var data = salt.Concat(aes.IV).Concat(cipher).ToArray();
                var result = ProtectedData.Protect(data.Concat(hmac.ComputeHash(data)).ToArray(), null, DataProtectionScope.CurrentUser);
                return BitConverter.ToString(result).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Returns an empty string for text that this key did not encrypt (the settings file is shared,
        /// the key is per machine and user). Text written before the user's protection was added is
        /// still read.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            try
            {
                var bytes = new byte[cipherText.Length / 2];
                for (var i = 0; i < bytes.Length; i++)
                    bytes[i] = Convert.ToByte(cipherText.Substring(i * 2, 2), 16);
                try
                {
                    bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException)
                {
                }
                if (bytes.Length < SaltSize + IvSize + MacSize)
                    return string.Empty;

                var dataLength = bytes.Length - MacSize;
                byte[] aesKey, macKey;
                DeriveKeys(key, bytes.Take(SaltSize).ToArray(), out aesKey, out macKey);
                using (var aes = Aes.Create())
                using (var hmac = new HMACSHA256(macKey))
                {
                    if (!hmac.ComputeHash(bytes, 0, dataLength).SequenceEqual(bytes.Skip(dataLength)))
                        return string.Empty;
                    aes.Key = aesKey;
                    aes.IV = bytes.Skip(SaltSize).Take(IvSize).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        var offset = SaltSize + IvSize;
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, offset, dataLength - offset));
                    }
                }
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }

        private static void DeriveKeys(string key, byte[] salt, out byte[] aesKey, out byte[] macKey)
        {
            using (var derive = new Rfc2898DeriveBytes(key, salt, Iterations))
            {
                aesKey = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }
    }
}
