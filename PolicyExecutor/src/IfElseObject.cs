using System;
using System.Collections.Generic;
using System.Xml;
using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// ScriptObject structure extended to support IfElse functionality
    /// </summary>
    public class IfElseObject : ScriptElement
    {
        /// <summary>
        /// Value of the Type attribute
        /// </summary>
        private string m_strType;
        /// <summary>
        /// If Else node
        /// </summary>
        private XmlNode m_node;
        /// <summary>
        /// Attributes of the If Else node
        /// </summary>
        private XmlAttributeCollection m_attrs;
        /// <summary>
        /// Namespace manager that maps the "p" prefix used in every XPath query in Read; without it
        /// those queries cannot resolve.
        /// </summary>
        private XmlNamespaceManager m_xmlN;
        /// <summary>
        /// List of if objects - could be another list of ifelse objects or a single ScriptObject
        /// </summary>
        private List<ScriptElement> m_ifObjs = new List<ScriptElement>();
        /// <summary>
        /// List of else objects - could be another list of ifelse objects or a single ScriptObject
        /// </summary>
        private List<ScriptElement> m_elseObjs = new List<ScriptElement>();
        /// <summary>
        /// Policy parameters handed down to every nested element built in Read, so inner branches
        /// share the same parameter set.
        /// </summary>
        public Parameters PolicyParameters { get; set; }

        /// <summary>
        /// Creates a reader for the supplied If Else node
        /// </summary>
        /// <param name="ifElseNode"></param>
        /// <param name="ifElseAttrs"></param>
        public IfElseObject(XmlNamespaceManager xmlN, XmlNode ifElseNode, XmlAttributeCollection ifElseAttrs, Parameters parms)
            : base(ifElseNode, parms)
        {
            // This constructor only stores the node; nothing is parsed until Read is called.
            m_xmlN = xmlN;
            m_node = ifElseNode;
            m_attrs = ifElseAttrs;
            PolicyParameters = parms;
        }
        /// <summary>
        /// Builds an IfElseObject from the read if and else objects
        /// </summary>
        /// <param name="ifObj"></param>
        /// <param name="elseObj"></param>
        private IfElseObject(string strName, string strScript, List<ScriptArgument> scriptArgs, Parameters parms, string strType,
            List<ScriptElement> ifObj, List<ScriptElement> elseObj, bool bImpersonate)
            : base(strName, strScript, scriptArgs, parms)
        {
            // The lists passed in replace the empty field lists, so IfObjects and ElseObjects
            // return exactly what Read collected.
            this.m_ifObjs = ifObj;
            this.m_elseObjs = elseObj;
            m_strType = strType;
            PolicyParameters = parms;
            Impersonate = bImpersonate;
        }

        /// <summary>
        /// return list of else objects
        /// </summary>
        public List<ScriptElement> ElseObjects
        {
            get { return m_elseObjs; }
        }
        /// <summary>
        /// return the list of if objects
        /// </summary>
        public List<ScriptElement> IfObjects
        {
            get { return m_ifObjs; }
        }

        /// <summary>
        /// Returns the existing IfElseObject along with any existing sub ifelse objects as new IfELseObjects
        /// </summary>
        /// <returns>this</returns>
        public ScriptElement Read()
        { // basic IfElseObject
            // DisplayName and Type are required; if either attribute is missing, GetNamedItem
            // returns null and this throws.
            string strName = m_attrs.GetNamedItem("DisplayName").Value;
            string strType = m_attrs.GetNamedItem("Type").Value;
            // The script is looked up by display name, so the DisplayName attribute must match a
            // script known to ScriptReader.
            string strScript = ScriptReader.getScript(strName);
            // Selects the ElseOption that is a direct child of this node, so ElseOptions of
            // nested IfElse blocks are not picked up. If there is none, the else list stays empty.
            XmlNode xnIfNode = m_node.SelectSingleNode("child::p:IfElse.ElseOption", m_xmlN);
            XmlAttributeCollection xmlIfAttrs = null;
            List<ScriptElement> elseObjs = new List<ScriptElement>();

            // Each child of ElseOption is expected to hold a SequenceActivity.Activities list. A
            // child without one yields null, and the inner foreach throws.
            if (xnIfNode != null)
            foreach ( XmlNode elseNode in xnIfNode )
            {
                xmlIfAttrs = elseNode.Attributes;
                XmlNode ifSeqNode = elseNode.SelectSingleNode("descendant::p:SequenceActivity.Activities", m_xmlN);
                foreach (XmlNode ifElseNode in ifSeqNode)
                {
                    xmlIfAttrs = ifElseNode.Attributes;
                    ScriptElement sElseObj = null;
                    // The checks run in a fixed order: IfElse, If, Foreach, then plain object. A
                    // node that matches several is built only as the first match. Nodes that match
                    // none are skipped.
                    if (Policy.isIfElse(xmlIfAttrs))
                    {
                        sElseObj = new IfElseObject(m_xmlN, ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        // Applies this element's impersonation setting to each child before it is
                        // stored.
                        setImpersonate(sElseObj);
                        elseObjs.Add(sElseObj);
                    }
                    else if (Policy.isIf(xmlIfAttrs))
                    {
                        sElseObj = new IfObj(m_xmlN, ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        setImpersonate(sElseObj);
                        elseObjs.Add(sElseObj);
                    }
                    else if (Policy.isForeach(xmlIfAttrs))
                    {
                        sElseObj = new ForeachObject(m_xmlN, ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        setImpersonate(sElseObj);
                        elseObjs.Add(sElseObj);
                    }
                    else if (Policy.isObject(xmlIfAttrs))
                    {
                        sElseObj = new ScriptObject(ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        setImpersonate(sElseObj);
                        elseObjs.Add(sElseObj);
                    }

                    // Direct children of each sequence item are also scanned and added after the
                    // item itself. The sequence item comes first in the list, followed by its
                    // children in document order.
                    foreach (XmlNode childNode in ifElseNode.ChildNodes)
                    {
                        xmlIfAttrs = childNode.Attributes;
                        if (Policy.isIfElse(xmlIfAttrs))
                        {
                            sElseObj = new IfElseObject(m_xmlN, childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sElseObj);
                            elseObjs.Add(sElseObj);
                        }
                        else if (Policy.isIf(xmlIfAttrs))
                        {
                            sElseObj = new IfObj(m_xmlN, childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sElseObj);
                            elseObjs.Add(sElseObj);
                        }
                        else if (Policy.isForeach(xmlIfAttrs))
                        {
                            sElseObj = new ForeachObject(m_xmlN, childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sElseObj);
                            elseObjs.Add(sElseObj);
                        }
                        else if (Policy.isObject(xmlIfAttrs))
                        {
                            sElseObj = new ScriptObject(childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sElseObj);
                            elseObjs.Add(sElseObj);
                        }
                    }
                }
            }
            // The if branch is found by descendant search: the first IfOption anywhere below this
            // node, or null when there is none.
            XmlNode eNode = m_node.SelectSingleNode("descendant::p:IfElse.IfOption", m_xmlN);
            // For a node named exactly "dc:IfElse", the last child is used as the if container
            // instead of the IfOption match. This depends on the if branch being the final child
            // in that layout.
            if (string.Compare(m_node.Name,"dc:IfElse") == 0)
            {
                eNode = m_node.LastChild;
            }
            // Same construction as the else branch above; the two blocks must stay in step if the
            // node kinds change.
            List<ScriptElement> ifObjs = new List<ScriptElement>();
            foreach (XmlNode ifNode in eNode)
            {
                xmlIfAttrs = ifNode.Attributes;
                XmlNode ifSeqNode = ifNode.SelectSingleNode("descendant::p:SequenceActivity.Activities", m_xmlN);
                foreach (XmlNode ifElseNode in ifSeqNode)
                {
                    xmlIfAttrs = ifElseNode.Attributes;
                    ScriptElement sIfObj = null;
                    if (Policy.isIfElse(xmlIfAttrs))
                    {
                        sIfObj = new IfElseObject(m_xmlN, ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        setImpersonate(sIfObj);
                        ifObjs.Add(sIfObj);
                    }
                    else if (Policy.isIf(xmlIfAttrs))
                    {
                        sIfObj = new IfObj(m_xmlN, ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        setImpersonate(sIfObj);
                        ifObjs.Add(sIfObj);
                    }
                    else if (Policy.isForeach(xmlIfAttrs))
                    {
                        sIfObj = new ForeachObject(m_xmlN, ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        setImpersonate(sIfObj);
                        ifObjs.Add(sIfObj);
                    }
                    else if (Policy.isObject(xmlIfAttrs))
                    {
                        sIfObj = new ScriptObject(ifElseNode, xmlIfAttrs, PolicyParameters).Read();
                        setImpersonate(sIfObj);
                        ifObjs.Add(sIfObj);
                    }
                    foreach (XmlNode childNode in ifElseNode.ChildNodes)
                    {
                        xmlIfAttrs = childNode.Attributes;
                        if (Policy.isIfElse(xmlIfAttrs))
                        {
                            sIfObj = new IfElseObject(m_xmlN, childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sIfObj);
                            ifObjs.Add(sIfObj);
                        }
                        else if (Policy.isIf(xmlIfAttrs))
                        {
                            sIfObj = new IfObj(m_xmlN, childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sIfObj);
                            ifObjs.Add(sIfObj);
                        }
                        else if (Policy.isForeach(xmlIfAttrs))
                        {
                            sIfObj = new ForeachObject(m_xmlN, childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sIfObj);
                            ifObjs.Add(sIfObj);
                        }
                        else if (Policy.isObject(xmlIfAttrs))
                        {
                            sIfObj = new ScriptObject(childNode, xmlIfAttrs, PolicyParameters).Read();
                            setImpersonate(sIfObj);
                            ifObjs.Add(sIfObj);
                        }

                    }
                }
            }
            // Read returns a new object built from the parsed data; this reader instance is not
            // changed. The else list is filled before the if list, but each keeps document order.
            return new IfElseObject(strName, strScript, IfElseArgumentCollection(m_attrs,false), PolicyParameters, strType, ifObjs, elseObjs, Impersonate);
        }

        /// <summary>
        /// Fills the script's declared input parameters from the node's attributes. The
        /// bValueRequired flag is not used here.
        /// </summary>
        private List<ScriptArgument> IfElseArgumentCollection(XmlAttributeCollection attrs, bool bValueRequired)
        {
            // Parameters come from the script's own declaration, so only names the script declares
            // (IFVAR, IFVAL, CONDITION) receive values. Any other declared argument is passed
            // through unchanged.
            List<ScriptArgument> lscriptArgs = ScriptReader.getInputParameters(attrs.GetNamedItem("DisplayName").Value);
            List<ScriptArgument> scriptArgs = new List<ScriptArgument>();
            string rtype = attrs.GetNamedItem("Type").Value;

            // These two reads only confirm the attributes exist; when the type is "string" and
            // either is missing, this throws before the loop runs.
            if (string.Compare(rtype, "string") == 0)
            {
                string varstr = attrs.GetNamedItem("VariableString").Value;
                string valstr = attrs.GetNamedItem("ValueString").Value;
            }

            foreach (ScriptArgument scriptArg in lscriptArgs)
            {
                string strName = scriptArg.Name;
                switch (strName)
                {
                    case "IFVAR":
                        // IFVAR and IFVAL are filled only when Type is "string"; for other types
                        // they keep the script's default value.
                        if (string.Compare(rtype, "string") == 0)
                        {
                            string strvar = attrs.GetNamedItem("VariableString").Value;
                            // The literal "{x:Null}" means the variable comes from a foreach item,
                            // not a literal value. Its value is then the item reference, with an
                            // optional property name.
                            if( string.Compare("{x:Null}",strvar) == 0)
                            {
                                if (attrs.GetNamedItem("VariableString_ItemProp") != null)
                                {
                                    scriptArg.LinkedPropertyName =
                                            attrs.GetNamedItem("VariableString_ItemProp").Value;
                                }
                                if (attrs.GetNamedItem("VariableString_Item") != null)
                                {
                                    scriptArg.ForEachLinkedObject =
                                            attrs.GetNamedItem("VariableString_Item").Value;
                                    scriptArg.Value =
                                            attrs.GetNamedItem("VariableString_Item").Value;
                                }
                            }
                            else
                            {
                                scriptArg.Value = strvar;
                            }
                            
                        }
                        break;
                    case "IFVAL":
                        if (string.Compare(rtype, "string") == 0)
                        {
                            string strval = attrs.GetNamedItem("ValueString").Value;
                            scriptArg.Value = strval;
                        }
                        break;
                    case "CONDITION":
                        {
                            // Condition is read regardless of Type, so every IfElse node must
                            // carry a Condition attribute if the script declares CONDITION.
                            string condition = attrs.GetNamedItem("Condition").Value;
                            scriptArg.Value = condition;
                        }
                        break;

                }
                // Every declared argument is returned, even when no attribute matched it.
                scriptArgs.Add(scriptArg);
            }
            return scriptArgs;
        }

        /// <summary>
        /// test function - decides if the supplied node is the If portion of the IfELse block
        /// </summary>
        /// <param name="node">node to test</param>
        /// <returns>true if the node is the If node</returns>
        private Boolean isIfOption(XmlNode node)
        {
            // Plain ordinal-culture compare on the full node name, so a prefixed name such as
            // "p:IfElse.IfOption" does not match.
            return 0 == string.Compare("IfElse.IfOption", node.Name);
        }
        /// <summary>
        /// test function - decides if the supplied node is the Else portion of the IfELse block
        /// </summary>
        /// <param name="node">node to test</param>
        /// <returns>true if the node is the Else node</returns>
        private Boolean isElseOption(XmlNode node)
        {
            return 0 == string.Compare("IfElse.ElseOption", node.Name);
        }

        /// <summary>
        /// Adds the param ifObj to list of if objects
        /// </summary>
        /// <param name="ifObj">An if  ScriptObject - can be another IfElseObject</param>
        private void addIfObject(ScriptElement ifObj)
        {
            m_ifObjs.Add(ifObj);
        }
        /// <summary>
        /// Adds the param elseObj to list of else objects
        /// </summary>
        /// <param name="elseObj">An else ScriptObject - can be another IfElseObject</param>
        private void addElseObject(ScriptElement elseObj)
        {
            m_elseObjs.Add(elseObj);
        }



    }
}
