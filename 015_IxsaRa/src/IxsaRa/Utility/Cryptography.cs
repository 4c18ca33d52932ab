/*
 * Encrypts and decrypts strings with Triple DES in ECB mode with PKCS7 padding, and passes
 * ciphertext around as Base64 text. Both methods derive the cipher key the same way, from the MD5
 * digest of the hash field. Text encrypted by one instance therefore decrypts in another only
 * while both hold the same hash value.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IxsaRa.Utility
{
    public class Cryptography
    {
        /// <summary>
        /// Key material. Only its MD5 digest is used as the key, and it is public, so callers can
        /// set it before calling Encrypt or Decrypt.
        /// </summary>
        public string hash = "<encryption-key>";

        public string Encrypt(string input)
        {
            var data = Encoding.UTF8.GetBytes(input);
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                // MD5 always yields 16 bytes, a length TripleDES accepts as a key. Any change to
                // hash changes the key, so earlier ciphertext no longer decrypts.
                byte[] key = md5.ComputeHash(Encoding.UTF8.GetBytes(hash));
                using(TripleDESCryptoServiceProvider tripDES = new TripleDESCryptoServiceProvider() { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                {
                    var trans = tripDES.CreateEncryptor();
                    var results = trans.TransformFinalBlock(data, 0, data.Length);
                    return Convert.ToBase64String(results, 0, results.Length);
                }
            }
        }

        public string Decrypt(string input)
        {
            // Throws FormatException when input is not valid Base64. Data made with another key or
            // damaged data may throw CryptographicException in TransformFinalBlock.
            var data = Convert.FromBase64String(input);
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                byte[] key = md5.ComputeHash(Encoding.UTF8.GetBytes(hash));
                using (TripleDESCryptoServiceProvider tripDES = new TripleDESCryptoServiceProvider() { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                {
                    var trans = tripDES.CreateDecryptor();
                    var results = trans.TransformFinalBlock(data, 0, data.Length);
                    return Encoding.UTF8.GetString(results);
                }
            }
        }
    }
}
