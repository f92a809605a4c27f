// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface IUpdate2 : IUpdate
    {
        /// <summary>
        /// Puts the update's files, taken from the given local paths, into the download cache.
        /// </summary>
        void CopyToCache(StringCollection pFiles);
    }
}
