// Stand-in for the WF4 runtime: converts a value to the type of the argument, variable or expression
// that takes it, the way Visual Basic's CType does (text is parsed, True is -1 as a number, Nothing
// is the type's default).
using System.ComponentModel;
using System.Globalization;

namespace System.Activities
{
    internal static class ValueConverter
    {
        public static object Convert(object value, Type target)
        {
            return Convert(value, target, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// A value that cannot be converted throws InvalidCastException.
        /// </summary>
        public static object Convert(object value, Type target, CultureInfo culture)
        {
            if (target == typeof(object))
            {
                return value;
            }
            Type underlying = Nullable.GetUnderlyingType(target);
            if (value == null)
            {
                return target.IsValueType && underlying == null ? Activator.CreateInstance(target) : null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (underlying != null)
            {
                if (value is string && ((string)value).Trim().Length == 0)
                {
                    return null;
                }
                return Convert(value, underlying, culture);
            }
            if (target == typeof(string))
            {
                return ToText(value, culture);
            }
            if (target.IsEnum)
            {
                if (value is string)
                {
                    return Enum.Parse(target, ((string)value).Trim(), true);
                }
                return Enum.ToObject(target, Convert(value, Enum.GetUnderlyingType(target), culture));
            }
            if (value is string)
            {
                return FromText(((string)value).Trim(), target, culture);
            }
            if (value is bool && IsNumeric(target))
            {
                return System.Convert.ChangeType((bool)value ? -1 : 0, target, culture);
            }
            if (target == typeof(bool) && IsNumeric(value.GetType()))
            {
                return System.Convert.ToDouble(value, culture) != 0;
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            {
                return System.Convert.ChangeType(value, target, culture);
            }
            TypeConverter converter = TypeDescriptor.GetConverter(target);
            if (converter.CanConvertFrom(value.GetType()))
            {
                return converter.ConvertFrom(null, culture, value);
            }
            throw new InvalidCastException("Conversion from type '" + value.GetType().Name + "' to type '" + target.Name + "' is not valid.");
        }

        public static string ToText(object value, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value ? "True" : "False";
            }
            return System.Convert.ToString(value, culture);
        }

        public static bool IsNumeric(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return !type.IsEnum;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Text that the Parse calls reject escapes as their FormatException, for example "abc" to
        /// Integer, where Visual Basic's conversions throw InvalidCastException; "&amp;H10" to a
        /// whole-number type also fails here, though Visual Basic reads it as 16.
        /// </summary>
        private static object FromText(string text, Type target, CultureInfo culture)
        {
            if (target == typeof(bool))
            {
                bool flag;
                if (bool.TryParse(text, out flag))
                {
                    return flag;
                }
                return double.Parse(text, NumberStyles.Any, culture) != 0;
            }
            if (target == typeof(double) || target == typeof(float))
            {
                return System.Convert.ChangeType(double.Parse(text, NumberStyles.Any, culture), target, culture);
            }
            if (IsNumeric(target))
            {
                return System.Convert.ChangeType(decimal.Parse(text, NumberStyles.Any, culture), target, culture);
            }
            if (target == typeof(DateTime))
            {
                return DateTime.Parse(text, culture);
            }
            if (target == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, culture);
            }
            if (target == typeof(char) && text.Length == 1)
            {
                return text[0];
            }
            TypeConverter converter = TypeDescriptor.GetConverter(target);
            if (converter.CanConvertFrom(typeof(string)))
            {
                return converter.ConvertFrom(null, culture, text);
            }
            throw new InvalidCastException("Conversion from string \"" + text + "\" to type '" + target.Name + "' is not valid.");
        }
    }
}
