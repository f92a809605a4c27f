namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Who asks for updates. Agent (the patch manager's asset scan) is the Asset client and
    /// WindowsUpdateAgent (the patch monitoring module) is the PatchModule client.
    /// </summary>
    public enum WindowsUpdateClient
    {
        Asset,
        PatchModule,
        Agent = Asset,
        WindowsUpdateAgent = PatchModule
    }
}
