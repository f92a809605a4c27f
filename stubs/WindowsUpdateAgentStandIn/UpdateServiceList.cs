// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections.Generic;

namespace WUApiLib
{
    internal class UpdateServiceList : ItemList<IUpdateService>, IUpdateServiceCollection
    {
        public UpdateServiceList(IEnumerable<IUpdateService> items) : base(items)
        {
        }
    }
}
