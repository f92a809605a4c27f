// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections;
using System.Collections.Generic;

namespace WUApiLib
{
    public class UpdateCollection : IEnumerable
    {
        private readonly List<IUpdate> _items = new List<IUpdate>();

        public int Count
        {
            get { return _items.Count; }
        }

        public IUpdate this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        public int Add(IUpdate value)
        {
            _items.Add(value);
            return _items.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
