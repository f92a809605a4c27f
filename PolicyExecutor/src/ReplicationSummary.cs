/*
 * Defines a workflow activity that sends a DSA list, a DSA type, a Replicates setting and an
 * ErrorsOnly flag to the ScriptActivity base and receives a summary collection in RepSumm. The
 * constructor gives DSAType, Replicates and ErrorsOnly defaults, so a newly created activity
 * already satisfies its two RequiredArgument markers. CacheMetadata only defers to the base.
 * Execute builds the argument list with DSAList as the only input carrying a linked item, then
 * calls ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Activities;
using System.Resources;

namespace PolicyExecutor
{
    #region "Activity"

    public sealed class ReplicationSummary : ScriptActivity
    {


        #region "Arguments"

        public InArgument<System.String> DSAList { get; set; }

        public String DSAList_DisplayArg { get; set; }

        public InArgument<System.Object> DSAList_Item { get; set; }

        public String DSAList_ItemProp { get; set; }

        [RequiredArgument]
        public InArgument<System.String> DSAType { get; set; }

        public InArgument<System.String> Replicates { get; set; }

        
        [RequiredArgument]
        public InArgument<System.Boolean> ErrorsOnly { get; set; }

        public OutArgument<System.Collections.Generic.IEnumerable<System.Object>> RepSumm { get; set; }

        #endregion

        #region "Constructors"

        public ReplicationSummary()
        {
            this.DisplayName = "Replication Summary";
            // Assigning literals works through the implicit conversion from a constant to
            // InArgument<T>. The defaults are false, "All" and "BOTH", and any binding set later
            // replaces them.
            this.ErrorsOnly = false;
            this.DSAType = "All";
            this.Replicates = "BOTH";  
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Adds no checks of its own; DSAList has a display string but is not validated here.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            this.m_dicRunParameters.Clear();


            ScriptlArguements.Add(new ScriptArgument("DSAList", this.DSAList_ItemProp, typeof(System.String),  this.DSAList.Get(context), this.DSAList.Direction.ToString(), true));
            AddLinkedOjbect("DSAList", this.DSAList_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("DSAType", typeof(System.String),  this.DSAType.Get(context), this.DSAType.Direction.ToString(), true));
            ScriptlArguements.Add(new ScriptArgument("Replicates", typeof(System.String),  this.Replicates.Get(context), this.Replicates.Direction.ToString(), true));
            ScriptlArguements.Add(new ScriptArgument("ErrorsOnly", typeof(System.String),  this.ErrorsOnly.Get(context), this.ErrorsOnly.Direction.ToString(), true));
            ScriptlArguements.Add(new ScriptArgument("RepSumm", typeof(System.Collections.Generic.IEnumerable<System.Object>),  context, this.RepSumm, false));
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32),  context, this.Result, false));

            this.ExecuteDebug(ScriptlArguements);

        }

        #endregion
    }
    #endregion
}
