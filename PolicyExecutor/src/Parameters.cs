/*
 * Holds policy parameters as name/value pairs parsed from XML Parameter elements. The two-argument
 * SetParameters sets PolicyGUID and stores each key as PolicyGUID plus the name, with later
 * duplicates replacing earlier ones. ContainsParameter and Value prepend the current PolicyGUID
 * when they look a name up. The one-argument SetParameters stores names without a prefix and keeps
 * the first duplicate. SetStartObjectParms reads the policy ID and the first child's Data
 * attribute from a policy XML document and passes them to the two-argument form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Management;
using System.Xml.Serialization;
using System.Activities;
using System.Reflection.Emit;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Web;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Channels;

namespace PolicyExecutor
{
    public class Parameters
    {
        const string MODULE = "Parameters";

        /// <summary>
        /// Prefix for keys; changing it changes which entries ContainsParameter and Value can see.
        /// </summary>
        public string PolicyGUID { get; set; }

        /// <summary>
        /// Keys are either PolicyGUID plus the parameter name or, from the one-argument
        /// SetParameters, the bare name.
        /// </summary>
        Dictionary<string, string> dicParms;
        XmlNamespaceManager xmlN;

        public Parameters()
        {
            dicParms = new Dictionary<string, string>();
        }

        public Parameters(string strPolicyGUID, string strParameters)
        {
            dicParms = new Dictionary<string, string>();
            SetParameters(strPolicyGUID, strParameters);
        }

        public bool ContainsParameter(string strName)
        {
            // With PolicyGUID "P1" and name "Port" the key is "P1Port". While PolicyGUID is null,
            // concatenation treats it as empty, so the key is just "Port".
            return dicParms.ContainsKey(this.PolicyGUID + strName);
        }

        public string Value(string strName)
        {
            if (dicParms.ContainsKey(this.PolicyGUID + strName))
            {
                return dicParms[this.PolicyGUID + strName];
            }
            // A missing parameter gives an empty string, not null, so callers cannot tell it apart
            // from a stored empty value.
            return string.Empty;
        }

        public  void SetParameters(string strXmlParameters)
        {
			// Null or empty input leaves the dictionary unchanged.
			if (String.IsNullOrEmpty(strXmlParameters)) 
			{
				return;
			}
            // Any parse or lookup exception is swallowed; entries added before the failure are
            // kept.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(new StringReader(strXmlParameters));
                XmlNode doc = xmlDoc.DocumentElement;
                XmlNodeList inputPropertyList = doc.SelectNodes("descendant::Parameter");
                foreach (XmlNode inputProperty in inputPropertyList)
                {
                    // Adds only when ParameterName and Value are present and the bare name is not
                    // already stored, so the first occurrence of a name wins.
                    if ((inputProperty.Attributes.GetNamedItem("ParameterName") != null) && 
						(!dicParms.ContainsKey(inputProperty.Attributes.GetNamedItem("ParameterName").Value)) &&
						(inputProperty.Attributes.GetNamedItem("Value") != null))
                    {
                        dicParms.Add(inputProperty.Attributes.GetNamedItem("ParameterName").Value,
                                       inputProperty.Attributes.GetNamedItem("Value").Value);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// This method parses out the input parameters to be used for the current running policy. This method should only be called ONCE!!!
        /// </summary>
        /// <param name="strPolicyGUID"></param>
        /// <param name="strXmlParameters"></param>
        public  void SetParameters(string strPolicyGUID, string strXmlParameters)
        {
            // If either argument is null or empty, nothing changes, including PolicyGUID.
            if (string.IsNullOrEmpty(strXmlParameters) || string.IsNullOrEmpty(strPolicyGUID))
            {
                return;
            }
            // Set before parsing so every key below gets this prefix; it also changes lookups of
            // entries stored under an earlier prefix.
            this.PolicyGUID = strPolicyGUID;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(new StringReader(strXmlParameters));
                XmlNode doc = xmlDoc.DocumentElement;
                XmlNodeList inputPropertyList = doc.SelectNodes("descendant::Parameter");
                foreach (XmlNode inputProperty in inputPropertyList)
                {
                    if (inputProperty.Attributes.GetNamedItem("ParameterName") != null)
                    {
                        // A new key is added only when a Value attribute exists.
                        if (!dicParms.ContainsKey(this.PolicyGUID + inputProperty.Attributes.GetNamedItem("ParameterName").Value))
                        {
                            if (inputProperty.Attributes.GetNamedItem("Value") != null)
                            {
                                dicParms.Add(this.PolicyGUID + inputProperty.Attributes.GetNamedItem("ParameterName").Value,
                                               inputProperty.Attributes.GetNamedItem("Value").Value);
                            }
                        }
                        else
                        {
                            // An existing key is removed and added again, so the last occurrence
                            // of a name wins.
                            dicParms.Remove(this.PolicyGUID + inputProperty.Attributes.GetNamedItem("ParameterName").Value);
                            dicParms.Add(this.PolicyGUID + inputProperty.Attributes.GetNamedItem("ParameterName").Value,
                                           inputProperty.Attributes.GetNamedItem("Value").Value);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Expects a root element with an ID attribute whose first child may carry a Data
        /// attribute. Nothing here catches exceptions, so malformed XML or a missing ID throws to
        /// the caller.
        /// </summary>
        public void SetStartObjectParms(string strAmpFileXml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(new StringReader(strAmpFileXml));
            this.xmlN = new XmlNamespaceManager(xmlDoc.NameTable);
            xmlN.AddNamespace("dc", "clr-namespace:DesignerHost.ControlFlow;assembly=AutomationManager");
            xmlN.AddNamespace("dS", "clr-namespace:PolicyExecutor;assembly=AutomationManager");
            xmlN.AddNamespace("dc1", "clr-namespace:DesignerHost.ControlFlow;assembly=AutomationManager");
            xmlN.AddNamespace("de", "clr-namespace:DesignerHost.Extensions;assembly=AutomationManager");
            xmlN.AddNamespace("p", "clr-namespace:PolicyExecutor;assembly=PolicyExecutionEngine");

            XmlNode doc = xmlDoc.DocumentElement;
            XmlAttributeCollection docAttrs = doc.Attributes;
            string policyId = docAttrs.GetNamedItem("ID").Value;
            // The start object is the root's first child node.
            XmlNode startObject = doc.FirstChild;
            XmlAttributeCollection attrs = startObject.Attributes;

            if (attrs.GetNamedItem("Data") != null)
            {
                // The Data attribute holds parameter XML as text; it is parsed with the policy ID
                // as the key prefix.
                SetParameters(policyId, attrs.GetNamedItem("Data").Value);
            }
        }
    }
}
