// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System.Collections.ObjectModel;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// A list of updates; a copy, so changing it changes nothing on the server.
    /// </summary>
    public class UpdateCollection : Collection<IUpdate>
    {
    }
}
