// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections;

namespace WUApiLib
{
    public interface IUpdateServiceCollection : IEnumerable
    {
        int Count { get; }

        IUpdateService this[int index] { get; }
    }
}
