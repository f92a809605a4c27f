// Stands in for the management engine's third-party data storage: an application registered with the storage, as kept in the store file.
namespace AmtStandIn
{
    public class StoredApplication
    {
        public uint Handle;
        public string Enterprise;
        public string Vendor;
        public string Application;
    }
}
