namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// The shared Windows Update front end: clients ask for the update list through it, so only
    /// one search runs at a time.
    /// </summary>
    public interface IWindowsUpdate
    {
        UpdateResult Updates(WindowsUpdateClient client, bool forceSearch);

        UpdateResult SerializedUpdates(WindowsUpdateClient client);

        bool IsRebootAfterLastInstall();

        string ConvertCategoryToString(Category category);

        string ConvertUpdateStatusToString(UpdateStatus status);
    }
}
