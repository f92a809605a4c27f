/*
 * Registry value types with their Win32 numbers; 0, 5 and 6 have no member.
 */
namespace dradaria.agent.framework.wmi.common
{
    public enum RegType
    {
        REG_SZ = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY = 3,
        REG_DWORD = 4,
        REG_MULTI_SZ = 7

    }
}
