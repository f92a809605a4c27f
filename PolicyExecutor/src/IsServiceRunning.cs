/*
 * Sends a Service name and its linked item into a script run and binds the inherited int Result
 * and a string Conditional output. It then calls ExecuteDebug. CacheMetadata checks that designer
 * text for Service is present.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Management;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class IsServiceRunning : ScriptActivity
    {
        #region Constructor

        public IsServiceRunning()
        {
            DisplayName = "Is Service Running";
        }

        #endregion Constructor

        #region Arguments

        public InArgument<String> Service { get; set; }
        public String Service_DisplayArg { get; set; }
        public InArgument<object> Service_Item { get; set; }
        public String Service_ItemProp { get; set; }
        public OutArgument<String> Conditional { get; set; }

        #endregion Arguments

        #region CacheMetaData

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);


            ValidateRequiredString(metadata, "Service", Service_DisplayArg);

        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            // The name is read from the context at run time. Service_ItemProp is passed as the
            // second ScriptArgument parameter, and Service_Item is linked under the same key.
            psArgs.Add(new ScriptArgument("Service", Service_ItemProp, typeof(String), Service.Get(context), Service.Direction.ToString(), true));
            AddLinkedOjbect("Service", Service_Item.Get(context));

            psArgs.Add(new ScriptArgument("Result", typeof(Int32), context, Result, false));
            psArgs.Add(new ScriptArgument("Conditional", typeof(String), context, Conditional, false));
            ExecuteDebug(psArgs);
        }

        #endregion Execute
    }
}
