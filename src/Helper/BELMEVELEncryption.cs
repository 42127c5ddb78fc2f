/*
 * Both directions build the same AES instance from a fixed passphrase and salt through PBKDF2
 * (Rfc2898DeriveBytes, 1000 iterations), so text encrypted here decrypts with this class anywhere.
 * Aes.Create's defaults (CBC with PKCS7 padding) apply, and because key and IV are both derived,
 * the same plain text always gives the same Base64 output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelreVia.Helper
{
    /// <summary>
    /// Symmetric cipher for company settings and persisted summaries: AES over UTF-8 text, carried
    /// as Base64. The ERP side encrypts the company settings with the same class.
    /// </summary>
    internal class BELMEVELEncryption
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("BELMEVEL Workflow Services");
        private const string Passphrase = "BELMEVEL.Settings.Key";

        public string EncryptXMLString(string PlainText)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] input = Encoding.UTF8.GetBytes(PlainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(input, 0, input.Length));
            }
        }

        public string DecryptString(string CipherText)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] input = Convert.FromBase64String(CipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(input, 0, input.Length));
            }
        }

        private static Aes CreateAes()
        {
            using (Rfc2898DeriveBytes keyBytes = new Rfc2898DeriveBytes(Passphrase, Salt, 1000))
            {
                Aes aes = Aes.Create();
                // GetBytes continues the same derived stream, so the 32-byte key and the 16-byte
                // IV are consecutive, non-overlapping bytes.
                aes.Key = keyBytes.GetBytes(32);
                aes.IV = keyBytes.GetBytes(16);
                return aes;
            }
        }
    }
}
