using System.Runtime.InteropServices;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Activities;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Web.Services.Protocols;

// Network
using System.Net.NetworkInformation;
using System.Net.Sockets;

using System.Management;

// Threading
using System.Runtime.ConstrainedExecution;

using Microsoft.Win32.SafeHandles;

// code analysis
using System.Diagnostics.CodeAnalysis;
using PolicyExecutionEngine;

namespace PolicyExecutor
{
    // This activity will launch a guest OS running on a host server. VMWare tools must be running on 
    // the guest OS. 
    public sealed class StartGuestOS : ScriptActivity
    {
        // arguments which are promoted to the designer window.   
        // Set currently to string
        // Status: Required
        public InArgument<string> VMServer { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string VMServer_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> VMServer_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string VMServer_ItemProp { get; set; }

        // Set currently to string
        // Status: Required
        public InArgument<string> UserName { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string UserName_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> UserName_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string UserName_ItemProp { get; set; }

        // Set currently to string
        // Status: Required
        [RequiredArgument]
        public InArgument<string> Password { get; set; }

        // Set currently to string
        // Status: Required
        public InArgument<string> VMGuest { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string VMGuest_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> VMGuest_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string VMGuest_ItemProp { get; set; }

        // Set currently to string
        // Status: Optional
        public InArgument<string> VMServerPort { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string VMServerPort_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> VMServerPort_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string VMServerPort_ItemProp { get; set; }

        // Set currently to string
        // Status: Optional
        public InArgument<string> VMServerProtocol { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        public StartGuestOS()
        {
            // Display caption for the designer.
            this.DisplayName = "Start Guest Operating System";
        }

        /// <summary>
        /// Design-time checks: the server, user name and guest must be set, and port and protocol
        /// must be given together or not at all.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Must run before validation, or the arguments read below are not yet set.
            base.CacheMetadata(metadata);

            // -->REQUIRED ARGUMENTS
            // The following arguments are required to execute the activity successfully. Each has a 
            // corresponding variable that is used to set the desiner argument name.
            ValidateRequiredString(metadata, "VMWare Server", VMServer_DisplayArg);
            // The labels passed here are the names shown in the validation message, not the
            // argument property names.
            ValidateRequiredString(metadata, "User Name", UserName_DisplayArg);
            // Password is checked only by RequiredArgument, not through a display argument like
            // the others.
            ValidateRequiredString(metadata, "VMWare Guest", VMGuest_DisplayArg);

            // Check and validate that a protocol and server port are both populated or both are empty
            bool PortArgComplete = !string.IsNullOrEmpty(VMServerPort_DisplayArg) ||
                                   !string.IsNullOrWhiteSpace(VMServerPort_DisplayArg);

            // The protocol counts as given when its expression has text. The second test can only
            // matter where the first is false, so a whitespace-only expression counts as missing.
            bool ProtocolArgComplete = VMServerProtocol != null &&
                                       VMServerProtocol.Expression != null &&
                                       (!string.IsNullOrEmpty(VMServerProtocol.Expression.ToString()) ||
                                        !string.IsNullOrWhiteSpace(VMServerProtocol.Expression.ToString()));

            // Protocol without port. Because the port test above uses IsNullOrEmpty OR
            // IsNullOrWhiteSpace, a port of only spaces counts as given.
            if (!PortArgComplete && ProtocolArgComplete)
            {
                // The two mismatch checks exclude each other, so at most one of these errors is
                // added.
                metadata.AddValidationError(new System.Activities.Validation.ValidationError("A port is required when the protocol is specified."));
            }

            // Port without protocol.
            if (PortArgComplete && !ProtocolArgComplete)
            {
                metadata.AddValidationError(new System.Activities.Validation.ValidationError("A protocol is required when a port is specified."));
            }
        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters,
        /// properties, and variables will be loaded into the runspace from dynamic options
        /// properties (runspace options)
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // Create the argument list to hold the ef parameters being passed into the
            // runscript
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();

            // Clear the dictionary that holds the ef parameters
            m_dicRunParameters.Clear();

            // INPUT VARIABLES
            // the stored password is decrypted before it is handed to the script
            scriptArguments.Add(new ScriptArgument("Password", typeof(string),
                EncryptUtil.Decrypt(Password.Get(context)), Password.Direction.ToString(), true));

            // Password is added before the other inputs; argument order in the list is the order
            // the script receives them, so keep it when changing the list.
            scriptArguments.Add(new ScriptArgument("VMServer", VMServer_ItemProp, typeof(string),
                VMServer.Get(context), VMServer.Direction.ToString(), true));

            // Take the Item that was passed in and add it to the linked objects in the base class -
            // would be nice to incorporate addlinkedobject within AddArgument but the procedures
            // are built where some arguments are merely added to the list
            AddLinkedOjbect("VMServer", VMServer_Item.Get(context));

            // UserName and Password go together to the host server; only the password is
            // decrypted.
            scriptArguments.Add(new ScriptArgument("UserName", UserName_ItemProp, typeof(string),
                UserName.Get(context), UserName.Direction.ToString(), true));

            // Linked objects are keyed by the same name used for the script argument.
            AddLinkedOjbect("UserName", UserName_Item.Get(context));

            scriptArguments.Add(new ScriptArgument("VMGuest", VMGuest_ItemProp, typeof(string),
                VMGuest.Get(context), VMGuest.Direction.ToString(), true));

            // The guest named here must be known to the host server given in VMServer.
            AddLinkedOjbect("VMGuest", VMGuest_Item.Get(context));

            // --> OPTIONAL ARGUMENTS
            scriptArguments.Add(new ScriptArgument("VMServerPort", VMServerPort_ItemProp, typeof(string),
                VMServerPort.Get(context), VMServerPort.Direction.ToString(), false));

            // Port and protocol are optional (flag false); the design-time check above keeps them
            // paired.
            AddLinkedOjbect("VMServerPort", VMServerPort_Item.Get(context));

            // VMServerProtocol has no item or linked object; it can only be typed in, not linked
            // from another activity.
            scriptArguments.Add(new ScriptArgument("VMServerProtocol", typeof(string),
                VMServerProtocol.Get(context), VMServerProtocol.Direction.ToString(), false));  // VMWare

            // make sure the output argument exists in the list - when adding with Reflector
            // it will get set, but not when adding via the designer
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context,
                this.Result, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}
