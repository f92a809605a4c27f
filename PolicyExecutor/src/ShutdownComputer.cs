/*
 * Sends a Computer name and an Action, each with its linked item, into a script run together with
 * the inherited AssemblyName and Result, then calls ExecuteDebug. CacheMetadata requires designer
 * text for both inputs. Execute then overwrites Action with the fixed text Shutdown before reading
 * it, so the bound value does not reach the script.
 */
using System.Activities;
using System.Collections.Generic;
using System.Management;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class ShutdownComputer : ScriptActivity
    {
        #region Constructor

        public ShutdownComputer()
        {
            DisplayName = "Shutdown Computer";
        }

        #endregion Constructor

        #region Arguments

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
        public InArgument<string> Action { get; set; }
        public string Action_DisplayArg { get; set; }
        public InArgument<object> Action_Item { get; set; }
        public string Action_ItemProp { get; set; }

        #endregion Arguments

        #region CacheMetaData

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);


            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
            ValidateRequiredString(metadata, "Action", Action_DisplayArg);

        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            psArgs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            // Set must come before the Get below. Whatever expression was bound to Action, the
            // value read next is Shutdown.
            Action.Set(context, "Shutdown");
            psArgs.Add(new ScriptArgument("Action", Action_ItemProp, typeof(string), Action.Get(context), Action.Direction.ToString(), true));
            AddLinkedOjbect("Action", Action_Item.Get(context));
            // AssemblyName comes from the base class and uses the overload with a trailing false
            // flag, as in DeleteADComputer and DetachDatabase.
            psArgs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            psArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(psArgs);
        }

        #endregion Execute
    }
}
