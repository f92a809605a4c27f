// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    internal class CatalogIdentity : IUpdateIdentity
    {
        public CatalogIdentity(string updateId, int revisionNumber)
        {
            UpdateID = updateId;
            RevisionNumber = revisionNumber;
        }

        public string UpdateID { get; private set; }

        public int RevisionNumber { get; private set; }
    }
}
