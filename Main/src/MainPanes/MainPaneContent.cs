/*
 * Holds the saved state of one main pane, so a record-list pane can be rebuilt later with its
 * table, filter, aggregate settings, record expansion defaults and page. CreateRecordList is the
 * one shown way to build it: it copies the table's id and the snapshots taken from the optional
 * helpers.
 */
using DataStructure;
using Main.LayoutKeeping;

using Main.MainPanes.RecordList;
using Main.Parts.Aggregate;
using Main.Parts.Filter;

using UiSupporting;
using UiSupporting.DataGrid;

namespace Main.MainPanes
{
	public class MainPaneContent : TableLayoutBaseContent, IRecordListPaneContent
	{
		/// <summary>
		/// ペインの種類。
		/// </summary>
		public MainPaneType PaneType { get; set; }

		/// <summary>
		/// レコード一覧のテーブル。
		/// </summary>
		public int Table { get; set; }

		/// <summary>
		/// フィルタ関係の内容。
		/// </summary>
		public FilterContent Filter { get; set; }

		/// <summary>
		/// 集計関係の内容。
		/// </summary>
		public AggregateContent Aggregate { get; set; }

		/// <summary>
		/// レコード展開の既定の設定。
		/// </summary>
		public bool? IsDefaultExpanded => RecordExpansion?.IsDefaultExpanded;
		/// <summary>
		/// Snapshot taken from a RecordExpansionController; when it is null, IsDefaultExpanded
		/// above is null as well.
		/// </summary>
		public RecordExpansionController.Content RecordExpansion { get; set; }

		/// <summary>
		/// 表示中のページ番号。
		/// </summary>
		public int? CurrentPage { get; set; }

		//----- static

		public static MainPaneContent CreateRecordList(ITable table,
		                                               FilterContent filterContent,
		                                               AggregateContent aggregate = null,
		                                               RecordExpansionController recordExpansionController = null,
		                                               TablePage tablePage = null)
		{
			// Only the table's id value is stored, not the table. The optional expansion
			// controller and page each leave their property null when they are not given.
			var ret = new MainPaneContent
			          {
			          PaneType = MainPaneType.RecordList,
			          Table = table.Id.Value,
			          Filter = filterContent,
			          Aggregate = aggregate,
			          RecordExpansion = recordExpansionController?.GetContent(),
			          CurrentPage = tablePage?.CurrentPage, 
			          };

			return ret;
		}
	}
}
