/*
 * Implements UCenter's authcode scheme. Encode builds a payload of a ten-digit expiry, a
 * 16-character MD5 check of the text plus kb, and the text itself. It encrypts the payload with
 * RC4 under a key made from the shared key and a 4-character time-based prefix, then returns the
 * prefix followed by Base64 with its padding removed. Decode reverses these steps and accepts the
 * text only if it has not expired and its check matches. Both directions derive the key through
 * CryptKey and RC4, so any change there must be made for both.
 */
using System;
using System.Text;

using LorvoRia.API.Common;

namespace LorvoRia.API
{
    /// <summary>
    /// UCenter 通讯用的 authcode 加解密
    /// </summary>
    public class uc_discuz
    {
        /// <summary>
        /// authcode 加密
        /// </summary>
        /// <param name="source">原文</param>
        /// <param name="key">通讯密钥</param>
        /// <param name="expiry">过期时间(unix秒), 0为不过期</param>
        /// <returns></returns>
        public static string DiscuzAuthcodeEncode(string source, string key, long expiry = 0)
        {
            string k = Utils.MD5(key);
            string kb = Utils.MD5(k.Substring(16, 16));
            // kc changes with the clock, so the same source and key give different ciphertexts;
            // Decode reads it back from the first four characters.
            string kc = Utils.MD5(DateTime.Now.Ticks.ToString()).Substring(28, 4);
            // Payload layout by character: 0–9 is the expiry, 10–25 is the check, and the text
            // starts at 26; Decode's Substring offsets rely on this.
            byte[] data = Encoding.UTF8.GetBytes(expiry.ToString("0000000000") + Utils.MD5(source + kb).Substring(0, 16) + source);
            return kc + Convert.ToBase64String(RC4(data, CryptKey(k, kc))).TrimEnd('=');
        }

        /// <summary>
        /// authcode 解密, 失败或过期返回空字符串
        /// </summary>
        /// <param name="source">密文</param>
        /// <param name="key">通讯密钥</param>
        /// <returns></returns>
        public static string DiscuzAuthcodeDecode(string source, string key)
        {
            try
            {
                string k = Utils.MD5(key);
                string kb = Utils.MD5(k.Substring(16, 16));
                string code = source.Substring(4);
                // Puts back the '=' padding that Encode trimmed; for example, a 22-character code
                // gets 2 added to reach 24.
                code = code.PadRight(code.Length + (4 - code.Length % 4) % 4, '=');
                string result = Encoding.UTF8.GetString(RC4(Convert.FromBase64String(code), CryptKey(k, source.Substring(0, 4))));
                long expiry = long.Parse(result.Substring(0, 10));
                string text = result.Substring(26);
                // A wrong key or damaged input usually fails parsing or Base64 and lands in the
                // empty catch; an expired or mismatched result falls through. Both cases return
                // the empty string.
                if ((expiry == 0 || expiry > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) && result.Substring(10, 16) == Utils.MD5(text + kb).Substring(0, 16))
                {
                    return text;
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        private static byte[] CryptKey(string k, string kc)
        {
            string ka = Utils.MD5(k.Substring(0, 16));
            return Encoding.ASCII.GetBytes(ka + Utils.MD5(ka + kc));
        }

        /// <summary>
        /// Plain RC4 key scheduling followed by a keystream XOR; running it twice with one key
        /// restores the data, so it serves both directions.
        /// </summary>
        private static byte[] RC4(byte[] data, byte[] key)
        {
            byte[] box = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                box[i] = (byte)i;
            }
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + box[i] + key[i % key.Length]) % 256;
                byte tmp = box[i]; box[i] = box[j]; box[j] = tmp;
            }
            byte[] result = new byte[data.Length];
            for (int i = 0, a = 0, j = 0; i < data.Length; i++)
            {
                a = (a + 1) % 256;
                j = (j + box[a]) % 256;
                byte tmp = box[a]; box[a] = box[j]; box[j] = tmp;
                result[i] = (byte)(data[i] ^ box[(box[a] + box[j]) % 256]);
            }
            return result;
        }
    }
}
