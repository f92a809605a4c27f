namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// What goes to the asset tables: everything, or only the locally installed (other) patches
    /// when there is no update service result.
    /// </summary>
    public enum AssetSubmission
    {
        All,
        PatchOtherOnly
    }
}
