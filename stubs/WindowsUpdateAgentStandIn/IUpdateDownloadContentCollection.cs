// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections;

namespace WUApiLib
{
    public interface IUpdateDownloadContentCollection : IEnumerable
    {
        int Count { get; }

        IUpdateDownloadContent this[int index] { get; }
    }
}
