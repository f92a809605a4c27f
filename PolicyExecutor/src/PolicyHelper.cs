using System;
using System.Linq;
using System.Xml.Linq;

namespace PolicyExecutor
{
    /// <summary>
    /// Writes the start parameters a caller passes for a run into the policy's stored definition.
    /// </summary>
    public class PolicyHelper
    {
        private static XNamespace ns = "http://schemas.microsoft.com/netfx/2009/xaml/activities";
        private static XNamespace p = "clr-namespace:PolicyExecutor;assembly=PolicyExecutionEngine";

        /// <summary>
        /// Each Parameter (ParameterName, Value) of xmlParamDoc replaces the Value of the policy
        /// parameter of that name, held in the Data attribute of the first element under the root,
        /// and the Default of the policy variable of that name, so "[name]" expressions see it. A
        /// name the policy does not declare throws StartParametersInvalidException.
        /// </summary>
        public static void SetStartParameters(XDocument xmlParamDoc, XDocument xDocAMP)
        {
            XElement startObject = xDocAMP.Root.Elements().FirstOrDefault();
            XAttribute data = startObject == null ? null : startObject.Attribute("Data");
            if (data == null || string.IsNullOrEmpty(data.Value))
            {
                throw new PolicyExecutorExceptions.StartParametersInvalidException("The policy declares no parameters.");
            }
            XDocument docStartProps = XDocument.Parse(data.Value);

            XElement variables = null;
            XElement activity = xDocAMP.Root.Element(ns + "Activity");
            if (activity != null)
            {
                XElement sequence = activity.Element(p + "PolicySequence");
                if (sequence != null)
                {
                    variables = sequence.Element(p + "PolicySequence.Variables");
                }
            }

            foreach (XElement parameter in xmlParamDoc.Descendants("Parameter"))
            {
                XAttribute name = parameter.Attribute("ParameterName");
                XAttribute value = parameter.Attribute("Value");
                if (name == null || value == null)
                {
                    continue;
                }

                XElement declared = docStartProps.Descendants("Parameter")
                    .FirstOrDefault(e => e.Attribute("ParameterName") != null && e.Attribute("ParameterName").Value.Equals(name.Value));
                if (declared == null)
                {
                    throw new PolicyExecutorExceptions.StartParametersInvalidException("Unknown parameter: " + name.Value);
                }
                declared.SetAttributeValue("Value", value.Value);

                if (variables != null)
                {
                    foreach (XElement variable in variables.Elements(ns + "Variable"))
                    {
                        if (variable.Attribute("Default") != null && variable.Attribute("Name") != null && variable.Attribute("Name").Value.Equals(name.Value))
                        {
                            variable.Attribute("Default").Value = value.Value;
                            break;
                        }
                    }
                }
            }

            data.Value = docStartProps.ToString(SaveOptions.DisableFormatting);
        }
    }
}
