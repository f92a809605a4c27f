namespace EndpointSecurity
{
    /// <summary>
    /// Who drives the endpoint security product on this device: nobody, the server (it sent the
    /// install command), or the product was found installed and is only monitored.
    /// </summary>
    public enum EndpointSecurityInstallationStatus
    {
        NotInstalled,
        CentralSentCommand,
        ExternalMonitoring
    }
}
