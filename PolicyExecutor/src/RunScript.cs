/*
 * Workflow activity that runs a user-supplied script, stored Base64-encoded in script, with a
 * variable set of inputs and outputs held in two dictionaries. CacheMetadata registers every
 * dictionary entry, each input's linked item and the RunAsCLU flag as runtime arguments, and
 * Execute builds ScriptArguments from the same entries. When RunAsCLU is true, the prepared script
 * is launched as a separate powershell.exe process through ApplicationLoader, Result and any
 * ProcessID output are set here, and ExecuteRunScriptAppLoader follows. Otherwise the decoded
 * script text goes to ExecuteDebug.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Security.Principal;
using System.Text;

using Microsoft.VisualBasic.Activities;
using System.Runtime.InteropServices;
using System.Management.Automation.Runspaces;
using PolicyExecutionEngine;

namespace PolicyExecutor
{
    public sealed class RunScript : ScriptActivity
    {
        /// <summary>
        /// Both methods iterate only the dictionary values and use each entry's own Name, so the
        /// dictionary key itself is never read in this class.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, InArg> InArgs { get; set; }
        public System.Collections.Generic.Dictionary<string, OutArg> OutArgs { get; set; }

        public InArgument<bool> RunAsCLU { get; set; }

        /// <summary>
        /// Base64 text that Execute decodes as ASCII. Any byte above 127 in the decoded data
        /// therefore becomes '?'.
        /// </summary>
        public string script {get;set;}

        public String genArgEvent
        {
            get;
            set;

        }


        public RunScript()
            : base()
        {
            this.DisplayName = "Run Script";
            InArgs = new System.Collections.Generic.Dictionary<string, InArg>();
            OutArgs = new System.Collections.Generic.Dictionary<string, OutArg>();

            script = ""; // empty placeholder
        }

        /// <summary>
        /// Programmatically set the metadata (arguments and variables)
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // base.CacheMetadata is not called. SetArgumentsCollection at the end replaces the
            // argument set, so only what is added to this collection is registered.
            System.Collections.ObjectModel.Collection<RuntimeArgument> argCollection = new System.Collections.ObjectModel.Collection<RuntimeArgument>();

            foreach (InArg argumentPair in InArgs.Values)
            {
                // The value argument is bound only when Arg is an InArgument. The _Item argument
                // below is registered either way.
                if (null != (argumentPair.Arg as InArgument))
                {
                    var Argument = new RuntimeArgument(argumentPair.Name, argumentPair.Arg.ArgumentType, argumentPair.Arg.Direction, argumentPair.isRequired);
                    metadata.Bind((argumentPair.Arg as InArgument), Argument);
                    argCollection.Add(Argument);
                }
                // The item argument is named Name + "_Item" and is never required. Execute links
                // the item object under the same suffixed name.
                var Item_Argument = new RuntimeArgument(argumentPair.Name + "_Item", argumentPair.Item.ArgumentType, argumentPair.Item.Direction, false);
                metadata.Bind(argumentPair.Item, Item_Argument);
                argCollection.Add(Item_Argument);
            }

            foreach (OutArg argumentPair in OutArgs.Values)
            {
                var Argument = new RuntimeArgument(argumentPair.Name, argumentPair.Arg.ArgumentType, argumentPair.Arg.Direction);
                metadata.Bind(argumentPair.Arg, Argument);
                argCollection.Add(Argument);
            }
            // RunAsCLU is always registered as a bool input because Execute reads it on every run.
            var RunAs = new RuntimeArgument("RunAsCLU", typeof(bool), ArgumentDirection.In);
            metadata.Bind(this.RunAsCLU, RunAs);
            argCollection.Add(RunAs);

            metadata.SetArgumentsCollection(argCollection);

        }

        /// <summary>
        /// Returns a literal's value unchanged, or a Visual Basic expression's text in brackets, so
        /// expression x + 1 gives "[x + 1]". Returns an empty string for a null argument, a null
        /// expression or any other expression kind. The cast to InArgument&lt;string&gt; throws
        /// InvalidCastException for another argument type.
        /// </summary>
        public static string getMyInArgumentValue(System.Activities.Argument inArg)
        {
            if (null != inArg)
            {
                System.Activities.Activity<string> obj = ((System.Activities.InArgument<string>)inArg).Expression;
                
                VisualBasicValue<string> newObj = obj as VisualBasicValue<string>;

                if (obj is System.Activities.Expressions.Literal<string>)
                {
                    System.Activities.Expressions.Literal<string> result =
                        (System.Activities.Expressions.Literal<string>)obj;
                    return result.Value;
                }
                else if (obj is VisualBasicValue<string>)
                {
                    return "[" + newObj.ExpressionText + "]";
                }
            }
            return string.Empty;
        }

        protected override void Execute(NativeActivityContext context)
        {
            // Please note that the Custom Activity can support multiple arguments that do not use 
            // Directory Search and the ScriptArguments do not have to be of type string
            System.Collections.Generic.List<ScriptArgument> lstArgs = new System.Collections.Generic.List<ScriptArgument>();
            base.m_dicRunParameters.Clear();

            foreach (InArg argumentPair in InArgs.Values)
            {
                // Each input passes its own Arg.GetType(), a fixed In direction and the entry's
                // isRequired flag, rather than a fixed string type and true.
                lstArgs.Add(new ScriptArgument(argumentPair.Name, argumentPair.ItemProp, argumentPair.Arg.GetType(), argumentPair.Arg.Get(context), ArgumentDirection.In.ToString(), argumentPair.isRequired));
                AddLinkedOjbect(argumentPair.Name + "_Item", argumentPair.Item.Get(context));
            }

            foreach (OutArg argumentPair in OutArgs.Values)
            {
                // Outputs pass the context and the argument itself, like Result below.
                lstArgs.Add(new ScriptArgument(argumentPair.Name, argumentPair.Arg.GetType(), context, argumentPair.Arg));
            }
            lstArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            // RunAsCLU is also sent to the script as an ordinary argument in the list.
            lstArgs.Add(new ScriptArgument("RunAsCLU", typeof(bool), this.RunAsCLU.Get(context), this.RunAsCLU.Direction.ToString(), true));

            
            // A separate copy used only to read the flag below. The (Boolean) casts require its
            // Value to be a boxed bool.
            ScriptArgument arg = new ScriptArgument("RunAsCLU", typeof(bool), this.RunAsCLU.Get(context), this.RunAsCLU.Direction.ToString(), true);

            ApplicationLoader.PROCESS_INFORMATION PROCESS_INFO = new ApplicationLoader.PROCESS_INFORMATION();
            // When the flag is false, the decoded text goes straight to ExecuteDebug together with
            // the flag, and no separate process is started.
            if ((Boolean)arg.Value)
            {

                // ProcessScript combines the argument list with the decoded script. Its result is
                // used both on the command line and in ExecuteRunScriptAppLoader.
                string s = ProcessScript(lstArgs, Encoding.ASCII.GetString(Convert.FromBase64String(script)));


                // The script is wrapped in a script block and invoked with the call operator, &{
                // ... }, inside a non-interactive powershell.exe started through
                // ApplicationLoader. PROCESS_INFO receives the new process details.
                if (ApplicationLoader.StartProcessAsLoggedOnUser_FromRunScript
                    (
                        @"c:\WINDOWS\system32\windowspowershell\v1.0\powershell.exe -NonInteractive -Command ""&{ " + s + @" } "" "
                        , out PROCESS_INFO
                    ))
                {
                    // On success, Result is set to 0. An output named ProcessID, if one was
                    // declared in OutArgs, gets the new process id converted from dwProcessId.
                    int ProcessID = Convert.ToInt32(PROCESS_INFO.dwProcessId);
                    foreach (ScriptArgument arg2 in lstArgs)
                    {
                        if (string.Compare("Result", arg2.Name) == 0)
                        {
                            arg2.SetResult(0);
                        }
                        if (string.Compare("ProcessID", arg2.Name) == 0)
                        {
                            arg2.SetResult(ProcessID);
                        }

                    }

                    ExecuteRunScriptAppLoader(lstArgs, s);

                }
                else
                {
                    foreach (ScriptArgument arg2 in lstArgs)
                    {
                        if (string.Compare("Result", arg2.Name) == 0)
                        {
                            // When the start fails, Result is set to 1 as a double, and
                            // ExecuteRunScriptAppLoader still runs with the same script text.
                            arg2.SetResult(1d);
                        }
                    }

                    ExecuteRunScriptAppLoader(lstArgs, s);

                }
            }
            else ExecuteDebug(lstArgs, Encoding.ASCII.GetString(Convert.FromBase64String(script)), (Boolean)arg.Value);

        }

    }
}
