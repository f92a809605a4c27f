/*
 * Adds no state or behaviour and only calls the NAgentVersion constructor.
 */
namespace dradaria.agent.framework.cache
{
    internal class NAPreInstallerVersion : NAgentVersion
    {
        public NAPreInstallerVersion()
            : base()
        {
        }
    }
}
