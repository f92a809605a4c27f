// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;

namespace WUApiLib
{
    /// <summary>
    /// Describes one update's details and state, but declares only some of the members that the
    /// Windows Update Agent's real IUpdate interface has.
    /// </summary>
    public interface IUpdate
    {
        string Title { get; }

        string Description { get; }

        IUpdateIdentity Identity { get; }

        ICategoryCollection Categories { get; }

        StringCollection KBArticleIDs { get; }

        StringCollection MoreInfoUrls { get; }

        StringCollection Languages { get; }

        StringCollection SupersededUpdateIDs { get; }

        DateTime LastDeploymentChangeTime { get; }

        decimal MaxDownloadSize { get; }

        string EulaText { get; }

        bool EulaAccepted { get; }

        object Deadline { get; }

        string MsrcSeverity { get; }

        string UninstallationNotes { get; }

        UpdateType Type { get; }

        bool IsInstalled { get; }

        bool IsDownloaded { get; }

        IInstallationBehavior InstallationBehavior { get; }

        IUpdateDownloadContentCollection DownloadContents { get; }

        UpdateCollection BundledUpdates { get; }

        void AcceptEula();
    }
}
