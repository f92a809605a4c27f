// Stands in for the management server's ServerEI web service: the repository item it returns.
using System.Xml.Serialization;

namespace ManagementServer
{
    /// <summary>
    /// A repository item as RepositoryItemGet returns it; the agent reads only the policy file.
    /// </summary>
    [SoapType(Namespace = EiService.Namespace)]
    public class RepositoryItem
    {
        /// <summary>
        /// The bytes of the policy (.amp) file.
        /// </summary>
        [SoapElement(IsNullable = true)]
        public byte[] PolicyFile { get; set; }
    }
}
