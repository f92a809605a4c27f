// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Which related updates GetRelatedUpdates returns.
    /// </summary>
    public enum UpdateRelationship
    {
        UpdatesSupersededByThisUpdate,
        UpdatesSupersedingThisUpdate
    }
}
