/*
 * Plain data form of kept record-selection filters, keyed by table number; the dictionary may be
 * null.
 */
using System.Collections.Generic;

namespace Main.Parts.Filter {
	public class FilterKeeperContent {
		public Dictionary<int, FilterContent> RecordSelectionFilterDic { get; set; }
	}
}
