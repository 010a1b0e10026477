// Replacement of Utility.Crypto.LicenseKeyLib.Crypto from Millewin's helper library: encrypts the exchange log's
// text (AES with a random IV, base64); no licence check is involved.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Utility.Crypto.LicenseKeyLib
{
    public static class Crypto
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("DAO_BASE.log");

        public static string EncryptText(string text)
        {
            using (Aes aes = Aes.Create())
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes("segreto anonimato", salt, 1000))
            {
                aes.Key = key.GetBytes(32);
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] clear = Encoding.UTF8.GetBytes(text ?? string.Empty);
                        crypto.Write(clear, 0, clear.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }
    }
}
