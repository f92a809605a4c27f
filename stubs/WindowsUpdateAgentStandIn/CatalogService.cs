// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// A Service element: ServiceID, Name and ServiceUrl attributes.
    /// </summary>
    internal class CatalogService : IUpdateService
    {
        private readonly XElement _element;

        public CatalogService(XElement element)
        {
            _element = element;
        }

        public string ServiceID
        {
            get { return (string)_element.Attribute("ServiceID"); }
        }

        public string Name
        {
            get { return (string)_element.Attribute("Name"); }
        }

        public string ServiceUrl
        {
            get
            {
                string url = (string)_element.Attribute("ServiceUrl");
                return string.IsNullOrEmpty(url) ? null : url;
            }
        }
    }
}
