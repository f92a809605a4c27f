// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The server settings as read when it was fetched; changes reach the server on Save.
    /// </summary>
    internal class ServerConfiguration : IUpdateServerConfiguration
    {
        private StringCollection _languages = new StringCollection();

        /// <summary>
        /// This stub reads and saves only the settings its interface declares; the real
        /// configuration also holds settings such as SyncFromMicrosoftUpdate and
        /// UpstreamWsusServerName.
        /// </summary>
        public ServerConfiguration()
        {
            lock (UpdateServerData.Sync)
            {
                XElement configuration = UpdateServerData.Current.Configuration;
                HostBinariesOnMicrosoftUpdate = (bool?)configuration.Attribute("HostBinariesOnMicrosoftUpdate") ?? false;
                GetContentFromMU = (bool?)configuration.Attribute("GetContentFromMU") ?? true;
                DownloadExpressPackages = (bool?)configuration.Attribute("DownloadExpressPackages") ?? false;
                DownloadUpdateBinariesAsNeeded = (bool?)configuration.Attribute("DownloadUpdateBinariesAsNeeded") ?? false;
                TargetingMode = UpdateServerData.ParseEnum(configuration.Attribute("TargetingMode"), TargetingMode.Client);
                AllUpdateLanguagesEnabled = (bool?)configuration.Attribute("AllUpdateLanguagesEnabled") ?? true;
                _languages.AddRange(configuration.Elements("Language").Select(l => (string)l).ToArray());
            }
        }

        public bool HostBinariesOnMicrosoftUpdate { get; set; }

        public bool GetContentFromMU { get; set; }

        public bool DownloadExpressPackages { get; set; }

        public bool DownloadUpdateBinariesAsNeeded { get; set; }

        public TargetingMode TargetingMode { get; set; }

        public bool AllUpdateLanguagesEnabled { get; set; }

        public StringCollection GetEnabledUpdateLanguages()
        {
            StringCollection copy = new StringCollection();
            foreach (string language in _languages)
            {
                copy.Add(language);
            }
            return copy;
        }

        public void SetEnabledUpdateLanguages(StringCollection languages)
        {
            _languages = new StringCollection();
            foreach (string language in languages)
            {
                _languages.Add(language);
            }
        }

        public UpdateServerConfigurationState GetUpdateServerConfigurationState()
        {
            lock (UpdateServerData.Sync)
            {
                return UpdateServerData.Current.State;
            }
        }

        public void Save()
        {
            lock (UpdateServerData.Sync)
            {
                UpdateServerData data = UpdateServerData.Current;
                if (data.State != UpdateServerConfigurationState.Ready)
                {
                    throw new System.InvalidOperationException("The update server is busy; the settings were not saved.");
                }
                XElement configuration = data.Configuration;
                configuration.SetAttributeValue("HostBinariesOnMicrosoftUpdate", HostBinariesOnMicrosoftUpdate);
                configuration.SetAttributeValue("GetContentFromMU", GetContentFromMU);
                configuration.SetAttributeValue("DownloadExpressPackages", DownloadExpressPackages);
                configuration.SetAttributeValue("DownloadUpdateBinariesAsNeeded", DownloadUpdateBinariesAsNeeded);
                configuration.SetAttributeValue("TargetingMode", TargetingMode);
                configuration.SetAttributeValue("AllUpdateLanguagesEnabled", AllUpdateLanguagesEnabled);
                configuration.Elements("Language").Remove();
                foreach (string language in _languages)
                {
                    configuration.Add(new XElement("Language", language));
                }
                data.Save();
            }
        }
    }
}
