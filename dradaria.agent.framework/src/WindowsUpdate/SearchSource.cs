namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Where an UpdateInfo came from: the update service search or the local install records.
    /// </summary>
    public enum SearchSource
    {
        Wua,
        Local
    }
}
