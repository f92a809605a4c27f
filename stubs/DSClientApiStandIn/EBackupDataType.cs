// Stand-in for the DS-Client backup API: the kind of data a backup set holds.
namespace AsigraDSClientApi
{
    public enum EBackupDataType
    {
        EBackupDataType__FileSystem,
        EBackupDataType__SystemState,
        EBackupDataType__MSSQLServer,
        EBackupDataType__MSExchange,
        EBackupDataType__VMwareVADP
    }
}
