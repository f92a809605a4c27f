// Stand-in for Windows PowerShell (System.Management.Automation.Runspaces.SessionStateProxy): the
// variables of a runspace, read and set from the host.
using System.Collections;

namespace System.Management.Automation.Runspaces
{
    public class SessionStateProxy
    {
        private readonly Runspace runspace;

        internal SessionStateProxy(Runspace runspace)
        {
            this.runspace = runspace;
        }

        /// <summary>
        /// The value reaches the script as PowerShell deserializes it: text, numbers, dates and
        /// Booleans as they are, lists and dictionaries with their items, other objects as bags of
        /// their public properties.
        /// </summary>
        public void SetVariable(string name, object value)
        {
            Hashtable request = new Hashtable();
            request["Op"] = "SetVariable";
            request["Name"] = name;
            request["Value"] = value;
            runspace.Request(request);
        }

        /// <summary>
        /// The variable's value, or null when it is not set.
        /// </summary>
        public object GetVariable(string name)
        {
            Hashtable request = new Hashtable();
            request["Op"] = "GetVariable";
            request["Name"] = name;
            return runspace.Request(request)["Value"];
        }
    }
}
