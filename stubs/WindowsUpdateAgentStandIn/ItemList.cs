// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections;
using System.Collections.Generic;

namespace WUApiLib
{
    /// <summary>
    /// A read-only list behind the API's indexed collections.
    /// </summary>
    internal class ItemList<T> : IEnumerable
    {
        private readonly List<T> _items;

        public ItemList(IEnumerable<T> items)
        {
            _items = new List<T>(items);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
