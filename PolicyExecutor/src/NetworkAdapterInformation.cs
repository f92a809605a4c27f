/*
 * Defines an activity that returns a computer's network adapters as a sequence of objects, plus
 * the integer Result, by passing the computer name and its linked item to ExecuteDebug. It sets no
 * DisplayName and does not override CacheMetadata, so Computer gets no ValidateRequiredString
 * check.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class NetworkAdapterInformation : ScriptActivity
    {
        public NetworkAdapterInformation()
        {
        }

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<Object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        /// <summary>
        /// The property name NetworkAdapaters is also used as the ScriptArgument name, letter for
        /// letter.
        /// </summary>
        public OutArgument<IEnumerable<Object>> NetworkAdapaters { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            lstArgs.Add(new ScriptArgument("Computer",
                this.Computer_ItemProp,
                typeof(System.String),
                Computer.Get(context),
                Computer.Direction.ToString(),
                true));
            // The item is linked under Computer, the same key as the argument just added.
            this.AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

            lstArgs.Add(new ScriptArgument("NetworkAdapaters",
                typeof(IEnumerable<Object>),
                context,
                NetworkAdapaters,
                false));

            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            // The list holds three entries in order: Computer, NetworkAdapaters, Result.
            ExecuteDebug(lstArgs);
        }
    }
}
