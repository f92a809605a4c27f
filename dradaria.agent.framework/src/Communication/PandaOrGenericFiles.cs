namespace dradaria.agent.framework.Communication
{
    /// <summary>
    /// Which repository catalog a resource belongs to; it selects the catalog file to check and the
    /// probes that may serve it.
    /// </summary>
    public enum PandaOrGenericFiles
    {
        Panda,
        GenericFiles,
        CA,
        /// <summary>
        /// Other names callers use for the same two catalogs.
        /// </summary>
        PandaFiles = Panda,
        Generic = GenericFiles,
        G_genericFilesResourcePath = GenericFiles
    }
}
