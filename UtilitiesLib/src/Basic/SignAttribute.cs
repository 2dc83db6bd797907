/*
 * Attaches a sign string to enum fields and maps between enum values and those signs through
 * reflection. GetSign reads the attribute on the field named by a value. ParseSign and
 * GetOrderdEnums build on GetSign.
 */
using System;
using System.Linq;

namespace UtilitiesLib.Basic {
	public class SignAttribute : Attribute {
		public string Sign { get; private set; }

		public SignAttribute(string name) {
			Sign = name;
		}

		public static string? GetSign(Enum value) {
			var type = value.GetType();
			// The value must match a named field; otherwise GetName returns null and the field
			// lookup fails.
			var name = Enum.GetName(type, value)!;
			var attributes = (SignAttribute[])type.GetField(name).GetCustomAttributes(typeof(SignAttribute), false);
			return attributes.Length == 0 ? null : attributes[0].Sign;
		}

		public static Enum? ParseSign<T>(string sign) {
			foreach (Enum val in Enum.GetValues(typeof(T)))
				if (sign == GetSign(val))
					return val;
			// An unmatched sign falls back to the first element of Enum.GetValues, not to null.
			return (Enum)Enum.GetValues(typeof(T)).GetValue(0)!;
		}

		/// <summary>シグネチャでソートされたEnumの配列を取得する</summary>
		public static T[] GetOrderdEnums<T>() {
			var list = Enum.GetValues(typeof(T));
			// The signs are the sort keys, and values without a sign have null keys, which sort
			// first. Distinct removes duplicate values produced by aliased names.
			Array.Sort(list.OfType<Enum>().Select(GetSign).ToArray(), list);
			return list.Cast<T>().Distinct().ToArray();
		}
	}
}
