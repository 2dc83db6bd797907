/*
 * UniqTraverser mirrors the band tree for unique checks: each node holds one band's uniq-field
 * parameters and its child traversers, which are upcast to the base RecordTraverser.
 */
using System.Collections.Generic;
using System.Linq;
using DataStructure.Impl.RecordAccess;

namespace DataStructure.Impl
{
	internal class UniqTraverser : RecordTraverser<UniqTraverser.Param>
	{
		public class Param
		{
			public FieldId FieldId { get; private set; }
			public bool IsMultiValue { get; private set; }
			public UniqDictionary UniqDictionary { get; private set; }

			public Param(FieldId fieldId, bool isMultiValue, UniqDictionary uniqDic)
			{
				FieldId = fieldId;
				IsMultiValue = isMultiValue;
				UniqDictionary = uniqDic;
			}
		}

		public UniqTraverser(BandId bandId, IList<Param> list, IEnumerable<UniqTraverser> children) : base(bandId, list, children.Cast<RecordTraverser<Param>>().ToArray())
		{
		}
	}
}
