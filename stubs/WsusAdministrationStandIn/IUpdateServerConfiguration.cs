// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System.Collections.Specialized;

namespace Microsoft.UpdateServices.Administration
{
    public interface IUpdateServerConfiguration
    {
        bool HostBinariesOnMicrosoftUpdate { get; set; }

        bool GetContentFromMU { get; set; }

        bool DownloadExpressPackages { get; set; }

        bool DownloadUpdateBinariesAsNeeded { get; set; }

        TargetingMode TargetingMode { get; set; }

        bool AllUpdateLanguagesEnabled { get; set; }

        StringCollection GetEnabledUpdateLanguages();

        void SetEnabledUpdateLanguages(StringCollection languages);

        UpdateServerConfigurationState GetUpdateServerConfigurationState();

        void Save();
    }
}
