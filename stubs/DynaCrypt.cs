// Stand-in for the platform's DynaCrypt library: symmetric encryption of text with a key string.
// AES with a key derived from the key string by SHA-256 and a random IV, written as Base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace DynaCrypt
{
    /// <summary>
    /// The two flags select platform options that the stand-in does not model: it always
    /// encrypts the text's UTF-8 bytes and writes Base64.
    /// </summary>
    public interface CEncrypt
    {
        string EncryptData(string Data, string Key, bool Flag1, bool Flag2);
        string DecryptData(string Data, string Key, bool Flag1, bool Flag2);
    }

    public class CEncryptClass : CEncrypt
    {
        /// <summary>Base64 of the IV followed by the cipher text.</summary>
        public string EncryptData(string Data, string Key, bool Flag1, bool Flag2)
        {
            using (Aes aes = CreateAes(Key))
            {
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(Data), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        public string DecryptData(string Data, string Key, bool Flag1, bool Flag2)
        {
            byte[] data = Convert.FromBase64String(Data);
            using (Aes aes = CreateAes(Key))
            {
                int ivLength = aes.BlockSize / 8;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength)));
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return aes;
        }
    }
}
