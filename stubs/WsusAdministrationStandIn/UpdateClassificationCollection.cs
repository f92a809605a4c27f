// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System.Collections.ObjectModel;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// A list of update classifications; items compare equal by Id.
    /// </summary>
    public class UpdateClassificationCollection : Collection<IUpdateClassification>
    {
    }
}
