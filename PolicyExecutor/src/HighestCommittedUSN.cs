/*
 * A workflow activity that takes one NamingContext string and returns a USNResults collection
 * through ExecuteDebug. At cache time NamingContext is checked twice: once for presence through
 * its display text, and once by ActiveDirectoryUtil.ValidateDomainNameArgument. At run time its
 * value and linked item are packed together with the output and Result.
 */
using System;
using System.Activities;
using System.Collections;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class HighestCommittedUSN : ScriptActivity
    {
        public HighestCommittedUSN()
        {
            this.DisplayName = "Highest Committed USN";
        }

		public InArgument<string> NamingContext { get; set; }
        public String NamingContext_DisplayArg { get; set; }
        public InArgument<object> NamingContext_Item { get; set; }
        public String NamingContext_ItemProp { get; set; }
        public OutArgument<System.Collections.Generic.IEnumerable<object>> USNResults { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "NamingContext", this.NamingContext_DisplayArg);
           	// This check gets the InArgument itself plus DisplayName, whereas the presence check
           	// above sees only the display string.
           	ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, NamingContext, this.DisplayName);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();            
dArgs.Add(new ScriptArgument("NamingContext", this.NamingContext_ItemProp, typeof(String), this.NamingContext.Get(context), this.NamingContext.Direction.ToString(), true));
AddLinkedOjbect("NamingContext", this.NamingContext_Item.Get(context));
dArgs.Add(new ScriptArgument("USNResults", typeof(System.Collections.Generic.IEnumerable<object>), context, this.USNResults, false));
        	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}
