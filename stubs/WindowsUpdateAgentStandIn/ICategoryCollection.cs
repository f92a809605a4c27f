// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections;

namespace WUApiLib
{
    public interface ICategoryCollection : IEnumerable
    {
        int Count { get; }

        ICategory this[int index] { get; }
    }
}
