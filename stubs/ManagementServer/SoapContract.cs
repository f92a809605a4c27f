// Stands in for the management server: reads the rpc/encoded SOAP requests of a client proxy type
// and writes the responses and faults that proxy reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace ManagementServer
{
    /// <summary>
    /// The web methods of one SOAP service, taken from the [SoapRpcMethod] methods of the client
    /// proxy type (or of a contract type shaped like it), so that requests and responses are
    /// serialized here exactly as the proxy serializes them.
    /// </summary>
    public class SoapContract
    {
        public const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string EncodingNamespace = "http://schemas.xmlsoap.org/soap/encoding/";

        private readonly Dictionary<string, SoapOperation> operations = new Dictionary<string, SoapOperation>();

        public SoapContract(Type proxyType)
        {
            SoapReflectionImporter importer = new SoapReflectionImporter();
            importer.IncludeTypes(proxyType);
            foreach (MethodInfo method in proxyType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                SoapRpcMethodAttribute rpc = (SoapRpcMethodAttribute)Attribute.GetCustomAttribute(method, typeof(SoapRpcMethodAttribute));
                if (rpc != null)
                {
                    SoapOperation operation = SoapOperation.FromMethod(method, rpc, importer);
                    this.operations.Add(operation.RequestName, operation);
                }
            }
            List<XmlMapping> mappings = new List<XmlMapping>();
            foreach (SoapOperation operation in this.operations.Values)
            {
                mappings.Add(operation.RequestMapping);
                mappings.Add(operation.ResponseMapping);
            }
            XmlSerializer[] serializers = XmlSerializer.FromMappings(mappings.ToArray());
            int index = 0;
            foreach (SoapOperation operation in this.operations.Values)
            {
                operation.RequestSerializer = serializers[index++];
                operation.ResponseSerializer = serializers[index++];
            }
        }

        /// <summary>
        /// Request element names of every web method.
        /// </summary>
        public ICollection<string> OperationNames
        {
            get { return this.operations.Keys; }
        }

        /// <summary>
        /// Reads a request envelope: the operation named by the first element of the body and the
        /// values of its in members. Parameters are taken by position, as rpc servers do, so a
        /// client whose parameter names differ from the contract's is still understood.
        /// </summary>
        public SoapCall ReadRequest(byte[] envelope)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(new MemoryStream(envelope));
            XmlElement body = null;
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node.LocalName == "Body" && node.NamespaceURI == EnvelopeNamespace)
                {
                    body = (XmlElement)node;
                }
            }
            XmlElement wrapper = body == null ? null : FirstElement(body);
            if (wrapper == null)
            {
                throw new SoapFault("Client", "The envelope has no request in its body");
            }
            SoapOperation operation;
            if (!this.operations.TryGetValue(wrapper.LocalName, out operation))
            {
                throw new SoapFault("Client", "Unknown operation " + wrapper.LocalName);
            }
            List<XmlElement> parameters = new List<XmlElement>();
            foreach (XmlNode node in wrapper.ChildNodes)
            {
                if (node is XmlElement)
                {
                    parameters.Add((XmlElement)node);
                }
            }
            for (int i = 0; i < parameters.Count && i < operation.InNames.Length; i++)
            {
                if (parameters[i].LocalName != operation.InNames[i])
                {
                    wrapper.ReplaceChild(Renamed(parameters[i], operation.InNames[i]), parameters[i]);
                }
            }

            // The serializer reads the body from text again: it resolves xsi:type only there.
            MemoryStream text = new MemoryStream();
            document.Save(text);
            text.Position = 0;
            object[] values;
            using (XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true, DtdProcessing = DtdProcessing.Prohibit }))
            {
                reader.MoveToContent();
                reader.ReadStartElement("Envelope", EnvelopeNamespace);
                reader.MoveToContent();
                if (reader.IsStartElement("Header", EnvelopeNamespace))
                {
                    reader.Skip();
                    reader.MoveToContent();
                }
                reader.ReadStartElement("Body", EnvelopeNamespace);
                reader.MoveToContent();
                values = (object[])operation.RequestSerializer.Deserialize(reader, EncodingNamespace);
            }
            Dictionary<string, object> arguments = new Dictionary<string, object>();
            for (int i = 0; i < operation.InNames.Length; i++)
            {
                arguments[operation.InNames[i]] = i < values.Length ? values[i] : null;
            }
            return new SoapCall(operation, arguments);
        }

        /// <summary>
        /// Writes the response envelope of the call, with its out values in the proxy's order.
        /// </summary>
        public static byte[] WriteResponse(SoapCall call)
        {
            object[] values = new object[call.Operation.OutNames.Length];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = call.Result(call.Operation.OutNames[i]);
            }
            return WriteEnvelope(writer => call.Operation.ResponseSerializer.Serialize(writer, values, null, EncodingNamespace));
        }

        /// <summary>
        /// Writes a SOAP 1.1 fault of the body; the client turns its faultstring into the
        /// SoapException message.
        /// </summary>
        public static byte[] WriteFault(SoapFault fault)
        {
            return WriteEnvelope(writer =>
            {
                writer.WriteStartElement("soap", "Fault", EnvelopeNamespace);
                writer.WriteElementString("faultcode", "soap:" + fault.Code);
                writer.WriteElementString("faultstring", fault.Message);
                // A fault without detail reads on the client as a header fault (SoapHeaderException).
                writer.WriteElementString("detail", string.Empty);
                writer.WriteEndElement();
            });
        }

        private static XmlElement FirstElement(XmlElement parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement)
                {
                    return (XmlElement)node;
                }
            }
            return null;
        }

        /// <summary>
        /// A copy of the parameter element under the contract's name, with its attributes and
        /// content.
        /// </summary>
        private static XmlElement Renamed(XmlElement parameter, string name)
        {
            XmlElement renamed = parameter.OwnerDocument.CreateElement(parameter.Prefix, name, parameter.NamespaceURI);
            foreach (XmlAttribute attribute in parameter.Attributes)
            {
                renamed.Attributes.Append((XmlAttribute)attribute.Clone());
            }
            while (parameter.HasChildNodes)
            {
                renamed.AppendChild(parameter.FirstChild);
            }
            return renamed;
        }

        private static byte[] WriteEnvelope(Action<XmlWriter> writeBody)
        {
            MemoryStream stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("soap", "Envelope", EnvelopeNamespace);
                writer.WriteAttributeString("xmlns", "soapenc", null, EncodingNamespace);
                writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                writer.WriteStartElement("soap", "Body", EnvelopeNamespace);
                writer.WriteAttributeString("soap", "encodingStyle", EnvelopeNamespace, EncodingNamespace);
                writeBody(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            return stream.ToArray();
        }
    }
}
