/*
 * Two-way AES encryption for passwords kept in the configuration. Setting Decrypted encrypts the
 * UTF-16 bytes and stores them as base64 in Encrypted, and reading Decrypted reverses that. Key
 * and IV are derived from a constant passphrase and a fixed salt on every call, so the same text
 * always yields the same base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrileDex.Core.Tools
{
    /// <summary>
    /// Criptografia simétrica (AES) das senhas gravadas na configuração
    /// </summary>
    public class Encrypter
    {
        private const string cryptoKey = "iDSecure-Encrypter";

        /// <summary>
        /// Texto criptografado (base64)
        /// </summary>
        public string Encrypted { get; set; }

        /// <summary>
        /// Texto aberto; vazio se o texto criptografado não for válido
        /// </summary>
        public string Decrypted
        {
            get
            {
                // Null or empty passes through unchanged in both directions, so an unset password
                // is never turned into ciphertext.
                if (string.IsNullOrEmpty(Encrypted))
                    return Encrypted;
                try
                {
                    return Encoding.Unicode.GetString(Transform(Convert.FromBase64String(Encrypted), false));
                }
                catch (Exception)
                {
                    // Malformed base64 or a decryption failure gives an empty string instead of an
                    // exception.
                    return "";
                }
            }
            set
            {
                Encrypted = string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(Transform(Encoding.Unicode.GetBytes(value), true));
            }
        }

        private static byte[] Transform(byte[] data, bool encrypt)
        {
            using (Aes crypto = Aes.Create())
            {
                // Rfc2898DeriveBytes yields one continuous byte stream: the first 32 bytes become
                // the AES-256 key and the next 16 the IV. The order of the two GetBytes calls
                // therefore matters.
                var pdb = new Rfc2898DeriveBytes(cryptoKey, new byte[13]);
                crypto.Key = pdb.GetBytes(32);
                crypto.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encrypt ? crypto.CreateEncryptor() : crypto.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                    return ms.ToArray();
                }
            }
        }
    }
}
