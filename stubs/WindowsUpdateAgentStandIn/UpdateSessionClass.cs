// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    /// <summary>
    /// The coclass name of UpdateSession; the same session.
    /// </summary>
    public class UpdateSessionClass : UpdateSession
    {
    }
}
