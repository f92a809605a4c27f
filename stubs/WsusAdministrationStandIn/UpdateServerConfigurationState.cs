// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Whether the server takes administration work. Callers name the working state either Ready or Available; both are the same state here. Busy is a server in the middle of a configuration change or synchronization.
    /// </summary>
    public enum UpdateServerConfigurationState
    {
        Ready = 0,
        Available = Ready,
        Busy = 1
    }
}
