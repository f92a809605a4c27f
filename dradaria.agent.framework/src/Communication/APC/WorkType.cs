namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// What a WorkPayload is carried for.
    /// </summary>
    public enum WorkType
    {
        None = 0,
        Download
    }
}
