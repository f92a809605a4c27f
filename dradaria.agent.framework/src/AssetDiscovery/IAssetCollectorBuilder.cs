namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Registered with AssetDiscoFactory; builds the collector for its collector type on request.
    /// </summary>
    public interface IAssetCollectorBuilder
    {
        AssetDiscoFactory.AssetCollectorType CollectorType { get; }

        IAssetCollector BuildAssetCollector();
    }
}
