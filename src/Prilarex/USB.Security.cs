// USB's string encryption (DES keyed by a given key); the VendorServer stand-in links this file to read the posts.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Prilarex
{
    public partial class USB
    {
        /// <summary>
        /// Strings round-trip through EncryptString and DecryptString only with the same key. Both
        /// return "" on any exception, so a "" from DecryptString can mean either failure or an
        /// empty plaintext.
        /// </summary>
        public static class _Security
        {
            /// <summary>
            /// The one-argument overloads use this key.
            /// </summary>
            public static string key = "YOUR_USB_KEY";
            private static string tempIV = "1b46123aaed34e869af8";

            public static string EncryptString(string text)
            {
                return EncryptString(text, key);
            }

            public static string EncryptString(string text, string key)
            {
                try
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    data = Des(key).CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                    // '+' and '/' in the base64 output become runs of six '$' or six '@', e.g.
                    // "ab+c/" becomes "ab$$$$$$c@@@@@@"; DecryptString reverses this before
                    // decoding.
                    return Convert.ToBase64String(data).Replace("+", "$$$$$$").Replace("/", "@@@@@@");
                }
                catch (Exception)
                {
                    return "";
                }
            }

            public static string DecryptString(string text)
            {
                return DecryptString(text, key);
            }

            public static string DecryptString(string text, string key)
            {
                try
                {
                    byte[] data = Convert.FromBase64String(text.Replace("$$$$$$", "+").Replace("@@@@@@", "/"));
                    return Encoding.UTF8.GetString(Des(key).CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
                }
                catch (Exception)
                {
                    return "";
                }
            }

            private static DES Des(string key)
            {
                DES des = DES.Create();
                // DES needs an eight-byte key, so the key is padded with spaces or cut, e.g. "abc"
                // becomes "abc" plus five spaces and "abcdefghij" becomes "abcdefgh".
                des.Key = Encoding.ASCII.GetBytes(key.PadRight(8).Substring(0, 8));
                // The IV is fixed to the first eight characters of tempIV, so equal text and key
                // always give the same output.
                des.IV = Encoding.ASCII.GetBytes(tempIV.Substring(0, 8));
                return des;
            }
        }
    }
}
