/*
 * Remembers one record-selection filter per table and converts the map to and from a content
 * object keyed by plain table numbers. Create resolves the stored numbers into table ids through
 * the database, and GetContent turns the ids back into numbers.
 */
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.Util;

namespace Main.Parts.Filter {
	public class FilterKeeper {
		[NotNull]
		private readonly Dictionary<TableId, FilterContent> _recordSelectionFilterDic;

		public static FilterKeeper Create([CanBeNull] FilterKeeperContent content, [NotNull] IDatabase db) {
			var idCreator = new IdCreator(db);
			return new FilterKeeper(content, idCreator);
		}

		private FilterKeeper([CanBeNull] FilterKeeperContent content, [NotNull] IdCreator idCreator) {
			var recordSelectionFilterDic = content?.RecordSelectionFilterDic;
			if (recordSelectionFilterDic == null) {
				_recordSelectionFilterDic = new Dictionary<TableId, FilterContent>();
			} else {
				// ToDictionary throws if two stored numbers resolve to the same table id.
				_recordSelectionFilterDic = recordSelectionFilterDic.ToDictionary(
					pair => idCreator.GetTableId(pair.Key),
					pair => pair.Value
					);
			}
		}

		[NotNull]
		public FilterKeeperContent GetContent() {
			Dictionary<int, FilterContent> recordSelectionFilterDic = null;
			// Having no kept filters is saved as a null dictionary, which the constructor reads
			// back as an empty map.
			if (_recordSelectionFilterDic.Count > 0) {
				recordSelectionFilterDic = _recordSelectionFilterDic.ToDictionary(
					pair => pair.Key.Value,
					pair => pair.Value
					);
			}
			return new FilterKeeperContent {
				RecordSelectionFilterDic = recordSelectionFilterDic
			};
		}

		[CanBeNull]
		public FilterContent GetRecordSelectionFilter(TableId tableId) {
			_recordSelectionFilterDic.TryGetValue(tableId, out var result);
			return result;
		}

		public void SetRecordSelectionFilter(TableId tableId, [CanBeNull] FilterContent content) {
			// Empty table ids are ignored; a null content removes the table's filter instead of
			// storing null.
			if (tableId.IsEmpty)
				return;
			if (content == null) {
				_recordSelectionFilterDic.Remove(tableId);
			} else {
				_recordSelectionFilterDic[tableId] = content;
			}
		}
	}
}
