/*
 * Turns an If element of a policy XML document into a ScriptElement tree. The public constructor
 * only stores the namespace manager, node, attributes and parameters. Read then loads the script
 * for the element's DisplayName, walks the IfOption node's sequence activities and builds a child
 * element for each If, IfElse, Foreach or plain object it recognises. It returns a new IfObj that
 * holds those children and the filled argument list. Children are built recursively through their
 * own Read methods, and setImpersonate is called on each one before it is added.
 */
using System;
using System.Xml;

using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public class IfObj : ScriptElement
    {
        /// <summary>
        /// Type attribute of the element. Only the private constructor that Read uses sets it.
        /// </summary>
        private string m_strType;
        private XmlNode m_node = null;
        private XmlAttributeCollection m_attrs = null;

        private XmlNamespaceManager m_xmlN;
        /// <summary>
        /// Starts empty. Only the instance returned by Read carries children, so IfObjects on the
        /// reader instance stays empty.
        /// </summary>
        private List<ScriptElement> m_ifObjs = new List<ScriptElement>();
		public Parameters PolicyParameters { get; set; }

        public IfObj(XmlNamespaceManager xmlN, XmlNode ifNode, XmlAttributeCollection ifAttrs, Parameters parms)
            : base(ifNode, parms)
        {
            m_xmlN = xmlN;
            m_node = ifNode;
            m_attrs = ifAttrs;
            PolicyParameters = parms;
        }

        /// <summary>
        /// Used only by Read to build the finished element. It copies the reader's Impersonate flag
        /// and shares the reader's parameters.
        /// </summary>
        private IfObj(string strName, string strScript, List<ScriptArgument> scriptArgs, Parameters parms, string strType, List<ScriptElement> ifObj, bool bImpersonate)
            : base(strName, strScript, scriptArgs, parms)
        {
            m_ifObjs = ifObj;
            m_strType = strType;
            this.Impersonate = bImpersonate;
            PolicyParameters = parms;
        }

        public List<ScriptElement> IfObjects
        {
            get { return m_ifObjs; }
        }

        public ScriptElement Read()
        {
            // GetNamedItem returns null for a missing attribute, so an element without DisplayName
            // or Type makes .Value throw here.
            String strDisplayName = m_attrs.GetNamedItem("DisplayName").Value;
            String strType = m_attrs.GetNamedItem("Type").Value;

            String strScript = ScriptReader.getScript(strDisplayName);

            // The XPath uses the "p" prefix, which must be defined in m_xmlN for the lookup to
            // match.
            XmlNode ifTargetNode = m_node.SelectSingleNode("descendant::p:IfObject.IfOption", m_xmlN);

            XmlAttributeCollection tttAttrs = null;

            List<ScriptElement> ifObjs = new List<ScriptElement>();

            // Each child of the IfOption node is walked in turn. Within it, each child of
            // SequenceActivity.Activities is one activity.
            foreach (XmlNode targetNode in ifTargetNode)
            {
                tttAttrs = targetNode.Attributes;

                XmlNode sequenceNode = targetNode.SelectSingleNode("descendant::p:SequenceActivity.Activities", m_xmlN);
                foreach (XmlNode childNode in sequenceNode)
                {
                    tttAttrs = childNode.Attributes;
                    ScriptElement scriptElement = null;


                    // The first match among If, IfElse, Foreach and object decides which element
                    // type reads this node. A node that matches none of them adds nothing here.
                    if (Policy.isIf(tttAttrs))
                    {
                        scriptElement = new IfObj(m_xmlN, childNode, tttAttrs, this.PolicyParameters).Read();
                        this.setImpersonate(scriptElement);
                        ifObjs.Add(scriptElement);
                    }
                    else if (Policy.isIfElse(tttAttrs))
                    {
                        scriptElement = new IfElseObject(m_xmlN, childNode, tttAttrs, this.PolicyParameters).Read();
                        this.setImpersonate(scriptElement);
                        ifObjs.Add(scriptElement);
                    }
                    else if (Policy.isForeach(tttAttrs))
                    {
                        scriptElement = new ForeachObject(m_xmlN, childNode, tttAttrs, this.PolicyParameters).Read();
                        this.setImpersonate(scriptElement);
                        ifObjs.Add(scriptElement);
                    }
                    else if (Policy.isObject(tttAttrs))
                    {
                        scriptElement = new ScriptObject(childNode, tttAttrs, this.PolicyParameters).Read();
                        this.setImpersonate(scriptElement);
                        ifObjs.Add(scriptElement);
                    }

                    // The activity's own child nodes are examined as well, so elements wrapped one
                    // level below the sequence entry are also picked up.
                    foreach (XmlNode child in childNode.ChildNodes)
                    {
                        XmlAttributeCollection childAttrs = child.Attributes;

                        if (Policy.isIf(childAttrs))
                        {
                            scriptElement = new IfObj(m_xmlN, child, childAttrs, this.PolicyParameters).Read();
                            this.setImpersonate(scriptElement);
                            ifObjs.Add(scriptElement);
                        }

                        if (Policy.isIfElse(childAttrs))
                        {
                            scriptElement = new IfElseObject(m_xmlN, child, childAttrs, this.PolicyParameters).Read();
                            this.setImpersonate(scriptElement);
                            ifObjs.Add(scriptElement);
                        }
                        else if (Policy.isForeach(childAttrs))
                        {
                            scriptElement = new ForeachObject(m_xmlN, child, childAttrs, this.PolicyParameters).Read();
                            this.setImpersonate(scriptElement);
                            ifObjs.Add(scriptElement);
                        }
                        else if (Policy.isObject(childAttrs))
                        {
                            scriptElement = new ScriptObject(child, childAttrs, this.PolicyParameters).Read();
                            this.setImpersonate(scriptElement);
                            ifObjs.Add(scriptElement);
                        }

                    }
                }
            }

            // The children and arguments go into a new instance rather than this one, and the
            // caller uses the returned element.
            return new IfObj(strDisplayName, strScript, IfArgumentCollection(m_attrs, false), this.PolicyParameters, strType, ifObjs, this.Impersonate);
        }

        /// <summary>
        /// Starts from the parameter list that ScriptReader declares for the element's DisplayName
        /// and fills in the three names it knows. Every argument, filled or not, is returned in the
        /// same order.
        /// </summary>
        private List<ScriptArgument> IfArgumentCollection(XmlAttributeCollection attrs, bool bValueRequired)
        {

            List<ScriptArgument> argList = ScriptReader.getInputParameters(attrs.GetNamedItem("DisplayName").Value);
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();


            String strType = attrs.GetNamedItem("Type").Value;
            if (string.Compare(strType, "string") == 0)
            {
                String strVariable = attrs.GetNamedItem("VariableString").Value;
                String strValue = attrs.GetNamedItem("ValueString").Value;
            }


            foreach (ScriptArgument arg in argList)
            {
                switch (arg.Name)
                {
                    // IFVAR and IFVAL are only filled when Type is exactly "string". For other
                    // types they keep whatever value getInputParameters gave them.
                    case "IFVAR":

                        if (string.Compare(strType, "string") == 0)
                        {
                            String strVariable = attrs.GetNamedItem("VariableString").Value;

                            // "{x:Null}" is the XAML null markup, meaning no literal was typed, so
                            // the linked property name and linked item are used instead when they
                            // are present. For example, VariableString="abc" sets Value to "abc"
                            // directly.
                            if (string.Compare("{x:Null}", strVariable) == 0)
                            {
                                // try to get the property if one is linked
                                if (attrs.GetNamedItem("VariableString_ItemProp") != null)
                                {

                                    arg.LinkedPropertyName = attrs.GetNamedItem("VariableString_ItemProp").Value;
                                }

                                // try to get the actual object if one has been linked
                                if (attrs.GetNamedItem("VariableString_Item") != null)
                                {
                                    arg.ForEachLinkedObject = attrs.GetNamedItem("VariableString_Item").Value;
                                    arg.Value = attrs.GetNamedItem("VariableString_Item").Value;
                                }
                            }
                            else
                                arg.Value = strVariable;
                        }
                        break;
                    case "IFVAL":

                        if (string.Compare(strType, "string") == 0)
                        {
                            String strValue = attrs.GetNamedItem("ValueString").Value;
                            arg.Value = strValue;
                        }

                        break;
                    // The Condition attribute is copied as-is for every Type.
                    case "CONDITION":
                        String strCondition = attrs.GetNamedItem("Condition").Value;
                        arg.Value = strCondition;
                        break;
                    default:
                        break;
                }
                scriptArguments.Add(arg);
            }
            return scriptArguments;
        }

        private void addIfObject(ScriptElement ifObj)
        {
            m_ifObjs.Add(ifObj);
        }
    }
}
