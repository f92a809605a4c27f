using System;
using System.Collections.Generic;
using System.Xml;

namespace PolicyExecutor
{
    /// <summary>
    /// Base of every script step of a policy (ScriptObject, IfObj, IfElseObject, ForeachObject):
    /// the script text, its arguments and the policy parameters that linked "[name]" values are
    /// resolved against.
    /// </summary>
    public class ScriptElement
    {
        /// <summary>
        /// The arguments handed to the script; derived classes substitute them into Script.
        /// </summary>
        protected List<ScriptArgument> args = new List<ScriptArgument>();

        /// <summary>
        /// Parameters of the running policy, keyed as Parameters.Value expects.
        /// </summary>
        protected Parameters m_Parameters;

        /// <summary>
        /// Names of the outputs a step reports, when it gives them (ScriptActivity.ExecuteDebug).
        /// </summary>
        protected List<string> m_OutputElementNames;

        /// <summary>
        /// Reader form: the element is filled later from the node by the derived Read.
        /// </summary>
        public ScriptElement(XmlNode node, Parameters parms)
        {
            m_Parameters = parms;
            XmlAttributeCollection attrs = node.Attributes;
            if (attrs != null && attrs.GetNamedItem("TypeName") != null)
            {
                TypeName = attrs.GetNamedItem("TypeName").Value;
            }
            if (attrs != null && attrs.GetNamedItem("DisplayName") != null)
            {
                DisplayName = attrs.GetNamedItem("DisplayName").Value;
            }
        }

        /// <summary>
        /// The second text is the display name for a ScriptObject, which then loads its script from
        /// the catalog, and the script itself for the if and loop elements; it is kept as both.
        /// </summary>
        public ScriptElement(string strName, string strDisplayOrScript, List<ScriptArgument> scriptArgs, Parameters parms)
        {
            TypeName = strName;
            DisplayName = strDisplayOrScript;
            Script = strDisplayOrScript;
            Arguments = scriptArgs;
            m_Parameters = parms;
        }

        public ScriptElement(string strName, string strDisplayName, List<ScriptArgument> scriptArgs, Parameters parms, List<string> outputElementNames)
            : this(strName, strDisplayName, scriptArgs, parms)
        {
            m_OutputElementNames = outputElementNames;
        }

        public ScriptElement(string strName, string strDisplayName, string strScript, List<ScriptArgument> scriptArgs)
        {
            TypeName = strName;
            DisplayName = strDisplayName;
            Script = strScript;
            Arguments = scriptArgs;
        }

        public ScriptElement(string strName, string strDisplayName, string strScript, List<ScriptArgument> scriptArgs, Parameters parms)
            : this(strName, strDisplayName, strScript, scriptArgs)
        {
            m_Parameters = parms;
        }

        public string Script { get; set; }

        public string TypeName { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// True when the step must run as the supplied user rather than the agent's account.
        /// </summary>
        public bool Impersonate { get; set; }

        /// <summary>
        /// The id substituted for %id% in the script, so every variable of this step is named
        /// $_&lt;id&gt;_&lt;argument&gt;.
        /// </summary>
        public string UniqueString { get; set; }

        /// <summary>
        /// Variable holding the current item when the step runs inside a loop ("$Element_...").
        /// </summary>
        public string ForEachElement { get; set; }

        public List<ScriptArgument> Arguments
        {
            get { return args; }
            set { args = value ?? new List<ScriptArgument>(); }
        }

        public List<string> OutputElementNames
        {
            get { return m_OutputElementNames; }
        }

        /// <summary>
        /// Replaces the %id% placeholders of the script with this step's variables; the base
        /// element only takes a fresh id, script steps override it.
        /// </summary>
        public virtual void SubstituteParameters()
        {
            UniqueString = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
        }

        /// <summary>
        /// A value written as "[name]" refers to a policy parameter or to the output of an earlier
        /// step instead of being a literal.
        /// </summary>
        public bool IsArgumentLinked(ScriptArgument arg)
        {
            string strValue = arg.Value as string;
            return !string.IsNullOrEmpty(strValue) && strValue.Trim().StartsWith("[") && strValue.Trim().EndsWith("]");
        }

        /// <summary>
        /// Looks the name up in the policy parameters, then among the outputs earlier steps linked
        /// to that name (their script variable); on success the value is put into arg.
        /// </summary>
        protected bool resolveParameterValue(string strName, ScriptArgument arg)
        {
            if (m_Parameters != null && m_Parameters.ContainsParameter(strName))
            {
                arg.Name = strName;
                arg.Value = m_Parameters.Value(strName);
                return true;
            }
            if (ScriptWriter.HasLinkedParameterValue(strName))
            {
                LinkedArgument linked = ScriptWriter.GetLinkedParameterValue(strName);
                arg.Name = strName;
                arg.Value = linked.UniqueName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Impersonation stays on once any nested element asks for it.
        /// </summary>
        protected void setImpersonate(ScriptElement obj)
        {
            if (obj != null && !Impersonate)
            {
                Impersonate = obj.Impersonate;
            }
        }
    }
}
