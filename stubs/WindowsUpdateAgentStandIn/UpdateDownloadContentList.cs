// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections.Generic;

namespace WUApiLib
{
    internal class UpdateDownloadContentList : ItemList<IUpdateDownloadContent>, IUpdateDownloadContentCollection
    {
        public UpdateDownloadContentList(IEnumerable<IUpdateDownloadContent> items) : base(items)
        {
        }
    }
}
