// Stands in for the management server: a fault answered to a SOAP call.
using System;

namespace ManagementServer
{
    /// <summary>
    /// Ends a call with a SOAP fault. The message starts with the server's error code where the
    /// client maps one to its status (4000 unknown session, 3031 unknown appliance).
    /// </summary>
    public class SoapFault : Exception
    {
        public const string InvalidSession = "4000 SessionID not found or has expired";
        public const string InvalidAppliance = "3031 Appliance not found";

        public SoapFault(string code, string message) : base(message)
        {
            this.Code = code;
        }

        /// <summary>
        /// Client or Server, as in a SOAP 1.1 faultcode.
        /// </summary>
        public string Code { get; private set; }
    }
}
