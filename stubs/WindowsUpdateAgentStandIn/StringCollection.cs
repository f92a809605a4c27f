// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections;
using System.Collections.Generic;

namespace WUApiLib
{
    public class StringCollection : IEnumerable
    {
        private readonly List<string> _items = new List<string>();

        public int Count
        {
            get { return _items.Count; }
        }

        public string this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        public int Add(string value)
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
