// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    public interface ICategory
    {
        string CategoryID { get; }

        string Name { get; }

        /// <summary>
        /// Company, Product, ProductFamily or UpdateClassification.
        /// </summary>
        string Type { get; }

        ICategory Parent { get; }
    }
}
