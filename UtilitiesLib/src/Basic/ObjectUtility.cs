/*
 * Reflection and comparison helpers: member and display names, IEEE 754 bit dumps, rounding-based
 * double equality, recursive array equality, and a text dump of an object graph. GetMemberDump
 * walks public properties and array elements depth first and indents each nesting level with "|
 * ". It consults ObjectDumpSetting hooks at each node. It passes along the objects on the current
 * path so a cycle prints a marker instead of recursing forever.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace UtilitiesLib.Basic {
	/// <summary>Objectに対するユーティリティ</summary>
	public static class ObjectUtility {
		/// <summary>
		/// The lambda body must be a direct member access such as x =&gt; x.Name. Any other body,
		/// such as one that converts the member, makes the cast yield null.
		/// </summary>
		public static string GetMemberName<TObj, TRet>(Expression<Func<TObj, TRet>> e) => (e.Body as MemberExpression)!.Member.Name;
		public static string GetDisplayName<TObj, TRet>(Expression<Func<TObj, TRet>> e) => GetDisplayName<TObj>(GetMemberName(e));
		/// <summary>
		/// propertyName must name a property of T. The component model's DisplayName falls back to
		/// the property name when no DisplayNameAttribute is set.
		/// </summary>
		public static string GetDisplayName<T>(string propertyName) => TypeDescriptor.GetProperties(typeof(T)).Find(propertyName, false).DisplayName;

		/// <summary>プロパティの表示名を取得する。設定されていないときはプロパティ名をそのまま返す</summary>
		public static string GetDisplayName(PropertyInfo propertyInfo) {
			return propertyInfo.GetCustomAttributes(typeof(DisplayNameAttribute)).FirstOrDefault() is DisplayNameAttribute attr ? attr.DisplayName : propertyInfo.Name;
		}

		/// <summary>指定した型のオブジェクトをリストから削除する</summary>
		public static void RemoveItems<T>(System.Collections.IList list) {
			// Runs backward so RemoveAt never shifts items that are still to be visited.
			for (var i = list.Count - 1; i >= 0; i--)
				if (list[i] is T)
					list.RemoveAt(i);
		}

		/// <summary>doubleを整数型の16進数表記に変換する。IEEE754に従い、符号1bit、指数部11bit、仮数部52bit</summary>
		public static string GetBitString(double d) {
			// Example: 1.0 has bits 3ff0000000000000, giving "3ff0000000000000 { 0 3ff(0)
			// 1.0000000000000 }". Zero, NaN and infinities print only the raw bits and the value.
			var val = BitConverter.DoubleToInt64Bits(d);
			if (val == 0 || double.IsNaN(d) || double.IsInfinity(d))
				return $"{val:x16} ({d})";
			// The sign bit is the top bit of the long, so a negative long means a negative double.
			var sing = val < 0 ? 1 : 0;
			// The shift keeps the sign for negative values; the 0x7ff mask removes those copied
			// sign bits and leaves the 11 exponent bits.
			var exp = (val >> 52) & 0x7ff;
			var expv = exp - 1023;
			var expstr = (expv > 0 ? "+" : "") + expv;
			var frac = val & 0x000fffffffffffff;
			return $"{val:x16} {{ {sing} {exp:x3}({expstr}) 1.{frac:x13} }}";
		}

		/// <summary>有効桁数で丸めた数値を得る</summary>
		public static double RoundToCompare(this double d) {
			// Zero returns early because Log10(0) is negative infinity.
			if (d.Equals(0.0)) return 0.0;
			var l = (int)Math.Floor(Math.Log10(Math.Abs(d)));
			// Rounds to 13 - l decimals, about 14 significant digits; example: 123.456… has l = 2,
			// so it is rounded to 11 decimals. Magnitudes below 0.01 (decs over 15, beyond
			// Math.Round's limit) or at least 1e12 (decs ≤ 1) are returned unchanged.
			var decs = 13 - l;
			if (decs <= 1 || decs > 15) return d;
			return Math.Round(d, decs);
		}

		/// <summary>有効桁数で丸めたあとに等しいか評価する</summary>
		public static bool RoundedEquals(double d1, double d2) =>
			RoundToCompare(d1).Equals(RoundToCompare(d2));

		/// <summary>配列要素が等しいか評価する</summary>
		public static bool ArrayEquals(this Array? arr1, Array? arr2) {
			// Nested arrays are compared recursively, and other elements with object.Equals, so
			// boxed numbers compare by value. An array element against a non-array element fails
			// because the cast gives null.
			if (arr1 == null && arr2 == null) return true;
			if (arr1 == null || arr2 == null) return false;
			if (arr1.Length != arr2.Length) return false;
			for (var i = 0; i < arr1.Length; i++) {
				var val1 = arr1.GetValue(i);
				var val2 = arr2.GetValue(i);
				if (val1 is Array) {
					if (!ArrayEquals(val1 as Array, val2 as Array))
						return false;
				} else {
					if (!Equals(val1, val2))
						return false;
				}
			}

			return true;
		}

		/// <summary>末尾に要素を追加した新しい配列にする。</summary>
		public static T[] AddElement<T>(T[]? arr, T element) {
			// Always returns a new array one element longer; a null input is treated as empty.
			if (arr == null)
				return new[] { element };
			var nArr = new T[arr.Length + 1];
			Array.Copy(arr, nArr, arr.Length);
			nArr[arr.Length] = element;
			return nArr;
		}

		/// <summary>バイト配列が等しいか評価する</summary>
		public static bool BytesEquals(byte[]? bytes1, byte[]? bytes2) {
			if (bytes1 == null && bytes2 == null) return true;
			if (bytes1 == null || bytes2 == null) return false;
			if (bytes1.Length != bytes2.Length) return false;
			for (var i = 0; i < bytes1.Length; i++)
				if (bytes1[i] != bytes2[i]) return false;
			return true;
		}

		/// <summary>オブジェクトの全プロパティを再帰的に展開して文字列にする</summary>
		public static void GetMemberDump(object? obj, Type? type, StringBuilder buf, ObjectDumpSetting? setting = null, object[]? recursiveObjects = null, int layer = 0) {
			// Every value ends its own line, and a composite value adds one indented line per
			// child. A null is written with the declared type name, e.g. "String<null>".
			if (obj == null) {
				buf.AppendLine((type?.Name ?? "")+"<null>");
				return;
			}

			// type is the declared type, used for naming and property lookup; without it the
			// runtime type is used.
			if (type == null) type = obj!.GetType();

			// Objects are matched by reference. Only objects on the current path are checked, so a
			// shared object reached through two branches is dumped twice, while a cycle prints
			// "...recursive".
			if (recursiveObjects != null && recursiveObjects.FirstOrDefault(o => o == obj) != null) {
				buf.AppendLine(type.Name + " ...recursive");
				return;
			}

			// AddElement copies the path into a new array, so sibling branches never see each
			// other's entries.
			recursiveObjects = AddElement(recursiveObjects, obj);

			// Setting hooks run before the built-in formatting, so they can override how strings,
			// TimeSpan and DateTime values are printed.
			var str = setting?.GetValueString(obj!, type);
			if (str != null) {
				buf.AppendLine(str);
				return;
			}

			if (type == typeof(string)) {
				buf.AppendLine($"\"{obj}\"");
				return;
			}

			if (type == typeof(TimeSpan)) {
				buf.AppendLine($"{type.Name}<{obj}>");
				return;
			}

			if (type == typeof(DateTime)) {
				var dateTime = (DateTime)obj;
				buf.AppendLine($"{type.Name}<{dateTime:yyyy/MM/dd H:mm:ss}>");
				return;
			}

			var actualType = obj.GetType();
			var actualTypeName = actualType.Name;
			// When the declared and runtime type names differ, both are shown, e.g.
			// "Object(List`1)".
			buf.Append(type.Name == actualTypeName ? actualTypeName : type.Name + "(" + actualTypeName + ")");
			layer++;
			var space = string.Join("", Enumerable.Repeat("|  ", layer));

			// Array elements take their declared type from the runtime array's element type. Each
			// element is written as "[i] " followed by its own dump.
			if (actualType.IsArray || actualType == typeof(Array)) {
				var arr = obj as Array;
				var len = arr!.Length;
				buf.AppendLine($"(Length:{len})");
				for (var i = 0; i < len; i++) {
					var value = arr.GetValue(i);
					buf.Append($"{space}[{i}] ");
					GetMemberDump(value, actualType.GetElementType(), buf, setting, recursiveObjects, layer);
				}
			} else {
				// Properties come from the declared type, so members that exist only on a derived
				// runtime type are not listed.
				var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
				var list = setting?.GetDumpMembers(obj, type);
				// A value with no public properties and no custom members, such as an int, prints
				// via ToString in angle brackets, e.g. "Int32<5>".
				if (properties.Length == 0 && list == null) {
					buf.AppendLine($"<{obj}>");
					return;
				}

				buf.AppendLine();
				foreach (var propertyInfo in properties) {
					if (setting != null) {
						var dump = setting.ShouldDump(obj, propertyInfo);
						if (dump == false)
							continue;
					}

					buf.Append(space + propertyInfo.Name + " = ");
					try {
						var elementValue = propertyInfo.GetValue(obj);
						var elementType = propertyInfo.PropertyType;
						GetMemberDump(elementValue, elementType, buf, setting, recursiveObjects, layer);
					} catch (Exception e) when (e.CanCatch()) {
						AppendLineException(buf, e);
					}
				}

				if (list != null) {
					foreach (var dumpElement in list) {
						buf.Append(space + dumpElement.Name + " = ");
						try {
							var elementValue = dumpElement.ElementValue;
							var elementType = dumpElement.ElementType;
							GetMemberDump(elementValue, elementType, buf, setting, recursiveObjects, layer);
						} catch (Exception e) when (e.CanCatch()) {
							AppendLineException(buf, e);
						}
					}
				}
			}
		}

		private static void AppendLineException(StringBuilder buf, Exception e) {
			buf.AppendLine("throw:" + e.GetType().Name + ":" + e.Message);
		}

		private static object[] AddElement(object[]? arr, object element) {
			if (arr == null)
				return new[] { element };
			var nArr = new object[arr.Length + 1];
			Array.Copy(arr, nArr, arr.Length);
			nArr[arr.Length] = element;
			return nArr;
		}
	}
}
