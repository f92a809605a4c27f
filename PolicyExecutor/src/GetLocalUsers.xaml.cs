/*
 * Workflow activity that takes a computer name and exposes a Users collection as output.
 * CacheMetadata requires the computer's display text at design time. Execute pairs the computer
 * value with its linked object and adds output entries for Users and Result. It then passes the
 * list to ExecuteDebug.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class GetLocalUsers : ScriptActivity
    {
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> Users { get; set; }

        public GetLocalUsers()
        {
            DisplayName = "Get Local Users";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // The check is on Computer_DisplayArg, the designer text, and not on the Computer
            // InArgument.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lParms.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            // Users is passed as an IEnumerable<object> output together with the context, so it is
            // not read here.
            lParms.Add(new ScriptArgument("Users", typeof(IEnumerable<object>), context, Users, false));
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));


            ExecuteDebug(lParms);
        }

    }
}
