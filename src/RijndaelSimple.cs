using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace smtpRelay
{
    /// <summary>
    /// Symmetric encryption of text with Rijndael in CBC mode, the key derived from a pass phrase.
    /// </summary>
    public class RijndaelSimple
    {
        /// <summary>
        /// encrypt the plain text, the cipher text comes back as base64
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (ICryptoTransform encryptor = CreateRijndael(passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize).CreateEncryptor())
            {
                return Convert.ToBase64String(Transform(encryptor, plainTextBytes));
            }
        }

        /// <summary>
        /// decrypt the base64 cipher text made by Encrypt with the same values
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            using (ICryptoTransform decryptor = CreateRijndael(passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize).CreateDecryptor())
            {
                return Encoding.UTF8.GetString(Transform(decryptor, cipherTextBytes));
            }
        }

        private static RijndaelManaged CreateRijndael(string passPhrase, string saltValue, string hashAlgorithm, int passwordIterations, string initVector, int keySize)
        {
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(saltValue), hashAlgorithm, passwordIterations);
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            symmetricKey.Key = password.GetBytes(keySize / 8);
            symmetricKey.IV = Encoding.ASCII.GetBytes(initVector);
            return symmetricKey;
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] input)
        {
            MemoryStream memoryStream = new MemoryStream();
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
            {
                cryptoStream.Write(input, 0, input.Length);
            }
            return memoryStream.ToArray();
        }
    }
}
