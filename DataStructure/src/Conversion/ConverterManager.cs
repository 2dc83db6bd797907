/*
 * Builds a ConverterCollection for every band that exists in both schemas, stores it by band id
 * value, and gathers the data-loss fields of all bands into one array.
 */
using System.Collections.Generic;
using System.Linq;
using UtilitiesLib.Collections;

namespace DataStructure.Conversion
{
	public class ConverterManager
	{
		private readonly FlexibleList<ConverterCollection> _list = new FlexibleList<ConverterCollection>();
		public IField[] DataLossNewFields { get; }

		/// <summary>
		/// newSchema : 編集後の Schema
		/// oldSchema は、編集中に実データに対して変換用オブジェクトを取る際に参照
		/// 実データで変更なしの部分は新旧スキーマは同じなので、その部分は AlwaysNullFunc になる
		/// </summary>
		public ConverterManager(ISchema oldSchema, ISchema newSchema)
		{
			var unmatchedFields = new List<IField>();
			//全階層で変換関数を作る。
			//旧で、新にない階層はつくらない。

			foreach(var bandId in oldSchema.GetAllBandIds())
			{
				var newBand = newSchema.GetBand(bandId);
				// Bands dropped in the new schema get no collection, and bands new in it are never
				// visited, since only old band ids are iterated.
				if(newBand == null)
					continue;

				var converters = new ConverterCollection(oldSchema.GetBand(bandId), newBand);
				_list[bandId.Value] = converters;
				unmatchedFields.AddRange(converters.DataLossNewFields);
			}
			DataLossNewFields = unmatchedFields.ToArray();
		}

		public ConverterCollection GetConverters(BandId bandId) => _list[bandId.Value];
	}
}
