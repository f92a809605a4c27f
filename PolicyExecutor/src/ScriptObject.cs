/*
 * Builds the text of a PowerShell script for one policy step. It loads a script by type name and
 * rewrites %id%Name%id% placeholders into variables carrying a fresh 32-character id. It then
 * prepends assignment lines for input values and for optional embedded credentials. The
 * constructor chosen decides the path: create runs full substitution plus log rewriting, and
 * create_64 splits substitution around a wrapper that runs the body in a child powershell.exe. The
 * XML constructor only stores attributes so that Read can build a new object later. Every
 * constructor calls setImpersonateValue.
 */
using System.Activities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.Remoting;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PolicyExecutor
{
    public class ScriptObject : ScriptElement
    {
        /// <summary>
        /// Only the XML constructor sets m_attrs, and both Read and buildArgumentCollection read
        /// from it.
        /// </summary>
        private XmlAttributeCollection m_attrs;
        private List<ScriptArgument> m_outArgs;
        private List<ScriptArgument> m_inArgs;

        /// <summary>
        /// EmbeddedCreds becomes true only in the constructor that receives a user name, domain and
        /// password. Every other constructor leaves those three properties null.
        /// </summary>
        private bool EmbeddedCreds { get; set; }
        private string UserName { get; set; }
        private string Pwd { get; set; }
        private string Domain { get; set; }

        /// <summary>
        /// create loads the script keyed by TypeName, substitutes all parameters and wraps the
        /// result with the logger.
        /// </summary>
        public ScriptObject(string strName, string strDisplayName, List<ScriptArgument> scriptArgs, Parameters strParms)
            : base(strName, strDisplayName, scriptArgs, strParms)
        {
            EmbeddedCreds = false;

            setImpersonateValue();

            create();
        }

        /// <summary>
        /// The keys of dicRunParams decide which input variables create_64 forwards to the child
        /// powershell.exe, and strOutputType becomes its -OutputFormat value.
        /// </summary>
        public ScriptObject(string strName, string strDisplayName, List<ScriptArgument> scriptArgs, Parameters prmParms, Dictionary<string, object> dicRunParams, string strOutputType)
            : base(strName, strDisplayName, scriptArgs, prmParms)
        {
            EmbeddedCreds = false;
            setImpersonateValue();
            create_64(dicRunParams, strOutputType);
        }

        public ScriptObject(string strName, string strDisplayName, List<ScriptArgument> scriptArgs, Parameters strParms, List<string> outputParmNames)
            : base(strName, strDisplayName, scriptArgs, strParms, outputParmNames)
        {
            EmbeddedCreds = false;

            setImpersonateValue();

            create();
        }

        /// <summary>
        /// The only constructor that sets EmbeddedCreds, which is what lets the %id%UserName%id%,
        /// %id%Domain%id% and %id%Password%id% placeholders be replaced during substitution.
        /// </summary>
        public ScriptObject(string strName, string strDisplayName, List<ScriptArgument> scriptArgs, Parameters strParms, string strUserName, string strDomain, string strPwd)
           : base(strName, strDisplayName, scriptArgs, strParms)
        {
            UserName = strUserName;
            Domain = strDomain;
            Pwd = strPwd;
            EmbeddedCreds = true;

            setImpersonateValue();

            create();
        }

        /// <summary>
        /// Takes ready-made script text and substitutes parameters immediately, with no logging.
        /// Read uses the overload below instead, which leaves the text unsubstituted.
        /// </summary>
        public ScriptObject(string strName, string strDisplayName, string strScript, List<ScriptArgument> scriptArgs)
            : base(strName, strDisplayName, strScript, scriptArgs)
        {
            EmbeddedCreds = false;

            setImpersonateValue();
            SubstituteParameters();
        }

        public ScriptObject(string strName, string strDisplayName, string strScript, List<ScriptArgument> scriptArgs, Parameters strParms)
            : base(strName, strDisplayName, strScript, scriptArgs, strParms)
        {
            EmbeddedCreds = false;
            setImpersonateValue(); 
        }

        /// <summary>
        /// TypeName must exist as an attribute, otherwise .Value is read from null and throws. The
        /// optional script attribute is Base64 decoded as ASCII, so any byte above 127 becomes '?'.
        /// setImpersonateValue comes last because it looks up attributes by TypeName.
        /// </summary>
        public ScriptObject(XmlNode objectNode, XmlAttributeCollection objAttrs, Parameters parms)
            : base(objectNode, parms)
        {
            EmbeddedCreds = false;
            
            m_attrs = objAttrs;
            PolicyParameters = parms;

            TypeName = objAttrs.GetNamedItem("TypeName").Value;

            if (objAttrs.GetNamedItem("script") != null)
            {
                Script = Encoding.ASCII.GetString(Convert.FromBase64String(objAttrs.GetNamedItem("script").Value));
            }
            
            setImpersonateValue();
        }

        public string ScriptName { get; set; }
        public Parameters PolicyParameters { get; set; }

        /// <summary>
        /// Setting InputVars and OutputVars supplies the lists that buildArgumentCollection returns
        /// unchanged for RunScript.
        /// </summary>
        public List<ScriptArgument> InputVars
        {
            get
            {
                return m_inArgs;
            }
            set
            {
                m_inArgs = value;
            }
        }

        public List<ScriptArgument> OutputVars
        {
            get
            {
                return m_outArgs;
            }
            set 
            {
                m_outArgs = value;
            } 
        }
        #region BuildCommands

        /// <summary>
        /// Every call draws a new GUID, removes its dashes and uppercases it, giving 32 hex
        /// characters. That id is stored in UniqueString and joined into every variable name as
        /// _ID_Name, so variables from separate objects in one combined script do not collide.
        /// </summary>
        public override void SubstituteParameters()
        {

            string id = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
            UniqueString = id;

            try
            {


                // Credential placeholders are renamed only when EmbeddedCreds is set, but the
                // assignment lines below depend only on UserName being non-empty.
                if (EmbeddedCreds)
                {
                    Script = Script.Replace("%id%UserName%id%", "_" + id + "_UserName");
                    Script = Script.Replace("%id%Domain%id%", "_" + id + "_Domain");
                    Script = Script.Replace("%id%Password%id%", "_" + id + "_Password");
                }
                // Each Insert(0) lands in front of the previous line, so the final order is
                // Password, Domain, UserName. Each value sits in single quotes with any ' doubled
                // by QuoteLiteral.
                if (!string.IsNullOrEmpty(UserName))
                {
                    Script = Script.Insert(0, "$_" + id + "_UserName = '" + QuoteLiteral(UserName) + "'" + Environment.NewLine);
                    Script = Script.Insert(0, "$_" + id + "_Domain = '" + QuoteLiteral(Domain) + "'" + Environment.NewLine);
                    Script = Script.Insert(0, "$_" + id + "_Password = '" + QuoteLiteral(Pwd) + "'" + Environment.NewLine);
                }

                // An In argument takes one of three forms. A linked item property with no string
                // value becomes $_ID_Name.Prop. A bracketed [Parm] value is resolved and then
                // either referenced with its property or assigned. Any other value is assigned as
                // a single-quoted literal, or, when it is null, the placeholder just becomes the
                // bare variable.
                foreach (ScriptArgument arg in args)
                {
                    if (string.Compare("In", arg.Direction, true) == 0)
                    {

                        if (!string.IsNullOrEmpty(arg.LinkedPropertyName) && string.IsNullOrEmpty(arg.Value as string))
                        {
                            Script = Script.Replace("$%id%" + arg.Name + "%id%", "$_" + id + "_" + arg.Name + "." + arg.LinkedPropertyName.ToString());
                        }
                        else if (IsArgumentLinked(arg))
                        {
                            ScriptArgument newArg = new ScriptArgument();
                            // Square brackets are trimmed from both ends before lookup. If
                            // resolution fails, nothing is inserted or replaced for this argument.
                            if (resolveParameterValue(((string)arg.Value).Trim(new char[] { '[', ']' }), newArg))
                            {
                                if (!string.IsNullOrEmpty(arg.LinkedPropertyName))
                                {
                                    Script = Script.Replace("$%id%" + arg.Name + "%id%", (string)newArg.Value + '.' + arg.LinkedPropertyName.ToString());
                                }
                                else
                                {
                                    // This assignment uses double quotes and does not pass through
                                    // QuoteLiteral, so PowerShell expands any $ expressions inside
                                    // the resolved value.
                                    Script = Script.Insert(0, "$_" + id + "_" + arg.Name + " = " + '"' + newArg.Value + '"' + Environment.NewLine);
                                }
                            }
                        }
                        else
                        {
                            if (arg.Value == null)
                            {
                                Script = Script.Replace("$%id%" + arg.Name + "%id%", "$_" + id + "_" + arg.Name);
                            }
                            else
                            {
                                Script = Script.Insert(0, "$_" + id + "_" + arg.Name + " = " + "'" + QuoteLiteral(arg.Value) + "'" + Environment.NewLine);
                            }
                        }
                    }

                    // An Out argument whose value is a [Parm] link is registered with ScriptWriter
                    // under the bracket-free name, pointing at this object's $_ID_Name variable.
                    if (string.Compare("Out", arg.Direction, true) == 0 && IsArgumentLinked(arg))
                    {
                        string strParmName = ((string)arg.Value).Trim(new char[] { '[', ']' });
                        ScriptWriter.AddLinkedParameter(strParmName, new LinkedArgument(arg, "$_" + id + "_" + arg.Name));
                    }

                    // Result and ResultString, in any case, get the Script: scope prefix, so
                    // %id%Result%id% becomes Script:_ID_Result and assignments made inside
                    // functions reach script scope. Every other remaining placeholder becomes
                    // _ID_Name, so $%id%Count%id% turns into $_ID_Count.
                    if (string.Compare("Result", arg.Name, true) == 0 || string.Compare("ResultString", arg.Name, true) == 0)
                    {

                        Script = Script.Replace("%id%" + arg.Name + "%id%", "Script:" + '_' + id + '_' + arg.Name);
                    }
                    else
                    {
                        Script = Script.Replace("%id%" + arg.Name + "%id%", '_' + id + '_' + arg.Name);
                    }

                }

                // The type name goes on a comment line at the very top, after all other
                // prepending, so it sits above the assignment lines.
                Script = Script.Insert(0, '#' + TypeName + ' ' + Environment.NewLine);


            }
            catch (Exception ex)
            {
                // The rethrown exception carries only the original message behind a prefix.
                throw new Exception("Substitute Parameters " + ex.Message);
            }
        }


        /// <summary>
        /// First half of the split used by create_64. It matches the In handling of
        /// SubstituteParameters but skips Out registration, the general rename and the header. It
        /// returns the id so the second half can reuse the same variable names.
        /// </summary>
        public string SubstituteInputParameters()
        {

            string id = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
            UniqueString = id;

            try
            {


                if (EmbeddedCreds)
                {
                    Script = Script.Replace("%id%UserName%id%", "_" + id + "_UserName");
                    Script = Script.Replace("%id%Domain%id%", "_" + id + "_Domain");
                    Script = Script.Replace("%id%Password%id%", "_" + id + "_Password");
                }
                if (!string.IsNullOrEmpty(UserName))
                {
                    Script = Script.Insert(0, "$_" + id + "_UserName = '" + QuoteLiteral(UserName) + "'" + Environment.NewLine);
                    Script = Script.Insert(0, "$_" + id + "_Domain = '" + QuoteLiteral(Domain) + "'" + Environment.NewLine);
                    Script = Script.Insert(0, "$_" + id + "_Password = '" + QuoteLiteral(Pwd) + "'" + Environment.NewLine);
                }

                foreach (ScriptArgument arg in args)
                {
                    if (string.Compare("In", arg.Direction, true) == 0)
                    {

                        if (!string.IsNullOrEmpty(arg.LinkedPropertyName) && string.IsNullOrEmpty(arg.Value as string))
                        {
                            Script = Script.Replace("$%id%" + arg.Name + "%id%", "$_" + id + "_" + arg.Name + "." + arg.LinkedPropertyName.ToString());
                        }
                        else if (IsArgumentLinked(arg))
                        {
                            ScriptArgument newArg = new ScriptArgument();
                            if (resolveParameterValue(((string)arg.Value).Trim(new char[] { '[', ']' }), newArg))
                            {
                                if (!string.IsNullOrEmpty(arg.LinkedPropertyName))
                                {
                                    Script = Script.Replace("$%id%" + arg.Name + "%id%", (string)newArg.Value + '.' + arg.LinkedPropertyName.ToString());
                                }
                                else
                                {
                                    Script = Script.Insert(0, "$_" + id + "_" + arg.Name + " = " + '"' + newArg.Value + '"' + Environment.NewLine);
                                }
                            }
                        }
                        else
                        {
                            if (arg.Value == null)
                            {
                                Script = Script.Replace("$%id%" + arg.Name + "%id%", "$_" + id + "_" + arg.Name);
                            }
                            else
                            {
                                Script = Script.Insert(0, "$_" + id + "_" + arg.Name + " = " + "'" + QuoteLiteral(arg.Value) + "'" + Environment.NewLine);
                            }
                        }
                    }

                }

                return id;

            }
            catch (Exception ex)
            {
                throw new Exception("Substitute Parameters " + ex.Message);
            }
        }

        /// <summary>
        /// Second half of the split. It reuses the given id so names match those written by
        /// SubstituteInputParameters, then performs the Out registration, the general placeholder
        /// rename and the type-name header.
        /// </summary>
        public void SubstituteOutParameters(string strId)
        {
            string id = strId;
            UniqueString = id;
            try
            {


                if (EmbeddedCreds)
                {
                    Script = Script.Replace("%id%UserName%id%", "_" + id + "_UserName");
                    Script = Script.Replace("%id%Domain%id%", "_" + id + "_Domain");
                    Script = Script.Replace("%id%Password%id%", "_" + id + "_Password");
                }
                if (!string.IsNullOrEmpty(UserName))
                {
                    Script = Script.Insert(0, "$_" + id + "_UserName = '" + QuoteLiteral(UserName) + "'" + Environment.NewLine);
                    Script = Script.Insert(0, "$_" + id + "_Domain = '" + QuoteLiteral(Domain) + "'" + Environment.NewLine);
                    Script = Script.Insert(0, "$_" + id + "_Password = '" + QuoteLiteral(Pwd) + "'" + Environment.NewLine);
                }

                foreach (ScriptArgument arg in args)
                {
                    
                    if (string.Compare("Out", arg.Direction, true) == 0 && IsArgumentLinked(arg))
                    {
                        string strParmName = ((string)arg.Value).Trim(new char[] { '[', ']' });
                        ScriptWriter.AddLinkedParameter(strParmName, new LinkedArgument(arg, "$_" + id + "_" + arg.Name));
                    }

                    if (string.Compare("Result", arg.Name, true) == 0 || string.Compare("ResultString", arg.Name, true) == 0)
                    {

                        Script = Script.Replace("%id%" + arg.Name + "%id%", "Script:" + '_' + id + '_' + arg.Name);
                    }
                    else
                    {
                        Script = Script.Replace("%id%" + arg.Name + "%id%", '_' + id + '_' + arg.Name);
                    }

                }

                Script = Script.Insert(0, '#' + TypeName + ' ' + Environment.NewLine);


            }
            catch (Exception ex)
            {
                throw new Exception("Substitute Out Parameters " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a new object built from the saved attributes, or null when TypeName is missing.
        /// The script text comes from ScriptReader when none was decoded. The last character of the
        /// text is removed in both branches, and DisplayName must exist as an attribute.
        /// </summary>
        public ScriptElement Read()
        {
            if (Script == null)
            {
                if (m_attrs.GetNamedItem("TypeName") != null)
                {
                    ScriptName = m_attrs.GetNamedItem("TypeName").Value;

                    string strScript = ScriptReader.getScript(ScriptName);
                    // Passing true for bValueRequired makes a parameter with no attribute and an
                    // empty default throw instead of being skipped.
                    return new ScriptObject(ScriptName, m_attrs.GetNamedItem("DisplayName").Value, strScript.Remove(strScript.Length - 1), buildArgumentCollection(m_attrs, true), PolicyParameters);
                }
            }
            else
            {
                if (m_attrs.GetNamedItem("TypeName") != null)
                {
                    ScriptName = m_attrs.GetNamedItem("TypeName").Value;
                    return new ScriptObject(ScriptName, m_attrs.GetNamedItem("DisplayName").Value, Script.Remove(Script.Length - 1), buildArgumentCollection(m_attrs, true), PolicyParameters);
                }
            }
            return null;

        }
        #endregion

        #region UtilityFunctions

        /// <summary>
        /// Doubling a single quote is how PowerShell escapes it inside a single-quoted string, so
        /// it's becomes it''s. A null value becomes an empty string.
        /// </summary>
        private static string QuoteLiteral(object value)
        {
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// For RunScript, the held input and output lists are returned as they are. Otherwise both
        /// lists are reloaded from ScriptReader by ScriptName, and each parameter is matched
        /// against the XML attributes.
        /// </summary>
        private List<ScriptArgument> buildArgumentCollection(XmlAttributeCollection attrs, bool bValueRequired)
        {
            List<ScriptArgument> retVal = new List<ScriptArgument>();

            if (string.Compare(TypeName, "RunScript") == 0)
            {
                retVal.AddRange(m_inArgs);
                retVal.AddRange(m_outArgs);
                return retVal;
            }

            try
            {

                m_inArgs = ScriptReader.getInputParameters(ScriptName);

                foreach (ScriptArgument scriptParm in m_inArgs)
                {
                    object value = new object();
                    string strItemProp = string.Empty;
                    string strItem = string.Empty;
                    // A found input takes its value, item and property from the attributes. A
                    // missing input throws when values are required and its default is empty, is
                    // kept unchanged when values are not required, and is otherwise dropped.
                    if (getParameterValue(attrs, scriptParm.Name, ref value, ref strItemProp, ref strItem))
                    {
                        scriptParm.ForEachLinkedObject = strItem;
                        scriptParm.LinkedPropertyName = strItemProp;
                        scriptParm.Value = value;
                        retVal.Add(scriptParm);
                    }
                    else
                    {
                        if (bValueRequired && string.IsNullOrEmpty((string)scriptParm.Value))
                        {
                            throw new Exception("FAILED_TO_RETRIEVE_ARGUMENTVALUE " + scriptParm.Name);
                        }
                        else if (!bValueRequired)
                        {
                            retVal.Add(scriptParm);
                        }
                    }
    

                }

                m_outArgs = ScriptReader.getOutputParameters(ScriptName);

                foreach (ScriptArgument scriptParm in m_outArgs)
                {
                    object value = new object();
                    string strItemProp = string.Empty;
                    string strItem = string.Empty;
                    // A found output takes only its value. A missing output is never added, and it
                    // throws only when values are required and its default is empty.
                    if (getParameterValue(attrs, scriptParm.Name, ref value, ref strItemProp, ref strItem))
                    {
                      
                        scriptParm.Value = value;
                        retVal.Add(scriptParm);
                    }
                    else
                    {
                        if (bValueRequired && string.IsNullOrEmpty((string)scriptParm.Value))
                        {
                            throw new Exception("FAILED_TO_RETRIEVE_ARGUMENTVALUE " + scriptParm.Name);
                        }   

                    }


                }

                return retVal;

            }
            catch (Exception x)
            {

                throw x;
            }


        }

        /// <summary>
        /// Attribute names are compared case-sensitively, and the search returns true only when one
        /// matches. A {x:Null} value means the argument is bound through an item: Name="{x:Null}"
        /// with Name_Item="[srv]" yields the value "[srv]", and the property comes from
        /// Name_ItemProp. Either attribute may be absent, which leaves its ref value as passed in.
        /// </summary>
        private bool getParameterValue(XmlAttributeCollection parms, string strParmName, ref object oValue, ref string strItemProp, ref string strItem)
        {
            bool bRetVal = false;

            foreach (XmlAttribute attr in parms)
            {
                if (string.Compare(attr.Name, strParmName) == 0)
                {
                    if (string.Compare("{x:Null}", attr.Value) == 0)
                    {
                        if (parms.GetNamedItem(strParmName + "_ItemProp") != null)
                        {
                            strItemProp = parms.GetNamedItem(strParmName + "_ItemProp").Value;
                        }
                        if (parms.GetNamedItem(strParmName + "_Item") != null)
                        {
                            strItem = parms.GetNamedItem(strParmName + "_Item").Value;
                            oValue = parms.GetNamedItem(strParmName + "_Item").Value;
                        }
                        bRetVal = true;
                        break;
                    }
                    else
                    {
                        oValue = attr.Value;
                        bRetVal = true;
                        break;
                    }
                }

            }

            return bRetVal;

        }

        /// <summary>
        /// Sets Impersonate from the first attribute named Impersonate in any case. Only the exact
        /// lowercase text true enables it, so True yields false. With no such attribute,
        /// Impersonate is left unchanged.
        /// </summary>
        private void setImpersonateValue()
        {
            List<System.Xml.Linq.XAttribute> attr = ScriptReader.getScriptAttributes(TypeName);
            foreach (System.Xml.Linq.XAttribute attribute in attr)
            {
                if (string.Compare("Impersonate", attribute.Name.ToString(), true) == 0)
                {

                    if (attribute.Value.ToString() == "true")
                        Impersonate = true;
                    else
                        Impersonate = false;

                    break;
                }
            }
        }

        /// <summary>
        /// The script is substituted first and then handed to a LogObject, whose
        /// SubstituteLogStatements rewrites it. The result replaces Script with each nul character
        /// turned into a space, and the logger's LogScript is prepended.
        /// </summary>
        private void create()
        {
            Script = ScriptReader.getScript(TypeName);
            SubstituteParameters();
            LogObject logObj = new LogObject(TypeName, ScriptReader.getScript("Logger"), "", "", "");
            logObj.SubstituteParameters();
            logObj.Script = Script;
            logObj.SubstituteLogStatements();
            Script = logObj.Script.Replace('\0', ' ');
            Script = Script.Insert(0, logObj.LogScript);
        }

        /// <summary>
        /// Only input substitution runs before wrapping. The logger script is inserted ahead of the
        /// body, and then the wrapper is inserted ahead of both, so the logger code ends up inside
        /// the -Command block. Unlike create, SubstituteLogStatements is not run here.
        /// </summary>
        private void create_64(Dictionary<string, object> dicRunParams, string strOutputType)
        {

            Script = ScriptReader.getScript(TypeName);
            string strId = SubstituteInputParameters();
            LogObject logObj = new LogObject(TypeName, ScriptReader.getScript("Logger"), "", "", "");
            logObj.SubstituteParameters();
            Script = Script.Insert(0, logObj.LogScript);
        
            // The wrapper sets ErrorActionPreference to Continue and loads this assembly by its
            // full name so that PolicyExecutor.Redirection can be called. It then captures the
            // child powershell.exe output in an %id%OutPut_64%id% variable.
            string execScript = "$ErrorActionPreference = \"Continue\" " + Environment.NewLine +
                                " $assem = '" + Assembly.GetExecutingAssembly().FullName + "'" + Environment.NewLine +
                                " [System.Reflection.Assembly]::Load($assem) | out-null " + Environment.NewLine + Environment.NewLine +
                                " $redir = [PolicyExecutor.Redirection]::DisableRedirection() " + Environment.NewLine + Environment.NewLine +
                                "$%id%OutPut_64%id% = C:\\Windows\\system32\\windowspowershell\\v1.0\\powershell.exe -NonInteractive -OutputFormat " +
                                strOutputType + " -Command { " + Environment.NewLine; 
            Script = Script.Insert(0, execScript);

            // Each key becomes a positional argument after -args. Keys A and B with id X give " }
            // -args $_X_A, $_X_B" once the trailing comma is removed. With no keys, the block is
            // simply closed.
            if (dicRunParams.Count > 0)
            {
                string strScriptParmString = " } -args";
                foreach (string key in dicRunParams.Keys)
                {
                    strScriptParmString += " $_" + strId + "_" + key + ",";
                }

                Script = Script.Insert(Script.Length, strScriptParmString.Remove(strScriptParmString.Length - 1));
            }
            else
            {
                Script = Script.Insert(Script.Length, "  }");
            }
           // Output substitution runs last with the same id, so output placeholders match the
           // input variable names and the type-name header sits above the wrapper.
           SubstituteOutParameters(strId);
        }
        #endregion
       

        
    }
}
