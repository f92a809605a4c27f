/*
 * Runs a script through Execute64bit for the database given by Database, which can be typed or
 * read from a property of a linked item. OutPut_64, MailboxCount and StoreSize are bound as string
 * outputs and Result as an integer output, all filled by the script. Unlike the mailbox deletion
 * step, Execute64bit is called without checking whether the process is 64-bit. CacheMetadata
 * requires the Database display text.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class ExchangeDatabaseStatistics : ScriptActivity
    {
        public InArgument<String> Database { get; set; }

        public String Database_DisplayArg { get; set; }

        public InArgument<Object> Database_Item { get; set; }

        public String Database_ItemProp { get; set; }

        public OutArgument<string> OutPut_64 { get; set; }
        /// <summary>
        /// Both figures arrive as strings, so any numeric comparison of them needs a conversion
        /// first.
        /// </summary>
        public OutArgument<string> MailboxCount { get; set; }
        public OutArgument<string> StoreSize { get; set; }

        public ExchangeDatabaseStatistics()
        {
            DisplayName = "Exchange Database Statistics";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Database", Database_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            // Prepare script and parameters
            List<ScriptArgument> parameters = new List<ScriptArgument>();
            // Cleared first so that linked objects from a previous run of this instance do not
            // remain.
            m_dicRunParameters.Clear();
            parameters.Add(new ScriptArgument("Database", Database_ItemProp, typeof(string), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));
            parameters.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64, false));
            parameters.Add(new ScriptArgument("MailboxCount", typeof(string), context, MailboxCount, false));
            parameters.Add(new ScriptArgument("StoreSize", typeof(string), context, StoreSize, false));
            parameters.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            this.Execute64bit(parameters, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
    }
}
