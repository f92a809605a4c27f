using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace PolicyExecutor.dataProvider
{
    /// <summary>
    /// Client of the management server's ServerEI web service (rpc/encoded SOAP at
    /// {server}/dms/services/ServerEI), through which the agent fetches policy files from the
    /// server repository.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [WebServiceBinding(Name = "ServerEISoapBinding", Namespace = "http://www.vendor.example/mickey")]
    [SoapInclude(typeof(RepositoryItem))]
    public class ServerEIService : SoapHttpClientProtocol
    {
        private static readonly ServerEIService instance = new ServerEIService();

        /// <summary>
        /// One shared client; DataproviderWSDL sets its proxy and Url before each call.
        /// </summary>
        public static ServerEIService Instance
        {
            get { return instance; }
        }

        public ServerEIService()
        {
            this.Url = "http://127.0.0.1/dms/services/ServerEI";
        }

        /// <summary>
        /// Routes calls through the given proxy (none when the url is empty), with the proxy
        /// credentials when a user is given.
        /// </summary>
        public void Initialize(string strProxyUrl, string strProxyUser, string strProxyDomain, string strProxyPassword)
        {
            if (string.IsNullOrEmpty(strProxyUrl))
            {
                this.Proxy = null;
                return;
            }
            WebProxy proxy = new WebProxy(strProxyUrl, true);
            if (!string.IsNullOrEmpty(strProxyUser))
            {
                proxy.Credentials = new NetworkCredential(strProxyUser, strProxyPassword, strProxyDomain);
            }
            this.Proxy = proxy;
        }

        /// <summary>
        /// Fetches one repository item (a policy) by its id, authenticated as the agent.
        /// </summary>
        [SoapRpcMethod("RepositoryItemGet", RequestNamespace = "http://www.vendor.example/mickey", ResponseNamespace = "http://www.vendor.example/mickey")]
        [return: SoapElement("RepositoryItemGetReturn")]
        public RepositoryItem RepositoryItemGet(string username, string password, string itemId)
        {
            object[] results = this.Invoke("RepositoryItemGet", new object[] { username, password, itemId });
            return ((RepositoryItem)(results[0]));
        }
    }
}
