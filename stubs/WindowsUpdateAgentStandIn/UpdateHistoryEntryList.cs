// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections.Generic;

namespace WUApiLib
{
    internal class UpdateHistoryEntryList : ItemList<IUpdateHistoryEntry>, IUpdateHistoryEntryCollection
    {
        public UpdateHistoryEntryList(IEnumerable<IUpdateHistoryEntry> items) : base(items)
        {
        }
    }
}
