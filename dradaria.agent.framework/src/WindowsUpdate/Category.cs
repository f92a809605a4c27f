namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Update classifications; Utilities maps them to and from the classification names.
    /// </summary>
    public enum Category
    {
        Critical,
        Security,
        ServicePack,
        RollUp,
        FeaturePack,
        Update,
        UpdateDefinition,
        Driver,
        Tools,
        Unknown
    }
}
