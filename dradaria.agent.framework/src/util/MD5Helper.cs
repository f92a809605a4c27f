/*
 * Computes MD5 digests of a string or of a file's contents and returns them as BitConverter hex
 * text: uppercase byte pairs joined by dashes, such as "0A-1B-...".
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace dradaria.agent.framework.util
{
    public class MD5Helper
    {
        public static string encodeString(string original_string)
        {
            byte[] bytes;
            byte[] new_bytes;
            string encoded_original_string;
            MD5 md5 = new MD5CryptoServiceProvider();

            // Encoding.Default is the platform's default encoding, so a string with non-ASCII
            // characters can hash differently on machines whose defaults differ.
            bytes = System.Text.Encoding.Default.GetBytes(original_string);
            new_bytes = md5.ComputeHash(bytes);
            encoded_original_string = BitConverter.ToString(new_bytes);

            return encoded_original_string;
        }

        public static string encodeFile(string fileName)
        {
            String encoded_original_file = null;
            try
            {
                using (FileStream fs = File.OpenRead(fileName))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    encoded_original_file = BitConverter.ToString(md5.ComputeHash(fs));
                }
            }
            catch (Exception)
            {
                // Any failure while opening or reading the file yields null instead of an
                // exception.
                encoded_original_file = null;
            }

            return encoded_original_file;
        }
    }
}
