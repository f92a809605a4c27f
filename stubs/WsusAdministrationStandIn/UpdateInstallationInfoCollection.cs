// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System.Collections.ObjectModel;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The per-update states one computer reports.
    /// </summary>
    public class UpdateInstallationInfoCollection : Collection<IUpdateInstallationInfo>
    {
    }
}
