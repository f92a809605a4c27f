/*
 * Activity that sends one computer name, optionally linked to an item object, to the inherited
 * ExecuteDebug. It receives the Users collection and an int Result through context-bound outputs.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class GetLoggedOnUsers : ScriptActivity
    {
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> Users { get; set; }

        public GetLoggedOnUsers()
        {
            this.DisplayName = "Get Logged On Users";
        }


        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Computer has no RequiredArgument attribute, so this call is its only design-time
            // requirement.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            // The value carries its item property name, and the linked item is registered on the
            // next line under the same key, "Computer".
            drivers.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            drivers.Add(new ScriptArgument("Users", typeof(IEnumerable<object>), context, Users, false));
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            #endregion
            this.ExecuteDebug(drivers);



        }

    }
}
