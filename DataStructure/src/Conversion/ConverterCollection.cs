/*
 * Builds, for one band, the value converters from the old field layout to the new one, stored by
 * field index, and records the new fields whose values would be lost.
 */
using System.Collections.Generic;
using System.Linq;
using UtilitiesLib.Collections;

namespace DataStructure.Conversion
{
	public class ConverterCollection
	{
		private readonly ConverterFunc[] _funcs;

		public FieldId[] FieldIds { get; }
		public IField[] DataLossNewFields { get; }

		public ConverterCollection(IBand oldBand, IBand newBand)
		{
			var funcs = new FlexibleList<ConverterFunc>();
			var fieldIds = new List<FieldId>();
			var unmatchedFields = new List<IField>();

			//変換関数を作る。
			//旧には、なくても新にあるフィールドは System.Func = null にする。
			foreach(var fieldId in oldBand.FieldIds)
			{
				var fieldDest = newBand.GetField(fieldId);
				// Fields removed from the new band, or calculated in it, get no converter and are
				// left out of FieldIds.
				if(fieldDest == null || fieldDest.IsCalculated())
					continue;

				var fieldSrc = oldBand.GetField(fieldId);
				var func = FieldValueConverter.Create(fieldSrc, fieldDest);
				// A null func here comes from Create when the value needs no conversion.
				funcs[fieldId.FieldIndex] = func;
				fieldIds.Add(fieldId);

				// Data loss is reported only when Create hands back the shared AlwaysNullFunc
				// instance for a stored (non-calculated) source field.
				if(func == FieldValueConverter.AlwaysNullFunc && !fieldSrc.IsCalculated())//関数計算フィールドは見る必要がない。
					unmatchedFields.Add(fieldDest);
			}

			_funcs			= funcs.ToArray();
			FieldIds		= fieldIds.ToArray();
			DataLossNewFields = unmatchedFields.ToArray();
		}

		public ConverterFunc this[FieldId fieldId] => _funcs[fieldId.FieldIndex];
	}
}
