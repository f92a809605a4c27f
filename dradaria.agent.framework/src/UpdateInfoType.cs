namespace dradaria.agent.framework
{
    /// <summary>
    /// Kind of self-upgrade request; the value is carried as the TaskId of a DTOUpdateInfo.
    /// </summary>
    public enum UpdateInfoType
    {
        NormalUpgrade = 1,
        ModuleUpgrade = 2
    }
}
