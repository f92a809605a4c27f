/*
 * Holds fixed error message strings, each starting with the " *** ERROR:" prefix; the class has no
 * access modifier, so it is internal and visible only inside this assembly.
 */
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Web.Services.Protocols;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using PolicyExecutor;
using PolicyExecutionEngine;

namespace PolicyExecutionEngine
{
    class ExecutionEngineErrors
    {
       
        /// <summary>
        /// The constants are compile-time literals, so callers in other assemblies would get them
        /// baked in at build time.
        /// </summary>
        public const string DATAPROVIDER_INITALIZED_FAILED=" *** ERROR: Initialized failed.";
        public const string NULL_PASSWORD            = " *** ERROR: password cannot be null.";
        public const string INVALID_CUSTOMER_ID      = " *** ERROR: customer ID can not be negative.";
        public const string NULL_USER_NAME           = " *** ERROR: user name cannot be null.";       
    }
}
