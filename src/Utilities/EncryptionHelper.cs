/*
 * Encrypts and decrypts strings with AES. GenerateKeyAndIV produces a random key and IV,
 * EncryptString turns text into ciphertext bytes, and DecryptString turns those bytes back into
 * text. Both directions take the key and IV from the caller, so decryption recovers the text only
 * when given the exact pair used to encrypt it.
 */
using System.IO;
using System.Security.Cryptography;
namespace RALRENOR.Backend.Utilities
{
    public static class EncryptionHelper
    {
        /// <summary>
        /// The pair comes from a fresh Aes instance with default settings, so it fits the
        /// Aes.Create() instances used by the other two methods.
        /// </summary>
        public static (byte[] Key, byte[] IV) GenerateKeyAndIV()
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.GenerateKey();
                aesAlg.GenerateIV();
                return (aesAlg.Key, aesAlg.IV);
            }
        }
        public static byte[] EncryptString(string plainText, byte[] key, byte[] iv)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }
                    // The buffer is read only after the inner usings have closed, because
                    // disposing the CryptoStream writes the final padded block into msEncrypt;
                    // reading it earlier would lose that block.
                    return msEncrypt.ToArray();
                }
            }
        }

        public static string DecryptString(byte[] cipherText, byte[] key, byte[] iv)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // The decrypted bytes are read as text with the reader's default encoding,
                        // which matches the writer's default in EncryptString.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
