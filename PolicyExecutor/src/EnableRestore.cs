/*
 * Defines an activity that sends one required Drive value to the base ScriptActivity's script.
 * Design time rejects an empty Drive display value. At run time the activity builds the Drive and
 * Result arguments, links the Drive item object, and runs ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;
using Microsoft.Win32;

namespace PolicyExecutor 
{
    public sealed class EnableRestore : ScriptActivity
    {
        public InArgument<string> Drive { get; set; }

        public string Drive_DisplayArg { get; set; }

        public InArgument<object> Drive_Item { get; set; }

        public string Drive_ItemProp { get; set; }
        
        public EnableRestore()
            : base()
        {
            DisplayName = "Enable Restore";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Drive", Drive_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgs = new List<ScriptArgument>();
            
            // The run parameters are cleared before arguments are added, so entries from an
            // earlier execution of this instance are not carried over.
            m_dicRunParameters.Clear();
           
            lArgs.Add(new ScriptArgument("Drive", Drive_ItemProp, typeof(string), this.Drive.Get(context), this.Drive.Direction.ToString(), true));
            AddLinkedOjbect("Drive", Drive_Item.Get(context));

            lArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            
            ExecuteDebug(lArgs);
        }
    }
}
