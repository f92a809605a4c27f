/*
 * Holds six settable string properties about one license entry, among them a registry path and the
 * names of values for product ID and product name; every property starts as null and nothing is
 * validated.
 */
namespace dradaria.agent.framework.util
{
    public class LicenseInfo
    {
        private string id;
        /// <summary>
        /// Only the path text is stored; this class does not read the registry.
        /// </summary>
        private string registryPath;
        private string displayName;
        private string licenseValue;
        /// <summary>
        /// Stores a value name, not the product ID itself.
        /// </summary>
        private string productIDValueName;
        private string productNameValueName;

        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        public string RegistryPath
        {
            get { return registryPath; }
            set { registryPath = value; }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        public string LicenseValue
        {
            get { return licenseValue; }
            set { licenseValue = value; }
        }

        public string ProductIDValueName
        {
            get { return productIDValueName; }
            set { productIDValueName = value; }
        }

        public string ProductNameValueName
        {
            get { return productNameValueName; }
            set { productNameValueName = value; }
        }
    }
}
