/*
 * Fills combo item lists by walking a band tree depth first, prefixing each field or band label
 * with slash-joined band names taken along the path.
 */
using System.Collections.Generic;
using DataStructure;

namespace UiSupporting.ComboEditor {
	/// <summary>
	/// コンボボックスアイテム作成
	/// </summary>
	public static class ComboUtility {
		// band:対象バンド
		// prefix:バンド名接頭辞
		public static void GetFieldComboItems(
			List<ComboEditorItem<FieldId>> list, IBand band, string prefix = "") {
			foreach (var field in band.GetFields()) {
				list.Add(new ComboEditorItem<FieldId>(field.Id, prefix + field.Name));
			}

			foreach (var childBand in band.GetChildren()) {
				// A null prefix stays null down the tree, and null plus a name is just the bare
				// name.
				string childPrefix = prefix == null ? null : prefix + childBand.Name + '/';
				GetFieldComboItems(list, childBand, childPrefix);
			}
		}

		private const char BandSeparator = '/';

		// band:対象バンド
		// prefix:バンド名接頭辞
		public static void GetBandComboItems(
			List<ComboEditorItem<BandId>> list, IBand band, string prefix = "") {
			string currentBandName = band.IsRootBand() ? "(最上位)" : band.Name;
			list.Add
				(new ComboEditorItem<BandId>(band.Id, prefix + currentBandName));
			// Children of the root start from an empty prefix, whatever prefix was passed in:
			// root, A and A's child B are labelled (最上位), A and A/B.
			string childPrefix = band.IsRootBand() ? "" : prefix + band.Name + '/';
			foreach (var childBand in band.GetChildren()) {
				GetBandComboItems(list, childBand, childPrefix);
			}
		}
	}
}
