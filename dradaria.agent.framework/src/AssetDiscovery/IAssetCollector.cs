namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// A source of asset discovery tables; AssetDiscoFactory hands collectors out by type.
    /// </summary>
    public interface IAssetCollector
    {
        AssetDiscoFactory.AssetCollectorType CollectorType { get; }

        T_CimHolder GetAssetDiscoData();
    }
}
