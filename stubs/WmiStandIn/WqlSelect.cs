// Stand-in for WMI's WQL query processor: parses "SELECT * | prop, prop FROM Class [WHERE cond]".
// The condition may compare properties with =, <>, !=, <, >, <=, >=, LIKE (% and _), test
// IS [NOT] NULL, and join tests with AND, OR, NOT and parentheses. Strings compare without regard
// to case. Any other text fails with ManagementException (InvalidQuery), as WMI does.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class WqlSelect
    {
        private readonly List<string> _properties;
        private readonly string _className;
        private readonly Func<ManagementBaseObject, bool> _condition;

        private readonly List<string> _tokens;
        private int _position;

        private WqlSelect(string query)
        {
            _tokens = Tokenize(query);
            // Only SELECT queries parse here; WMI also runs ASSOCIATORS OF and REFERENCES OF
            // queries, which fail with InvalidQuery in this stub.
            Expect("SELECT");
            if (Peek() == "*")
            {
                _position++;
            }
            else
            {
                _properties = new List<string>();
                _properties.Add(Identifier());
                while (Peek() == ",")
                {
                    _position++;
                    _properties.Add(Identifier());
                }
            }
            Expect("FROM");
            _className = Identifier();
            if (Peek() != null)
            {
                Expect("WHERE");
                _condition = ParseOr();
            }
            if (Peek() != null)
            {
                throw Invalid();
            }
        }

        public static WqlSelect Parse(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                throw Invalid();
            }
            return new WqlSelect(query);
        }

        public string ClassName
        {
            get { return _className; }
        }

        public bool Matches(ManagementBaseObject instance)
        {
            return _condition == null || _condition(instance);
        }

        /// <summary>
        /// The instance with only the selected properties; all of them for SELECT *.
        /// </summary>
        public ManagementObject Project(ManagementObject instance)
        {
            if (_properties == null)
            {
                return instance;
            }
            List<PropertyData> selected = new List<PropertyData>();
            foreach (string name in _properties)
            {
                selected.Add(Property(instance, name));
            }
            return new ManagementObject(instance.ClassName, selected);
        }

        #region Condition

        private Func<ManagementBaseObject, bool> ParseOr()
        {
            Func<ManagementBaseObject, bool> left = ParseAnd();
            while (IsKeyword(Peek(), "OR"))
            {
                _position++;
                Func<ManagementBaseObject, bool> a = left;
                Func<ManagementBaseObject, bool> b = ParseAnd();
                left = o => a(o) || b(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> ParseAnd()
        {
            Func<ManagementBaseObject, bool> left = ParseNot();
            while (IsKeyword(Peek(), "AND"))
            {
                _position++;
                Func<ManagementBaseObject, bool> a = left;
                Func<ManagementBaseObject, bool> b = ParseNot();
                left = o => a(o) && b(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> ParseNot()
        {
            if (IsKeyword(Peek(), "NOT"))
            {
                _position++;
                Func<ManagementBaseObject, bool> inner = ParseNot();
                return o => !inner(o);
            }
            if (Peek() == "(")
            {
                _position++;
                Func<ManagementBaseObject, bool> inner = ParseOr();
                Expect(")");
                return inner;
            }
            return ParseComparison();
        }

        private Func<ManagementBaseObject, bool> ParseComparison()
        {
            string property = Identifier();
            string op = Next();
            if (IsKeyword(op, "IS"))
            {
                bool negate = false;
                if (IsKeyword(Peek(), "NOT"))
                {
                    _position++;
                    negate = true;
                }
                Expect("NULL");
                return o => (Property(o, property).Value == null) != negate;
            }
            if (IsKeyword(op, "LIKE"))
            {
                Regex pattern = LikePattern(Literal());
                return o =>
                {
                    object value = Property(o, property).Value;
                    return value != null && !(value is Array) && pattern.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture));
                };
            }
            if (op != "=" && op != "<>" && op != "!=" && op != "<" && op != ">" && op != "<=" && op != ">=")
            {
                throw Invalid();
            }
            string literal = Literal();
            return o =>
            {
                object value = Property(o, property).Value;
                if (value == null || value is Array)
                {
                    return false;
                }
                int? order = Compare(value, literal);
                if (order == null)
                {
                    return op == "<>" || op == "!=";
                }
                switch (op)
                {
                    case "=": return order == 0;
                    case "<": return order < 0;
                    case ">": return order > 0;
                    case "<=": return order <= 0;
                    case ">=": return order >= 0;
                    default: return order != 0;
                }
            };
        }

        /// <summary>
        /// Orders the value against the literal: booleans against TRUE/FALSE or numbers, numbers
        /// numerically, everything else as text. Null when the literal does not fit the value's type.
        /// </summary>
        private static int? Compare(object value, string literal)
        {
            if (value is bool)
            {
                bool b;
                double n;
                if (bool.TryParse(literal, out b))
                {
                    return ((bool)value).CompareTo(b);
                }
                if (double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                {
                    return ((bool)value).CompareTo(n != 0);
                }
                return null;
            }
            if (value is string || value is char)
            {
                return string.Compare(Convert.ToString(value), literal, StringComparison.OrdinalIgnoreCase);
            }
            double number;
            if (!double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return null;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(number);
        }

        private static Regex LikePattern(string like)
        {
            StringBuilder sb = new StringBuilder("^");
            foreach (char c in like)
            {
                if (c == '%')
                {
                    sb.Append(".*");
                }
                else if (c == '_')
                {
                    sb.Append('.');
                }
                else
                {
                    // Brackets and carets match only themselves here, while WQL's LIKE reads
                    // [abc], [a-f] and [^a] as character sets.
                    sb.Append(Regex.Escape(c.ToString()));
                }
            }
            sb.Append('$');
            return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static PropertyData Property(ManagementBaseObject instance, string name)
        {
            try
            {
                return instance.Properties[name];
            }
            catch (ManagementException)
            {
                throw Invalid();
            }
        }

        #endregion

        #region Tokens

        private static List<string> Tokenize(string query)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < query.Length)
            {
                char c = query[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    // Kept with a leading quote so Literal can tell a string from a name.
                    StringBuilder sb = new StringBuilder("'");
                    i++;
                    while (i < query.Length && query[i] != c)
                    {
                        if (query[i] == '\\' && i + 1 < query.Length)
                        {
                            i++;
                        }
                        sb.Append(query[i]);
                        i++;
                    }
                    if (i >= query.Length)
                    {
                        throw Invalid();
                    }
                    i++;
                    tokens.Add(sb.ToString());
                }
                else if (c == '<' || c == '>' || c == '!')
                {
                    if (i + 1 < query.Length && (query[i + 1] == '=' || (c == '<' && query[i + 1] == '>')))
                    {
                        tokens.Add(query.Substring(i, 2));
                        i += 2;
                    }
                    else if (c == '!')
                    {
                        throw Invalid();
                    }
                    else
                    {
                        tokens.Add(c.ToString());
                        i++;
                    }
                }
                else if (c == '=' || c == ',' || c == '(' || c == ')' || c == '*')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
                {
                    int start = i;
                    while (i < query.Length && (char.IsLetterOrDigit(query[i]) || query[i] == '_' || query[i] == '-' || query[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(query.Substring(start, i - start));
                }
                else
                {
                    throw Invalid();
                }
            }
            return tokens;
        }

        private string Peek()
        {
            return _position < _tokens.Count ? _tokens[_position] : null;
        }

        private string Next()
        {
            string token = Peek();
            if (token == null)
            {
                throw Invalid();
            }
            _position++;
            return token;
        }

        private void Expect(string keyword)
        {
            if (!IsKeyword(Next(), keyword))
            {
                throw Invalid();
            }
        }

        private string Identifier()
        {
            string token = Next();
            if (!(char.IsLetter(token[0]) || token[0] == '_'))
            {
                throw Invalid();
            }
            return token;
        }

        /// <summary>
        /// A quoted string (without its quotes), a number, TRUE or FALSE.
        /// </summary>
        private string Literal()
        {
            string token = Next();
            if (token[0] == '\'')
            {
                return token.Substring(1);
            }
            double number;
            if (IsKeyword(token, "TRUE") || IsKeyword(token, "FALSE") ||
                double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return token;
            }
            throw Invalid();
        }

        private static bool IsKeyword(string token, string keyword)
        {
            return token != null && string.Equals(token, keyword, StringComparison.OrdinalIgnoreCase);
        }

        private static ManagementException Invalid()
        {
            return new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
        }

        #endregion
    }
}
