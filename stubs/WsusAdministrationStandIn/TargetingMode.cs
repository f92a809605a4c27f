// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Whether computers pick their groups themselves (Client) or the server places them (Server).
    /// </summary>
    public enum TargetingMode
    {
        Client,
        Server
    }
}
