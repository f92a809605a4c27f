// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System.Collections.ObjectModel;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// A list of computer groups.
    /// </summary>
    public class ComputerTargetGroupCollection : Collection<IComputerTargetGroup>
    {
    }
}
