// Stand-in for the WF4 runtime's Visual Basic expression compiler: parses the expressions policies use
// (names of variables and arguments, literals, member access and calls, indexing, the arithmetic,
// string, comparison and logical operators, and the CStr/CInt/CLng/CDbl/CDate/CBool conversions) and
// evaluates them with Visual Basic's Option Strict Off rules.
using System;
using System.Activities;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Microsoft.VisualBasic.Activities
{
    internal sealed class VisualBasicExpression
    {
        private static readonly string[] TypeNamespaces = { "System.", "System.IO.", "System.Text.", "System.Collections.Generic." };

        private readonly Node root;

        private VisualBasicExpression(Node root)
        {
            this.root = root;
        }

        /// <summary>
        /// A syntax error throws FormatException with the expression text.
        /// </summary>
        public static VisualBasicExpression Parse(string text)
        {
            Parser parser = new Parser(text ?? string.Empty);
            return new VisualBasicExpression(parser.ParseAll());
        }

        public object Evaluate(ActivityContext context)
        {
            return root.Evaluate(context);
        }

        #region Nodes

        private abstract class Node
        {
            public abstract object Evaluate(ActivityContext context);
        }

        private sealed class Constant : Node
        {
            private readonly object value;

            public Constant(object value)
            {
                this.value = value;
            }

            public override object Evaluate(ActivityContext context)
            {
                return value;
            }
        }

        /// <summary>
        /// A variable or argument in scope; a name that is none of these may still be a type, used
        /// for its static members.
        /// </summary>
        private sealed class Name : Node
        {
            public readonly string Text;

            public Name(string text)
            {
                Text = text;
            }

            public override object Evaluate(ActivityContext context)
            {
                Location location = context.Environment.FindByName(Text);
                if (location == null)
                {
                    throw new InvalidOperationException("Compiler error(s) encountered processing expression. '" + Text + "' is not declared.");
                }
                return location.Value;
            }

            public bool IsDeclared(ActivityContext context)
            {
                return context.Environment.FindByName(Text) != null;
            }
        }

        /// <summary>
        /// target.Member or target.Member(arguments), or target(arguments) when Member is null.
        /// </summary>
        private sealed class Access : Node
        {
            private readonly Node target;
            private readonly string member;
            private readonly List<Node> arguments;

            public Access(Node target, string member, List<Node> arguments)
            {
                this.target = target;
                this.member = member;
                this.arguments = arguments;
            }

            public override object Evaluate(ActivityContext context)
            {
                object[] values = EvaluateArguments(context);
                Name name = target as Name;
                if (name != null && !name.IsDeclared(context))
                {
                    if (member == null)
                    {
                        return CallFunction(name.Text, values);
                    }
                    Type type = FindType(name.Text);
                    if (type == null)
                    {
                        throw new InvalidOperationException("Compiler error(s) encountered processing expression. '" + name.Text + "' is not declared.");
                    }
                    return Invoke(type, null, member, values, BindingFlags.Static);
                }

                object instance = target.Evaluate(context);
                if (member == null)
                {
                    return Index(instance, values);
                }
                if (instance == null)
                {
                    throw new NullReferenceException("Object variable not set: '" + member + "' cannot be read from Nothing.");
                }
                return Invoke(instance.GetType(), instance, member, values, BindingFlags.Instance);
            }

            private object[] EvaluateArguments(ActivityContext context)
            {
                if (arguments == null)
                {
                    return null;
                }
                object[] values = new object[arguments.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = arguments[i].Evaluate(context);
                }
                return values;
            }
        }

        private sealed class Unary : Node
        {
            private readonly string op;
            private readonly Node operand;

            public Unary(string op, Node operand)
            {
                this.op = op;
                this.operand = operand;
            }

            public override object Evaluate(ActivityContext context)
            {
                object value = operand.Evaluate(context);
                switch (op)
                {
                    case "not":
                        if (value is bool || value is string)
                        {
                            return !ToBool(value);
                        }
                        // Not on a whole number always gives a Long here, so Not 0 yields the Long
                        // -1 even for an Integer operand, where Visual Basic keeps the Integer
                        // type.
                        return ~ToLong(value);
                    case "-":
                        // Negation and unary plus give a Long for every whole-number operand and a
                        // Double for anything else, so -x is a Long when x is an Integer and a
                        // Double when x is a Decimal; Visual Basic keeps Integer and Decimal
                        // operands in their own type.
                        return IsIntegral(value) ? (object)(-ToLong(value)) : -ToDouble(value);
                    default:
                        return IsIntegral(value) ? (object)ToLong(value) : ToDouble(value);
                }
            }
        }

        private sealed class Binary : Node
        {
            private readonly string op;
            private readonly Node left;
            private readonly Node right;

            public Binary(string op, Node left, Node right)
            {
                this.op = op;
                this.left = left;
                this.right = right;
            }

            public override object Evaluate(ActivityContext context)
            {
                object l = left.Evaluate(context);
                if (op == "andalso")
                {
                    return ToBool(l) && ToBool(right.Evaluate(context));
                }
                if (op == "orelse")
                {
                    return ToBool(l) || ToBool(right.Evaluate(context));
                }
                object r = right.Evaluate(context);
                switch (op)
                {
                    case "&":
                        return ToText(l) + ToText(r);
                    case "+":
                        if ((l is string || l == null) && (r is string || r == null) && (l != null || r != null))
                        {
                            return ToText(l) + ToText(r);
                        }
                        return Arithmetic(op, l, r);
                    case "-":
                    case "*":
                    case "mod":
                        return Arithmetic(op, l, r);
                    case "/":
                        // Division always goes through Double here: 1D / 3D gives a Double, where
                        // Visual Basic returns a Decimal for two Decimal operands and a Single for
                        // two Single ones.
                        return ToDouble(l) / ToDouble(r);
                    case "\\":
                        // Integer division converts both sides to Long and returns a Long, so 7 \
                        // 2 gives the Long 3; Visual Basic returns an Integer when both operands
                        // are Integer.
                        return ToLong(l) / ToLong(r);
                    case "^":
                        return Math.Pow(ToDouble(l), ToDouble(r));
                    case "=":
                        return Compare(l, r) == 0;
                    case "<>":
                        return Compare(l, r) != 0;
                    case "<":
                        return Compare(l, r) < 0;
                    case ">":
                        return Compare(l, r) > 0;
                    case "<=":
                        return Compare(l, r) <= 0;
                    case ">=":
                        return Compare(l, r) >= 0;
                    case "is":
                        return ReferenceEquals(l, r);
                    case "isnot":
                        return !ReferenceEquals(l, r);
                    case "and":
                        // And, Or and Xor on two whole numbers give a Long here, for example 6 And
                        // 3 is the Long 2, where Visual Basic returns an Integer for two Integers.
                        return IsLogical(l, r) ? (object)(ToBool(l) & ToBool(r)) : ToLong(l) & ToLong(r);
                    case "or":
                        return IsLogical(l, r) ? (object)(ToBool(l) | ToBool(r)) : ToLong(l) | ToLong(r);
                    default:
                        return IsLogical(l, r) ? (object)(ToBool(l) ^ ToBool(r)) : ToLong(l) ^ ToLong(r);
                }
            }
        }

        #endregion

        #region Semantics

        private static string ToText(object value)
        {
            return value == null ? string.Empty : (string)ValueConverter.Convert(value, typeof(string));
        }

        private static bool ToBool(object value)
        {
            return (bool)ValueConverter.Convert(value, typeof(bool));
        }

        private static double ToDouble(object value)
        {
            return (double)ValueConverter.Convert(value, typeof(double));
        }

        private static long ToLong(object value)
        {
            return (long)ValueConverter.Convert(value, typeof(long));
        }

        private static bool IsIntegral(object value)
        {
            return value is int || value is long || value is short || value is byte || value is sbyte || value is ushort || value is uint || value is ulong;
        }

        private static bool IsLogical(object l, object r)
        {
            return l is bool || r is bool;
        }

        /// <summary>
        /// Two whole numbers give a whole number (an Integer while it fits), anything else a Double.
        /// </summary>
        private static object Arithmetic(string op, object l, object r)
        {
            if (IsIntegral(l) && IsIntegral(r))
            {
                long a = ToLong(l);
                long b = ToLong(r);
                long result = op == "+" ? a + b : op == "-" ? a - b : op == "*" ? a * b : a % b;
                // Only two Integer operands can come back as an Integer, and a result outside its
                // range is returned as a Long, so 2147483647 + 1 gives 2147483648 where Visual
                // Basic throws OverflowException. Two Short or Byte operands also give a Long
                // here, and Decimal or Single operands fall through to Double, where Visual Basic
                // keeps Short, Byte, Decimal and Single results in their own type.
                if (l is int && r is int && result >= int.MinValue && result <= int.MaxValue)
                {
                    return (int)result;
                }
                return result;
            }
            double x = ToDouble(l);
            double y = ToDouble(r);
            return op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : x % y;
        }

        /// <summary>
        /// Text compares ordinally (Nothing as ""), numbers and text that holds a number compare by
        /// value, and dates, Booleans and other comparable values by their own order.
        /// </summary>
        private static int Compare(object l, object r)
        {
            if ((l == null || l is string) && (r == null || r is string))
            {
                return string.CompareOrdinal(ToText(l), ToText(r));
            }
            if (l == null || r == null)
            {
                object present = l ?? r;
                if (!present.GetType().IsValueType)
                {
                    return l == null ? -1 : 1;
                }
                object absent = ValueConverter.Convert(null, present.GetType());
                return l == null ? Compare(absent, r) : Compare(l, absent);
            }
            if (ValueConverter.IsNumeric(l.GetType()) || ValueConverter.IsNumeric(r.GetType()) || l is bool || r is bool)
            {
                // Numbers are compared as Double, so two Long values above 2^53 that differ by
                // one, such as 9007199254740993 and 9007199254740992, compare equal here, where
                // Visual Basic compares two Longs exactly.
                return ToDouble(l).CompareTo(ToDouble(r));
            }
            if (l is DateTime || r is DateTime)
            {
                return ((DateTime)ValueConverter.Convert(l, typeof(DateTime))).CompareTo((DateTime)ValueConverter.Convert(r, typeof(DateTime)));
            }
            if (l.GetType() == r.GetType() && l is IComparable)
            {
                return ((IComparable)l).CompareTo(r);
            }
            return l.Equals(r) ? 0 : 1;
        }

        private static object CallFunction(string name, object[] values)
        {
            if (values != null && values.Length == 1)
            {
                switch (name.ToLowerInvariant())
                {
                    case "cstr":
                        return ValueConverter.Convert(values[0], typeof(string));
                    case "cint":
                        return ValueConverter.Convert(values[0], typeof(int));
                    case "clng":
                        return ValueConverter.Convert(values[0], typeof(long));
                    case "cdbl":
                        return ValueConverter.Convert(values[0], typeof(double));
                    case "cdate":
                        return ValueConverter.Convert(values[0], typeof(DateTime));
                    case "cbool":
                        return ValueConverter.Convert(values[0], typeof(bool));
                }
            }
            throw new InvalidOperationException("Compiler error(s) encountered processing expression. '" + name + "' is not declared.");
        }

        private static Type FindType(string name)
        {
            // Only Integer, Date and Long are mapped as Visual Basic type keywords; any other
            // keyword resolves only where a System type has the same name (Double, String,
            // Decimal), so Short.MaxValue or UInteger.MaxValue is reported as not declared here
            // though Visual Basic accepts them.
            switch (name.ToLowerInvariant())
            {
                case "integer":
                    return typeof(int);
                case "date":
                    return typeof(DateTime);
                case "long":
                    return typeof(long);
            }
            foreach (string prefix in TypeNamespaces)
            {
                foreach (Assembly assembly in new Assembly[] { typeof(object).Assembly, typeof(Uri).Assembly })
                {
                    Type type = assembly.GetType(prefix + name, false, true);
                    if (type != null && type.IsPublic)
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a property or field, or calls a method, matching the name without regard to case.
        /// A method is chosen by the number of arguments and whether they convert to its parameters.
        /// </summary>
        private static object Invoke(Type type, object instance, string member, object[] values, BindingFlags scope)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy | scope;
            if (values == null || values.Length == 0)
            {
                PropertyInfo property = type.GetProperty(member, flags, null, null, Type.EmptyTypes, null);
                if (property != null)
                {
                    return property.GetValue(instance, null);
                }
                FieldInfo field = type.GetField(member, flags);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }
            object[] given = values ?? new object[0];
            foreach (MethodInfo method in type.GetMethods(flags))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (!string.Equals(method.Name, member, StringComparison.OrdinalIgnoreCase) || method.IsGenericMethodDefinition || parameters.Length != given.Length)
                {
                    continue;
                }
                object[] converted;
                if (TryConvertArguments(given, parameters, out converted))
                {
                    return method.Invoke(instance, converted);
                }
            }
            if (values != null && values.Length > 0)
            {
                PropertyInfo property = type.GetProperty(member, flags);
                if (property != null)
                {
                    return Index(property.GetValue(instance, null), values);
                }
            }
            throw new MissingMemberException("Public member '" + member + "' on type '" + type.Name + "' not found.");
        }

        private static bool TryConvertArguments(object[] given, ParameterInfo[] parameters, out object[] converted)
        {
            converted = new object[given.Length];
            for (int i = 0; i < given.Length; i++)
            {
                try
                {
                    converted[i] = ValueConverter.Convert(given[i], parameters[i].ParameterType);
                }
                catch (Exception exception)
                {
                    if (exception is InvalidCastException || exception is FormatException || exception is OverflowException || exception is ArgumentException)
                    {
                        return false;
                    }
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        /// value(i) on an array, a list, a dictionary or a type with a default indexer.
        /// </summary>
        private static object Index(object value, object[] values)
        {
            if (value == null)
            {
                throw new NullReferenceException("Object variable not set: Nothing cannot be indexed.");
            }
            if (values == null || values.Length == 0)
            {
                return value;
            }
            Array array = value as Array;
            if (array != null)
            {
                long[] indices = new long[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    indices[i] = ToLong(values[i]);
                }
                return array.GetValue(indices);
            }
            if (values.Length == 1 && value is IList)
            {
                return ((IList)value)[(int)ToLong(values[0])];
            }
            if (values.Length == 1 && value is IDictionary)
            {
                return ((IDictionary)value)[values[0]];
            }
            foreach (PropertyInfo property in value.GetType().GetProperties())
            {
                ParameterInfo[] parameters = property.GetIndexParameters();
                object[] converted;
                if (parameters.Length == values.Length && parameters.Length > 0 && TryConvertArguments(values, parameters, out converted))
                {
                    return property.GetValue(value, converted);
                }
            }
            throw new MissingMemberException("Type '" + value.GetType().Name + "' has no default member.");
        }

        #endregion

        #region Parser

        private sealed class Parser
        {
            private readonly string text;
            private int position;
            private string token;
            private object literal;
            private bool isLiteral;
            private bool isName;

            public Parser(string text)
            {
                this.text = text;
                Next();
            }

            public Node ParseAll()
            {
                Node node = ParseXor();
                if (token != null)
                {
                    throw Error("unexpected '" + token + "'");
                }
                return node;
            }

            private Exception Error(string what)
            {
                return new FormatException("Compiler error(s) encountered processing expression \"" + text + "\": " + what + ".");
            }

            private bool IsKeyword(string keyword)
            {
                return isName && string.Equals(token, keyword, StringComparison.OrdinalIgnoreCase);
            }

            private bool IsSymbol(string symbol)
            {
                return !isName && !isLiteral && token == symbol;
            }

            private Node ParseXor()
            {
                Node node = ParseOr();
                while (IsKeyword("Xor"))
                {
                    Next();
                    node = new Binary("xor", node, ParseOr());
                }
                return node;
            }

            private Node ParseOr()
            {
                Node node = ParseAnd();
                while (IsKeyword("Or") || IsKeyword("OrElse"))
                {
                    string op = token.ToLowerInvariant();
                    Next();
                    node = new Binary(op, node, ParseAnd());
                }
                return node;
            }

            private Node ParseAnd()
            {
                Node node = ParseNot();
                while (IsKeyword("And") || IsKeyword("AndAlso"))
                {
                    string op = token.ToLowerInvariant();
                    Next();
                    node = new Binary(op, node, ParseNot());
                }
                return node;
            }

            private Node ParseNot()
            {
                if (IsKeyword("Not"))
                {
                    Next();
                    return new Unary("not", ParseNot());
                }
                return ParseComparison();
            }

            private Node ParseComparison()
            {
                Node node = ParseConcat();
                while (IsSymbol("=") || IsSymbol("<>") || IsSymbol("<") || IsSymbol(">") || IsSymbol("<=") || IsSymbol(">=") || IsKeyword("Is") || IsKeyword("IsNot"))
                {
                    string op = token.ToLowerInvariant();
                    Next();
                    node = new Binary(op, node, ParseConcat());
                }
                return node;
            }

            private Node ParseConcat()
            {
                Node node = ParseAdditive();
                while (IsSymbol("&"))
                {
                    Next();
                    node = new Binary("&", node, ParseAdditive());
                }
                return node;
            }

            private Node ParseAdditive()
            {
                Node node = ParseModulo();
                while (IsSymbol("+") || IsSymbol("-"))
                {
                    string op = token;
                    Next();
                    node = new Binary(op, node, ParseModulo());
                }
                return node;
            }

            private Node ParseModulo()
            {
                Node node = ParseIntegerDivision();
                while (IsKeyword("Mod"))
                {
                    Next();
                    node = new Binary("mod", node, ParseIntegerDivision());
                }
                return node;
            }

            private Node ParseIntegerDivision()
            {
                Node node = ParseMultiplicative();
                while (IsSymbol("\\"))
                {
                    Next();
                    node = new Binary("\\", node, ParseMultiplicative());
                }
                return node;
            }

            private Node ParseMultiplicative()
            {
                Node node = ParseUnary();
                while (IsSymbol("*") || IsSymbol("/"))
                {
                    string op = token;
                    Next();
                    node = new Binary(op, node, ParseUnary());
                }
                return node;
            }

            private Node ParseUnary()
            {
                if (IsSymbol("-") || IsSymbol("+"))
                {
                    string op = token;
                    Next();
                    return new Unary(op, ParseUnary());
                }
                return ParsePower();
            }

            private Node ParsePower()
            {
                Node node = ParsePostfix();
                while (IsSymbol("^"))
                {
                    Next();
                    // The exponent is read by ParsePostfix, which takes no sign, so 2 ^ -1 fails
                    // with "unexpected '-'", while Visual Basic accepts it and yields 0.5.
                    node = new Binary("^", node, ParsePostfix());
                }
                return node;
            }

            private Node ParsePostfix()
            {
                Node node = ParsePrimary();
                while (true)
                {
                    if (IsSymbol("."))
                    {
                        Next();
                        if (!isName)
                        {
                            throw Error("a member name must follow '.'");
                        }
                        string member = token;
                        Next();
                        List<Node> arguments = IsSymbol("(") ? ParseArguments() : null;
                        node = new Access(node, member, arguments);
                    }
                    else if (IsSymbol("("))
                    {
                        node = new Access(node, null, ParseArguments());
                    }
                    else
                    {
                        return node;
                    }
                }
            }

            private List<Node> ParseArguments()
            {
                Next();
                List<Node> arguments = new List<Node>();
                if (IsSymbol(")"))
                {
                    Next();
                    return arguments;
                }
                while (true)
                {
                    arguments.Add(ParseXor());
                    if (IsSymbol(")"))
                    {
                        Next();
                        return arguments;
                    }
                    if (!IsSymbol(","))
                    {
                        throw Error("')' expected");
                    }
                    Next();
                }
            }

            private Node ParsePrimary()
            {
                if (token == null)
                {
                    throw Error("expression expected");
                }
                if (isLiteral)
                {
                    object value = literal;
                    Next();
                    return new Constant(value);
                }
                if (isName)
                {
                    string name = token;
                    Next();
                    switch (name.ToLowerInvariant())
                    {
                        case "true":
                            return new Constant(true);
                        case "false":
                            return new Constant(false);
                        case "nothing":
                            return new Constant(null);
                    }
                    return new Name(name);
                }
                if (IsSymbol("("))
                {
                    Next();
                    Node node = ParseXor();
                    if (!IsSymbol(")"))
                    {
                        throw Error("')' expected");
                    }
                    Next();
                    return node;
                }
                throw Error("unexpected '" + token + "'");
            }

            /// <summary>
            /// Reads the next token: a name, a string, number or date literal, or an operator.
            /// </summary>
            private void Next()
            {
                isLiteral = false;
                isName = false;
                literal = null;
                while (position < text.Length && char.IsWhiteSpace(text[position]))
                {
                    position++;
                }
                if (position >= text.Length)
                {
                    token = null;
                    return;
                }

                char c = text[position];
                int start = position;
                if (char.IsLetter(c) || c == '_')
                {
                    while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_'))
                    {
                        position++;
                    }
                    token = text.Substring(start, position - start);
                    isName = true;
                }
                else if (char.IsDigit(c) || (c == '.' && position + 1 < text.Length && char.IsDigit(text[position + 1])))
                {
                    ReadNumber();
                }
                else if (c == '"')
                {
                    ReadString();
                }
                else if (c == '#')
                {
                    int end = text.IndexOf('#', position + 1);
                    if (end < 0)
                    {
                        throw Error("'#' expected");
                    }
                    token = text.Substring(start, end + 1 - start);
                    literal = DateTime.Parse(text.Substring(start + 1, end - start - 1), CultureInfo.InvariantCulture);
                    isLiteral = true;
                    position = end + 1;
                }
                else
                {
                    string two = position + 1 < text.Length ? text.Substring(position, 2) : null;
                    if (two == "<>" || two == "<=" || two == ">=")
                    {
                        token = two;
                        position += 2;
                    }
                    else if ("=<>&+-*/\\^(),.".IndexOf(c) >= 0)
                    {
                        token = c.ToString();
                        position++;
                    }
                    else
                    {
                        throw Error("unexpected character '" + c + "'");
                    }
                }
            }

            private void ReadNumber()
            {
                int start = position;
                bool real = false;
                while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'))
                {
                    real |= text[position] == '.';
                    position++;
                }
                if (position < text.Length && (text[position] == 'E' || text[position] == 'e'))
                {
                    real = true;
                    position++;
                    if (position < text.Length && (text[position] == '+' || text[position] == '-'))
                    {
                        position++;
                    }
                    while (position < text.Length && char.IsDigit(text[position]))
                    {
                        position++;
                    }
                }
                // Type characters and prefixes are not read: 5L ends the number at 5 and leaves L
                // as a name, so the parse fails with "unexpected 'L'", and &HFF fails with
                // "unexpected '&'", where Visual Basic reads a Long 5 and the Integer 255.
                token = text.Substring(start, position - start);
                isLiteral = true;
                if (real)
                {
                    literal = double.Parse(token, CultureInfo.InvariantCulture);
                }
                else
                {
                    long whole = long.Parse(token, CultureInfo.InvariantCulture);
                    literal = whole >= int.MinValue && whole <= int.MaxValue ? (object)(int)whole : whole;
                }
            }

            private void ReadString()
            {
                StringBuilder value = new StringBuilder();
                int start = position;
                position++;
                while (true)
                {
                    if (position >= text.Length)
                    {
                        throw Error("'\"' expected");
                    }
                    if (text[position] == '"')
                    {
                        if (position + 1 < text.Length && text[position + 1] == '"')
                        {
                            value.Append('"');
                            position += 2;
                            continue;
                        }
                        position++;
                        break;
                    }
                    value.Append(text[position]);
                    position++;
                }
                token = text.Substring(start, position - start);
                literal = value.ToString();
                isLiteral = true;
            }
        }

        #endregion
    }
}
