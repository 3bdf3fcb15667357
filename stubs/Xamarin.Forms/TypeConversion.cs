// Stand-in for Xamarin.Forms: the value conversions that bindings, setters and the XAML loader need
// (the type converters of Color, Thickness, LayoutOptions, GridLength, Rectangle, Keyboard, ImageSource, …).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    internal static class TypeConversion
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static object Convert(object value, Type targetType)
        {
            if (targetType == null || targetType == typeof(object))
            {
                return value;
            }
            if (value == null)
            {
                return targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null ? Activator.CreateInstance(targetType) : null;
            }
            var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.CurrentCulture) : value.ToString();
            }
            var implicitOperator = FindImplicit(value.GetType(), value.GetType(), type) ?? FindImplicit(type, value.GetType(), type);
            if (implicitOperator != null)
            {
                return Convert(implicitOperator.Invoke(null, new[] { value }), type);
            }
            if (value is string text)
            {
                return FromString(text, type);
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, value);
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            {
                return System.Convert.ChangeType(value, type, Invariant);
            }
            return value;
        }

        static MethodInfo FindImplicit(Type owner, Type from, Type to)
        {
            return owner.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "op_Implicit" && to.IsAssignableFrom(m.ReturnType)
                    && m.GetParameters()[0].ParameterType.IsAssignableFrom(from));
        }

        public static object FromString(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            var s = text.Trim();
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(s);
            }
            if (type == typeof(double))
            {
                if (double.TryParse(s, NumberStyles.Float, Invariant, out var d))
                {
                    return d;
                }
                return Device.GetNamedSize((NamedSize)Enum.Parse(typeof(NamedSize), s, true), typeof(Label));
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return System.Convert.ChangeType(s, type, Invariant);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, s.Replace('|', ','), true);
            }
            if (type == typeof(Color))
            {
                var named = typeof(Color).GetProperty(s, BindingFlags.Public | BindingFlags.Static);
                return named != null ? named.GetValue(null) : Color.FromHex(s);
            }
            if (type == typeof(Thickness))
            {
                var n = Numbers(s);
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(GridLength))
            {
                if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    return GridLength.Auto;
                }
                if (s.EndsWith("*"))
                {
                    var weight = s.TrimEnd('*');
                    return new GridLength(weight.Length == 0 ? 1 : double.Parse(weight, Invariant), GridUnitType.Star);
                }
                return new GridLength(double.Parse(s, Invariant));
            }
            if (type == typeof(Rectangle))
            {
                var n = Numbers(s);
                return new Rectangle(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(ImageSource) || type == typeof(FileImageSource))
            {
                return new FileImageSource { File = s };
            }
            if (type == typeof(FormattedString))
            {
                return (FormattedString)text;
            }
            if (type == typeof(IList<string>) || type == typeof(List<string>))
            {
                return s.Split(',').Select(p => p.Trim()).ToList();
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(s, Invariant);
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(s, Invariant);
            }
            var member = (MemberInfo)type.GetProperty(s, BindingFlags.Public | BindingFlags.Static) ?? type.GetField(s, BindingFlags.Public | BindingFlags.Static);
            if (member is PropertyInfo property && type.IsAssignableFrom(property.PropertyType))
            {
                return property.GetValue(null);
            }
            if (member is FieldInfo field && type.IsAssignableFrom(field.FieldType))
            {
                return field.GetValue(null);
            }
            throw new FormatException($"Cannot convert \"{text}\" into {type}");
        }

        static double[] Numbers(string s) => s.Split(',').Select(p => double.Parse(p.Trim(), Invariant)).ToArray();
    }
}
