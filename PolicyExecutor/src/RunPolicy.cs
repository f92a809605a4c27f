/*
 * Runs another stored policy as a synchronous child workflow. CacheMetadata finds the policy
 * document, first in a local .amp file under FileUtils.LogPath and otherwise from the data
 * provider, which also writes that file. It then checks the version, validates the embedded
 * workflow and registers a runtime argument for each InArgs entry. Execute relies on the
 * PolicyXaml cached by that step, so CacheMetadata must have filled it first. Execute writes the
 * configured values into the start parameters and variable defaults, loads the inner Activity and
 * invokes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Activities;
using System.Activities.Statements;
using System.Activities.XamlIntegration;
using System.Activities.Validation;
using System.Collections.ObjectModel;
using System.IO;


namespace PolicyExecutor
{
	public sealed class RunPolicy : ScriptActivity
    {
        /// <summary>
        /// Used both as the file name stem of the local copy and as the key passed to the data
        /// provider; when null, CacheMetadata stops after the name check.
        /// </summary>
        public string RunPolicyId { get; set; }
        public string RunPolicyName { get; set; }
        /// <summary>
        /// Keyed by parameter name. Each entry has a value argument, which may be null, and an Item
        /// argument, which must not be null because CacheMetadata and SetStartParameters read it
        /// without a check.
        /// </summary>
        public Dictionary<string, InArg> InArgs { get; set; }
        public bool IsUpdated { get; set; }
        private string PolicyXaml { get; set; }
          
        private static XNamespace ns = "http://schemas.microsoft.com/netfx/2009/xaml/activities";
        private static XNamespace p = "clr-namespace:PolicyExecutor;assembly=PolicyExecutionEngine";

        public RunPolicy()
        {
            this.DisplayName = "Run Policy";
            InArgs = new Dictionary<string, InArg>();

        }

        #region cache metadata
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Policy Name", RunPolicyName);
            if (RunPolicyId == null)
            {
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(PolicyXaml))
                {
                    try
                    {
                        // Example: RunPolicyId "abc" reads LogPath\abc.amp. A missing file is
                        // swallowed so that the server is tried next; any other read error falls
                        // to the outer catch.
                        PolicyXaml = (string)FileUtils.ReadFile(FileUtils.LogPath + @"\" + RunPolicyId + ".amp");
                    }
                    catch (System.IO.FileNotFoundException) { }
                    if (string.IsNullOrEmpty(PolicyXaml))
                    {
                        // no local copy of the policy found. need to get it from the Policy Server
                        string strWSDL = string.Empty;
                        // Only a zero return counts as success; on any other code PolicyXaml stays
                        // empty and the check below reports the download message.
                        if (dataProvider.DataproviderWSDL.Get_WSDL(RunPolicyId, ref strWSDL) == 0)
                        {
                            FileUtils.WriteFile(FileUtils.LogPath, RunPolicyId + ".amp", strWSDL);

                            PolicyXaml = strWSDL;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading becomes a validation error carrying the exception
                // message, and no runtime arguments are registered.
                ValidationError error = new ValidationError("Run Policy: Click 'Download' to update the linked policy " + ex.Message);
                metadata.AddValidationError(error);
                return;
            }


            if (string.IsNullOrEmpty(PolicyXaml) || string.IsNullOrWhiteSpace(PolicyXaml))
            {
                ValidationError error = new ValidationError("Run Policy: Click 'Download' to update the linked policy");
                metadata.AddValidationError(error);
                return;
            }

            if (!AmpVersion.Supported(PolicyXaml))
            {
                ValidationError error = new ValidationError("Run Policy: The version of this policy is not supported by this version of the designer");
                metadata.AddValidationError(error);
                return;
            }

            if (PolicyXaml != null)
            {
                // Only the root's ns:Activity child is loaded. Parsing and loading run outside the
                // try, so malformed XAML throws out of CacheMetadata instead of becoming a
                // validation error.
                XDocument doc = XDocument.Parse(PolicyXaml);
                var activity = ActivityXamlServices.Load(doc.Root.Element(ns + "Activity").CreateReader());
                ValidationResults results = ActivityValidationServices.Validate(activity);
				
				string strPolicyName = "Run Policy: " + RunPolicyName;

                foreach (ValidationError err in results.Errors)
                {
                    // Each inner error is prefixed with the policy name and cut by
                    // StringUtils.SubstringAfter at the marker "error:", so it is reported as an
                    // error of this activity.
                    ValidationError error = new ValidationError(strPolicyName + " " + StringUtils.SubstringAfter(err.Message, "error:"));
                    metadata.AddValidationError(error);
                }

                // Example: an entry named Server that has a value argument yields the runtime
                // arguments Server and Server_Item; without a value argument only Server_Item is
                // registered, and that one is always optional.
                Collection<RuntimeArgument> arguments = new Collection<RuntimeArgument>();
                foreach (InArg inArg in InArgs.Values)
                {
                    if (inArg.Arg != null)
                    {
                        RuntimeArgument inputArgument = new RuntimeArgument(inArg.Name, inArg.Arg.ArgumentType, inArg.Arg.Direction, inArg.isRequired);
                        metadata.Bind(inArg.Arg, inputArgument);
                        arguments.Add(inputArgument);
                    }

                    RuntimeArgument itemArgument = new RuntimeArgument(inArg.Name + "_Item", inArg.Item.ArgumentType, inArg.Item.Direction, false);
                    metadata.Bind(inArg.Item, itemArgument);
                    arguments.Add(itemArgument);
                }

                // Replaces the argument collection with this dynamically built one, so the InArgs
                // bindings are what the runtime sees.
                metadata.SetArgumentsCollection(arguments);
            }
        }
        #endregion

        #region build in arguments
        /// <summary>
        /// Reads Parameter elements under the root that have ParameterName, Label, ParameterType
        /// and an optional Value. Elements without ParameterName are skipped. A missing Label or
        /// ParameterType, or a name already in InArgs, throws; the catch swallows it and the
        /// remaining parameters are not added.
        /// </summary>
        private void buildInArguments(string strXmlParameters)
        {
            if (string.IsNullOrEmpty(strXmlParameters)) return;
            try
            {
                string strName;
                string strLabel;
                string strType;
                string strValue;
                XDocument doc = XDocument.Parse(strXmlParameters);
                foreach (XElement xInArguments in doc.Root.Elements("Parameter"))
                {
                    if (xInArguments.Attribute("ParameterName") != null)
                    {
                        strName = xInArguments.Attribute("ParameterName").Value.ToString();
                        strLabel = xInArguments.Attribute("Label").Value.ToString();
                        strType = xInArguments.Attribute("ParameterType").Value.ToString();
                        strValue = null;
                        if (xInArguments.Attribute("Value") != null)
                        {
                            strValue = xInArguments.Attribute("Value").Value.ToString();
                        }
                        InArgs.Add(strName, new InArg(strName, strLabel, strValue, true, strType));
                    }
                }
            }
            catch (Exception ex) { }
        }
        #endregion

        #region getIterationValue
        /// <summary>
        /// Reads the linked item object and passes it, with the configured ItemProp, to
        /// ReflectionUtil.GetPropertyValue. Callers cast the result to string, so a non-string
        /// value throws there.
        /// </summary>
        private object getIterationValue(InArg arg, NativeActivityContext context)
        {
            object itemValue = arg.Item.Get(context);
            return ReflectionUtil.GetPropertyValue(itemValue, arg.ItemProp);
        }
        #endregion

        #region setStartParameter
        /// <summary>
        /// The root's Object element carries a second XML document in its Data attribute, whose
        /// Parameters list holds one Parameter per input. For each configured input the matching
        /// Value is replaced, and so is the Default of the same-named PolicySequence variable when
        /// one exists. With no InArgs nothing is rewritten and the proxy is not called.
        /// </summary>
        private void SetStartParameters(NativeActivityContext context, XDocument doc)
        {
            if (InArgs.Count == 0) return;

            XDocument docStartProps = null;
            if (doc.Root.Element("Object").Attribute("Data").Value != null)
            {
                docStartProps = XDocument.Parse(doc.Root.Element("Object").Attribute("Data").Value.ToString());
            }

            foreach (string key in InArgs.Keys)
            {
                InArg arg = InArgs[key];

                // A linked item takes precedence: when both an item and a value argument are set,
                // only the item's property is used; when neither is set, the stored value is left
                // unchanged.
                if (arg.Item.Get(context) != null)
                {
                    //Item is configured
                    foreach (XElement parameter in docStartProps.Root.Element("Parameters").Elements("Parameter"))
                    {
                        if (parameter.Attribute("ParameterName").Value.ToString().Equals(key))
                        {
                            parameter.Attribute("Value").Value = (string)getIterationValue(arg, context);

                            //Need to update the policy variables too.
                            XElement sequence = doc.Root.Element(ns + "Activity").Element(p + "PolicySequence");
                            // A missing PolicySequence or Variables element ends the search after
                            // the parameter has already been updated; only variables that already
                            // have a Default attribute are changed.
                            if (sequence == null)
                                break;
                            XElement variables = sequence.Element(p + "PolicySequence.Variables");
                            if (variables == null)
                                break;
                            foreach (XElement variable in variables.Elements(ns + "Variable"))
                            {
                                if (variable.Attribute("Default") != null && variable.Attribute("Name").Value.ToString().Equals(key))
                                {
                                    variable.Attribute("Default").Value = (string)getIterationValue(arg, context);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                else if (arg.Arg != null && arg.Arg.Get(context) != null)
                {
                    //Argument is configured
                    foreach (XElement parameter in docStartProps.Root.Element("Parameters").Elements("Parameter"))
                    {
                        if (parameter.Attribute("ParameterName").Value.ToString().Equals(key))
                        {
                            string val = "";
                            // ParameterType decides the conversion: "string" is cast, while
                            // "number" is unboxed as double and "date" as DateTime, then passed to
                            // Convert.ToString, which uses the current culture. Any other type
                            // leaves val empty. Example: 2.5 becomes "2.5" under en-US.
                            if ("string".Equals(parameter.Attribute("ParameterType").Value.ToString()))
                            {
                                val = (string)arg.Arg.Get(context);
                            }
                            else if ("number".Equals(parameter.Attribute("ParameterType").Value.ToString()))
                            {
                                val = Convert.ToString((double)arg.Arg.Get(context));
                            }
                            else if ("date".Equals(parameter.Attribute("ParameterType").Value.ToString()))
                            {
                                val = Convert.ToString((DateTime)arg.Arg.Get(context));
                            }
                            parameter.Attribute("Value").Value = val;

                            //Need to update the policy variables too.
                            XElement sequence = doc.Root.Element(ns + "Activity").Element(p + "PolicySequence");
                            if (sequence == null)
                                break;
                            XElement variables = sequence.Element(p + "PolicySequence.Variables");
                            if (variables == null)
                                break;
                            foreach (XElement variable in variables.Elements(ns + "Variable"))
                            {
                                if (variable.Attribute("Default") != null && variable.Attribute("Name").Value.ToString().Equals(key))
                                {
                                    variable.Attribute("Default").Value = val;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }

            // The edited parameters are serialized back into Data without formatting and the whole
            // document goes to the proxy. Execute loads this same XDocument next, so the variable
            // edits reach the run.
            doc.Root.Element("Object").Attribute("Data").Value = docStartProps.ToString(SaveOptions.DisableFormatting);

            InteractiveProxy.AddStartParameters(doc.ToString());
        }
        #endregion

        #region deleteTempFile
        private void deleteTempFile(string strPath)
        {
            try
            {
                File.Delete(strPath);
            }
            catch (Exception ex) { }
        }
        #endregion

        #region execute
        protected override void Execute(NativeActivityContext context)
        {
            try
            {
                // The local copy is removed before running, so a later load that starts with an
                // empty PolicyXaml fetches from the data provider again; this run uses the copy
                // held in memory.
                deleteTempFile(FileUtils.LogPath + @"\" + RunPolicyId + ".amp");

                XDocument doc = XDocument.Parse(PolicyXaml);
                Dictionary<string, object> dicProperties = new Dictionary<string, object>();
                // The root's ID attribute becomes the child's PolicyGUID input; WorkflowInvoker
                // rejects inputs the loaded activity does not declare, so it must have an argument
                // of that name.
                dicProperties.Add("PolicyGUID", doc.Root.Attribute("ID").Value.ToString());
                
                SetStartParameters(context, doc);
                var workflow1 = ActivityXamlServices.Load(doc.Root.Element(ns + "Activity").CreateReader());
                WorkflowInvoker.Invoke(workflow1, dicProperties);

                // Sets the proxy's PolicyGUID from this activity's own data context, which is the
                // outer workflow's value; Find returns null when that context has no PolicyGUID,
                // and this line then throws.
                InteractiveProxy.StartObjParameters.PolicyGUID = (string)context.DataContext.GetProperties().Find("PolicyGUID", false).GetValue(context.DataContext);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        #endregion
    }
}
