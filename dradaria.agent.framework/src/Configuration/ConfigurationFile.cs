/*
 * Persists the items of a settings subclass by reflection. Load reads the file, first decrypting
 * the whole file with DPAPI when the class attribute asks for it. It then matches each
 * ConfigurationItem member to a child element and converts that element back, either from text or
 * through XmlSerializer; a failure is logged per item and skipped. Save builds the same layout in
 * member order, writes indented UTF-8 without a byte order mark, optionally encrypts the result,
 * and replaces the file through a temporary copy. SetItemText changes one simple item in memory
 * only. All three hold the same per-instance fileLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// Base of the settings classes. The fields and properties of a subclass marked
    /// ConfigurationItem are read from and written to the XML file named by the
    /// ConfigurationFileAttribute of the subclass. The file lives in the attribute's folder
    /// (..\config when none is given), taken relative to the agent base directory. The root
    /// element is named after the class and every item is a child element named after the member,
    /// with its first letter in upper case, e.g. &lt;ServerConfig&gt;&lt;ServerIP&gt;.
    /// Encrypted items (and encrypted files) are protected with DPAPI, the item key serving as
    /// entropy.
    /// </summary>
    public abstract class ConfigurationFile
    {
        #region Definitions

        /// <summary>
        /// Taken relative to the agent base directory; FilePath splits it on either slash.
        /// </summary>
        private const string DefaultFolder = @"..\config";
        /// <summary>
        /// Attribute that marks an item stored as null, as opposed to an empty string.
        /// </summary>
        private const string NullAttribute = "null";

        /// <summary>
        /// Static, so a single logger serves every subclass.
        /// </summary>
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ConfigurationFile)));

        /// <summary>
        /// Load and Save of one instance never overlap.
        /// </summary>
        private readonly object fileLock = new object();

        #endregion

        #region Methods

        /// <summary>
        /// Reads the file and sets every configuration item found in it. Items missing from the
        /// file keep their current value, so field initializers act as defaults. A missing file
        /// leaves everything as it is.
        /// </summary>
        public void Load()
        {
            lock (this.fileLock)
            {
                string filePath = this.FilePath;
                // A missing file is not an error: the field initializers stay in force.
                if (!File.Exists(filePath))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ConfigurationFile.Load: {0} does not exist, defaults are used.", filePath);
                    }
                    return;
                }

                XmlDocument doc = new XmlDocument();
                ConfigurationFileAttribute fileAttribute = this.FileAttribute;
                // An encrypted file is one DPAPI blob and not XML on disk. It can be decrypted
                // only under the same scope and entropy, and a failure here leaves Load with an
                // exception, unlike the per-item errors below.
                if (fileAttribute.Encrypted)
                {
                    byte[] plain = Unprotect(File.ReadAllBytes(filePath), fileAttribute.Key, fileAttribute.Scope);
                    using (MemoryStream ms = new MemoryStream(plain))
                    {
                        doc.Load(ms);
                    }
                }
                else
                {
                    // A malformed file throws out of Load before any item is set.
                    doc.Load(filePath);
                }

                XmlElement root = doc.DocumentElement;
                if (root == null)
                {
                    return;
                }

                foreach (MemberInfo member in this.GetItemMembers())
                {
                    // The indexer returns the first child with exactly this name; the match is
                    // case-sensitive, so the name must be spelled as ElementName produces it.
                    XmlElement element = root[ElementName(member)];
                    if (element == null)
                    {
                        continue;
                    }

                    // Per-item handling: a bad value keeps the item's current value, and the
                    // remaining items still load.
                    try
                    {
                        ConfigurationItemAttribute itemAttribute = (ConfigurationItemAttribute)Attribute.GetCustomAttribute(member, typeof(ConfigurationItemAttribute));
                        SetValue(member, ReadElement(element, MemberType(member), itemAttribute));
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("ConfigurationFile.Load: cannot read item {0} of {1}, the current value is kept.", member.Name, filePath), e);
                    }
                }
            }
        }

        /// <summary>
        /// Writes every configuration item to the file, creating its folder when needed. The file
        /// is written to a temporary file first and then moved over the old one, so a failed write
        /// never leaves a truncated file behind.
        /// </summary>
        public void Save()
        {
            lock (this.fileLock)
            {
                string filePath = this.FilePath;
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                XmlElement root = doc.CreateElement(this.GetType().Name);
                doc.AppendChild(root);

                foreach (MemberInfo member in this.GetItemMembers())
                {
                    ConfigurationItemAttribute itemAttribute = (ConfigurationItemAttribute)Attribute.GetCustomAttribute(member, typeof(ConfigurationItemAttribute));
                    // The attribute's comment is written just before its element, so it stays
                    // beside the item in the file.
                    if (!string.IsNullOrEmpty(itemAttribute.XMLComment))
                    {
                        root.AppendChild(doc.CreateComment(itemAttribute.XMLComment));
                    }
                    // Every item is written, including nulls, in the order GetItemMembers returns.
                    root.AppendChild(WriteElement(doc, ElementName(member), MemberType(member), GetValue(member), itemAttribute));
                }

                byte[] content;
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    // UTF8Encoding(false) keeps a byte order mark out of the file.
                    settings.Encoding = new UTF8Encoding(false);
                    using (XmlWriter writer = XmlWriter.Create(ms, settings))
                    {
                        doc.Save(writer);
                    }
                    content = ms.ToArray();
                }

                ConfigurationFileAttribute fileAttribute = this.FileAttribute;
                if (fileAttribute.Encrypted)
                {
                    // Whole-file encryption applies after serialization, so the encrypted items
                    // inside are protected twice.
                    content = Protect(content, fileAttribute.Key, fileAttribute.Scope);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                string tempPath = filePath + ".tmp";
                // A .tmp file left over from an earlier run is simply overwritten.
                File.WriteAllBytes(tempPath, content);
                if (File.Exists(filePath))
                {
                    // File.Move throws when the target exists, so the old file is deleted first.
                    File.Delete(filePath);
                }
                File.Move(tempPath, filePath);
            }
        }

        /// <summary>
        /// Sets the simple-typed item whose name (as written in the file) matches name, ignoring
        /// case, from its text form. Returns false when there is no such item; the file is not
        /// written.
        /// </summary>
        internal bool SetItemText(string name, string text)
        {
            lock (this.fileLock)
            {
                // The first matching member wins. Only simple types are considered, and the
                // comparison uses the element name, ignoring case.
                foreach (MemberInfo member in this.GetItemMembers())
                {
                    Type type = MemberType(member);
                    if (IsSimpleType(type) && string.Equals(ElementName(member), name, StringComparison.OrdinalIgnoreCase))
                    {
                        // FromText throws on text it cannot convert, and the exception reaches the
                        // caller with the item unchanged. A null text sets the member to null.
                        SetValue(member, text == null ? null : FromText(text, type));
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Full path of the file, from the ConfigurationFileAttribute of the subclass.
        /// </summary>
        protected string FilePath
        {
            get
            {
                ConfigurationFileAttribute fileAttribute = this.FileAttribute;
                string path = AppDomain.CurrentDomain.BaseDirectory;
                // Example: with base directory C:\agent\bin\ and no folder given, the path
                // C:\agent\bin\..\config\X.xml is resolved by GetFullPath to
                // C:\agent\config\X.xml.
                string folder = fileAttribute.Path ?? DefaultFolder;
                foreach (string part in folder.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    path = Path.Combine(path, part);
                }
                return Path.GetFullPath(Path.Combine(path, fileAttribute.FileName));
            }
        }

        private ConfigurationFileAttribute FileAttribute
        {
            get
            {
                // inherit is false, so the attribute must sit on the concrete class itself; a
                // subclass that lacks its own attribute makes every file operation throw.
                ConfigurationFileAttribute fileAttribute = (ConfigurationFileAttribute)Attribute.GetCustomAttribute(this.GetType(), typeof(ConfigurationFileAttribute), false);
                if (fileAttribute == null)
                {
                    throw new InvalidOperationException(this.GetType().FullName + " has no ConfigurationFileAttribute.");
                }
                return fileAttribute;
            }
        }

        /// <summary>
        /// The fields and read/write properties marked ConfigurationItem, of the class and of its
        /// bases up to ConfigurationFile, in declaration order.
        /// </summary>
        private List<MemberInfo> GetItemMembers()
        {
            List<MemberInfo> members = new List<MemberInfo>();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // Walks from the concrete type up to, but not including, ConfigurationFile, so members
            // of this base class are never items.
            for (Type type = this.GetType(); type != null && type != typeof(ConfigurationFile); type = type.BaseType)
            {
                // DeclaredOnly keeps a base member from being listed again for each subclass.
                foreach (MemberInfo member in type.GetMembers(flags))
                {
                    if (!Attribute.IsDefined(member, typeof(ConfigurationItemAttribute)))
                    {
                        continue;
                    }
                    PropertyInfo property = member as PropertyInfo;
                    // Properties need both accessors and no indexer; any other marked member kind
                    // is ignored.
                    if (member is FieldInfo || (property != null && property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0))
                    {
                        members.Add(member);
                    }
                }
            }
            return members;
        }

        private static string ElementName(MemberInfo member)
        {
            string name = member.Name;
            // Example: a member named serverIP is written as ServerIP.
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        private static Type MemberType(MemberInfo member)
        {
            FieldInfo field = member as FieldInfo;
            // Only fields and properties reach here, as GetItemMembers admits no other kind.
            return field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        private object GetValue(MemberInfo member)
        {
            FieldInfo field = member as FieldInfo;
            return field != null ? field.GetValue(this) : ((PropertyInfo)member).GetValue(this, null);
        }

        private void SetValue(MemberInfo member, object value)
        {
            FieldInfo field = member as FieldInfo;
            if (field != null)
            {
                field.SetValue(this, value);
            }
            else
            {
                ((PropertyInfo)member).SetValue(this, value, null);
            }
        }

        /// <summary>
        /// Simple values are written as element text; anything else (lists, arrays, classes) is
        /// written with the XmlSerializer as the element's child. A null value is an empty element
        /// with null="true".
        /// </summary>
        private static XmlElement WriteElement(XmlDocument doc, string name, Type type, object value, ConfigurationItemAttribute itemAttribute)
        {
            XmlElement element = doc.CreateElement(name);
            // Checked before Encrypted, so a null encrypted item is stored unencrypted as a bare
            // null marker.
            if (value == null)
            {
                element.SetAttribute(NullAttribute, "true");
                return element;
            }

            if (itemAttribute.Encrypted)
            {
                // Encrypted items become text, or XmlSerializer XML for complex types, which is
                // then UTF-8 encoded, protected with the item key, and stored as base64.
                string text = IsSimpleType(type) ? ToText(value) : SerializeToString(type, value);
                byte[] protectedBytes = Protect(Encoding.UTF8.GetBytes(text), itemAttribute.Key, itemAttribute.Scope);
                element.InnerText = Convert.ToBase64String(protectedBytes);
            }
            else if (IsSimpleType(type))
            {
                element.InnerText = ToText(value);
            }
            else
            {
                XmlDocument valueDoc = new XmlDocument();
                // The serializer output carries its own XML declaration; parsing it separately and
                // importing only the root element keeps that declaration out of the item.
                valueDoc.LoadXml(SerializeToString(type, value));
                element.AppendChild(doc.ImportNode(valueDoc.DocumentElement, true));
            }
            return element;
        }

        private static object ReadElement(XmlElement element, Type type, ConfigurationItemAttribute itemAttribute)
        {
            // Checked first, so an element marked null ignores any content it has.
            if (element.GetAttribute(NullAttribute) == "true")
            {
                return null;
            }

            if (itemAttribute.Encrypted)
            {
                // Trimmed because indentation or hand edits may surround the base64 text.
                byte[] plain = Unprotect(Convert.FromBase64String(element.InnerText.Trim()), itemAttribute.Key, itemAttribute.Scope);
                string text = Encoding.UTF8.GetString(plain);
                return IsSimpleType(type) ? FromText(text, type) : DeserializeFromString(type, text);
            }

            if (IsSimpleType(type))
            {
                return FromText(element.InnerText, type);
            }

            XmlElement valueElement = null;
            // Takes the first child element and skips text and comment nodes; an element with no
            // child element reads as null.
            foreach (XmlNode node in element.ChildNodes)
            {
                valueElement = node as XmlElement;
                if (valueElement != null)
                {
                    break;
                }
            }
            return valueElement == null ? null : DeserializeFromString(type, valueElement.OuterXml);
        }

        private static bool IsSimpleType(Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            // Nullable wrappers are unwrapped, so int? counts as simple, just like int.
            return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string) || underlying == typeof(decimal)
                || underlying == typeof(DateTime) || underlying == typeof(TimeSpan) || underlying == typeof(Guid);
        }

        private static string ToText(object value)
        {
            if (value is DateTime)
            {
                // RoundtripKind keeps the DateTime kind (a trailing Z or an offset), so the value
                // reads back the same.
                return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            }
            if (value is bool)
            {
                // Written as lowercase true/false; bool.Parse reads it back ignoring case.
                return XmlConvert.ToString((bool)value);
            }
            if (value is Enum || value is TimeSpan || value is Guid)
            {
                return value.ToString();
            }
            // Invariant culture, so 1.5 is written with a dot whatever the machine's culture.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            // Strings are returned untrimmed, so leading and trailing spaces survive a round trip.
            if (underlying == typeof(string))
            {
                return text;
            }

            text = text.Trim();
            // Empty text yields null only for nullable types; for a non-nullable value type, the
            // parse below throws.
            if (underlying != type && text.Length == 0)
            {
                return null;
            }
            if (underlying.IsEnum)
            {
                // Matches names ignoring case; Enum.Parse also accepts a numeric value.
                return Enum.Parse(underlying, text, true);
            }
            if (underlying == typeof(DateTime))
            {
                try
                {
                    return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
                }
                catch (FormatException)
                {
                    // Hand-edited files may hold any date format of the invariant culture.
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                }
            }
            if (underlying == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (underlying == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }
            if (underlying == typeof(Guid))
            {
                return new Guid(text);
            }
            // The remaining primitives and decimal go through the invariant culture; for example,
            // "1.5" becomes 1.5 as a double.
            return Convert.ChangeType(text, underlying, CultureInfo.InvariantCulture);
        }

        private static string SerializeToString(Type type, object value)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        private static object DeserializeFromString(Type type, string xml)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using (StringReader reader = new StringReader(xml))
            {
                return serializer.Deserialize(reader);
            }
        }

        private static byte[] Protect(byte[] data, string key, DataProtectionScope scope)
        {
            return ProtectedData.Protect(data, Entropy(key), scope);
        }

        private static byte[] Unprotect(byte[] data, string key, DataProtectionScope scope)
        {
            return ProtectedData.Unprotect(data, Entropy(key), scope);
        }

        private static byte[] Entropy(string key)
        {
            // A null or empty key means no entropy, so only the DPAPI scope protects the data;
            // reading it back needs the same key as writing.
            return string.IsNullOrEmpty(key) ? null : Encoding.UTF8.GetBytes(key);
        }

        #endregion
    }
}
