/*
 * Encrypts and decrypts a configuration file on disk with DPAPI (ProtectedData), using the current
 * user scope and a fixed extra entropy array. ProtectFile reads a file and writes the protected
 * bytes beside it, under the same name with .dat appended. UnProtectFile takes such a .dat file
 * and overwrites it with the decrypted bytes, so the plaintext keeps the .dat name. Both read
 * through ReadFile, which sizes its buffer from the stream length via ReadFully, and write through
 * WriteFile, which recreates the target; each step logs a failure and rethrows it.
 */
namespace dradaria.agent.framework.Configuration
{
    using System;
    using System.Security.Cryptography;
    using System.IO;
    using dradaria.agent.framework;
    using log4net;

    /// <summary>
    /// ProtectXMLConfigFile class implements encryption and decryption of XML configuration file.
    /// </summary>
    internal class ProtectXMLConfigFile
    {
        #region Definitions

        /// <summary>
        /// Unprotect succeeds only with the same entropy that Protect used, so changing this array
        /// leaves existing .dat files impossible to decrypt.
        /// </summary>
        private static byte[] s_aditionalEntropy = { 1, 2, 3, 4, 5 };

        /// <summary>
        /// Compared with plain string Equals, so the check is case-sensitive.
        /// </summary>
        private static string extension = ".dat";

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ProtectXMLConfigFile)),null,null);

        #endregion
        #region Methods

        /// <summary>
        /// Decrypt configuration file
        /// </summary>
        /// <param name="filepath">Folder of the encrypted configuration file</param>
        /// <param name="filename">Name of the encrypted configuration file</param>
        public static void UnProtectFile(string filepath,string filename)
        {
            // Joined by plain concatenation, so filepath must end with a separator, as in
            // "C:\cfg\" + "agent.xml.dat".
            string fullFilePath = filepath + filename;
            string fileExt = Path.GetExtension(fullFilePath);
            // Path.GetExtension includes the dot, and the comparison is case-sensitive, so ".DAT"
            // is rejected.
            if (fileExt.Equals(extension) == false)
            {
                throw new FileLoadException("Invalid extension(expecting *.dat):" + fileExt);
            }
            if (File.Exists(fullFilePath) == false)
            {
                throw new FileNotFoundException(fullFilePath);
            }
            try
            {
                byte[] encBytes = ReadFile(fullFilePath);
                byte[] unencBytes = Unprotect(encBytes);
                // Writes back to the same .dat path, replacing the encrypted content with
                // plaintext.
                WriteFile(fullFilePath, unencBytes);
            }
            catch (Exception ex)
            {
                Logger.Error("ProtectXMLConfigFile:UnProtectFile: Data was not unencrypted. An error occurred.", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Encrypt configuration file
        /// </summary>
        /// <param name="filepath">Folder of the configuration file</param>
        /// <param name="filename">Name of the configuration file</param>
        public static void ProtectFile(string filepath, string filename)
        {
            string fullFilePath = filepath + filename;
            if (File.Exists(fullFilePath) == false)
            {
                throw new FileNotFoundException(fullFilePath);
            }
            try
            {
                byte[] currentBytes = ReadFile(fullFilePath);
                byte[] encBytes = Protect(currentBytes);
                // Appends .dat, so "agent.xml" becomes "agent.xml.dat" and the original file is
                // left as it was.
                WriteFile(fullFilePath + extension, encBytes);
            }
            catch (Exception ex)
            {
                Logger.Error("ProtectXMLConfigFile:ProtectFile: Data was not encrypted. An error occurred.", ex);
                throw ex;
            }
        }

        private static byte[] ReadFile(string filenameWithPath)
        {
            FileStream fs = null;
            try
            {
                fs = File.OpenRead(filenameWithPath);
                // The file's current length seeds the buffer, so a file whose length is reported
                // exactly is read with no resizing.
                byte[] readBytes = ReadFully(fs, fs.Length);
                return readBytes;
            }
            catch (Exception ex)
            {
                Logger.Error("ProtectXMLConfigFile:ReadFile: an error occurred.", ex);
                throw ex;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        private static void WriteFile(string filenameWithPath, byte[] originalBytes)
        {
            FileStream fs = null;
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("ProtectXMLConfigFile:WriteFile:" + filenameWithPath);
                }
                // File.Create truncates an existing file, so the old contents are replaced rather
                // than appended to.
                fs = File.Create(filenameWithPath);
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(originalBytes);
                bw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("ProtectXMLConfigFile:WriteFile: an error occurred.", ex);
                throw ex;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        private static byte[] Protect(byte[] data)
        {
            try
            {
                // Encrypt the data using DataProtectionScope.CurrentUsesr. The result can be decrypted only by the same current user.
                return ProtectedData.Protect(data, s_aditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Logger.Error("ProtectXMLConfigFile:Protect:Data was not encrypted. An error occurred.", e);
                throw e;
            }
        }

        private static byte[] Unprotect(byte[] data)
        {
            try
            {
                // Decrypt the data using DataProtectionScope.CurrentUser.
                return ProtectedData.Unprotect(data, s_aditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Logger.Error("ProtectXMLConfigFile:Unprotect:Data was not unencrypted. An error occurred.", e);
                throw e;
            }
        }

        private static byte[] ReadFully(Stream stream, long initialLength)
        {
            try
            {
                // If we've been passed an unhelpful initial length, just
                // use 32K.
                if (initialLength < 1)
                {
                    initialLength = 32768;
                }

                byte[] buffer = new byte[initialLength];
                int read = 0;

                int chunk;
                // Each Read continues at offset read. Example: an initial length of 0 on a
                // 40000-byte stream fills 32768 bytes, finds one more byte, doubles the buffer to
                // 65536, reads the rest, and shrinks the result to 40000.
                while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
                {
                    read += chunk;

                    // If we've reached the end of our buffer, check to see if there's
                    // any more information
                    if (read == buffer.Length)
                    {
                        int nextByte = stream.ReadByte();

                        // End of stream? If so, we're done
                        if (nextByte == -1)
                        {
                            // An exact fit returns the buffer itself without the final copy.
                            return buffer;
                        }

                        // Nope. Resize the buffer, put in the byte we've just
                        // read, and continue
                        byte[] newBuffer = new byte[buffer.Length * 2];
                        Array.Copy(buffer, newBuffer, buffer.Length);
                        newBuffer[read] = (byte)nextByte;
                        buffer = newBuffer;
                        read++;
                    }
                }
                // Buffer is now too big. Shrink it.
                byte[] ret = new byte[read];
                Array.Copy(buffer, ret, read);
                return ret;
            }
            catch (Exception e)
            {
                Logger.Error("ProtectXMLConfigFile:ReadFully:Error when reading file", e);
                throw e;
            }
        }
        #endregion
    }
}
