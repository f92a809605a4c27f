/*
 * Reversibly encrypts strings with TripleDES and decrypts them again; CreateMappedDrive calls
 * Decrypt on its Password argument. Both directions build the cipher from the same KEY through
 * CreateDES, so ciphertext round-trips only while KEY stays the same.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace PolicyExecutor
{
    public class EncryptUtil
    {
        private static TripleDES CreateDES(string Key)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            TripleDES des = new TripleDESCryptoServiceProvider();
            // MD5 yields a 16-byte hash of the key's UTF-16 bytes, a valid two-key TripleDES key
            // length. The IV is BlockSize/8 = 8 bytes, and it is created identically for both
            // directions.
            des.Key = md5.ComputeHash(Encoding.Unicode.GetBytes(Key));
            des.IV = new byte[des.BlockSize / 8];
            return des;
        }
        private static string KEY = "<encryption-key>";

        public static string Encrypt(string Message)
        {
            // Get the MD5 of the key, and use that as our DES key
            TripleDES des = CreateDES(KEY);

            ICryptoTransform desdecrypt = des.CreateEncryptor();

            Byte[] byteMessage = Encoding.Unicode.GetBytes(Message);

            return Convert.ToBase64String(desdecrypt.TransformFinalBlock(byteMessage, 0, byteMessage.Length));
        }

        public static string Decrypt(string strCypherText)
        {
            // Null or empty input returns an empty string before Convert.FromBase64String is
            // reached; malformed Base64 still throws FormatException.
            if (String.IsNullOrEmpty(strCypherText)) { return String.Empty; }

            Byte[] inputByteArray = Convert.FromBase64String(strCypherText);
            TripleDES des = CreateDES(KEY);
            ICryptoTransform desdecrypt = des.CreateDecryptor();

            Byte[] Results = desdecrypt.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);

            return Encoding.Unicode.GetString(Results);

        }
    }
}
