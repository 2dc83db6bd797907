/*
 * Holds the display data of one registered function, copied from its function, category and usage
 * attributes, and keeps a static array of the infos from FunctionSet.Instance, ordered by name.
 */
using System;
using System.Linq;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation.Function {
	/// <summary>
	/// 登録された関数の情報
	/// </summary>
	public class PublicFunctionInfo {

		public FunctionCategory Category { get; }

		public string Name { get; }

		public string Meaning { get; }

		public string Title { get; }

		public bool HasParam { get; }

		public string Description { get; }

		public bool Exists { get; }

		internal PublicFunctionInfo(string name, FunctionAttribute functionAttribute, FunctionCategoryAttribute categoryAttribute, FunctionUsageAttribute usageAttribute) {
			this.Category = categoryAttribute.Category;
			this.Name = name;
			this.Meaning = usageAttribute.Meaning;
			this.Title = usageAttribute.GetTitle(name);
			this.HasParam = functionAttribute.HasParam;
			this.Description = usageAttribute.Description;
			this.Exists = usageAttribute.Exists;
		}

		private static PublicFunctionInfo[] GetAll() {
			var infos = FunctionSet.Instance.GetPublicFunctionInfos();
			// Array.Sort with a key array reorders infos to match their sorted names, using the
			// default culture-sensitive string comparison.
			Array.Sort(infos.Select(info => info.Name).ToArray(), infos);

			return infos;
		}

		/// <summary>
		/// Filled during static initialization when the class is first used, so
		/// FunctionSet.Instance must already be able to report its functions at that moment.
		/// </summary>
		public static readonly PublicFunctionInfo[] All = GetAll();
	}
}
