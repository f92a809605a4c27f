// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    /// <summary>
    /// Installs the downloaded updates of its collection: each is marked installed in the catalog
    /// and gets a history entry. An update that is not downloaded fails with NotDownloaded; one
    /// with an InstallHResult fails with that code. An install that needs a reboot sets the
    /// catalog's RebootPending attribute, which stays until the catalog is changed.
    /// </summary>
    internal class UpdateInstaller : IUpdateInstaller2
    {
        internal const int NotDownloaded = unchecked((int)0x80240022);
        internal const int NoUpdates = unchecked((int)0x80240024);

        private volatile bool _busy;

        public bool AllowSourcePrompts { get; set; }

        public bool ForceQuiet { get; set; }

        public bool IsBusy
        {
            get { return _busy; }
        }

        /// <summary>
        /// True when an earlier install asked for a reboot that has not happened.
        /// </summary>
        public bool RebootRequiredBeforeInstallation
        {
            get
            {
                lock (UpdateCatalog.Sync)
                {
                    return UpdateCatalog.Current.RebootPending;
                }
            }
        }

        public UpdateCollection Updates { get; set; }

        public IInstallationResult Install()
        {
            if (Updates == null || Updates.Count == 0)
            {
                throw new COMException("No updates to install", NoUpdates);
            }

            _busy = true;
            try
            {
                var results = new List<IUpdateInstallationResult>();
                foreach (IUpdate update in Updates)
                {
                    var entry = (CatalogUpdate)update;
                    int hresult = !entry.IsDownloaded ? NotDownloaded : entry.InstallHResult;
                    OperationResultCode code = hresult == 0 ? OperationResultCode.orcSucceeded : OperationResultCode.orcFailed;
                    bool reboot = code == OperationResultCode.orcSucceeded && entry.InstallationBehavior.RebootBehavior == InstallationRebootBehavior.irbAlwaysRequiresReboot;
                    entry.MarkInstalled(code, hresult);
                    results.Add(new UpdateInstallationResult(code, hresult, reboot));
                }
                var result = new InstallationResult(results);
                if (result.RebootRequired)
                {
                    lock (UpdateCatalog.Sync)
                    {
                        UpdateCatalog.Current.RebootPending = true;
                        UpdateCatalog.Current.Save();
                    }
                }
                return result;
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
