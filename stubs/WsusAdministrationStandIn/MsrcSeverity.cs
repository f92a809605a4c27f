// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The security bulletin rating of an update.
    /// </summary>
    public enum MsrcSeverity
    {
        Unspecified,
        Low,
        Moderate,
        Important,
        Critical
    }
}
