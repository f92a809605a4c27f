namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Hands a collector builder the task request, with its parameters, that the collectors it
    /// builds work on.
    /// </summary>
    public interface IDTORequestProvider
    {
        DTORequest RequestDTO { get; }
    }
}
