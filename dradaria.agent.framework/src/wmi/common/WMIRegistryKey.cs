/*
 * Registry roots numbered 0 to 4, with an order and values unrelated to RegHive.
 */
namespace dradaria.agent.framework.wmi.common
{
    public enum WMIRegistryKey
    {
        LocalMachine = 0,
        ClassRoot = 1,
        CurrentUser = 2,
        User = 3,
        CurrentConfig = 4
    }
}
