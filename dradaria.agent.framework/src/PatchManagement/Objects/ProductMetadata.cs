/*
 * Serialisable description of an update category and its chain of parent categories; it is built
 * from a Windows Update API category and compared field by field.
 */
using System;
using System.Xml.Serialization;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    [Serializable]
    public class ProductMetadata
    {
        private string _name;
        private string _id;
        private ProductMetadata _parent;

        public ProductMetadata()
        {
        }

        /// <summary>
        /// Copies the category recursively, creating one ProductMetadata per ancestor until a
        /// category has no parent.
        /// </summary>
        public ProductMetadata(WUApiLib.ICategory category)
        {
            _name = category.Name;
            _id = category.CategoryID;
            _parent = category.Parent != null ? new ProductMetadata(category.Parent) : null;
        }

        /// <summary>
        /// Ordinal comparison of Id, then Name, then the parent chains recursively; two items are
        /// equal only if their chains have the same length and match at every level.
        /// </summary>
        public bool Equals(ProductMetadata pm)
        {
            if (pm == null) return false;

            if (String.CompareOrdinal(Id, pm.Id) != 0)
            {
                return false;
            }

            if (String.CompareOrdinal(Name, pm.Name) != 0)
            {
                return false;
            }

            if (Parent == null)
            {
                return pm.Parent == null;
            }

            return Parent.Equals(pm.Parent);
        }

        [XmlElement("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlElement("Id")]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [XmlElement("Parent")]
        public ProductMetadata Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
    }
}
