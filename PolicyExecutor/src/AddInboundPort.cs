/*
 * Workflow activity that gathers a port number, a port name and a protocol and hands them, with an
 * int Result output, to the inherited ExecuteDebug as a list of ScriptArgument entries.
 * CacheMetadata adds design-time checks for Port and PortName, while Protocol relies on its
 * RequiredArgument attribute. Port and PortName may each carry a linked item object, registered
 * under the same name through AddLinkedOjbect.
 */
using System;
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class AddInboundPort : ScriptActivity
    {
        public InArgument<Double> Port { get; set; }
        public string Port_DisplayArg { get; set; }
        public InArgument<object> Port_Item { get; set; }
        public string Port_ItemProp { get; set; }
        public InArgument<string> PortName { get; set; }
        public string PortName_DisplayArg { get; set; }
        public InArgument<object> PortName_Item { get; set; }
        public string PortName_ItemProp { get; set; }
        [RequiredArgument]
        public InArgument<string> Protocol { get; set; }

        public AddInboundPort()
        {
            this.DisplayName = "Add Inbound Port";
        }


        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Unlike the string check, the number check receives the Port argument itself as well
            // as its display text.
            ValidateRequiredNumber(metadata, "Port", Port_DisplayArg, Port);
            ValidateRequiredString(metadata, "PortName", PortName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data

            // Build the script arguments.
            List<ScriptArgument> user = new List<ScriptArgument>();
            // The inherited parameter dictionary is emptied before the list is built, so nothing
            // added by an earlier run of this instance remains.
            m_dicRunParameters.Clear();

            // The designer value is a Double but the script gets an int. Convert.ToInt32 rounds
            // half to even, so 80.5 becomes 80 and 81.5 becomes 82, and values outside the int
            // range throw OverflowException.
            user.Add(new ScriptArgument("Port", Port_ItemProp, typeof(int), Convert.ToInt32(Port.Get(context)), Port.Direction.ToString(), true));
            AddLinkedOjbect("Port", Port_Item.Get(context));
            user.Add(new ScriptArgument("PortName", PortName_ItemProp, typeof(string), PortName.Get(context), PortName.Direction.ToString(), true));
            AddLinkedOjbect("PortName", PortName_Item.Get(context));
            user.Add(new ScriptArgument("Protocol", typeof(string), Protocol.Get(context), Protocol.Direction.ToString(), true));
            user.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            #endregion

            this.ExecuteDebug(user);
        }
    }
}
