// Stands in for the management engine's third-party data storage: a block with its data, as kept in the store file.
using System.Collections.Generic;

namespace AmtStandIn
{
    public class StoredBlock
    {
        public uint Handle;
        public uint Owner;
        public string Name;
        public uint Size;
        public bool Hidden;
        public bool Locked;
        public uint Writes;
        public byte[] Data;
        public List<StoredGroup> Groups = new List<StoredGroup>();
    }
}
