using System.Xml.Serialization;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Values are implicit from zero; reordering members changes their numbers.
    /// </summary>
    public enum RebootDataType
    {
        EndpointSecurity,
        RSM,
        IntegratedBackup,
        NET4Install,
        PatchManagement
    }

    public enum RebootDataAction
    {
        Install,
        Uninstall,
        Repair
    }
}
