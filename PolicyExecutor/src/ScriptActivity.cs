/*
 * Abstract base for script-backed workflow activities. It names each instance, offers design-time
 * validation helpers that add formatted errors to the metadata, and provides several ways to run a
 * ScriptObject built from the activity's TypeName, DisplayName and a list of ScriptArguments.
 * Subclasses fill m_dicRunParameters through AddLinkedOjbect and then call one of the Execute or
 * ExecuteDebug variants. Most of these variants store the object in the static
 * InteractiveProxy.CurrentObj and ask InteractiveProxy to run with the dictionary.
 * ExecuteAsLoggedOnUser instead writes the script to a temporary file, launches powershell.exe
 * itself and sets Result and ResultString from the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Activities;
using System.Activities.Validation;
using System.Activities.Statements;
using System.Windows.Markup;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.ComponentModel;
using System.Security.Principal;
using Microsoft.VisualBasic.Activities;
using System.Reflection;
using System.IO;
namespace PolicyExecutor
{
    /// <summary>
    /// Derives from NativeActivity&lt;double&gt;, so Result, which subclasses pass as a
    /// ScriptArgument named "Result", is a double output.
    /// </summary>
    public abstract class ScriptActivity : NativeActivity<double>
    {
        /// <summary>
        /// Execute64bit passes the member's name, "Text" or "Xml", to ScriptObject as a string.
        /// </summary>
        public enum OutputType
        {
            Text,
            Xml
        }

        /// <summary>
        /// Formatted with the activity's DisplayName as {0} and the argument name as {1}; for
        /// example "Drive" on Get Available Disk Space gives "Get Available Disk Space (GB): Value
        /// for a required argument 'Drive' was not supplied".
        /// </summary>
        private static String VALIDATION_ERR = "{0}: Value for a required argument '{1}' was not supplied";
        private static String VALIDATION_INT_ERR = "{0}: Value for a required argument '{1}' is not be a number";
        private static String VALIDATION_INVALID_ERR = "{0}: Value for argument '{1}' is not valid";

        //Member Variables added to Activities
        protected object m_objForEachItem { get; set; }
        public bool m_bTextLinkChange { get; set; }

        //Member Variables for script designer attributes
        private string m_strScriptDir;
        //Moniker used  by SharedVariables.RegisterExecuteScript to ID this Get action. 
        private string m_strMoniker;
        //Identifies the DLL from which an external activity was loaded from.
        private string m_strTypeName;


        private InArgument<string> AssemblyNameValue;

        /// <summary>
        /// Set in the constructor to the full name of the assembly that defines ScriptActivity,
        /// even for subclasses declared elsewhere.
        /// </summary>
        public InArgument<string> AssemblyName
        {
            get { return AssemblyNameValue; }
            set { AssemblyNameValue = value; }
        }

        //Dictionary for additional objects pass to the Desiger UI
        public Dictionary<string, object> m_dicRunParameters = new Dictionary<string, object>();

        public ScriptActivity()
        {
            // Each instance gets a fresh GUID string, so two copies of the same activity type
            // carry different monikers.
            this.Moniker = System.Guid.NewGuid().ToString();

            this.Constraints.Add(LimitParentCountConstraint.GetConstraint());

            // Runs before any subclass constructor body, while DisplayName still holds the
            // workflow default; subclasses that assign DisplayName afterwards override the
            // looked-up name but leave TypeName alone.
            LookupDisplayName();

            this.AssemblyName = typeof(ScriptActivity).Assembly.FullName;
        }

        #region CacheMetaDataActions

        protected void LookupDisplayName()
        {
            //The DispalyName defaults to Type name, so it will reference the correct xml
            //If found, set the DisplayName to the value in the xml file.
            TypeName = this.DisplayName;
            // Only a missing file is tolerated; any other exception from
            // XmlScriptRepository.DisplayName propagates out of the constructor.
            try
            {
                this.DisplayName = XmlScriptRepository.DisplayName(TypeName);
            }
            catch (FileNotFoundException)
            {
                //do nothing....file missing and were using a default name.
            }
        }

        protected void ValidateRequiredString(NativeActivityMetadata metadata, String ArgumentName, string DisplayArgument)
        {
            // IsNullOrWhiteSpace already covers both tests, so null, "" and "   " each add the
            // missing-value error.
            if (String.IsNullOrEmpty(DisplayArgument) || String.IsNullOrWhiteSpace(DisplayArgument))
            {
                AddValidationError(metadata, ArgumentName);
            }
        }

        protected void ValidateRequiredNumber(NativeActivityMetadata metadata, String ArgumentName, String strDisplayArgument, Argument argument)
        {
            if (argument != null)
            {
                // An expression of exactly VisualBasicValue<double> skips validation here; any
                // other expression type, or a null argument, falls through to the text checks.
                if (argument.Expression.GetType().Equals(typeof(VisualBasicValue<double>)))
                {
                    //type is a VisualBasicValue in argument drop down, this case will be validated in the expression builder on save, thus will return
                    return;
                }
            }

            //for all other cases
            ValidateRequiredNumber(metadata, ArgumentName, strDisplayArgument);
            return;
        }

        protected void ValidateNotRequiredNumber(NativeActivityMetadata metadata, String ArgumentName, String strDisplayArgument, Argument argument)
        {
            if (argument != null)
            {
                // Same skip as above but for the nullable VisualBasicValue<double?>, with a null
                // Expression tolerated.
                if (argument.Expression != null && argument.Expression.GetType().Equals(typeof(VisualBasicValue<double?>)))
                {
                    //type is a VisualBasicValue in argument drop down, this case will be validated in the expression builder on save, thus will return
                    return;
                }
            }

            //check if display argument is given
            if (String.IsNullOrWhiteSpace(strDisplayArgument))
            {
                //no display parameter is given, thus no validation needed
                return;
            }

            //for all other cases
            Double temp = 0;
            // Blank text was accepted above, so only non-blank text that fails Double.TryParse
            // under the current culture, such as "abc", reports the invalid-value error.
            if (!Double.TryParse(strDisplayArgument, out temp))
            {
                AddValidationInvalidError(metadata, ArgumentName);
            }
        }

        protected void ValidateRequiredNumber(NativeActivityMetadata metadata, String ArgumentName, String strDisplayArgument)
        {
            if (String.IsNullOrEmpty(strDisplayArgument) || String.IsNullOrWhiteSpace(strDisplayArgument))
            {
                AddValidationError(metadata, ArgumentName);
                // Returning here keeps a blank value from also getting the not-a-number error, so
                // at most one error is added per argument.
                return;
            }

            Double temp = 0;
            if (!Double.TryParse(strDisplayArgument, out temp))
            {
                AddValidationError_Number(metadata, ArgumentName);
            }
        }

        protected void ValidateRequiredDate(NativeActivityMetadata metadata, String ArgumentName, String strDisplayArgument, InArgument<DateTime> Arg)
        {
            if (String.IsNullOrEmpty(strDisplayArgument) || String.IsNullOrWhiteSpace(strDisplayArgument))
            {
                AddValidationError(metadata, ArgumentName);
                return;
            }

            // Parsing is skipped when ArgumentUtil.IsInArgumentLinked reports the argument as
            // linked; otherwise text such as "abc" that DateTime.TryParse rejects reuses the
            // missing-value message rather than a date-specific one.
            if (!ArgumentUtil.IsInArgumentLinked<DateTime>(Arg))
            {
                DateTime temp = DateTime.Now;
                if (!DateTime.TryParse(strDisplayArgument, out temp))
                {
                    AddValidationError(metadata, ArgumentName);
                }
            }
        }

        protected void AddValidationError(NativeActivityMetadata metadata, String ArgumentName)
        {
            metadata.AddValidationError(new ValidationError(String.Format(ScriptActivity.VALIDATION_ERR, this.DisplayName, ArgumentName)));
        }


        /// <summary>
        /// Reached only from the three-argument ValidateRequiredNumber, when the text is present
        /// but not numeric.
        /// </summary>
        protected void AddValidationError_Number(NativeActivityMetadata metadata, String ArgumentName)
        {
            metadata.AddValidationError(new ValidationError(String.Format(ScriptActivity.VALIDATION_INT_ERR, this.DisplayName, ArgumentName)));
        }

        protected void AddValidationInvalidError(NativeActivityMetadata metadata, String ArgumentName)
        {
            metadata.AddValidationError(new ValidationError(String.Format(ScriptActivity.VALIDATION_INVALID_ERR, this.DisplayName, ArgumentName)));
        }
        #endregion

        public string Moniker
        {
            get { return this.m_strMoniker; }
            set { this.m_strMoniker = value; }
        }

        public string TypeName
        {
            get { return this.m_strTypeName; }
            set { this.m_strTypeName = value; }
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool Pause
        {
            get
            {
                return false;
            }
        }

        public string ScriptDirectory
        {
            get
            {
                // Null or empty falls back to a fixed string; any other value, whitespace
                // included, is returned as set.
                if (string.IsNullOrEmpty(m_strScriptDir))
                {
                    return "goog";
                }
                else
                {
                    return m_strScriptDir;
                }
            }
            set
            {
                m_strScriptDir = value;
            }
        }

        /// <summary>
        /// Null items are dropped; a second non-null item under the same key makes Dictionary.Add
        /// throw, which is why subclasses clear m_dicRunParameters first.
        /// </summary>
        public void AddLinkedOjbect(string strParameter, object o)
        {
            if (o != null)
            {
                m_dicRunParameters.Add(strParameter, o);
            }
        }

        /// <summary>
        /// Build the ScriptObject, publish it through the static InteractiveProxy.CurrentObj, then
        /// start the run with this instance's linked-object dictionary. Because CurrentObj is
        /// static, it holds whichever activity ran last.
        /// </summary>
        public void ExecuteDebug(List<ScriptArgument> execArgs)
        {
            //Create a temp activity with the args for execution.
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName, execArgs, InteractiveProxy.StartObjParameters);
            InteractiveProxy.CurrentObj = obj;

            //  Run the PowerShell script
            InteractiveProxy.Run(this.m_dicRunParameters);
        }

        /// <summary>
        /// Same as above, with the output element names handed to ScriptObject.
        /// </summary>
        public void ExecuteDebug(List<ScriptArgument> args, List<string> outputElementNames)
        {
            //Create a temp activity with the args for execution.
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName, args, InteractiveProxy.StartObjParameters, outputElementNames);
            InteractiveProxy.CurrentObj = obj;

            //  Run the PowerShell script
            InteractiveProxy.Run(this.m_dicRunParameters);
        }

        //global functions
        /// <param name="otType">Currently support OutputType.TEXT or OutputType.XML</param>
        public void Execute64bit(List<ScriptArgument> execArgs, ExecutionEngineEnums.RunspaceType rsType
            , OutputType outputType)
        {
            // Unlike ExecuteDebug, this passes the linked-object dictionary into the ScriptObject
            // as well as to RunWithConfiguration, together with the output type name and the
            // chosen runspace type.
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName, execArgs, InteractiveProxy.StartObjParameters, this.m_dicRunParameters, outputType.ToString());
            InteractiveProxy.CurrentObj = obj;

            //  Run the PowerShell script
            InteractiveProxy.RunWithConfiguration(this.m_dicRunParameters, rsType);
        }

        /// <summary>
        /// The script text goes to a GUID-named .ps1 in the temp folder, and powershell.exe runs it
        /// with the execution policy bypassed, no profile and a hidden window. CurrentObj is not
        /// set here; results are written straight into the "Result" and "ResultString" arguments
        /// and reported once at the end.
        /// </summary>
        public void ExecuteAsLoggedOnUser(List<ScriptArgument> args, string strRunAs)
        {
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName,
                args, InteractiveProxy.StartObjParameters);

            //
            // PUT SCRIPT IN A TEMP FILE
            string strTempScriptFile = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + ".ps1");
            System.IO.File.WriteAllText(strTempScriptFile, obj.Script);

            //
            // CREATE SHELL EXECUTION
            //
            // CONSTRUCT COMMANDLINE
            string CommandLine = "powershell.exe";

            // CONSTRUCT ARGS
            string arguments = string.Format(
                "-executionPolicy ByPass -NoLogo -NonInteractive -NoProfile -WindowStyle Hidden -File \"{0}\"",
                strTempScriptFile);

            //
            // APPLICATION LOADER
            //
            const string CurrentDirectory = null;
            // string.Compare is case-sensitive, so only the exact value "CLU" takes the
            // logged-on-user path; anything else, null included, starts the process directly.
            if (string.Compare(strRunAs, "CLU") == 0)
            {
                // INFORMATION FOR STARTING THE PROCESS
                ApplicationLoader.PROCESS_INFORMATION pInfo = new ApplicationLoader.PROCESS_INFORMATION();

                //if we are running in a system context, load the process to run in loggedon user's context.  
                if (ApplicationLoader.StartProcessAsLoggedOnUser_FromRunProgram(CommandLine,
                    arguments, CurrentDirectory, out pInfo))
                {
                    // This branch sets Result 0 and ResultString "Success" as soon as
                    // StartProcessAsLoggedOnUser_FromRunProgram returns true; no exit code is read
                    // here.
                    ScriptArgument Result = args.Find(a => a.Name.Equals("Result"));
                    if (Result != null)
                    {
                        Result.SetResult(0);
                    }

                    ScriptArgument ResultString = args.Find(a => a.Name.Equals("ResultString"));
                    if (ResultString != null)
                    {
                        ResultString.SetResult("Success");
                    }

                }
                else
                {
                    // A failed launch sets Result to 1 and leaves ResultString untouched.
                    ScriptArgument Result = args.Find(a => a.Name.Equals("Result"));
                    if (Result != null)
                    {
                        Result.SetResult(Convert.ToDouble(1));
                    }
                }
            }
            else
            {
                try
                {
                    //information for starting the process
                    Process proc = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = CommandLine,
                            Arguments = arguments,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true
                        }
                    };

                    proc.Start();

                    string StandardOutput = string.Empty;
                    // Reads standard output line by line until the stream ends, joining lines with
                    // CRLF, so two lines "a" and "b" become "a\r\nb\r\n".
                    while (!proc.StandardOutput.EndOfStream)
                    {
                        StandardOutput += proc.StandardOutput.ReadLine() + "\r\n";
                    }

                    ScriptArgument ResultString = args.Find(a => a.Name.Equals("ResultString"));
                    if (ResultString != null)
                    {
                        ResultString.SetResult(StandardOutput);

                    }

                    // Result takes the process exit code after all output has been read.
                    ScriptArgument Result = args.Find(a => a.Name.Equals("Result"));
                    if (Result != null)
                    {
                        Result.SetResult(proc.ExitCode);
                    }
                }
                catch
                {
                    // Any exception in this branch ends with Result set to 1; a ResultString
                    // already set stays as it is.
                    ScriptArgument Result = args.Find(a => a.Name.Equals("Result"));
                    if (Result != null)
                    {
                        Result.SetResult(Convert.ToDouble(1));
                    }

                }

            }
            // The step is reported once, with the results of the external run.
            if (InteractiveProxy.ResultsHandler != null)
            {
                // The ScriptObject created at the start is passed, whichever branch ran.
                InteractiveProxy.ResultsHandler.OutputObjectResults(obj);
            }
        }

        /// <summary>
        /// Uses the ScriptObject overload that takes explicit script text, then runs it through
        /// RunAsLoggedOnUser with the caller's flag.
        /// </summary>
        public void ExecuteDebug(List<ScriptArgument> args, string script, bool bRunAsCurrentUser)
        {
            //Create a temp activity with the args for execution.
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName, script, args);
            InteractiveProxy.CurrentObj = obj;

            InteractiveProxy.RunAsLoggedOnUser(this.m_dicRunParameters,bRunAsCurrentUser);
        }

        /// <summary>
        /// Like ExecuteAppLoader but with explicit script text; both run through RunNoPipe rather
        /// than Run.
        /// </summary>
        public void ExecuteRunScriptAppLoader(List<ScriptArgument> lArgs, string strScript)
        {
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName, strScript, lArgs);
            InteractiveProxy.CurrentObj = obj;

            //  Run the PowerShell script
            InteractiveProxy.RunNoPipe(this.m_dicRunParameters);
        }

        /// <summary>
        /// Builds the ScriptObject only to read back its Script text; nothing runs and CurrentObj
        /// is left unchanged.
        /// </summary>
        public string ProcessScript(List<ScriptArgument> args, string script)
        {
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName, script, args);

            return obj.Script;
        }

        public void ExecuteAppLoader(List<ScriptArgument> lArgs)
        {
            ScriptObject obj = new ScriptObject(this.TypeName, this.DisplayName, lArgs, InteractiveProxy.StartObjParameters);
            InteractiveProxy.CurrentObj = obj;
            //  Run the PowerShell script
            InteractiveProxy.RunNoPipe(this.m_dicRunParameters);
        }


        /// <summary>
        /// The WindowsIdentity is disposed on return; the result is true only for the LocalSystem
        /// account.
        /// </summary>
        public bool RunningAsSystem()
        {
            using (WindowsIdentity self = WindowsIdentity.GetCurrent())
            {
                if (self.IsSystem)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }



    }
}
