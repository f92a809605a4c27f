// Stands in for the management server: its store, a folder a tester edits. It holds what the server
// hands out and receives every call and submission as readable files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using dradaria.agent.framework.serverproxy;

namespace ManagementServer
{
    /// <summary>
    /// Layout of the data folder:
    /// appliances\&lt;id&gt;\ holds one appliance: appliance.xml (T_Appliance) and
    /// applianceconfig.xml (T_ConfigValue[]) for ApplianceConfig; config\&lt;ConfigType&gt;.xml
    /// (T_Config[]) for ApplianceGetConfig, its last write time being the CheckConfig signature;
    /// checkconfig\&lt;ConfigType&gt;.xml (T_CheckConfig) the properties and complexValues of its entry;
    /// the lists modules.xml, tasks.xml, remoteexecution.xml, managementtasks.xml, assetjobs.xml,
    /// discoveryjobs.xml, interfacejobs.xml, remediations.xml, taskstates.xml; push\ for messages
    /// waiting for the push channel; received\ for everything the appliance submitted.
    /// policies\&lt;id&gt;.amp are the policies of ServerEI; files\ is served to plain GET
    /// requests (module downloads, repository files); calls.log gets one line per call.
    /// Lists and values are the T_* types of the agent, written as plain XmlSerializer XML.
    /// </summary>
    public class DataFolder
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The remote tunnel push (7) names its remote-control task in this element, not as a parameter.
        /// </summary>
        private const string RemoteControlTaskIdElement = "REMOTE-CONTROL-TASK-ID";

        private readonly object writeLock = new object();
        private readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();
        private readonly Dictionary<string, DateTime> served = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Type[] agentTypes;
        private int sequence;

        public DataFolder(string root)
        {
            this.Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Path.Combine(this.Root, "appliances"));
            List<Type> types = new List<Type>();
            foreach (Type type in typeof(T_Config).Assembly.GetExportedTypes())
            {
                if (type.Namespace == typeof(T_Config).Namespace && type.Name.StartsWith("T_", StringComparison.Ordinal))
                {
                    types.Add(type);
                }
            }
            this.agentTypes = types.ToArray();
        }

        public string Root { get; private set; }

        /// <summary>
        /// The folder of an appliance; an appliance the folder does not hold is a fault.
        /// </summary>
        public string ApplianceFolder(int applianceId)
        {
            string folder = Path.Combine(this.Root, "appliances", applianceId.ToString(CultureInfo.InvariantCulture));
            if (!Directory.Exists(folder))
            {
                throw new SoapFault("Server", SoapFault.InvalidAppliance + ": " + applianceId);
            }
            return folder;
        }

        public bool HasAppliance(int applianceId)
        {
            return Directory.Exists(Path.Combine(this.Root, "appliances", applianceId.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Creates the folder of a new appliance under the next free id.
        /// </summary>
        public int AddAppliance()
        {
            lock (this.writeLock)
            {
                int id = 1;
                foreach (string folder in Directory.GetDirectories(Path.Combine(this.Root, "appliances")))
                {
                    int existing;
                    if (int.TryParse(Path.GetFileName(folder), out existing) && existing >= id)
                    {
                        id = existing + 1;
                    }
                }
                Directory.CreateDirectory(Path.Combine(this.Root, "appliances", id.ToString(CultureInfo.InvariantCulture)));
                return id;
            }
        }

        /// <summary>
        /// Reads a value of the appliance's folder; default when the file is absent.
        /// </summary>
        public T Read<T>(int applianceId, string relativePath)
        {
            string path = Path.Combine(this.ApplianceFolder(applianceId), relativePath);
            if (!File.Exists(path))
            {
                return default(T);
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)this.SerializerFor(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>
        /// A page of a list file. With changedOnly, the list is handed out only when the file
        /// changed since this appliance last received all of it; otherwise the page is empty.
        /// </summary>
        public T[] Page<T>(int applianceId, string fileName, bool changedOnly, int start, int count)
        {
            T[] all = this.Read<T[]>(applianceId, fileName) ?? new T[0];
            if (changedOnly && !this.ChangedSinceServed(applianceId, fileName))
            {
                return new T[0];
            }
            int first = Math.Min(Math.Max(start, 0), all.Length);
            int length = Math.Min(Math.Max(count, 0), all.Length - first);
            if (first + length >= all.Length)
            {
                this.MarkServed(applianceId, fileName);
            }
            T[] page = new T[length];
            Array.Copy(all, first, page, 0, length);
            return page;
        }

        /// <summary>
        /// Number of entries a changedOnly or full list request would hand out.
        /// </summary>
        public int Count<T>(int applianceId, string fileName, bool changedOnly)
        {
            if (changedOnly && !this.ChangedSinceServed(applianceId, fileName))
            {
                return 0;
            }
            T[] all = this.Read<T[]>(applianceId, fileName);
            return all == null ? 0 : all.Length;
        }

        /// <summary>
        /// True when the file exists and was written after this appliance last received it.
        /// </summary>
        public bool ChangedSinceServed(int applianceId, string fileName)
        {
            string path = Path.Combine(this.ApplianceFolder(applianceId), fileName);
            if (!File.Exists(path))
            {
                return false;
            }
            lock (this.served)
            {
                DateTime last;
                return !this.served.TryGetValue(path, out last) || File.GetLastWriteTimeUtc(path) != last;
            }
        }

        public void MarkServed(int applianceId, string fileName)
        {
            string path = Path.Combine(this.ApplianceFolder(applianceId), fileName);
            lock (this.served)
            {
                this.served[path] = File.GetLastWriteTimeUtc(path);
            }
        }

        /// <summary>
        /// Signature of a data file: its last write time in milliseconds since 1970, so every edit
        /// of the file gives a new, larger signature.
        /// </summary>
        public long Signature(int applianceId, string relativePath)
        {
            string path = Path.Combine(this.ApplianceFolder(applianceId), relativePath);
            return (long)(File.GetLastWriteTimeUtc(path) - UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// Writes a received call into received\ of the appliance (or of the data folder when the
        /// call names no appliance): every argument as XML, byte arrays also as a file of their own.
        /// Returns the file name.
        /// </summary>
        public string Store(SoapCall call, int applianceId, int sessionId)
        {
            string folder = applianceId > 0 ? Path.Combine(this.ApplianceFolder(applianceId), "received") : Path.Combine(this.Root, "received");
            Directory.CreateDirectory(folder);
            string name = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd-HHmmss}-{1:D5}-{2}", DateTime.Now, Interlocked.Increment(ref this.sequence), call.Name);

            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("call");
            root.SetAttribute("name", call.Name);
            root.SetAttribute("session", sessionId.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("appliance", applianceId.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("time", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            document.AppendChild(root);
            foreach (KeyValuePair<string, object> argument in call.Arguments)
            {
                XmlElement element = document.CreateElement("argument");
                element.SetAttribute("name", argument.Key);
                root.AppendChild(element);
                if (argument.Value == null)
                {
                    continue;
                }
                StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
                using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    this.SerializerFor(argument.Value.GetType()).Serialize(writer, argument.Value);
                }
                XmlDocument value = new XmlDocument();
                value.LoadXml(text.ToString());
                element.AppendChild(document.ImportNode(value.DocumentElement, true));
                byte[] bytes = argument.Value as byte[];
                if (bytes != null)
                {
                    File.WriteAllBytes(Path.Combine(folder, name + "." + argument.Key + ".bin"), bytes);
                }
            }
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(folder, name + ".xml"), settings))
            {
                document.Save(writer);
            }
            return name + ".xml";
        }

        /// <summary>
        /// Queues a push for an appliance: a call with the message id, the next sequence number and
        /// the parameters (a REMOTE-CONTROL-TASK-ID one as its own element), written to push\ where the push channel picks it up. Returns the file.
        /// </summary>
        public string QueuePush(int applianceId, string messageId, IList<KeyValuePair<string, string>> parameters)
        {
            string folder = Path.Combine(this.ApplianceFolder(applianceId), "push");
            Directory.CreateDirectory(Path.Combine(folder, "sent"));
            lock (this.writeLock)
            {
                int number = Directory.GetFiles(folder, "*.xml").Length + Directory.GetFiles(Path.Combine(folder, "sent"), "*.xml").Length + 1;
                StringBuilder message = new StringBuilder();
                message.AppendFormat(CultureInfo.InvariantCulture, "<message><call><sequencenumber>{0}</sequencenumber><messageid>{1}</messageid><parameters>", number, SecurityElement.Escape(messageId));
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    if (parameter.Key == RemoteControlTaskIdElement)
                    {
                        message.AppendFormat("<{0}>{1}</{0}>", RemoteControlTaskIdElement, SecurityElement.Escape(parameter.Value));
                        continue;
                    }
                    message.Append("<parameter><name>").Append(SecurityElement.Escape(parameter.Key)).Append("</name><value>").Append(SecurityElement.Escape(parameter.Value)).Append("</value></parameter>");
                }
                message.Append("</parameters></call></message>");
                string path = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "push-{0:D6}.xml", number));
                File.WriteAllText(path, message.ToString());
                return path;
            }
        }

        /// <summary>
        /// Appends one line to calls.log.
        /// </summary>
        public void Log(string format, params object[] args)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + string.Format(CultureInfo.InvariantCulture, format, args);
            lock (this.writeLock)
            {
                File.AppendAllText(Path.Combine(this.Root, "calls.log"), line + Environment.NewLine);
            }
            Console.WriteLine(line);
        }

        /// <summary>
        /// Serializer of a type in plain XML, knowing every T_* type so derived types (for example
        /// T_RemoteExecutionTask2 in a T_RemoteExecutionTask[]) can be written and read.
        /// </summary>
        private XmlSerializer SerializerFor(Type type)
        {
            lock (this.serializers)
            {
                XmlSerializer serializer;
                if (!this.serializers.TryGetValue(type, out serializer))
                {
                    serializer = new XmlSerializer(type, this.agentTypes);
                    this.serializers.Add(type, serializer);
                }
                return serializer;
            }
        }
    }
}
