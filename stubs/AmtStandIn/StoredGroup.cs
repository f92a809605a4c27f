// Stands in for the management engine's third-party data storage: a permission group of a block, as kept in the store file.
using System.Collections.Generic;

namespace AmtStandIn
{
    public class StoredGroup
    {
        public uint Handle;
        public string Name;
        public int Permission;
        public List<uint> Members = new List<uint>();
    }
}
