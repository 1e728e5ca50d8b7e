/*
 * Encrypts and decrypts text with one shared DES provider and turns the ciphertext into a Base64
 * string in which '+' and '/' are swapped for runs of six '$' and six '@'. Both directions set Key
 * and IV on the static provider before building a transform. The key is derived from the key field
 * and the IV from tempIV, so a string decrypts only with the same values. Any exception, such as
 * bad Base64 or a wrong key, yields an empty string rather than an error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace API.Utility
{
    public class _Security
    {
        /// <summary>
        /// Shared by every call; each call overwrites its Key and IV before creating its encryptor
        /// or decryptor.
        /// </summary>
        public static SymmetricAlgorithm objCrptoService = new DESCryptoServiceProvider();
        /// <summary>
        /// Cut or padded to the provider's IV length on the first call and stored back, so later
        /// calls reuse the adjusted value.
        /// </summary>
        private static String tempIV = "1b46123aaed34e869af8";

        public static string key = "YOUR_ENCRYPTION_KEY";
        //========================Message Encription=============
        public static string EncryptString(string sourceText)
        {
            try
            {

                byte[] objEncryptionKey;
                MemoryStream objMemStrmEncryptedData = new MemoryStream();
                CryptoStream objCryptoStream;//Defines the Stream that is used for encryption
                objEncryptionKey = GetLegalsecretKey(key); //Assigns the secret key
                objCrptoService.Key = objEncryptionKey;
                objCrptoService.IV = GetLegalIV();

                //This mehtod Defines a stream that links data streams to cryptographic transformations
                objCryptoStream = new CryptoStream(objMemStrmEncryptedData, objCrptoService.CreateEncryptor(), CryptoStreamMode.Write);
                StreamWriter objSwEncryptedData = new StreamWriter(objCryptoStream);
                // WriteLine appends a line break, so DecryptString returns the original text
                // followed by that line break.
                objSwEncryptedData.WriteLine(sourceText);
                // Closing the writer flushes the final padded block into the memory stream before
                // ToArray reads it.
                objSwEncryptedData.Close();
                objCryptoStream.Close();

                byte[] modMsg = objMemStrmEncryptedData.ToArray();
                objMemStrmEncryptedData.Close();

                //Converting the byte array to string using the base 64 encoding

                var base64 = Convert.ToBase64String(modMsg);
                // For example "ab+/" becomes "ab$$$$$$@@@@@@"; Base64 never contains '$' or '@',
                // so DecryptString can reverse the swap.
                base64 = base64.Replace("+", "$$$$$$");
                base64 = base64.Replace("/", "@@@@@@");
                return base64;

            }
            catch (Exception)
            {
                return "";
            }
        }
        //========================Message Decription=============
        public static string DecryptString(string encriptedText)
        {
            try
            {

                // Undoes the swaps made in EncryptString; these must run before FromBase64String,
                // which rejects '$' and '@'.
                encriptedText = encriptedText.Replace("$$$$$$", "+");
                encriptedText = encriptedText.Replace("@@@@@@", "/");

                //convert incoming string back into array of bytes for decrypting
                var encrData = Convert.FromBase64String(encriptedText);

                MemoryStream objMemStrmEncryptedData = new MemoryStream(encrData);
                byte[] objEncryptionKey;

                objEncryptionKey = GetLegalsecretKey(key);//Assigns the secret key
                objCrptoService.Key = objEncryptionKey;
                objCrptoService.IV = GetLegalIV();

                //This mehtod Defines a stream that links data streams to cryptographic transformations
                CryptoStream objCryptoStream = new CryptoStream(objMemStrmEncryptedData, objCrptoService.CreateDecryptor(), CryptoStreamMode.Read);

                var returnStream = new MemoryStream();

                // Padding is checked as the last block is read, so a wrong key or IV usually
                // throws here and the method returns "".
                objCryptoStream.CopyTo(returnStream);

                // Rewinds to the start so the reader sees the copied plaintext rather than the end
                // of the stream.
                returnStream.Position = 0;
                StreamReader reader = new StreamReader(returnStream);
                string text = reader.ReadToEnd();

                reader.Close();
                objCryptoStream.Close();
                objMemStrmEncryptedData.Close();

                return text;
            }
            catch (Exception)
            {
                return "";
            }
        }
        private static byte[] GetLegalsecretKey(String secretKey)
        {
            string sttrLegalKey = secretKey;
            // Generates a throwaway key only to learn the required length, 8 bytes for DES; the
            // caller replaces it with the derived key.
            objCrptoService.GenerateKey();
            byte[] bytLegalKey = objCrptoService.Key;
            int keyLength = bytLegalKey.Length;

            // With an 8-byte key, a 12-character secret keeps its first 8 characters and a
            // 5-character one gets 3 trailing spaces; ASCII then turns each character into one
            // byte.
            if (sttrLegalKey.Length > keyLength)
                sttrLegalKey = sttrLegalKey.Substring(0, keyLength);
            else if (sttrLegalKey.Length < keyLength)
                sttrLegalKey = sttrLegalKey.PadRight(keyLength, ' ');

            return ASCIIEncoding.ASCII.GetBytes(sttrLegalKey);
        }

        private static byte[] GetLegalIV()
        {
            objCrptoService.GenerateIV();
            byte[] bytLegalIV = objCrptoService.IV;
            int IVLength = bytLegalIV.Length;
            // Same sizing rule as the key: padded with spaces when short, otherwise truncated to
            // the IV length.
            if (tempIV.Length < IVLength)
                tempIV = tempIV.PadRight(IVLength, ' ');
            else
                tempIV = tempIV.Substring(0, IVLength);

            return ASCIIEncoding.ASCII.GetBytes(tempIV);
        }
    }
}
