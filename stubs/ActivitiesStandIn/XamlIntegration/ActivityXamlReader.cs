// Stand-in for the WF4 runtime's XAML object writer: builds the objects of a workflow's XAML. Object
// elements create instances of the CLR types their namespace maps to, attributes and property
// elements set properties, other children go to a collection or the content property, and text
// given to an argument becomes a literal or, in brackets, a Visual Basic expression. Attached
// members of designer namespaces are skipped.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;
using Microsoft.VisualBasic.Activities;
using System.Activities.Expressions;

namespace System.Activities.XamlIntegration
{
    internal sealed class ActivityXamlReader
    {
        private const string ActivitiesNamespace = "http://schemas.microsoft.com/netfx/2009/xaml/activities";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string CompatibilityNamespace = "http://schemas.openxmlformats.org/markup-compatibility/2006";
        private const string ClrNamespacePrefix = "clr-namespace:";

        private static readonly string[] ActivitiesClrNamespaces =
        {
            "System.Activities",
            "System.Activities.Statements",
            "System.Activities.Expressions",
            "System.Activities.Validation",
            "System.Activities.XamlIntegration",
            "Microsoft.VisualBasic.Activities"
        };

        private static readonly Regex PrefixPattern = new Regex(@"(?<![\w.])([A-Za-z_][\w-]*):(?=[A-Za-z_])");

        private readonly HashSet<XNamespace> ignorable = new HashSet<XNamespace>();

        /// <summary>
        /// Errors found while building the objects are thrown as XmlException in this stub.
        /// System.Xaml instead throws XamlException types, such as XamlObjectWriterException or
        /// XamlParseException.
        /// </summary>
        public Activity Load(XmlReader reader)
        {
            reader.MoveToContent();
            if (reader.NodeType != XmlNodeType.Element)
            {
                throw new XmlException("The XAML has no root element.");
            }
            XElement root = ReadElement(reader);
            object result = root.Attribute(XName.Get("Class", XamlNamespace)) != null ? LoadDynamicActivity(root) : CreateObject(root);
            Activity activity = result as Activity;
            if (activity == null)
            {
                throw new XmlException("The root of the XAML is not an activity.");
            }
            return activity;
        }

        #region Reading

        /// <summary>
        /// Copies the element the reader is on into a tree. Prefixes used inside attribute values
        /// (x:TypeArguments="x:String") are declared on the copy, since the source may declare them
        /// above the element being read.
        /// </summary>
        private static XElement ReadElement(XmlReader reader)
        {
            XElement element = new XElement(XName.Get(reader.LocalName, reader.NamespaceURI));
            bool isEmpty = reader.IsEmptyElement;
            HashSet<string> usedPrefixes = new HashSet<string>();
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.Prefix == "xmlns")
                    {
                        element.Add(new XAttribute(XNamespace.Xmlns + reader.LocalName, reader.Value));
                    }
                    else if (reader.Prefix.Length == 0 && reader.LocalName == "xmlns")
                    {
                        element.Add(new XAttribute("xmlns", reader.Value));
                    }
                    else
                    {
                        element.Add(new XAttribute(XName.Get(reader.LocalName, reader.NamespaceURI), reader.Value));
                        if (reader.NamespaceURI == CompatibilityNamespace && reader.LocalName == "Ignorable")
                        {
                            usedPrefixes.UnionWith(reader.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                        }
                        foreach (Match match in PrefixPattern.Matches(reader.Value))
                        {
                            usedPrefixes.Add(match.Groups[1].Value);
                        }
                    }
                }
                while (reader.MoveToNextAttribute());
                reader.MoveToElement();
            }
            foreach (string prefix in usedPrefixes)
            {
                string namespaceName = reader.LookupNamespace(prefix);
                if (namespaceName != null && element.Attribute(XNamespace.Xmlns + prefix) == null)
                {
                    element.Add(new XAttribute(XNamespace.Xmlns + prefix, namespaceName));
                }
            }

            if (isEmpty)
            {
                return element;
            }
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        element.Add(ReadElement(reader));
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        element.Add(new XText(reader.Value));
                        break;
                    case XmlNodeType.EndElement:
                        return element;
                }
            }
            throw new XmlException("The XAML ends inside element '" + element.Name.LocalName + "'.");
        }

        #endregion

        #region Objects

        /// <summary>
        /// The root of a document with x:Class: x:Members become the properties, the one object
        /// element child the implementation, and attributes OwnerClass.Property the defaults of
        /// argument properties.
        /// </summary>
        private DynamicActivity LoadDynamicActivity(XElement root)
        {
            CollectIgnorable(root);
            string className = root.Attribute(XName.Get("Class", XamlNamespace)).Value;
            DynamicActivity dynamicActivity = new DynamicActivity();
            dynamicActivity.Name = className;
            Activity implementation = null;

            foreach (XElement child in root.Elements())
            {
                if (IsIgnored(child.Name.Namespace) || child.Name.LocalName.Contains("."))
                {
                    continue;
                }
                if (child.Name.Namespace == XamlNamespace && child.Name.LocalName == "Members")
                {
                    foreach (XElement member in child.Elements(XName.Get("Property", XamlNamespace)))
                    {
                        DynamicActivityProperty property = new DynamicActivityProperty();
                        property.Name = RequiredAttribute(member, "Name");
                        property.Type = ResolveTypeName(RequiredAttribute(member, "Type"), member);
                        dynamicActivity.Properties.Add(property);
                    }
                    continue;
                }
                if (implementation != null)
                {
                    throw new XmlException("The workflow '" + className + "' has more than one implementation activity.");
                }
                implementation = CreateObject(child) as Activity;
                if (implementation == null)
                {
                    throw new XmlException("The implementation of workflow '" + className + "' is not an activity.");
                }
            }

            string shortName = className.Substring(className.LastIndexOf('.') + 1);
            foreach (XAttribute attribute in root.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (!attribute.IsNamespaceDeclaration && name.StartsWith(shortName + ".", StringComparison.Ordinal))
                {
                    string propertyName = name.Substring(shortName.Length + 1);
                    if (dynamicActivity.Properties.Contains(propertyName))
                    {
                        DynamicActivityProperty property = dynamicActivity.Properties[propertyName];
                        property.Value = ConvertText(attribute.Value, property.Type, root);
                    }
                }
            }

            // Every call to Implementation returns this same activity instance in this stub. The
            // WF4 XAML loader is different: it keeps the implementation as a deferred Func that
            // builds a new activity tree on each call.
            Activity body = implementation;
            dynamicActivity.Implementation = () => body;
            return dynamicActivity;
        }

        private object CreateObject(XElement element)
        {
            CollectIgnorable(element);
            if (element.Name.Namespace == XamlNamespace && element.Name.LocalName == "Null")
            {
                return null;
            }
            Type type = ResolveType(element.Name.Namespace, element.Name.LocalName, TypeArguments(element), element);
            string text = TextOf(element);
            if (!element.HasElements && IsTextType(type))
            {
                return ConvertText(text, type, element);
            }

            object instance;
            try
            {
                instance = Activator.CreateInstance(type);
            }
            catch (MissingMethodException exception)
            {
                throw new XmlException("Type '" + type.FullName + "' cannot be created from XAML: it has no public default constructor.", exception);
            }
            SetAttributes(instance, element);
            SetChildren(instance, element, text);
            return instance;
        }

        private void SetAttributes(object instance, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                XNamespace attributeNamespace = attribute.Name.Namespace;
                // This stub skips every x: attribute, x:Name included, so it registers no names.
                // System.Xaml adds each x:Name to a namescope, where x:Reference looks it up.
                if (attribute.IsNamespaceDeclaration || attributeNamespace == XamlNamespace || attributeNamespace == CompatibilityNamespace || IsIgnored(attributeNamespace))
                {
                    continue;
                }
                string name = attribute.Name.LocalName;
                if (name.Contains("."))
                {
                    PropertyInfo owned = OwnedProperty(instance, attributeNamespace == XNamespace.None ? element.Name.Namespace : attributeNamespace, name, element);
                    if (owned != null)
                    {
                        SetFromText(instance, owned, attribute.Value, element);
                    }
                    continue;
                }
                if (attributeNamespace != XNamespace.None)
                {
                    continue;
                }
                SetFromText(instance, MemberOf(instance, name), attribute.Value, element);
            }
        }

        /// <summary>
        /// Property elements set their property; the other children (and any text) go to the
        /// instance itself when it is a collection, else to its content property.
        /// </summary>
        private void SetChildren(object instance, XElement element, string text)
        {
            List<KeyValuePair<XElement, object>> content = new List<KeyValuePair<XElement, object>>();
            foreach (XElement child in element.Elements())
            {
                if (IsIgnored(child.Name.Namespace))
                {
                    continue;
                }
                if (child.Name.LocalName.Contains("."))
                {
                    PropertyInfo owned = OwnedProperty(instance, child.Name.Namespace, child.Name.LocalName, child);
                    if (owned != null)
                    {
                        SetPropertyElement(instance, owned, child);
                    }
                    continue;
                }
                content.Add(new KeyValuePair<XElement, object>(child, CreateObject(child)));
            }

            if (content.Count == 0 && text.Length == 0)
            {
                return;
            }
            if (content.Count > 0 && IsCollection(instance))
            {
                AddItems(instance, content);
                return;
            }
            ContentPropertyAttribute contentProperty = (ContentPropertyAttribute)Attribute.GetCustomAttribute(instance.GetType(), typeof(ContentPropertyAttribute), true);
            if (contentProperty == null || string.IsNullOrEmpty(contentProperty.Name))
            {
                throw new XmlException("Type '" + instance.GetType().FullName + "' takes no content, but element '" + element.Name.LocalName + "' has some.");
            }
            SetProperty(instance, MemberOf(instance, contentProperty.Name), content, text, element);
        }

        private void SetPropertyElement(object instance, PropertyInfo property, XElement propertyElement)
        {
            List<KeyValuePair<XElement, object>> items = new List<KeyValuePair<XElement, object>>();
            foreach (XElement child in propertyElement.Elements())
            {
                if (!IsIgnored(child.Name.Namespace))
                {
                    items.Add(new KeyValuePair<XElement, object>(child, CreateObject(child)));
                }
            }
            string text = TextOf(propertyElement);
            if (items.Count > 0 || text.Length > 0)
            {
                SetProperty(instance, property, items, text, propertyElement);
            }
        }

        /// <summary>
        /// One value of the property's type replaces the property's value; other values are added
        /// to the collection the property holds (created when the property is still null).
        /// </summary>
        private void SetProperty(object instance, PropertyInfo property, List<KeyValuePair<XElement, object>> items, string text, XElement element)
        {
            if (items.Count == 0)
            {
                SetFromText(instance, property, text, element);
                return;
            }
            Type propertyType = property.PropertyType;
            if (items.Count == 1 && (items[0].Value == null || propertyType.IsInstanceOfType(items[0].Value)) && property.GetSetMethod() != null)
            {
                property.SetValue(instance, items[0].Value, null);
                return;
            }
            object collection = property.GetValue(instance, null);
            if (collection == null && property.GetSetMethod() != null && !propertyType.IsAbstract && !propertyType.IsInterface)
            {
                collection = Activator.CreateInstance(propertyType);
                property.SetValue(instance, collection, null);
            }
            if (collection == null || !IsCollection(collection))
            {
                throw new XmlException("Property '" + property.Name + "' of '" + instance.GetType().Name + "' cannot take the content of element '" + element.Name.LocalName + "'.");
            }
            if (items.Count == 1 && IsCollection(items[0].Value) && collection.GetType().IsInstanceOfType(items[0].Value))
            {
                CopyItems(items[0].Value, collection);
                return;
            }
            AddItems(collection, items);
        }

        private void SetFromText(object instance, PropertyInfo property, string text, XElement element)
        {
            if (property.GetSetMethod() == null)
            {
                throw new XmlException("Property '" + property.Name + "' of '" + instance.GetType().Name + "' cannot be set.");
            }
            object value;
            if (text.StartsWith("{}", StringComparison.Ordinal))
            {
                value = ConvertText(text.Substring(2), property.PropertyType, element);
            }
            else if (text.StartsWith("{", StringComparison.Ordinal))
            {
                value = MarkupExtension(text, element);
            }
            else
            {
                value = ConvertText(text, property.PropertyType, element);
            }
            property.SetValue(instance, value, null);
        }

        /// <summary>
        /// Only {x:Null} is known.
        /// </summary>
        private static object MarkupExtension(string text, XElement element)
        {
            // Any markup extension other than {x:Null} throws in this stub. System.Xaml creates
            // the MarkupExtension class that the name resolves to, such as {x:Type} or {x:Static},
            // and uses what its ProvideValue returns.
            string inner = text.Trim('{', '}').Trim();
            int colon = inner.IndexOf(':');
            if (colon > 0 && inner.Substring(colon + 1) == "Null" && element.GetNamespaceOfPrefix(inner.Substring(0, colon)) == XamlNamespace)
            {
                return null;
            }
            throw new XmlException("The markup extension '" + text + "' is not supported.");
        }

        #endregion

        #region Values

        /// <summary>
        /// Text for an In argument or an expression is a Visual Basic expression when it is in
        /// brackets, else a literal of the argument's type; text for an Out argument must be a
        /// bracketed reference. Other types are parsed from invariant text.
        /// </summary>
        private object ConvertText(string text, Type type, XElement element)
        {
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                Type valueType = type.GetGenericArguments()[0];
                if (definition == typeof(InArgument<>))
                {
                    Argument argument = (Argument)Activator.CreateInstance(type);
                    argument.Expression = ValueExpression(text, valueType, element);
                    return argument;
                }
                if (definition == typeof(OutArgument<>))
                {
                    Argument argument = (Argument)Activator.CreateInstance(type);
                    argument.Expression = ReferenceExpression(text, valueType, element);
                    return argument;
                }
                if (definition == typeof(Activity<>))
                {
                    if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(Location<>))
                    {
                        return ReferenceExpression(text, valueType.GetGenericArguments()[0], element);
                    }
                    return ValueExpression(text, valueType, element);
                }
            }
            if (typeof(Argument).IsAssignableFrom(type) || typeof(Activity).IsAssignableFrom(type))
            {
                throw new XmlException("Text '" + text + "' cannot be given to a value of type '" + type.Name + "'; use an element with x:TypeArguments.");
            }
            if (type == typeof(Type))
            {
                return ResolveTypeName(text, element);
            }
            return ValueConverter.Convert(text, type, CultureInfo.InvariantCulture);
        }

        private ActivityWithResult ValueExpression(string text, Type valueType, XElement element)
        {
            string trimmed = text.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
            {
                Type expressionType = typeof(VisualBasicValue<>).MakeGenericType(valueType);
                return (ActivityWithResult)Activator.CreateInstance(expressionType, trimmed.Substring(1, trimmed.Length - 2));
            }
            object value = ConvertText(text, valueType, element);
            Type literalType = typeof(Literal<>).MakeGenericType(valueType);
            return (ActivityWithResult)Activator.CreateInstance(literalType, value);
        }

        private static ActivityWithResult ReferenceExpression(string text, Type valueType, XElement element)
        {
            string trimmed = text.Trim();
            if (trimmed.Length < 2 || trimmed[0] != '[' || trimmed[trimmed.Length - 1] != ']')
            {
                throw new XmlException("Out argument text '" + text + "' in element '" + element.Name.LocalName + "' must name a variable in brackets.");
            }
            Type expressionType = typeof(VisualBasicReference<>).MakeGenericType(valueType);
            return (ActivityWithResult)Activator.CreateInstance(expressionType, trimmed.Substring(1, trimmed.Length - 2));
        }

        private static bool IsTextType(Type type)
        {
            return type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(Type) || type == typeof(Uri);
        }

        private static bool IsCollection(object value)
        {
            return value is IList || value is IDictionary || (value != null && !(value is string) && AddMethod(value.GetType()) != null);
        }

        private static MethodInfo AddMethod(Type type)
        {
            foreach (Type face in type.GetInterfaces())
            {
                if (face.IsGenericType && face.GetGenericTypeDefinition() == typeof(ICollection<>))
                {
                    return face.GetMethod("Add");
                }
            }
            return null;
        }

        /// <summary>
        /// Dictionary items need x:Key, converted to the dictionary's key type.
        /// </summary>
        private void AddItems(object collection, List<KeyValuePair<XElement, object>> items)
        {
            IDictionary dictionary = collection as IDictionary;
            IList list = collection as IList;
            MethodInfo add = AddMethod(collection.GetType());
            foreach (KeyValuePair<XElement, object> item in items)
            {
                if (dictionary != null)
                {
                    XAttribute key = item.Key.Attribute(XName.Get("Key", XamlNamespace));
                    if (key == null)
                    {
                        throw new XmlException("Element '" + item.Key.Name.LocalName + "' in a dictionary has no x:Key.");
                    }
                    dictionary.Add(ConvertText(key.Value, DictionaryKeyType(collection.GetType()), item.Key), item.Value);
                }
                else if (list != null)
                {
                    list.Add(item.Value);
                }
                else
                {
                    add.Invoke(collection, new object[] { item.Value });
                }
            }
        }

        private static void CopyItems(object source, object target)
        {
            IDictionary sourceDictionary = source as IDictionary;
            if (sourceDictionary != null)
            {
                foreach (DictionaryEntry entry in sourceDictionary)
                {
                    ((IDictionary)target).Add(entry.Key, entry.Value);
                }
                return;
            }
            MethodInfo add = AddMethod(target.GetType());
            foreach (object item in (IEnumerable)source)
            {
                if (target is IList)
                {
                    ((IList)target).Add(item);
                }
                else
                {
                    add.Invoke(target, new object[] { item });
                }
            }
        }

        private static Type DictionaryKeyType(Type type)
        {
            foreach (Type face in type.GetInterfaces())
            {
                if (face.IsGenericType && face.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                {
                    return face.GetGenericArguments()[0];
                }
            }
            return typeof(object);
        }

        #endregion

        #region Members and types

        private static PropertyInfo MemberOf(object instance, string name)
        {
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }
            throw new XmlException("Cannot set unknown member '" + instance.GetType().FullName + "." + name + "'.");
        }

        /// <summary>
        /// The property of Owner.Property when Owner is the instance's type or a base of it; null
        /// for an attached member of another type, which is skipped.
        /// </summary>
        private PropertyInfo OwnedProperty(object instance, XNamespace ownerNamespace, string qualifiedName, XElement element)
        {
            int dot = qualifiedName.LastIndexOf('.');
            string ownerName = qualifiedName.Substring(0, dot);
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                string typeName = type.IsGenericType ? type.Name.Substring(0, type.Name.IndexOf('`')) : type.Name;
                if (typeName == ownerName && NamespaceMaps(ownerNamespace, type))
                {
                    return MemberOf(instance, qualifiedName.Substring(dot + 1));
                }
            }
            return null;
        }

        private static bool NamespaceMaps(XNamespace xmlNamespace, Type type)
        {
            if (xmlNamespace == ActivitiesNamespace)
            {
                return type.Assembly == typeof(Activity).Assembly && Array.IndexOf(ActivitiesClrNamespaces, type.Namespace) >= 0;
            }
            string clrNamespace;
            string assemblyName;
            return ParseClrNamespace(xmlNamespace.NamespaceName, out clrNamespace, out assemblyName) && type.Namespace == clrNamespace;
        }

        private static bool ParseClrNamespace(string namespaceName, out string clrNamespace, out string assemblyName)
        {
            clrNamespace = null;
            assemblyName = null;
            if (!namespaceName.StartsWith(ClrNamespacePrefix, StringComparison.Ordinal))
            {
                return false;
            }
            string[] parts = namespaceName.Substring(ClrNamespacePrefix.Length).Split(';');
            clrNamespace = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].StartsWith("assembly=", StringComparison.Ordinal))
                {
                    assemblyName = parts[i].Substring("assembly=".Length);
                }
            }
            return true;
        }

        private Type[] TypeArguments(XElement element)
        {
            XAttribute attribute = element.Attribute(XName.Get("TypeArguments", XamlNamespace));
            if (attribute == null)
            {
                return Type.EmptyTypes;
            }
            int position = 0;
            List<Type> types = ParseTypeList(attribute.Value, ref position, element);
            if (position != attribute.Value.Length)
            {
                throw new XmlException("Bad x:TypeArguments '" + attribute.Value + "'.");
            }
            return types.ToArray();
        }

        /// <summary>
        /// A XAML type name: prefix:Name, prefix:Name(TypeArguments) for a generic type, and []
        /// for an array.
        /// </summary>
        private Type ResolveTypeName(string text, XElement element)
        {
            int position = 0;
            Type type = ParseTypeName(text, ref position, element);
            SkipSpaces(text, ref position);
            if (position != text.Length)
            {
                throw new XmlException("Bad type name '" + text + "'.");
            }
            return type;
        }

        private List<Type> ParseTypeList(string text, ref int position, XElement element)
        {
            List<Type> types = new List<Type>();
            while (true)
            {
                types.Add(ParseTypeName(text, ref position, element));
                SkipSpaces(text, ref position);
                if (position < text.Length && text[position] == ',')
                {
                    position++;
                    continue;
                }
                return types;
            }
        }

        private Type ParseTypeName(string text, ref int position, XElement element)
        {
            SkipSpaces(text, ref position);
            int start = position;
            while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_' || text[position] == ':' || text[position] == '.' || text[position] == '-'))
            {
                position++;
            }
            string qualified = text.Substring(start, position - start);
            if (qualified.Length == 0)
            {
                throw new XmlException("Bad type name '" + text + "'.");
            }
            Type[] arguments = Type.EmptyTypes;
            SkipSpaces(text, ref position);
            if (position < text.Length && text[position] == '(')
            {
                position++;
                arguments = ParseTypeList(text, ref position, element).ToArray();
                SkipSpaces(text, ref position);
                if (position >= text.Length || text[position] != ')')
                {
                    throw new XmlException("Bad type name '" + text + "'.");
                }
                position++;
            }
            int colon = qualified.IndexOf(':');
            XNamespace xmlNamespace = colon < 0 ? element.GetDefaultNamespace() : element.GetNamespaceOfPrefix(qualified.Substring(0, colon));
            if (xmlNamespace == null)
            {
                throw new XmlException("The prefix of type name '" + qualified + "' is not declared.");
            }
            Type type = ResolveType(xmlNamespace, qualified.Substring(colon + 1), arguments, element);
            while (position + 1 < text.Length && text[position] == '[' && text[position + 1] == ']')
            {
                type = type.MakeArrayType();
                position += 2;
            }
            return type;
        }

        private static void SkipSpaces(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }

        private static Type ResolveType(XNamespace xmlNamespace, string name, Type[] typeArguments, XElement element)
        {
            string clrName = typeArguments.Length > 0 ? name + "`" + typeArguments.Length : name;
            Type type = null;
            if (xmlNamespace == XamlNamespace)
            {
                type = XamlLanguageType(name);
            }
            else if (xmlNamespace == ActivitiesNamespace)
            {
                foreach (string clrNamespace in ActivitiesClrNamespaces)
                {
                    type = type ?? typeof(Activity).Assembly.GetType(clrNamespace + "." + clrName);
                }
            }
            else
            {
                string clrNamespace;
                string assemblyName;
                if (ParseClrNamespace(xmlNamespace.NamespaceName, out clrNamespace, out assemblyName))
                {
                    foreach (Assembly assembly in CandidateAssemblies(assemblyName))
                    {
                        type = type ?? assembly.GetType(clrNamespace + "." + clrName);
                    }
                }
            }
            if (type == null || !(type.IsPublic || type.IsNestedPublic))
            {
                throw new XmlException("Cannot create unknown type '{" + xmlNamespace.NamespaceName + "}" + name + "' (element '" + element.Name.LocalName + "').");
            }
            return typeArguments.Length > 0 ? type.MakeGenericType(typeArguments) : type;
        }

        private static Type XamlLanguageType(string name)
        {
            switch (name)
            {
                case "String":
                    return typeof(string);
                case "Object":
                    return typeof(object);
                case "Boolean":
                    return typeof(bool);
                case "Char":
                    return typeof(char);
                case "Byte":
                    return typeof(byte);
                case "Int16":
                    return typeof(short);
                case "Int32":
                    return typeof(int);
                case "Int64":
                    return typeof(long);
                case "Single":
                    return typeof(float);
                case "Double":
                    return typeof(double);
                case "Decimal":
                    return typeof(decimal);
                case "DateTime":
                    return typeof(DateTime);
                case "TimeSpan":
                    return typeof(TimeSpan);
                case "Uri":
                    return typeof(Uri);
                case "Type":
                    return typeof(Type);
                // Other x: names, such as x:Array or x:Reference, give null here, which leads to
                // an unknown-type error in this stub. System.Xaml resolves them.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The runtime's own assembly stands for System.Activities; an assembly already loaded is
        /// taken by its simple name before any is loaded.
        /// </summary>
        private static IEnumerable<Assembly> CandidateAssemblies(string assemblyName)
        {
            if (assemblyName == null)
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }
            string simpleName = assemblyName.Split(',')[0].Trim();
            if (simpleName == "System.Activities")
            {
                return new Assembly[] { typeof(Activity).Assembly };
            }
            if (simpleName == "mscorlib" || simpleName == "System.Private.CoreLib")
            {
                return new Assembly[] { typeof(object).Assembly };
            }
            List<Assembly> loaded = AppDomain.CurrentDomain.GetAssemblies().Where(a => string.Equals(a.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (loaded.Count == 0)
            {
                loaded.Add(Assembly.Load(assemblyName));
            }
            return loaded;
        }

        #endregion

        #region Helpers

        private void CollectIgnorable(XElement element)
        {
            XAttribute attribute = element.Attribute(XName.Get("Ignorable", CompatibilityNamespace));
            if (attribute == null)
            {
                return;
            }
            foreach (string prefix in attribute.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                XNamespace xmlNamespace = element.GetNamespaceOfPrefix(prefix);
                if (xmlNamespace != null)
                {
                    ignorable.Add(xmlNamespace);
                }
            }
        }

        private bool IsIgnored(XNamespace xmlNamespace)
        {
            return ignorable.Contains(xmlNamespace);
        }

        private static string TextOf(XElement element)
        {
            // This stub only trims text at its ends. XAML also collapses each inner run of
            // whitespace into one space, unless xml:space preserves it.
            return string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
        }

        private static string RequiredAttribute(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null)
            {
                throw new XmlException("Element '" + element.Name.LocalName + "' has no " + name + ".");
            }
            return attribute.Value;
        }

        #endregion
    }
}
