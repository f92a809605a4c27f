// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    public delegate void CleanupProgressEventHandler(object sender, CleanupEventArgs e);
}
