using System;
using System.Xml.Serialization;

namespace PolicyExecutor.dataProvider
{
    /// <summary>
    /// A repository item as the ServerEI service returns it; PolicyFile holds the policy (.amp)
    /// file bytes.
    /// </summary>
    [Serializable]
    [SoapType(Namespace = "http://www.vendor.example/mickey")]
    public class RepositoryItem
    {
        private byte[] policyFileField;

        [SoapElement(IsNullable = true)]
        public byte[] PolicyFile
        {
            get { return this.policyFileField; }
            set { this.policyFileField = value; }
        }
    }
}
