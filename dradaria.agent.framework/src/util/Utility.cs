using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using Ionic.Zip;
using dradaria.agent.framework.exception;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Folders of the agent and small helpers shared by the modules. The agent runs from its bin
    /// folder; ApplianceBaseDirectory is the folder above it, which holds config, log, Temp,
    /// Repository, NAShare, Cache and PatchManagement.
    /// </summary>
    public static class Utility
    {
        private const string AGENT_INSTALLER_NAME = "AgentSetup.exe";
        private const string GENERIC_FILES_META_FILE = "GenericFiles.xml";
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #region Folders

        /// <summary>
        /// The agent's install folder: the parent of the bin folder.
        /// </summary>
        public static string ApplianceBaseDirectory
        {
            get
            {
                DirectoryInfo bin = new DirectoryInfo(GetBinFolder());
                return bin.Parent != null ? bin.Parent.FullName : bin.FullName;
            }
        }

        /// <summary>
        /// The folder the agent runs from.
        /// </summary>
        public static string GetBinFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string GetConfigFolder()
        {
            return GetApplianceFolder("config");
        }

        public static string GetTempFolder()
        {
            return GetApplianceFolder("Temp");
        }

        /// <summary>
        /// Files downloaded from SIS that the agent keeps and serves to other agents.
        /// </summary>
        public static string GetRepositoryFolder()
        {
            return GetApplianceFolder("Repository");
        }

        /// <summary>
        /// The folder shared with the agents the probe installs (NAShare).
        /// </summary>
        public static string GetProbeShareFolder()
        {
            return GetApplianceFolder("NAShare");
        }

        public static string GetCacheFolder()
        {
            return GetApplianceFolder("Cache");
        }

        public static string GetPatchManagementFolder()
        {
            return GetApplianceFolder("PatchManagement");
        }

        /// <summary>
        /// Returns the named folder under ApplianceBaseDirectory, creating it when missing.
        /// </summary>
        private static string GetApplianceFolder(string name)
        {
            string folder = Path.Combine(ApplianceBaseDirectory, name);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        /// <summary>
        /// File name of the agent installer in the agent cache and in the probe share.
        /// </summary>
        public static string GetAgentInstallerName()
        {
            return AGENT_INSTALLER_NAME;
        }

        /// <summary>
        /// Where the agent cache keeps the installer of the given version:
        /// Repository\nagent\version\installer.
        /// </summary>
        public static string GetCachedAgentInstallerPath(string version)
        {
            return Path.Combine(Path.Combine(Path.Combine(GetRepositoryFolder(), "nagent"), version), AGENT_INSTALLER_NAME);
        }

        /// <summary>
        /// Deletes the local copy of the SIS generic files catalog (in Temp, where downloads are
        /// kept), so that it is downloaded again. Returns its path.
        /// </summary>
        public static string DeleteSISGenericFilesMetaFile()
        {
            string metaFile = Path.Combine(GetTempFolder(), GENERIC_FILES_META_FILE);
            File.Delete(metaFile);
            return metaFile;
        }

        /// <summary>
        /// Creates the folder a file is to be written to.
        /// </summary>
        public static void CreateDirectoriesAsNeeded(string fileName)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Full form of a path, so that two spellings of one file compare equal.
        /// </summary>
        public static string SanitizePath(string path)
        {
            return Path.GetFullPath(path.Trim());
        }

        /// <summary>
        /// Location of the assembly that defines the type.
        /// </summary>
        public static string GetDllPath(Type type)
        {
            return type.Assembly.Location;
        }

        /// <summary>
        /// Version of the agent framework.
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Zips the config folder and the log folder into Temp and returns the zip file's path.
        /// The name carries the appliance ID, the server address and the time.
        /// </summary>
        public static string ArchiveAllLogAndConfigfiles(int applianceID, string serverURL)
        {
            StringBuilder server = new StringBuilder();
            foreach (char c in serverURL ?? string.Empty)
            {
                server.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_');
            }
            string zipName = string.Format(CultureInfo.InvariantCulture, "AgentLogs_{0}_{1}_{2}.zip",
                applianceID, server, DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            string zipPath = Path.Combine(GetTempFolder(), zipName);

            using (ZipFile zip = new ZipFile())
            {
                zip.AddDirectory(GetConfigFolder(), "config");
                string logFolder = Path.Combine(ApplianceBaseDirectory, "log");
                if (Directory.Exists(logFolder))
                {
                    zip.AddDirectory(logFolder, "log");
                }
                zip.Save(zipPath);
            }
            return zipPath;
        }

        #endregion

        #region Time

        /// <summary>
        /// Local time now, as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static string GetCurrentTimeString()
        {
            return DateTime.Now.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a WMI date (yyyyMMddHHmmss.ffffff+UUU) into yyyy-MM-dd HH:mm:ss; any other text is
        /// returned as it is.
        /// </summary>
        public static string FormatTimeString(string wmiTime)
        {
            if (wmiTime == null)
            {
                return null;
            }
            string trimmed = wmiTime.Trim();
            DateTime time;
            if (trimmed.Length >= 14
                && DateTime.TryParseExact(trimmed.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                return time.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
            }
            return wmiTime;
        }

        /// <summary>
        /// Name of the local time zone, sent with the registration.
        /// </summary>
        public static string GetTimeZoneString()
        {
            return TimeZoneInfo.Local.StandardName;
        }

        /// <summary>
        /// Local time of a Unix time (seconds since 1970-01-01 UTC).
        /// </summary>
        public static DateTime UnixTimeToDateTime(int unixTime)
        {
            return UnixEpoch.AddSeconds(unixTime).ToLocalTime();
        }

        #endregion

        #region Text

        /// <summary>
        /// The value with the given number of decimals, '.' as decimal point.
        /// </summary>
        public static string GetFormattedFloat(float value, int decimals)
        {
            return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decodes base64 text holding UTF-8; null stays null.
        /// </summary>
        public static string Base64DecodeUTF8(string base64)
        {
            if (base64 == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// The task parameter under key, as text.
        /// </summary>
        /// <exception cref="MissingParameterException">the parameter is absent or null</exception>
        public static string ExtractParameter(Hashtable properties, string key)
        {
            if (properties == null || !properties.Contains(key) || properties[key] == null)
            {
                throw new MissingParameterException("Missing parameter: " + key);
            }
            return properties[key].ToString();
        }

        /// <summary>
        /// Joins a URL and a path part with a single '/'.
        /// </summary>
        public static string URLPathCombine(string url, string path)
        {
            return url.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        #endregion

        #region Machine

        public static bool Is64BitWindows()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True on Windows Vista / Server 2008 and later.
        /// </summary>
        public static bool IsVistaAndAbove()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
        }

        /// <summary>
        /// True when the host name or address names this machine.
        /// </summary>
        public static bool IsLocalHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return true;
            }
            string name = host.Trim();
            if (name == "." || string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress address;
            if (!IPAddress.TryParse(name, out address))
            {
                return false;
            }
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.Equals(address))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Free bytes for the current user on the system drive.
        /// </summary>
        public static long GetSystemDriveAvailableDiskSpace_Bytes()
        {
            string systemDirectory = Environment.SystemDirectory;
            string root = Path.GetPathRoot(string.IsNullOrEmpty(systemDirectory) ? ApplianceBaseDirectory : systemDirectory);
            return new DriveInfo(root).AvailableFreeSpace;
        }

        #endregion
    }
}
