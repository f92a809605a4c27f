/*
 * A workflow activity that passes one Computer input, its linked item, a HotFixes output and the
 * inherited Result to ExecuteDebug. It has no CacheMetadata override, so Computer gets no
 * ValidateRequiredString check here.
 */
using System;
using System.Activities;
using System.Collections;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class HotFix : ScriptActivity
    {
        /// <summary>
        /// The constructor is empty, so unlike the other activities DisplayName is not set here.
        /// </summary>
        public HotFix()
        {
        }

        public InArgument<string> Computer { get; set; }
        public String Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public String Computer_ItemProp { get; set; }
        public OutArgument<System.Collections.Generic.IEnumerable<object>> HotFixes { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
dArgs.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(String), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
dArgs.Add(new ScriptArgument("HotFixes", typeof(System.Collections.Generic.IEnumerable<object>), context, this.HotFixes, false));
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}
