/*
 * Activity that passes one drive string to the inherited ExecuteDebug; the string is validated as
 * required at design time and may be linked to an item object. The run reports back through two
 * context-bound outputs: the int Result and a string Conditional.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{

    public sealed class IsDriveReady : ScriptActivity
    {
        public InArgument<string> Drive { get; set; }
        public string Drive_DisplayArg { get; set; }
        public InArgument<object> Drive_Item { get; set; }
        public string Drive_ItemProp { get; set; }
        public OutArgument<string> Conditional { get; set; }

        public IsDriveReady()
        {
            this.DisplayName = "Is Drive Ready";            
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Drive", Drive_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            // Build the script arguments
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            drivers.Add(new ScriptArgument("Drive", Drive_ItemProp, typeof(string), Drive.Get(context), Drive.Direction.ToString(), true));
            AddLinkedOjbect("Drive", Drive_Item.Get(context));
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            // Conditional is declared as a string in both the property and the ScriptArgument
            // type, so any change to its type has to be made in both places.
            drivers.Add(new ScriptArgument("Conditional", typeof(string), context, Conditional, false));
            #endregion
            this.ExecuteDebug(drivers);
        }

    }
}
