// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections;

namespace WUApiLib
{
    public interface IUpdateHistoryEntryCollection : IEnumerable
    {
        int Count { get; }

        IUpdateHistoryEntry this[int index] { get; }
    }
}
