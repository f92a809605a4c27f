// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// What an approval asks the computers of a group to do with an update.
    /// </summary>
    public enum UpdateApprovalAction
    {
        Install,
        Uninstall,
        NotApproved
    }
}
