// Stand-in for the ORM core: common attributes, conversion and extension helpers.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace QuaraNo.Common
{
	/// <summary>Marks the enum member that ConvertValue gives for empty or unknown text.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class EnumDefaultValueAttribute : Attribute
	{
	}
}

namespace QuaraNo.Common.Convert
{
	public static class ConvertValue
	{
		public static T To<T>(object value)
		{
			return (T)To(value, typeof(T));
		}

		/// <summary>
		/// Enums are parsed from their names (case ignored), else the member marked
		/// EnumDefaultValue; other types are converted with the invariant culture.
		/// </summary>
		public static object To(object value, Type type)
		{
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (target.IsEnum)
			{
				if (value != null && Enum.TryParse(target, value.ToString(), true, out var parsed)) return parsed;
				var marked = target.GetFields(BindingFlags.Public | BindingFlags.Static)
					.FirstOrDefault(f => f.IsDefined(typeof(EnumDefaultValueAttribute)));
				return marked != null ? marked.GetValue(null) : Activator.CreateInstance(target);
			}
			if (value == null || value == DBNull.Value)
			{
				return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
			}
			if (target.IsInstanceOfType(value)) return value;
			return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}
	}
}

namespace QuaraNo.Common.Collections
{
	public static class EnumerableExtension
	{
		/// <summary>True for null or a sequence without items.</summary>
		public static bool IsEmpty(this IEnumerable items)
		{
			return items == null || !items.GetEnumerator().MoveNext();
		}
	}
}

namespace QuaraNo.Common.Extensions
{
	public static class TypeExtension
	{
		/// <summary>Nullable&lt;T&gt; gives T; other types are returned as they are.</summary>
		public static Type NormalizeFieldType(this Type type)
		{
			return Nullable.GetUnderlyingType(type) ?? type;
		}

		public static bool HasInterface(this Type type, Type interfaceType)
		{
			return type.GetInterfaces().Contains(interfaceType);
		}
	}

	public static class StringExtension
	{
		/// <summary>Splits on the separator, trims each piece and drops the empty ones.</summary>
		public static string[] BreakIntoSegments(this string text, char separator)
		{
			return text.Split(separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
