/*
 * Computes SHA-1 digests of strings and files as BitConverter hex text. String digests keep the
 * dashes, while file checksums drop them unless showDashes is true; the two one-argument file
 * methods do the same thing. FileDownloader.CompareFile relies on the dashless form and on a null
 * result for an unreadable file.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace dradaria.agent.framework.util
{
    public class SHA1Helper
    {
        public static string encodeString(string original_string)
        {
            byte[] bytes;
            byte[] new_bytes;
            string encoded_original_string;
            SHA1 sha1 = new SHA1CryptoServiceProvider();

            // As in MD5Helper, the bytes that get hashed depend on the platform's default
            // encoding.
            bytes = System.Text.Encoding.Default.GetBytes(original_string);
            new_bytes = sha1.ComputeHash(bytes);
            encoded_original_string = BitConverter.ToString(new_bytes);

            return encoded_original_string;
        }

        public static string ComputeFileChecksum(string fileName)
        {
            return ComputeFileChecksum(fileName, false);
        }

        public static string encodeFile(string fileName)
        {
            return ComputeFileChecksum(fileName, false);
        }

        public static string ComputeFileChecksum(string fileName, bool showDashes)
        {
            String encoded_original_file = null;

            try
            {
                using (FileStream fs = File.OpenRead(fileName))
                {
                    SHA1 sha1 = new SHA1CryptoServiceProvider();
                    encoded_original_file = BitConverter.ToString(sha1.ComputeHash(fs));
                }
            }
            catch (Exception)
            {
                // Errors are swallowed here and show up only as a null return.
                encoded_original_file = null;
            }

            if (!showDashes && encoded_original_file != null)
            {
                // Example: "0A-1B-2C" becomes "0A1B2C"; a null result is passed through unchanged.
                encoded_original_file = encoded_original_file.Replace("-", "");
            }

            return encoded_original_file;
        }
    }
}
