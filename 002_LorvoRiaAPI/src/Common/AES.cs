/*
 * Encrypts and decrypts the text passed between the passport and its applications with AES. The
 * key is the MD5 hex string of an application key. Encrypt puts a fresh random IV in front of the
 * ciphertext and Base64-encodes both, and Decrypt splits that same layout apart, so the two
 * methods must stay in step.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace LorvoRia.API.Common
{
    /// <summary>
    /// 通行证与应用之间传递参数的AES加解密
    /// </summary>
    public class AES
    {
        /// <summary>
        /// 由应用KEY生成AES密钥
        /// </summary>
        /// <param name="appkey"></param>
        /// <returns></returns>
        public static string GetMD5Key(string appkey)
        {
            // The 32-character lowercase hex digest becomes 32 UTF-8 bytes, which makes a 256-bit
            // key when Encrypt or Decrypt uses it.
            return Utils.MD5(appkey);
        }

        /// <summary>
        /// 加密, 返回Base64(IV + 密文)
        /// </summary>
        /// <param name="text"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Encrypt(string text, string key)
        {
            using (Aes aes = Aes.Create())
            {
                // The key string must encode to 16, 24 or 32 bytes, or setting Key throws. Mode
                // and padding are the Aes defaults, CBC with PKCS7.
                aes.Key = Encoding.UTF8.GetBytes(key);
                // A new IV on every call means the same text encrypts differently each time. The
                // IV is carried at the front of the result.
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    byte[] result = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(result, 0);
                    cipher.CopyTo(result, aes.IV.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="text">Base64(IV + 密文)</param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Decrypt(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                // BlockSize is 128 bits, so the first 16 bytes are the IV and the rest is
                // ciphertext. Input shorter than 16 bytes makes Array.Copy throw.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }
    }
}
