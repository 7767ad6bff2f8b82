/*
 * Provides static hashing and DES helpers. SHA1Encrypt hashes twice, salting the second round with
 * the input's first characters. DESEncrypt and DESDecrypt share an 8-character key and IV derived
 * from the static fields, and they are inverses. Encryption Base64-encodes the ciphertext and
 * scatters eight random characters into it, and decryption removes those characters before
 * decoding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace com.evmetra.mongopro.Util
{
    /// <summary>
    /// Encodes and decodes utilities.
    /// </summary>
    public class SecurityUtil
    {
        private static string _key = "YOUR_DES_KEY";
        private static string _iv = "YOUR_DES_IV";

        /// <summary>
        /// SHA1 encryption.
        /// </summary>
        /// <param name="originalData">The original data.</param>
        /// <returns>string.</returns>
        public static string SHA1Encrypt(string originalData)
        {
            // Null and empty input both throw.
            if (string.IsNullOrEmpty(originalData))
                throw new ArgumentNullException("originalData");
            string result = string.Empty;
            try
            {
                SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();
                string firstCrypto = BitConverter.ToString(provider.ComputeHash(Encoding.UTF8.GetBytes(originalData))).Replace("-", string.Empty).ToLower();
                // Takes the first three characters, or the whole input when it is shorter: "ab"
                // gives "ab" and "secret" gives "sec". This head is prefixed to the 40-character
                // lower-case hex of the first hash, and the result is hashed again.
                string head = originalData.Length < 3 ? originalData : originalData.Substring(0, 3);
                string mixPassword = head + firstCrypto;
                result = BitConverter.ToString(provider.ComputeHash(Encoding.UTF8.GetBytes(mixPassword))).Replace("-", string.Empty).ToLower();
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// DES encrypted.
        /// </summary>
        /// <param name="encryptStr">Original string.</param>
        /// <returns>System.String.</returns>
        public static string DESEncrypt(string encryptStr)
        {
            // Appending eight characters before taking the first eight pads a key or IV shorter
            // than eight characters, instead of letting Substring throw. DES needs exactly 8 key
            // bytes, so only single-byte UTF-8 characters fit.
            string keyValue = _key + "12345678";
            string ivValue = _iv + "12345678";
            keyValue = keyValue.Substring(0, 8);
            ivValue = ivValue.Substring(0, 8);

            SymmetricAlgorithm symmetricAlgorithm = new DESCryptoServiceProvider();
            symmetricAlgorithm.Key = Encoding.UTF8.GetBytes(keyValue);
            symmetricAlgorithm.IV = Encoding.UTF8.GetBytes(ivValue);
            ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor();

            MemoryStream memoryStream;
            CryptoStream cryptoStream;

            byte[] bInput = Encoding.UTF8.GetBytes(encryptStr);

            memoryStream = new MemoryStream();
            cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
            cryptoStream.Write(bInput, 0, bInput.Length);
            cryptoStream.FlushFinalBlock();
            cryptoStream.Close();

            string encryptedString = Convert.ToBase64String(memoryStream.ToArray());

            Random random = new Random();

            // After step i the inserted character sits at index 2i+1. The result therefore has a
            // random character, one of 36 starting at 'A', at each of indices 1, 3, 5 ... 15.
            for (int i = 0; i < 8; i++)
            {
                int r = random.Next(36);
                char prefix = Convert.ToChar(r + 65);
                encryptedString = encryptedString.Substring(0, 2 * i + 1) + prefix.ToString() + encryptedString.Substring(2 * i + 1);
            }
            return encryptedString;
        }

        /// <summary>
        /// DES decrypt.
        /// </summary>
        /// <param name="encryptedValue">The encrypted string.</param>
        /// <returns>string.</returns>
        public static string DESDecrypt(string encryptedValue)
        {
            string encryptedString = encryptedValue;
            // On its last pass the removal loop reads Substring(9) from a string already shortened
            // by seven characters, which needs 16 or more to begin with.
            if (encryptedString.Length < 16)
            {
                return string.Empty;
            }
            // Removing index i+1 on pass i undoes the insertions. Each earlier removal shifts the
            // next inserted character one place left, so original indices 1, 3 ... 15 go in turn.
            for (int i = 0; i < 8; i++)
            {
                encryptedString = encryptedString.Substring(0, i + 1) + encryptedString.Substring(i + 2);
            }
            encryptedValue = encryptedString;


            string keyValue = _key + "12345678";
            string ivValue = _iv + "12345678";
            keyValue = keyValue.Substring(0, 8);
            ivValue = ivValue.Substring(0, 8);

            // Invalid Base64, a bad block length or bad padding all reach the catch and return an
            // empty string.
            try
            {
                SymmetricAlgorithm symmetricAlgorithm = new DESCryptoServiceProvider();
                symmetricAlgorithm.Key = Encoding.UTF8.GetBytes(keyValue);
                symmetricAlgorithm.IV = Encoding.UTF8.GetBytes(ivValue);
                ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateDecryptor();

                CryptoStream cryptoStream;
                MemoryStream memoryStream;

                byte[] base64Input = Convert.FromBase64String(encryptedValue);

                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
                cryptoStream.Write(base64Input, 0, base64Input.Length);
                cryptoStream.FlushFinalBlock();
                cryptoStream.Close();

                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
