// Stands in for the management server's ServerEI web service (/dms/services/ServerEI): it hands out
// the policies (.amp files) of the data folder's policies folder.
using System;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ManagementServer
{
    /// <summary>
    /// The ServerEI web method the policy engine calls, declared as rpc/encoded in the server
    /// namespace like the agent's ServerMMS proxy, and answered from policies\&lt;id&gt;.amp.
    /// </summary>
    public class EiService
    {
        public const string Namespace = "http://www.vendor.example/mickey";

        private readonly DataFolder data;

        public EiService(DataFolder data)
        {
            this.data = data;
            this.Contract = new SoapContract(typeof(EiService));
        }

        public SoapContract Contract { get; private set; }

        public void Handle(SoapCall call)
        {
            this.data.Log("ServerEI {0} user={1} id={2}", call.Name, call.Arg<string>("username"), call.Arg<string>("itemId"));
            call.Set("RepositoryItemGetResult", this.RepositoryItemGet(call.Arg<string>("username"), call.Arg<string>("password"), call.Arg<string>("itemId")));
        }

        /// <summary>
        /// The policy file of the item. The agent signs in as user "agent" with its appliance id,
        /// base64-encoded, as password; the appliance must be one the data folder holds.
        /// </summary>
        [SoapRpcMethod("RepositoryItemGet", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        [return: SoapElement("RepositoryItemGetReturn")]
        public RepositoryItem RepositoryItemGet(string username, string password, string itemId)
        {
            int applianceId;
            if (!int.TryParse(Encoding.ASCII.GetString(Convert.FromBase64String(password ?? string.Empty)), out applianceId))
            {
                throw new SoapFault("Client", "Invalid credentials for " + username);
            }
            this.data.ApplianceFolder(applianceId);
            string path = Path.Combine(this.data.Root, "policies", Path.GetFileName(itemId ?? string.Empty) + ".amp");
            if (!File.Exists(path))
            {
                throw new SoapFault("Server", "Repository item not found: " + itemId);
            }
            return new RepositoryItem { PolicyFile = File.ReadAllBytes(path) };
        }
    }
}
