// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections.Generic;

namespace WUApiLib
{
    internal class CategoryList : ItemList<ICategory>, ICategoryCollection
    {
        public CategoryList(IEnumerable<ICategory> items) : base(items)
        {
        }
    }
}
