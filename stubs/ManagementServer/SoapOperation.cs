// Stands in for the management server: one rpc/encoded web method of a service contract, with the
// serializers that read its request and write its response the way the client proxy does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace ManagementServer
{
    /// <summary>
    /// One web method as the client proxy declares it: the request element, the names of its
    /// in and out members in the order the proxy sends and expects them, and the serializers built
    /// from the same members.
    /// </summary>
    public class SoapOperation
    {
        public SoapOperation(string requestName, string[] inNames, string[] outNames, XmlMembersMapping requestMapping, XmlMembersMapping responseMapping)
        {
            this.RequestName = requestName;
            this.InNames = inNames;
            this.OutNames = outNames;
            this.RequestMapping = requestMapping;
            this.ResponseMapping = responseMapping;
        }

        /// <summary>
        /// Name of the request element, e.g. TaskSubmit1 for the second TaskSubmit overload.
        /// </summary>
        public string RequestName { get; private set; }

        public string[] InNames { get; private set; }

        /// <summary>
        /// The return value (when the method has one) followed by the out parameters.
        /// </summary>
        public string[] OutNames { get; private set; }

        public XmlMembersMapping RequestMapping { get; private set; }

        public XmlMembersMapping ResponseMapping { get; private set; }

        /// <summary>
        /// Set by the contract, which builds the serializers of all its operations in one go.
        /// </summary>
        public XmlSerializer RequestSerializer { get; set; }

        public XmlSerializer ResponseSerializer { get; set; }

        /// <summary>
        /// Builds the operation of one proxy method carrying [SoapRpcMethod]: the request holds the
        /// parameters that are not out, the response the return value then the out parameters,
        /// each with the method's own Soap attributes.
        /// </summary>
        public static SoapOperation FromMethod(MethodInfo method, System.Web.Services.Protocols.SoapRpcMethodAttribute rpc, SoapReflectionImporter importer)
        {
            System.Web.Services.WebMethodAttribute webMethod = (System.Web.Services.WebMethodAttribute)Attribute.GetCustomAttribute(method, typeof(System.Web.Services.WebMethodAttribute));
            string messageName = webMethod != null && !string.IsNullOrEmpty(webMethod.MessageName) ? webMethod.MessageName : method.Name;
            string requestName = string.IsNullOrEmpty(rpc.RequestElementName) ? messageName : rpc.RequestElementName;
            string responseName = string.IsNullOrEmpty(rpc.ResponseElementName) ? messageName + "Response" : rpc.ResponseElementName;

            List<XmlReflectionMember> inMembers = new List<XmlReflectionMember>();
            List<XmlReflectionMember> outMembers = new List<XmlReflectionMember>();
            if (method.ReturnType != typeof(void))
            {
                XmlReflectionMember result = new XmlReflectionMember();
                result.IsReturnValue = true;
                result.MemberName = messageName + "Result";
                result.MemberType = method.ReturnType;
                result.SoapAttributes = new SoapAttributes(method.ReturnTypeCustomAttributes);
                outMembers.Add(result);
            }
            foreach (ParameterInfo parameter in method.GetParameters())
            {
                XmlReflectionMember member = new XmlReflectionMember();
                member.MemberName = parameter.Name;
                member.MemberType = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
                member.SoapAttributes = new SoapAttributes(parameter);
                if (!parameter.IsOut)
                {
                    inMembers.Add(member);
                }
                if (parameter.IsOut || parameter.ParameterType.IsByRef)
                {
                    outMembers.Add(member);
                }
            }

            XmlMembersMapping request = importer.ImportMembersMapping(requestName, rpc.RequestNamespace, inMembers.ToArray(), true, true);
            XmlMembersMapping response = importer.ImportMembersMapping(responseName, rpc.ResponseNamespace, outMembers.ToArray(), true, true);
            // Mappings of equal member types would otherwise share a key and clash.
            request.SetKey(requestName + ":Request");
            response.SetKey(requestName + ":Response");
            return new SoapOperation(requestName, Names(inMembers), Names(outMembers), request, response);
        }

        private static string[] Names(List<XmlReflectionMember> members)
        {
            return members.ConvertAll(m => m.MemberName).ToArray();
        }
    }
}
