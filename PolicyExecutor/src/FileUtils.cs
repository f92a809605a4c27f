/*
 * Provides static helpers for the temp-folder paths used for logs and application data, and for
 * writing and reading whole text files. LogPath uses a stored value when one was set and otherwise
 * falls back to a dated folder under the temp path.
 */
using System;
using System.IO;
using System.Xml.XPath;
using System.Reflection;

namespace PolicyExecutor
{
    public class FileUtils
    {

        static string strLogPath;


        /// <summary>
        /// Path to log files
        /// </summary>
        public static string LogPath
        {
            get
            {
                // The fallback is rebuilt on every read, so it follows the current day; the format
                // gives the month without padding and the day as two digits.
                if (String.IsNullOrEmpty(strLogPath))
                    return System.IO.Path.GetTempPath() + "TorleLix\\AutomationManager\\logs\\" + DateTime.Now.ToString("yyyy-M-dd");
                else
                    return strLogPath;
            }
            set { strLogPath = value; }
        }

        public static void WriteCmdArgs(string strConfigData, string strLogDir, string strHelp)
        {           
        }
        /// <summary>
        /// Expects the entry assembly to carry an AssemblyCompanyAttribute; with none, attrs[0]
        /// throws. The company name has " Inc." removed before it is joined to the temp path.
        /// </summary>
        public static string GetUserAppDataPath()
        {
            string strAppPath = String.Empty;
            Assembly asm = Assembly.GetEntryAssembly();
            Type attType = typeof(AssemblyCompanyAttribute);
            Object[] attrs = asm.GetCustomAttributes(attType, inherit: false);
            AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)attrs[0];

            strAppPath = Path.GetTempPath();
            strAppPath += company.Company.Replace(" Inc.", "");
            strAppPath += "\\" + "AutomationManager";

            return strAppPath;
        }

        public static string WriteFile(string Path, string FileName, string FileContent)
        {
            try
            {
                // Creating a missing directory first lets WriteAllText succeed for a new folder.
                if (!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }

                File.WriteAllText(Path +"\\"+ FileName, FileContent);
            }
            catch (IOException ex)
            {
                throw ex;
            }


            // Returns the same backslash-joined path that was written, so callers can locate the
            // file.
            return Path + "\\" + FileName;
        }

        public static string ReadFile(string FilePath)
        {
            try
            {
                return File.ReadAllText(FilePath);
            }
            catch (IOException ex)
            {
                throw ex;
            }

        }


    }
}
