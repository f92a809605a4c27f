/*
 * Defines a workflow activity that asks a script for the services a named service depends on. At
 * design time CacheMetadata requires the Service string. At run time Execute hands off to
 * LoadScript, which sends the Service value and its linked item, binds the DependsOn and Result
 * outputs, and passes the list to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Activities;
using System.Resources;

namespace PolicyExecutor
{
    #region "Activity"

    public sealed class GetServicesDependedOn : ScriptActivity
    {

        #region "Arguments"

        public InArgument<System.String> Service { get; set; }

        public String Service_DisplayArg { get; set; }

        public InArgument<System.Object> Service_Item { get; set; }

        public String Service_ItemProp { get; set; }
        
        /// <summary>
        /// Unlike Service, DependsOn has no display, item or item property companions and is not
        /// validated; it is filled only through the context.
        /// </summary>
        public OutArgument<System.Collections.Generic.IEnumerable<System.Object>> DependsOn { get; set; }

        #endregion

        #region "Constructors"

        public GetServicesDependedOn()
        {
            this.DisplayName = "Get Services Depended On";
        }

        #endregion

        #region "Methods"

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Only Service is checked here; DependsOn needs no design-time value.
            ValidateRequiredString(metadata, "Service", Service_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            // Execute only delegates, so LoadScript can also be called directly with a context.
            this.LoadScript(context);
        }

        public void LoadScript(NativeActivityContext context)
        {
            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            // Parameters from a previous run are cleared before new arguments are built.
            this.m_dicRunParameters.Clear();


            ScriptlArguements.Add(new ScriptArgument("Service", this.Service_ItemProp, typeof(System.String), this.Service.Get(context), this.Service.Direction.ToString(), true));
            AddLinkedOjbect("Service", this.Service_Item.Get(context));
            // DependsOn is an output the script fills with the list of services Service relies on.
            ScriptlArguements.Add(new ScriptArgument("DependsOn", typeof(System.Collections.Generic.IEnumerable<System.Object>), context, this.DependsOn, false));
            // Result is added last and, like DependsOn, takes the context and the OutArgument
            // rather than a value.
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result, false));

            this.ExecuteDebug(ScriptlArguements);
        }
        #endregion
    }
    #endregion
}
