// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// A Category element of an update: ID, Name, Type and an optional Parent naming the ID of
    /// another category of the same update.
    /// </summary>
    internal class CatalogCategory : ICategory
    {
        private readonly XElement _element;

        public CatalogCategory(XElement element)
        {
            _element = element;
        }

        public string CategoryID
        {
            get { return (string)_element.Attribute("ID"); }
        }

        public string Name
        {
            get { return (string)_element.Attribute("Name"); }
        }

        public string Type
        {
            get { return (string)_element.Attribute("Type"); }
        }

        public ICategory Parent
        {
            get
            {
                string parentId = (string)_element.Attribute("Parent");
                if (string.IsNullOrEmpty(parentId))
                {
                    return null;
                }
                XElement parent = _element.Parent.Elements("Category").FirstOrDefault(c => (string)c.Attribute("ID") == parentId);
                return parent == null ? null : new CatalogCategory(parent);
            }
        }
    }
}
