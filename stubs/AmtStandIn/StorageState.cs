// Stands in for the management engine's third-party data storage: the whole content of the storage, as kept in the store file.
using System.Collections.Generic;

namespace AmtStandIn
{
    public class StorageState
    {
        public string User;
        public string Password;
        public uint NextHandle = 1;
        public uint Capacity = 192 * 1024;
        public List<StoredApplication> Applications = new List<StoredApplication>();
        public List<StoredBlock> Blocks = new List<StoredBlock>();
    }
}
