/*
 * Looks up script definitions in an XML repository embedded in the assembly. A static XDocument is
 * loaded lazily by the first public call. Every public method selects Object elements whose
 * TypeName attribute equals the given script name and reads attributes, child elements or
 * Parameter entries from them. The parameter readers wrap any failure in a general "Malformed"
 * exception. The single-value readers raise FileNotFoundException when the value is empty or
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PolicyExecutor
{
    public class XmlScriptRepository
    {
        /// <summary>
        /// Shared by all callers for the life of the process once loaded; each public method calls
        /// Init while it is still null.
        /// </summary>
        static XDocument xdoc;

        private static void Init()
        {
            // The manifest name is the default namespace plus folder path plus file name of the
            // embedded resource.
            string strEmbededPath = "PolicyExecutionEngine.Repository.objects.xml";
            Assembly objAssembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has that exact name, which
            // leads to the throw below.
            Stream st = objAssembly.GetManifestResourceStream(strEmbededPath);
            if (st != null)
            {
                var objXmlReader = XmlReader.Create(st);
                xdoc = XDocument.Load(objXmlReader);
            }
            else
            {
                // The resource name is given as the FileName of the exception.
                throw new FileNotFoundException("Cannot find PolicyExecutionEngine.Repository.objects.xml file.", strEmbededPath);
            }
        }

        /// <summary>
        /// Returns ParameterName to Default for each input Parameter of the named script that has a
        /// Default attribute. For example, &lt;Parameter ParameterName="Force" Default="False"/&gt;
        /// gives {"Force": "False"}, and parameters without Default are left out.
        /// </summary>
        public static Dictionary<string, string> DefaultValues(string strScriptName)
        {
            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                Dictionary<string, string> dicDefaults = new Dictionary<string, string>();
                // If several Object elements share the TypeName, their parameters are all
                // collected together.
                var objects = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName).Select(c => c.Element("InputParameters"));
                foreach (var parameter in objects.Descendants("Parameter"))
                {
                    if (parameter.Attribute("Default") != null)
                    {
                        // Dictionary.Add throws on a duplicate ParameterName, and a missing
                        // ParameterName throws too; both end in the wrapped exception below.
                        if (parameter.Attribute("Default").Value != null) dicDefaults.Add(parameter.Attribute("ParameterName").Value, parameter.Attribute("Default").Value);
                    }
                }
                return dicDefaults;
            }
            catch (Exception exc)
            {
                // The original exception stays available as InnerException.
                throw new Exception("Malformed InputParameters for XmlScriptRepository", exc);
            }
        }

        /// <summary>
        /// Walks the InputParameters of the named script and reads each Parameter's name, type,
        /// label and Required attributes.
        /// </summary>
        public static List<ScriptArgument> InputParameters(string strScriptName)
        {
            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                List<ScriptArgument> objArgs = new List<ScriptArgument>();
                var objects = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName).Select(c => c.Element("InputParameters"));
                foreach (var parameter in objects.Descendants("Parameter"))
                {
                    // Reading .Value on an absent attribute throws, and the catch turns that into
                    // the "Malformed InputParameters" exception.
                    string strParameterName = parameter.Attribute("ParameterName").Value;
                    string strParameterType = parameter.Attribute("ParameterType").Value;
                    string strLabel = parameter.Attribute("Label").Value;
                    int i = String.Compare(parameter.Attribute("Required").Value, "True");
                }
                int intCount = 0;
                intCount = objArgs.Count;
                return objArgs;
            }
            catch (Exception exc)
            {
                throw new Exception("Malformed InputParameters for XmlScriptRepository", exc);
            }
        }

        /// <summary>
        /// Builds one out-direction ScriptArgument per Parameter under OutputParameters. Each
        /// carries its resolved type and a list of members taken from the nested Member elements.
        /// </summary>
        public static List<ScriptArgument> OutputParameters(string strScriptName)
        {
            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                List<ScriptArgument> objArgs = new List<ScriptArgument>();
                // Selects the OutputParameters child of each matching Object, so parameters listed
                // elsewhere are ignored.
                var objects = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName).Select(c => c.Element("OutputParameters"));
                string strParameter = string.Empty;
                string strParameterType = string.Empty;
                string strLabel = string.Empty;
                string strMember = string.Empty;
                string strType = string.Empty;
                string strLabelName = string.Empty;
                foreach (var parameter in objects.Descendants("Parameter"))
                {
                    strParameter = parameter.Attribute("ParameterName").Value;
                    strParameterType = parameter.Attribute("ParameterType").Value;
                    strLabel = parameter.Attribute("Label").Value;
                    List<ScriptArgumentMember> objArgMembers = new List<ScriptArgumentMember>();
                    // Descendants finds Member elements at any depth under the parameter, not only
                    // direct children.
                    var members = parameter.Descendants("Member");
                    foreach (var member in members)
                    {
                        strLabelName = member.Attribute("MemberLabel").Value;
                        strMember = member.Attribute("MemberName").Value;
                        strType = member.Attribute("MemberType").Value;
                        // Type.GetType is called with throwOnError and ignoreCase set, so
                        // "system.string" resolves but an unknown type name throws.
                        objArgMembers.Add(new ScriptArgumentMember(strLabelName, Type.GetType(strType, true, true), strMember));
                    }
                    // The value is null and the direction is "Out"; the run supplies the values
                    // later.
                    objArgs.Add(new ScriptArgument(strParameter, Type.GetType(strParameterType, true, true), null, "Out", false, objArgMembers));
                }
                // An unknown script name or an empty OutputParameters block leads here. The throw
                // is caught just below, so callers see "Malformed OutputParameters" with this
                // message as the inner exception.
                if (objArgs.Count <= 0)
                {
                    throw new Exception("No Output parameters found.");
                }
                return objArgs;
            }
            catch (Exception exc)
            {
                throw new Exception("Malformed OutputParameters for XmlScriptRepository", exc);
            }
        }

        /// <summary>
        /// Returns the Description attribute of the matching Object. If several match, the last one
        /// wins.
        /// </summary>
        public static string Description(string strScriptName)
        {
            IEnumerable<string> strList;
            string strDescription;
            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                strDescription = string.Empty;
                strList = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName).Select(c => (string)c.Attribute("Description"));
                // An absent attribute casts to null, so a matching Object without Description
                // still ends up empty here.
                foreach (var item in strList)
                {
                    strDescription = item;
                }
                // Covers both an unknown script name and an empty or missing attribute; the
                // exception's FileName is "Description".
                if (string.IsNullOrEmpty(strDescription))
                {
                    throw new FileNotFoundException("Description not found", "Description");
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return strDescription;
        }

        /// <summary>
        /// Returns the ID attribute of the last matching Object, or throws FileNotFoundException
        /// with FileName "ID" when none is found or it is empty.
        /// </summary>
        public static string ID(string strScriptName)
        {
            IEnumerable<string> strList;
            string strID;

            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                strID = string.Empty;

                strList = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName).Select(c => (string)c.Attribute("ID"));
                foreach (var item in strList)
                {
                    strID = item;
                }
                if (string.IsNullOrEmpty(strID))
                {
                    throw new FileNotFoundException("ID not found", "ID");
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return strID;
        }

        /// <summary>
        /// Returns the DisplayName attribute of the last matching Object, or throws
        /// FileNotFoundException when it is absent or empty.
        /// </summary>
        public static string DisplayName(string strScriptName)
        {
            IEnumerable<string> strList;
            string strDisplayName;
            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                strDisplayName = string.Empty;
                strList = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName).Select(c => (string)c.Attribute("DisplayName"));
                foreach (var item in strList)
                {
                    strDisplayName = item;
                }
                if (string.IsNullOrEmpty(strDisplayName))
                {
                    throw new FileNotFoundException("DisplayName not found", "DisplayName");
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return strDisplayName;
        }

        /// <summary>
        /// Returns the text of the Script child element of the last matching Object.
        /// </summary>
        public static string Script(string strScriptName)
        {
            IEnumerable<string> strList;
            string strScript;
            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                strScript = string.Empty;
                // Casting an XElement to string gives its combined text content, including CDATA,
                // and gives null when the element is absent.
                strList = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName).Select(c => (string)c.Element("Script"));
                foreach (var item in strList)
                {
                    strScript = item;
                }
                if (string.IsNullOrEmpty(strScript))
                {
                    throw new FileNotFoundException("Script not found", "Script");
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return strScript;
        }

        /// <summary>
        /// Returns every attribute of every matching Object in document order. Unlike the other
        /// readers, an unknown name yields an empty list rather than an exception.
        /// </summary>
        public static List<XAttribute> ScriptAttributes(string strScriptName)
        {
            try
            {
                if (xdoc == null)
                {
                    Init();
                }
                var objects = xdoc.Descendants("Object").Where(c => (string)c.Attribute("TypeName") == strScriptName);
                return objects.Attributes().ToList();
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
    }
}
