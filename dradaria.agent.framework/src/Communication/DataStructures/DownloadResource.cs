namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>
    /// Which store of the probe a download is served from.
    /// </summary>
    public enum DownloadResource
    {
        /// <summary>The probe repository, filled from SIS.</summary>
        Regular,
        /// <summary>The probe repository, filled from third-party download locations.</summary>
        ThirdPartySIS,
        /// <summary>The probe's agent installer cache.</summary>
        Agent
    }
}
