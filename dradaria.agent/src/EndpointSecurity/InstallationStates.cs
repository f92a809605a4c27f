namespace EndpointSecurity
{
    /// <summary>
    /// How far the endpoint security product is installed.
    /// </summary>
    public enum InstallationStates
    {
        NOT_INSTALLED,
        INSTALLING,
        PURE_ENGINE_INSTALLED,
        FULLY_INSTALLED,
        UNINSTALLING
    }
}
