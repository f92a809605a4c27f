// Stand-in for Windows PowerShell's object serializer: writes .NET values as CliXml for the pwsh
// process, and reads the CliXml it answers with back into values and PSObjects, as PowerShell
// remoting deserializes them (property bags keep their type names with a "Deserialized." prefix).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Management.Automation
{
    internal static class CliXml
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/powershell/2004/04";
        private static readonly Regex EscapedCharacter = new Regex("_x([0-9A-Fa-f]{4})_");
        private const int MaxDepth = 2;

        #region Writing

        public static string Serialize(object value)
        {
            Writer writer = new Writer();
            XElement root = new XElement(Ns + "Objs", new XAttribute("Version", "1.1.0.1"), writer.Write(value, null, MaxDepth));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        private sealed class Writer
        {
            private int nextRefId;

            /// <summary>
            /// Primitives as their own elements; dictionaries, lists, PowerShell property bags and
            /// other objects (their public properties, down to MaxDepth) as Obj.
            /// </summary>
            public XElement Write(object value, string name, int depth)
            {
                XElement element = WritePrimitive(value);
                if (element == null)
                {
                    element = WriteObject(value, depth);
                }
                if (name != null)
                {
                    element.Add(new XAttribute("N", name));
                }
                return element;
            }

            private XElement WriteObject(object value, int depth)
            {
                PSObject psObject = value as PSObject;
                if (psObject != null)
                {
                    // A PSObject over anything but a PSCustomObject is written as its base object
                    // alone, so note properties added to the wrapper are lost; PowerShell's
                    // serializer keeps such extended members in an MS element.
                    if (!(psObject.BaseObject is PSCustomObject))
                    {
                        return Write(psObject.BaseObject, null, depth);
                    }
                    XElement bag = NewObj(psObject.TypeNames, psObject.ToString());
                    XElement members = new XElement(Ns + "MS");
                    foreach (PSPropertyInfo property in psObject.Properties)
                    {
                        members.Add(depth > 0 ? Write(property.Value, property.Name, depth - 1) : Text(property.Value, property.Name));
                    }
                    bag.Add(members);
                    return bag;
                }

                IDictionary dictionary = value as IDictionary;
                if (dictionary != null)
                {
                    // Every dictionary is written with the Hashtable type names, whatever its own
                    // type, while PowerShell's serializer writes the dictionary's actual type and
                    // its base types.
                    XElement obj = NewObj(new string[] { "System.Collections.Hashtable", "System.Object" }, null);
                    XElement entries = new XElement(Ns + "DCT");
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        entries.Add(new XElement(Ns + "En", Write(entry.Key, "Key", depth), Write(entry.Value, "Value", depth)));
                    }
                    obj.Add(entries);
                    return obj;
                }

                IEnumerable list = value as IEnumerable;
                if (list != null)
                {
                    // Every other enumerable is written with the System.Object[] type names, while
                    // PowerShell writes the collection's actual type names, such as
                    // System.Collections.ArrayList.
                    XElement obj = NewObj(new string[] { "System.Object[]", "System.Array", "System.Object" }, null);
                    XElement items = new XElement(Ns + "LST");
                    foreach (object item in list)
                    {
                        items.Add(Write(item, null, depth));
                    }
                    obj.Add(items);
                    return obj;
                }

                List<string> typeNames = new List<string>();
                for (Type type = value.GetType(); type != null; type = type.BaseType)
                {
                    typeNames.Add(type.FullName);
                }
                XElement other = NewObj(typeNames, value.ToString());
                XElement properties = new XElement(Ns + "Props");
                foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!property.CanRead || property.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }
                    object propertyValue;
                    try
                    {
                        propertyValue = property.GetValue(value, null);
                    }
                    catch (TargetInvocationException)
                    {
                        // A getter that fails is left out, as PowerShell's serializer does.
                        continue;
                    }
                    properties.Add(depth > 0 ? Write(propertyValue, property.Name, depth - 1) : Text(propertyValue, property.Name));
                }
                other.Add(properties);
                return other;
            }

            private XElement NewObj(IEnumerable<string> typeNames, string toString)
            {
                // Each Obj gets a new RefId and a full TN list. This writer never emits a Ref for
                // an object met again or a TNRef for repeated type names, as PowerShell's
                // serializer does, so an object reached twice is written out twice.
                XElement obj = new XElement(Ns + "Obj", new XAttribute("RefId", nextRefId));
                XElement names = new XElement(Ns + "TN", new XAttribute("RefId", nextRefId));
                nextRefId++;
                foreach (string typeName in typeNames)
                {
                    names.Add(new XElement(Ns + "T", typeName));
                }
                obj.Add(names);
                if (toString != null)
                {
                    obj.Add(new XElement(Ns + "ToString", Escape(toString)));
                }
                return obj;
            }

            private static XElement Text(object value, string name)
            {
                XElement element = value == null ? new XElement(Ns + "Nil") : new XElement(Ns + "S", Escape(value.ToString()));
                element.Add(new XAttribute("N", name));
                return element;
            }

            private static XElement WritePrimitive(object value)
            {
                if (value == null)
                {
                    return new XElement(Ns + "Nil");
                }
                if (value is string)
                {
                    return new XElement(Ns + "S", Escape((string)value));
                }
                // An enum is written as a plain S string of its name. PowerShell writes an Obj
                // with the enum's type names, the name as ToString and the number as I32 content.
                if (value is Enum)
                {
                    return new XElement(Ns + "S", value.ToString());
                }
                if (value is bool)
                {
                    return new XElement(Ns + "B", (bool)value ? "true" : "false");
                }
                if (value is DateTime)
                {
                    return new XElement(Ns + "DT", XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind));
                }
                if (value is TimeSpan)
                {
                    return new XElement(Ns + "TS", XmlConvert.ToString((TimeSpan)value));
                }
                if (value is Guid)
                {
                    return new XElement(Ns + "G", value.ToString());
                }
                if (value is char)
                {
                    return new XElement(Ns + "C", ((int)(char)value).ToString(CultureInfo.InvariantCulture));
                }
                if (value is byte[])
                {
                    return new XElement(Ns + "BA", Convert.ToBase64String((byte[])value));
                }
                if (value is Uri)
                {
                    return new XElement(Ns + "URI", Escape(value.ToString()));
                }
                if (value is Version)
                {
                    return new XElement(Ns + "Version", value.ToString());
                }
                string tag = NumberTag(value);
                if (tag != null)
                {
                    string text = value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture)
                        : value is float ? ((float)value).ToString("R", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
                    return new XElement(Ns + tag, text);
                }
                return null;
            }

            private static string NumberTag(object value)
            {
                switch (Type.GetTypeCode(value.GetType()))
                {
                    case TypeCode.Byte:
                        return "By";
                    case TypeCode.SByte:
                        return "SB";
                    case TypeCode.Int16:
                        return "I16";
                    case TypeCode.UInt16:
                        return "U16";
                    case TypeCode.Int32:
                        return "I32";
                    case TypeCode.UInt32:
                        return "U32";
                    case TypeCode.Int64:
                        return "I64";
                    case TypeCode.UInt64:
                        return "U64";
                    case TypeCode.Single:
                        return "Sg";
                    case TypeCode.Double:
                        return "Db";
                    case TypeCode.Decimal:
                        return "D";
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Characters XML cannot carry, and an underscore that starts an escape, are written _xHHHH_.
        /// </summary>
        private static string Escape(string text)
        {
            StringBuilder escaped = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool startsEscape = c == '_' && EscapedCharacter.IsMatch(text.Substring(i, Math.Min(7, text.Length - i)));
                if ((c < 0x20 && c != '\t') || char.IsSurrogate(c) || startsEscape)
                {
                    escaped.Append("_x").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append('_');
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }

        #endregion

        #region Reading

        /// <summary>
        /// The first object of a CliXml document.
        /// </summary>
        public static object Deserialize(string xml)
        {
            XElement root = XElement.Parse(xml);
            Reader reader = new Reader();
            foreach (XElement element in root.Elements())
            {
                return reader.Read(element);
            }
            return null;
        }

        /// <summary>
        /// Wraps a value as a PowerShell pipeline output is wrapped.
        /// </summary>
        public static PSObject AsPSObject(object value)
        {
            return value as PSObject ?? new PSObject(value);
        }

        private sealed class Reader
        {
            private readonly Dictionary<string, object> objects = new Dictionary<string, object>();
            private readonly Dictionary<string, List<string>> typeNames = new Dictionary<string, List<string>>();

            public object Read(XElement element)
            {
                switch (element.Name.LocalName)
                {
                    case "Obj":
                        return ReadObject(element);
                    case "Ref":
                        return objects[(string)element.Attribute("RefId")];
                    default:
                        return ReadPrimitive(element);
                }
            }

            /// <summary>
            /// An Obj holds a container (LST, IE, STK, QUE, DCT), a primitive or a property bag. The
            /// object is known by its RefId before its content is read, since the content may refer
            /// back to it. The extended members (MS) of a primitive or container are not kept.
            /// </summary>
            private object ReadObject(XElement element)
            {
                List<string> names = ReadTypeNames(element);
                string refId = (string)element.Attribute("RefId") ?? string.Empty;
                XElement toString = element.Element(Ns + "ToString");
                XElement content = null;
                foreach (XElement child in element.Elements())
                {
                    string tag = child.Name.LocalName;
                    if (content == null && tag != "TN" && tag != "TNRef" && tag != "ToString" && tag != "MS" && tag != "Props")
                    {
                        content = child;
                    }
                }

                if (content == null)
                {
                    PSObject bag = new PSObject(new PSCustomObject());
                    objects[refId] = bag;
                    bag.SetTypeNames(names, names.Count > 0 && names[0] != "System.Management.Automation.PSCustomObject");
                    bag.SetToString(toString == null ? null : Unescape(toString.Value));
                    AddNotes(bag, element.Element(Ns + "Props"));
                    AddNotes(bag, element.Element(Ns + "MS"));
                    return bag;
                }

                string kind = content.Name.LocalName;
                if (kind == "DCT")
                {
                    Hashtable table = new Hashtable();
                    objects[refId] = table;
                    foreach (XElement entry in content.Elements(Ns + "En"))
                    {
                        object key = null;
                        object value = null;
                        foreach (XElement part in entry.Elements())
                        {
                            if ((string)part.Attribute("N") == "Key")
                            {
                                key = Read(part);
                            }
                            else if ((string)part.Attribute("N") == "Value")
                            {
                                value = Read(part);
                            }
                        }
                        table[key] = value;
                    }
                    return table;
                }
                if (kind == "LST" || kind == "IE" || kind == "STK" || kind == "QUE")
                {
                    ArrayList items = new ArrayList();
                    objects[refId] = items;
                    foreach (XElement item in content.Elements())
                    {
                        items.Add(Read(item));
                    }
                    object list = kind == "STK" ? new Stack(items) : kind == "QUE" ? new Queue(items)
                        : names.Count > 0 && names[0].EndsWith("[]", StringComparison.Ordinal) ? (object)items.ToArray() : items;
                    objects[refId] = list;
                    return list;
                }

                object result = Read(content);
                if (toString != null && result != null && Unescape(toString.Value) != Convert.ToString(result, CultureInfo.InvariantCulture))
                {
                    // An enum arrives as its number with its name as text: the name is kept.
                    PSObject wrapped = new PSObject(result);
                    wrapped.SetTypeNames(names, false);
                    wrapped.SetToString(Unescape(toString.Value));
                    result = wrapped;
                }
                objects[refId] = result;
                return result;
            }

            private void AddNotes(PSObject target, XElement members)
            {
                if (members == null)
                {
                    return;
                }
                foreach (XElement member in members.Elements())
                {
                    string name = (string)member.Attribute("N");
                    if (name != null)
                    {
                        target.AddNote(name, Read(member));
                    }
                }
            }

            private List<string> ReadTypeNames(XElement element)
            {
                XElement names = element.Element(Ns + "TN");
                if (names != null)
                {
                    List<string> list = new List<string>();
                    foreach (XElement name in names.Elements(Ns + "T"))
                    {
                        list.Add(name.Value);
                    }
                    typeNames[(string)names.Attribute("RefId") ?? string.Empty] = list;
                    return list;
                }
                XElement reference = element.Element(Ns + "TNRef");
                List<string> known;
                if (reference != null && typeNames.TryGetValue((string)reference.Attribute("RefId"), out known))
                {
                    return known;
                }
                return new List<string>();
            }

            private static object ReadPrimitive(XElement element)
            {
                string text = element.Value;
                switch (element.Name.LocalName)
                {
                    case "Nil":
                        return null;
                    case "S":
                    case "SBK":
                    // An XD element is read back as its text here, while PowerShell's deserializer
                    // rebuilds an XmlDocument from it.
                    case "XD":
                        return Unescape(text);
                    case "B":
                        return XmlConvert.ToBoolean(text);
                    case "By":
                        return byte.Parse(text, CultureInfo.InvariantCulture);
                    case "SB":
                        return sbyte.Parse(text, CultureInfo.InvariantCulture);
                    case "I16":
                        return short.Parse(text, CultureInfo.InvariantCulture);
                    case "U16":
                        return ushort.Parse(text, CultureInfo.InvariantCulture);
                    case "I32":
                        return int.Parse(text, CultureInfo.InvariantCulture);
                    case "U32":
                        return uint.Parse(text, CultureInfo.InvariantCulture);
                    case "I64":
                        return long.Parse(text, CultureInfo.InvariantCulture);
                    case "U64":
                        return ulong.Parse(text, CultureInfo.InvariantCulture);
                    case "Sg":
                        return XmlConvert.ToSingle(text);
                    case "Db":
                        return XmlConvert.ToDouble(text);
                    case "D":
                        return decimal.Parse(text, CultureInfo.InvariantCulture);
                    case "DT":
                        return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
                    case "TS":
                        return XmlConvert.ToTimeSpan(text);
                    case "C":
                        return (char)int.Parse(text, CultureInfo.InvariantCulture);
                    case "G":
                        return new Guid(text);
                    case "URI":
                        return new Uri(Unescape(text), UriKind.RelativeOrAbsolute);
                    case "Version":
                        return new Version(text);
                    case "BA":
                        return Convert.FromBase64String(text);
                    default:
                        return Unescape(text);
                }
            }
        }

        private static string Unescape(string text)
        {
            return EscapedCharacter.Replace(text, match => ((char)int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());
        }

        #endregion
    }
}
