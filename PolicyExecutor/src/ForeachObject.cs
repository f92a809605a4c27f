/*
 * Builds a for-each script element from a policy XML node. The public constructor stores the node,
 * its attributes, the namespace manager and the parameters, and gives the element a fresh
 * GUID-based id. Read loads the script named by DisplayName and walks the
 * ForEachSequence.Activities node and one level below it. It turns foreach, if-else, if and object
 * nodes into child ScriptElements. Read then returns a new ForeachObject built with the private
 * constructor. Non-foreach children and the script's EACHELEMENT argument share the variable name
 * "$Element_" plus that id, so the children refer to the current item of the loop.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;


namespace PolicyExecutor
{
    public class ForeachObject: ScriptElement
    {
        string m_strType;
        XmlNode m_node;
        XmlAttributeCollection m_attrs;
        XmlNamespaceManager m_xmlN;
        public Parameters PolicyParameters { get; set; }
        public string ElementGuid { get; set; }

        /// <summary>
        /// Child elements that run for each item; stays empty on the XML-reading instance and is
        /// filled on the object that Read returns.
        /// </summary>
        List<ScriptElement> m_eachObjs = new List<ScriptElement>();

        public ForeachObject(XmlNamespaceManager xmlN, XmlNode foreachNode, XmlAttributeCollection foreachAttrs, Parameters parms)
            : base(foreachNode, parms)
        {
            m_xmlN = xmlN;
            m_node = foreachNode;
            m_attrs = foreachAttrs;
            PolicyParameters = parms;
            // Hyphens are removed and the text upper-cased, so a GUID of the form
            // "1b4e28ba-2fa1-..." becomes "1B4E28BA2FA1...", which can be used inside a script
            // variable name.
            ElementGuid = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
        }

        /// <summary>
        /// Used only by Read to build its result. Instances made here have no XML node or
        /// attributes, so Read must only be called on objects from the public constructor.
        /// </summary>
        ForeachObject(string strName, string strScript, List<ScriptArgument> scriptArgs, Parameters parms, List<ScriptElement> eachObjs, string strElementGuid, bool bImpersonate)
            : base(strName, strScript, scriptArgs, parms)
        {
            m_eachObjs = eachObjs;
            PolicyParameters = parms;
            ElementGuid = strElementGuid;
            // Carries the Impersonate setting of the instance that did the reading over to the
            // returned element.
            this.Impersonate = bImpersonate;
        }

        public List<ScriptElement> ForEachObjects
        {
            get { return m_eachObjs; }
        }

        public ScriptElement Read()
        {
            // The DisplayName attribute must exist; it names the script loaded from ScriptReader
            // and the parameters read in ForeachArgumentCollection.
            string strScriptName = m_attrs.GetNamedItem("DisplayName").Value;
            string script = ScriptReader.getScript(strScriptName);
            if (string.IsNullOrEmpty(script))
            {
                throw new Exception("Failed to get Foreach script");
            }
            XmlAttributeCollection eachAttrs = null;
            List<ScriptElement> eachObjs = new List<ScriptElement>();
               // The "p" prefix must be registered in m_xmlN, and the ForEachSequence.Activities
               // descendant must exist for the loop below to run.
               XmlNode foreachNode = m_node.SelectSingleNode("descendant::p:ForEachSequence.Activities", m_xmlN);
            foreach (XmlNode eachNode in foreachNode)
            {
                ScriptElement obj = null;
                eachAttrs = eachNode.Attributes;
                // Checks run in this order and the first match wins. A node matching none is not
                // added itself, but its children are still scanned below.
                if (Policy.isForeach(eachAttrs))
                {
                    // A nested foreach reads its own subtree with its own new id and is not given
                    // this loop's ForEachElement.
                    obj = new ForeachObject(m_xmlN, eachNode, eachAttrs, PolicyParameters).Read();
                    setImpersonate(obj);
                    eachObjs.Add(obj);
                }
                else if (Policy.isIfElse(eachAttrs))
                {
                    obj = new IfElseObject(m_xmlN, eachNode, eachAttrs, PolicyParameters).Read();
                    setImpersonate(obj);
                    obj.ForEachElement = "$Element_" + ElementGuid; ;
                    eachObjs.Add(obj);
                }
                else if (Policy.isIf(eachAttrs))
                {
                    obj = new IfObj(m_xmlN, eachNode, eachAttrs, PolicyParameters).Read();
                    setImpersonate(obj);
                    obj.ForEachElement = "$Element_" + ElementGuid;
                    eachObjs.Add(obj);
                }
                else if (Policy.isObject(eachAttrs))
                {
                    obj = new ScriptObject(eachNode, eachAttrs, PolicyParameters).Read();
                    obj.ForEachElement = "$Element_" + ElementGuid;
                    setImpersonate(obj);
                    eachObjs.Add(obj);
                }

                // Looks one level further down at each node's direct children, using the same
                // classification. A matched node and a matched child are both added, in document
                // order.
                foreach (XmlNode node in eachNode.ChildNodes)
                {
                    XmlAttributeCollection attrs = node.Attributes;
                    if (Policy.isForeach(attrs))
                    {
                        obj = new ForeachObject(m_xmlN, node, attrs, PolicyParameters).Read();
                        setImpersonate(obj);
                        eachObjs.Add(obj);
                    }
                    else if (Policy.isIfElse(attrs))
                    {
                        obj = new IfElseObject(m_xmlN, node, attrs, PolicyParameters).Read();
                        setImpersonate(obj);
                        obj.ForEachElement = "$Element_" + ElementGuid; ;
                        eachObjs.Add(obj);
                    }
                    else if (Policy.isIf(attrs))
                    {
                        obj = new IfObj(m_xmlN, node, attrs, PolicyParameters).Read();
                        setImpersonate(obj);
                        obj.ForEachElement = "$Element_" + ElementGuid;
                        eachObjs.Add(obj);
                    }
                    else if (Policy.isObject(attrs))
                    {
                        obj = new ScriptObject(node, attrs, PolicyParameters).Read();
                        setImpersonate(obj);
                        obj.ForEachElement = "$Element_" + ElementGuid;
                        eachObjs.Add(obj);
                    }
                }
            }
            // The script arguments are built from the original attributes; eachObjs keeps the
            // order in which nodes were found.
            return new ForeachObject(strScriptName, script, ForeachArgumentCollection(m_attrs, false), PolicyParameters, eachObjs, ElementGuid, Impersonate);
        }

        /// <summary>
        /// Takes the script's declared input parameters and fills the four special names from the
        /// foreach attributes or the element id. It passes the other parameters through unchanged,
        /// then appends the output parameters. For ITEMVALUE it uses the ItemValue attribute.
        /// </summary>
        List<ScriptArgument> ForeachArgumentCollection(XmlAttributeCollection attrs, bool bValueRequired)
        {
            List<ScriptArgument> scriptArgs = ScriptReader.getInputParameters(attrs.GetNamedItem("DisplayName").Value);
            List<ScriptArgument> results = new List<ScriptArgument>();

            foreach (ScriptArgument scriptArg in scriptArgs)
            {
                switch (scriptArg.Name)
                {
                    case "EACHVAR":
                        // EACHVAR receives the CollectionName attribute, the collection the script
                        // loops over.
                        string strEachVar = attrs.GetNamedItem("CollectionName").Value;
                        scriptArg.Value = strEachVar;
                        break;
                    case "EACHELEMENT":
                        // Same "$Element_" name that Read gives the children as ForEachElement, so
                        // script and children share the loop variable.
                        scriptArg.Value = "$Element_" + ElementGuid;
                        break;
                    case "ITEMPROPERTY":
                        string strItemProperty = attrs.GetNamedItem("ItemProperty").Value;
                        scriptArg.Value = strItemProperty;
                        break;
                    case "ITEMVALUE":
                        string strItemValue = attrs.GetNamedItem("ItemValue").Value;
                        scriptArg.Value = strItemValue;
                        break;
                }

                results.Add(scriptArg);
            }

            // Output parameters are appended after all inputs, so the result lists inputs first.
            List<ScriptArgument> scriptArgs2 = ScriptReader.getOutputParameters(attrs.GetNamedItem("DisplayName").Value);
            foreach (ScriptArgument scriptArg in scriptArgs2)
            {
                switch (scriptArg.Name)
                {
                    case "ITEMVALUE":
                        string strItemValue = attrs.GetNamedItem("ItemValue").Value;
                        scriptArg.Value = strItemValue;
                        break;
                }
                results.Add(scriptArg);
            }
            return results;
        }
    }
}
