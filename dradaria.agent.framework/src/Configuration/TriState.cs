namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// A yes/no setting that may not have been received from the server yet.
    /// </summary>
    public enum TriState
    {
        UnknownState,
        FalseState,
        TrueState
    }
}
