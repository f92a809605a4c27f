using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using System.IO;
using System.Activities;
using PolicyExecutionEngine;

namespace PolicyExecutor
{
    /// <summary>
    /// Holds one policy: its stored definition, parameters, run state and the script elements read
    /// from it.
    /// </summary>
    public class Policy
    {     
        private Parameters m_Parms;
        
        private XmlNamespaceManager xmlN;

        //Scripting related members

        /// <summary>
        /// Script array
        /// </summary>
        List<ScriptElement> lScripts = new List<ScriptElement>();

        /// <summary>
        /// Initialize policy
        /// </summary>
        /// <param name="strAmpXml">Xml of policy from Amp file</param>
        public Policy(string strPolicyID, string strParameters, string strAmpXml, string strPolicyInstanceID)
        {
            // Set up Policy Class level properties
            PolicyID = strPolicyID;
            Amp = strAmpXml;
            PolicyInstanceID = strPolicyInstanceID;
            // Start parameters are written into the stored definition before anything else reads
            // it; with no parameters the definition is kept unchanged.
            if (strParameters != null && !String.IsNullOrEmpty(strParameters))
            {
                XDocument xDocAMP = XDocument.Parse(Amp);
                XDocument xmlParamDoc = XDocument.Parse(strParameters); // Convert param string to xml doc

                PolicyHelper.SetStartParameters(xmlParamDoc, xDocAMP); // Sets parameter value from arguments to amp

                // Assigns new amp xml document to classes Policy.Amp variable
                Amp = xDocAMP.ToString();
            }
            PolicyParameters = new Parameters("",strParameters); // Creates new object and persists the strParamter value
            // MinValue marks a policy that has not started yet.
            StartTime = DateTime.MinValue; // Zero time
            // Version and name are read from the definition as passed in, not from the copy with
            // start parameters applied.
            PolicyVersion = AmpVersion.GetAmpFileVersion(strAmpXml);
            PolicyName = AmpVersion.GetPolicyName(strAmpXml);
        }

        /// <summary>
        /// New empty policy
        /// </summary>
        public Policy()
        {}

        /// <summary>
        /// userBriefcase will contain username, domain, and password that is provided when running
        /// the policy from the GUI or CLI
        /// </summary>
        public String UserName { get; set; }
        public String Domain { get; set; }
        public String Password { get; set; }
        
        public String PolicyID { get; set; }
        public String PolicyInstanceID { get; set; }        
        public String PolicyName { get; set; }

        /// <summary>
        /// The policy parameter is set to the object that is created by the policy library
        /// </summary>
        public Parameters PolicyParameters { get; set; }

        public string Amp { get; set; }
        public string PWS { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        
        public string Results { get; set; }
        public PolicyStatus Status { get; set; }
        public string ResultsLocation { get; set; }
        public string Error { get; set; }

        public int ExitCode { get; set; }
        public bool Impersonate { get; set; }

        public Version PolicyVersion { get; set; }

        /// <summary>
        /// Params returns a field that no constructor here assigns, so it is null until
        /// SetParameters is called.
        /// </summary>
        public Parameters Params { get { return m_Parms; } }
        
        public void SetParameters(String strXmlParms)
        {
            if (m_Parms == null)
                m_Parms = new Parameters("", String.Empty);
            m_Parms.SetParameters(strXmlParms);
        }

        public List<ScriptElement> Elements{ get { return lScripts; } }
        
        /// <summary>
        /// Reads the amp file and populates the policy class
        /// </summary>
        public void Read()
        {
            try
            {
                // The script writer is reset before any element is read.
                ScriptWriter.Initialize();

                XmlDocument doc = new XmlDocument();

                doc.Load(new StringReader(Amp));
                // Selection below uses the "p" prefix, which must match the PolicyExecutionEngine
                // namespace in the stored definition.
                xmlN = new XmlNamespaceManager(doc.NameTable);
                xmlN.AddNamespace("dc", "clr-namespace:DesignerHost.ControlFlow;assembly=AutomationManager");
                xmlN.AddNamespace("dS", "clr-namespace:PolicyExecutor;assembly=AutomationManager");
                xmlN.AddNamespace("dc1", "clr-namespace:DesignerHost.ControlFlow;assembly=AutomationManager");
                xmlN.AddNamespace("de", "clr-namespace:DesignerHost.Extensions;assembly=AutomationManager");
                xmlN.AddNamespace("p", "clr-namespace:PolicyExecutor;assembly=PolicyExecutionEngine");

                //get root element
                XmlNode root = doc.DocumentElement;

                //get policy properties
                XmlAttributeCollection attrs = root.Attributes;

                // The root element must have a Name attribute, or reading fails and the policy
                // error is set.
                PolicyName = attrs.GetNamedItem("Name").Value;
                if (attrs.GetNamedItem("Data") != null)
                {
                    // Root Data parameters are applied first, then those of the first child
                    // element.
                    PolicyParameters.SetParameters(attrs.GetNamedItem("Data").Value);
                }
                // Get parameters passed from Policy Library class
                PolicyParameters.SetParameters(getStartObjectParms(root));

                XmlNodeList nlList = root.SelectNodes("descendant::p:PolicySequence.Activities", xmlN);

                foreach (XmlNode e_pss in nlList) 
                {
                    // An activities node with no children is skipped; later nodes are still read.
                    if (!e_pss.HasChildNodes) 
                    {
                        continue;
                    }
	                foreach(XmlNode node in e_pss.ChildNodes)
	                {
		                attrs = node.Attributes; 			  

		                // This check stands alone, so a node can also be tested against the if,
		                // foreach and object branches below.
		                if (isIfElse(attrs))
		                {
			                ScriptElement s = new IfElseObject(xmlN, node, attrs, PolicyParameters).Read();
			                setImpersonate(s);
		                }
		                if (isIf(attrs))
		                {
			                ScriptElement s = new IfObj(xmlN,node, attrs, PolicyParameters).Read();
			                setImpersonate(s);
		                }
		                else if (isForeach(attrs))
		                {
			                ScriptElement s = new ForeachObject(xmlN, node, attrs, PolicyParameters).Read();
			                setImpersonate(s);
		                }
		                else if (isObject(attrs))
		                {
                            ScriptElement s = null;
                            // RunScript and RunPolicy nodes are skipped and produce no script
                            // element.
                            if (String.Compare("p:RunScript", node.Name)!=0 && String.Compare("p:RunPolicy", node.Name) !=0)
                            {		
			                    s = new ScriptObject(node, attrs, PolicyParameters).Read();
			                    setImpersonate(s);
                            }
                        }
	                }
                }
            }
            catch (Exception e)
            {
                // Any failure is recorded on the policy and in the results store, then thrown
                // again with the first error kept as its cause.
                Error = "Amp File read error: " + e.Message;
                PolicyExecutionEngine.ResultsStore.SetError(PolicyInstanceID, "AMPFILE_READ_FAILED " + e.Message);
                throw new Exception("Amp File Read error", e);
            }
        }

        public static bool isIfElse(XmlAttributeCollection attrs)
        {
            // Names are compared case-sensitively, so only the exact "IfElse" type name matches.
            return attrs.GetNamedItem("TypeName") != null && 0 == String.Compare("IfElse", attrs.GetNamedItem("TypeName").Value);
        }

        public static bool isIf(XmlAttributeCollection attrs)
        {
            return ((attrs.GetNamedItem("TypeName") != null) && (0 == String.Compare("IfObject", attrs.GetNamedItem("TypeName").Value)));
        }

        public static bool isForeach(XmlAttributeCollection attrs)
        {
            // ForEach nodes are found by their Name attribute, not by TypeName.
            return (attrs.GetNamedItem("Name") != null && 0 == String.Compare("ForEach", attrs.GetNamedItem("Name").Value));
        }

        /// <summary>
        /// A plain script object is any node with a TypeName that none of the other three checks
        /// claims.
        /// </summary>
        public static bool isObject(XmlAttributeCollection attrs)
        {
            return (attrs.GetNamedItem("TypeName") != null) && (!isForeach(attrs)) && (!isIf(attrs)) && (!isIfElse(attrs));
        }

        private bool isIfOption(XmlNode node)
        {
            return 0 == String.Compare("IfElse.IfOption", node.Name);

        }

        private bool isElseOption(XmlNode node)
        {
            return 0 == String.Compare("IfElse.ElseOption", node.Name);
        }
        
        /// <summary>
        /// Gets parameters passed to the Policy Library
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        private String getStartObjectParms(XmlNode root)
        {
            // Take the very first Child element amp file
            XmlAttributeCollection attrs = root.FirstChild.Attributes;
            
            // Determin if parameters are passed to this element
            if (attrs.GetNamedItem("Data") != null)
            {
                return attrs.GetNamedItem("Data").Value;
            }

            return String.Empty;
        }

        private void addScript(ScriptElement objScript)
        {
            try
            {
                lScripts.Add(objScript);
            }
            catch (Exception e)
            {
                e.Message.ToString();
            }
        }

        private void setImpersonate(ScriptElement obj)
        {
            // Impersonation stays on once any element asks for it.
            if (!Impersonate)
                Impersonate = obj.Impersonate;
        }
    }
}
