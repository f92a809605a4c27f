// Stand-in for the client of the D2D backup engine (the ncCoreBackupClientLib COM library): the
// installed product and update versions, the applied licence and the applied configuration
// (profile) of the engine on this machine. They are kept in a state file that every process
// shares, so what one call writes the next call reads:
//   <folder>/engine.txt, where <folder> is the D2D_ENGINE_STANDIN_DIR environment variable, or
//   D2DBackupEngineStandIn under the temp folder when it is not set.
// One entry per line, "name=value": ProductVersion, UpdateVersion, Installer, License (file names
// separated by '|') and Config.<setting> for every setting of the applied configuration; '\' and
// line breaks in values are written as "\\", "\n" and "\r".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ncCoreBackupClientLib
{
    public class BackupClient
    {
        /// <summary>
        /// Returned by InstallUpdate when the update is already installed.
        /// </summary>
        public const int UPDATE_ALREADY_INSTALLED = -520026876;

        private const string FOLDER_VARIABLE = "D2D_ENGINE_STANDIN_DIR";
        private const string STATE_FILE = "engine.txt";
        private const string PRODUCT_VERSION = "ProductVersion";
        private const string UPDATE_VERSION = "UpdateVersion";
        private const string INSTALLER = "Installer";
        private const string LICENSE = "License";
        private const string CONFIG_PREFIX = "Config.";

        private static readonly object s_lock = new object();
        private static readonly Version NONE = new Version(0, 0, 0, 0);

        /// <summary>
        /// The installed product version; 0.0.0.0 when the product is not installed.
        /// </summary>
        public Version ProductVersion
        {
            get { return ReadVersion(PRODUCT_VERSION); }
        }

        /// <summary>
        /// The installed update version; 0.0.0.0 when no update is installed.
        /// </summary>
        public Version UpdateVersion
        {
            get { return ReadVersion(UPDATE_VERSION); }
        }

        /// <summary>
        /// Names of the licence files applied last; empty when none is applied.
        /// </summary>
        public string[] LicenseFiles
        {
            get
            {
                string value;
                ReadState().TryGetValue(LICENSE, out value);
                return string.IsNullOrEmpty(value) ? new string[0] : value.Split('|');
            }
        }

        /// <summary>
        /// Installs the product from the installer file; an installed product is replaced and its
        /// update removed, its licence and configuration stay.
        /// </summary>
        public void InstallProduct(string installerPath, Version version)
        {
            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException("Installer not found.", installerPath);
            }
            if (version == null || version <= NONE)
            {
                throw new ArgumentException("The installer needs a version above 0.0.0.0.", "version");
            }
            lock (s_lock)
            {
                Dictionary<string, string> state = ReadState();
                state[PRODUCT_VERSION] = version.ToString();
                state[UPDATE_VERSION] = NONE.ToString();
                state[INSTALLER] = Path.GetFileName(installerPath);
                WriteState(state);
            }
        }

        /// <summary>
        /// Installs an update: 0 when it was installed, UPDATE_ALREADY_INSTALLED when the same or a
        /// newer update is in place.
        /// </summary>
        public int InstallUpdate(string updatePath, Version version)
        {
            if (!File.Exists(updatePath))
            {
                throw new FileNotFoundException("Update not found.", updatePath);
            }
            lock (s_lock)
            {
                Dictionary<string, string> state = ReadState();
                RequireInstalled(state);
                if (version <= ParseVersion(state, UPDATE_VERSION))
                {
                    return UPDATE_ALREADY_INSTALLED;
                }
                state[UPDATE_VERSION] = version.ToString();
                WriteState(state);
                return 0;
            }
        }

        /// <summary>
        /// Removes the product with its update, licence and configuration.
        /// </summary>
        public void Uninstall()
        {
            lock (s_lock)
            {
                WriteState(new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// Applies the licence files found in the folder.
        /// </summary>
        public void ApplyLicense(string licenseFolder)
        {
            string[] files = Directory.GetFiles(licenseFolder);
            if (files.Length == 0)
            {
                throw new FileNotFoundException("No licence file in " + licenseFolder);
            }
            List<string> names = new List<string>();
            foreach (string file in files)
            {
                names.Add(Path.GetFileName(file));
            }
            names.Sort(StringComparer.Ordinal);
            lock (s_lock)
            {
                Dictionary<string, string> state = ReadState();
                RequireInstalled(state);
                state[LICENSE] = string.Join("|", names.ToArray());
                WriteState(state);
            }
        }

        /// <summary>
        /// Replaces the engine's configuration with the given one.
        /// </summary>
        public void ApplyConfiguration(IntegratedBackupD2DConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            lock (s_lock)
            {
                Dictionary<string, string> state = ReadState();
                RequireInstalled(state);
                foreach (string name in new List<string>(state.Keys))
                {
                    if (name.StartsWith(CONFIG_PREFIX, StringComparison.Ordinal))
                    {
                        state.Remove(name);
                    }
                }
                foreach (string name in config.Names)
                {
                    state[CONFIG_PREFIX + name] = config.GetValue(name);
                }
                WriteState(state);
            }
        }

        /// <summary>
        /// The configuration applied last, or null when none is applied.
        /// </summary>
        public IntegratedBackupD2DConfig GetConfiguration()
        {
            IntegratedBackupD2DConfig config = null;
            foreach (KeyValuePair<string, string> entry in ReadState())
            {
                if (entry.Key.StartsWith(CONFIG_PREFIX, StringComparison.Ordinal))
                {
                    if (config == null)
                    {
                        config = new IntegratedBackupD2DConfig();
                    }
                    config.SetValue(entry.Key.Substring(CONFIG_PREFIX.Length), entry.Value);
                }
            }
            return config;
        }

        private static void RequireInstalled(Dictionary<string, string> state)
        {
            if (ParseVersion(state, PRODUCT_VERSION) <= NONE)
            {
                throw new InvalidOperationException("The backup engine is not installed.");
            }
        }

        private static Version ReadVersion(string name)
        {
            return ParseVersion(ReadState(), name);
        }

        private static Version ParseVersion(Dictionary<string, string> state, string name)
        {
            string value;
            if (state.TryGetValue(name, out value) && !string.IsNullOrEmpty(value))
            {
                return new Version(value);
            }
            return NONE;
        }

        private static string StateFile()
        {
            string folder = Environment.GetEnvironmentVariable(FOLDER_VARIABLE);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "D2DBackupEngineStandIn");
            }
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, STATE_FILE);
        }

        private static Dictionary<string, string> ReadState()
        {
            Dictionary<string, string> state = new Dictionary<string, string>(StringComparer.Ordinal);
            string file = StateFile();
            lock (s_lock)
            {
                if (!File.Exists(file))
                {
                    return state;
                }
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        state[line.Substring(0, separator)] = Unescape(line.Substring(separator + 1));
                    }
                }
            }
            return state;
        }

        private static void WriteState(Dictionary<string, string> state)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> entry in state)
            {
                lines.Add(entry.Key + "=" + Escape(entry.Value));
            }
            lines.Sort(StringComparer.Ordinal);
            string file = StateFile();
            string temporary = file + ".new";
            File.WriteAllLines(temporary, lines.ToArray(), Encoding.UTF8);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            File.Move(temporary, file);
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string value)
        {
            StringBuilder result = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    i++;
                    result.Append(value[i] == 'n' ? '\n' : value[i] == 'r' ? '\r' : value[i]);
                }
                else
                {
                    result.Append(value[i]);
                }
            }
            return result.ToString();
        }
    }
}
