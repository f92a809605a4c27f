/*
 * Defines a workflow activity that collects a port number, a port name and a protocol and hands
 * them to the ScriptActivity base. CacheMetadata checks Port and PortName. Protocol carries
 * RequiredArgument instead, so the workflow runtime itself reports it when it is unbound. Execute
 * clears the run parameters, adds the three inputs in order, registers linked items for Port and
 * PortName, appends Result as the output, and calls ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Activities;
using System.Resources;


namespace PolicyExecutor
{
    #region "Activity"

    public sealed class DeleteInboundPort : ScriptActivity
    {

        public DeleteInboundPort()
        {
            this.DisplayName = "Delete Inbound Port";
        }


        #region "Arguments"

        public InArgument<System.Double> Port { get; set; }
        
        public String Port_DisplayArg { get; set; }

        public InArgument<System.Object> Port_Item { get; set; }
        
        public String Port_ItemProp { get; set; }

        public InArgument<System.String> PortName { get; set; }
        
        public String PortName_DisplayArg { get; set; }

        public InArgument<System.Object> PortName_Item { get; set; }
        
        public String PortName_ItemProp { get; set; }

        /// <summary>
        /// RequiredArgument makes workflow validation fail when Protocol has no binding; it has no
        /// display text or linked item, so Execute passes it with the shorter ScriptArgument
        /// overload.
        /// </summary>
        [RequiredArgument]
        public InArgument<System.String> Protocol { get; set; }


        #endregion

        #region "Constructors"

        #endregion

        #region "Methods"

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The number check also receives the Port argument itself, not only its display text.
            ValidateRequiredNumber(metadata, "Port", Port_DisplayArg, Port);
            ValidateRequiredString(metadata, "PortName", PortName_DisplayArg);
            
        }


        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            this.m_dicRunParameters.Clear();


            ScriptlArguements.Add(new ScriptArgument("Port", this.Port_ItemProp, typeof(System.Int32),  this.Port.Get(context), this.Port.Direction.ToString(), true));
            AddLinkedOjbect("Port", this.Port_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("PortName", this.PortName_ItemProp, typeof(System.String),  this.PortName.Get(context), this.PortName.Direction.ToString(), true));
            AddLinkedOjbect("PortName", this.PortName_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("Protocol", typeof(System.String),  this.Protocol.Get(context), this.Protocol.Direction.ToString(), true));
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32),  context, this.Result, false));

            this.ExecuteDebug(ScriptlArguements);

        }

        #endregion
    }

    #endregion


}
