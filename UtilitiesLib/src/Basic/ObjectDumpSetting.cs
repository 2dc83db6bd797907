/*
 * Ordered lists of callbacks that customize the object dump in ObjectUtility.GetMemberDump. Each
 * query tries its list's callbacks in insertion order and returns the first non-null answer. It
 * returns null when no callback answers. Earlier callbacks therefore win, and null means the
 * callback has no opinion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UtilitiesLib.Basic {
	public class ObjectDumpSetting {
		public List<Func<object, Type, string?>> GetValueStringFuncList { get; } = new List<Func<object, Type, string?>>();

		public List<Func<object, PropertyInfo, bool?>> ShouldDumpFuncList { get; } = new List<Func<object, PropertyInfo, bool?>>();

		public List<Func<object, Type, IEnumerable<DumpElement>?>> GetDumpMembersFuncList { get; } = new List<Func<object, Type, IEnumerable<DumpElement>?>>();

		public string? GetValueString(object obj, Type type) {
			foreach (var func in GetValueStringFuncList) {
				var ret = func(obj, type);
				if (ret != null) return ret;
			}

			return null;
		}

		/// <summary>
		/// GetMemberDump skips a property only on false; true and null both let it be dumped.
		/// </summary>
		public bool? ShouldDump(object obj, PropertyInfo propertyInfo) {
			foreach (var func in ShouldDumpFuncList) {
				var ret = func(obj, propertyInfo);
				if (ret != null) return ret;
			}

			return null;
		}

		/// <summary>
		/// Returned elements are dumped after the type's public properties. A non-null result also
		/// stops a property-less object from printing as a single &lt;value&gt; line.
		/// </summary>
		public IEnumerable<DumpElement>? GetDumpMembers(object obj, Type type) {
			foreach (var func in GetDumpMembersFuncList) {
				var ret = func(obj, type);
				if (ret != null) return ret;
			}

			return null;
		}

		public class DumpElement {
			public string Name { get; set; }
			public object ElementValue { get; set; }
			public Type ElementType { get; set; }

			public DumpElement(string name, object value, Type type) {
				Name = name;
				ElementValue = value;
				ElementType = type;
			}
		}

		/// <summary>
		/// The element type is taken from T, not from the value. Example:
		/// Element&lt;object&gt;("x", 5) is dumped as "x = Object(Int32)&lt;5&gt;".
		/// </summary>
		public static DumpElement Element<T>(string name, T value) => new DumpElement(name, value, typeof(T));
	}
}
