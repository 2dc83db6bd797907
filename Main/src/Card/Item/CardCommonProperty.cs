/*
 * Holds the card-wide layout settings: label alignment, margins, placement type and order,
 * requested logical column count, label and editor column widths, and grid column definitions. It
 * converts them to and from the plain CardCommonPropertyContent data object. The constructor
 * accepts a content object that may be null and fills defaults for anything missing. GetContent
 * builds a new content object from the current values, so the two form a round trip. The requested
 * logical column count always passes through AdjustLogicalColumnCount, whether it is set directly
 * or loaded from content.
 */
using System;
using System.Linq;
using Main.Card.Item;

namespace Main.Card.Item
{
	/// <summary>
	/// カードの共通のプロパティを表すクラスです。
	/// </summary>
	public class CardCommonProperty : ICardCommonInheritedProperties, ICardGroupInheritedProperties, ICardItemInheritedProperties, ILabelAlignmentProperty, IInheritableCardProperty, IItemGapMarginProperty, ILabelColumnWidthProperty, IEditorColumnWidthProperty, IItemEdgeMarginProperty, IGroupGapMarginProperty, IGroupEdgeMarginProperty, IItemPlacementProperty
	{
		/// <summary>
		/// 論理的な列数の最小値を取得します。
		/// </summary>
		public const int LogicalColumnCountMin = 1;

		/// <summary>
		/// 論理的な列数の最大値を取得します。
		/// </summary>
		public const int LogicalColumnCountMax = 99;

		/// <summary>
		/// 論理的な列数を自動にすることを表す値を取得します。
		/// </summary>
		public const Int32 LogicalColumnCountAuto = -1;

		/// <summary>
		/// 論理的な列数の設定値を格納するフィールドを表します。
		/// </summary>
		private Int32 _logicalColumnCountRequest;

		/// <summary>
		/// ラベルの水平方向の配置を取得または設定します。
		/// </summary>
		public ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }

		/// <summary>
		/// フィールドの要素間スペースを取得または設定します。
		/// </summary>
		public CardElementMargin ItemGapMargin { get; set; }

		/// <summary>
		/// Item周囲スペースを取得または設定します。
		/// </summary>
		/// <remarks>
		/// Item - Group間スペースもしくはGroup - SplitPane間スペースと等しくなるように設定してください。
		/// </remarks>
		public CardElementMargin ItemEdgeMargin { get; set; }

		/// <summary>
		/// グループの要素間スペースを取得または設定します。
		/// </summary>
		public CardElementMargin GroupGapMargin { get; set; }

		/// <summary>
		/// グループ周囲スペースを取得または設定します。
		/// </summary>
		/// <remarks>
		/// Group - Item間スペースもしくはGroup - SplitPane間スペースと等しくなるように設定してください。
		/// </remarks>
		public CardElementMargin GroupEdgeMargin { get; set; }

		/// <summary>
		/// 新規レコードでのフィールドの配置方法を取得または設定します。
		/// </summary>
		public ItemPlacementType PlacementType { get; set; }

		/// <summary>
		/// 論理的な列数を取得または設定します。
		/// 自動の場合は <see cref="LogicalColumnCountAuto"/> を指定し、
		/// 値を指定する場合は <see cref="LogicalColumnCountMin"/> から <see cref="LogicalColumnCountMax"/> の間で指定してください。
		/// </summary>
		/// <remarks>
		/// <para>
		/// 設定値は調整される場合があります。
		/// </para>
		/// </remarks>
		public Int32 LogicalColumnCountRequest
		{
			get { return _logicalColumnCountRequest; }
			set
			{
				// Every assignment is normalized here, including the one in the constructor, so
				// the stored value is either LogicalColumnCountAuto or between 1 and 99. For
				// example, setting 0 stores 1 and setting 250 stores 99.
				_logicalColumnCountRequest = AdjustLogicalColumnCount(value);
			}
		}

		/// <summary>
		/// 新規レコードでのフィールドの配置順序を取得または設定します。
		/// </summary>
		public ItemPlacementOrder PlacementOrder { get; set; }

		/// <summary>
		/// ラベル列の幅を取得または設定します。
		/// </summary>
		public LabelColumnWidthData LabelColumnWidthData { get; set; }

		/// <summary>
		/// 入力項目列の幅を取得または設定します。
		/// </summary>
		public EditorColumnWidthData EditorColumnWidthData { get; set; }

		/// <summary>
		/// 新規追加する際に適用するGridの列定義を取得します。
		/// </summary>
		public GridColumnDefinitions GridColumnDefinitions { get; }

		/// <summary>
		/// <see cref="CardCommonProperty"/>の新しいインスタンスを生成します。
		/// </summary>
		public CardCommonProperty(CardCommonPropertyContent content)
		{
			// With null content, every margin and the label alignment become null, the enum
			// settings take the defaults below, and the grid column list stays empty.
			this.LabelHorizontalAlignment = content?.LabelHorizontalAlignment;
			this.ItemGapMargin = content?.ItemGapMargin;
			this.ItemEdgeMargin = content?.ItemEdgeMargin;
			this.GroupGapMargin = content?.GroupGapMargin;
			this.GroupEdgeMargin = content?.GroupEdgeMargin;
			this.PlacementType = content?.PlacementType ?? ItemPlacementType.Flow;
			// This goes through the property setter, so an out-of-range value read from content is
			// corrected on load; missing content gives Auto.
			this.LogicalColumnCountRequest = content?.LogicalColumnCountRequest ?? LogicalColumnCountAuto;
			this.PlacementOrder = content?.PlacementOrder ?? ItemPlacementOrder.DbDefinition;
			this.LabelColumnWidthData = Main.Card.Item.LabelColumnWidthData.GetInstance(content?.LabelColumnWidthData);
			this.EditorColumnWidthData = Main.Card.Item.EditorColumnWidthData.GetInstance(content?.EditorColumnWidthData);
			// The list is always created, even without content, so GetContent can call Select on
			// it without a null check. Each stored definition is wrapped in a new
			// GridColumnDefinition instead of being kept as the content object.
			this.GridColumnDefinitions = new GridColumnDefinitions();
			if (content?.GridColumnDefinitions != null)
			{
				foreach (var col in content.GridColumnDefinitions)
				{
					this.GridColumnDefinitions.Add(new GridColumnDefinition(col));
				}
			}
		}

		/// <summary>
		/// Width data are converted only when present, and the grid column definitions are
		/// converted one by one into an array that is freshly built on each call.
		/// </summary>
		public CardCommonPropertyContent GetContent()
		{
			return new CardCommonPropertyContent()
			{
				LabelHorizontalAlignment = this.LabelHorizontalAlignment,
				ItemGapMargin = this.ItemGapMargin,
				ItemEdgeMargin = this.ItemEdgeMargin,
				GroupGapMargin = this.GroupGapMargin,
				GroupEdgeMargin = this.GroupEdgeMargin,
				PlacementType = this.PlacementType,
				LogicalColumnCountRequest = this.LogicalColumnCountRequest,
				PlacementOrder = this.PlacementOrder,
				LabelColumnWidthData = this.LabelColumnWidthData?.GetContent(),
				EditorColumnWidthData = this.EditorColumnWidthData?.GetContent(),
				GridColumnDefinitions = this.GridColumnDefinitions.Select(d => d.GetContent()).ToArray()
			};
		}

		/// <summary>
		/// 指定された項目の列数の設定値に基づいて、利用可能な列数を取得します。
		/// </summary>
		/// <param name="columnSpan">
		/// 項目の列数の設定値を指定します。
		/// </param>
		/// <param name="logicalColumnCount">
		/// 論理的な列数を指定します。
		/// </param>
		/// <returns>
		/// 項目の実際の列数を返します。
		/// </returns>
		public static Int32 GetAvailableColumnSpan(Int32 columnSpan, Int32 logicalColumnCount)
		{
			// A span equal to the Auto marker (-1) means the item takes the whole logical column
			// count; any other span is returned unchanged. For example, span -1 with 4 logical
			// columns gives 4, and span 2 gives 2.
			if (columnSpan == CardCommonProperty.LogicalColumnCountAuto)
			{
				return logicalColumnCount;
			}
			return columnSpan;
		}

		/// <summary>
		/// 指定された要求論理列数を調整した値を取得します。
		/// </summary>
		/// <param name="count">
		/// 要求論理列数を指定します。
		/// </param>
		/// <returns>
		/// 調整された要求論理列数を返します。
		/// </returns>
		internal static Int32 AdjustLogicalColumnCount(Int32 count)
		{
			// Any negative request is treated as Auto, not only -1.
			if (count < 0)
			{
				return CardCommonProperty.LogicalColumnCountAuto;
			}

			// Clamps non-negative requests into 1 to 99: 0 becomes 1, 7 stays 7 and 120 becomes
			// 99.
			count = Math.Max(count, CardCommonProperty.LogicalColumnCountMin);
			count = Math.Min(count, CardCommonProperty.LogicalColumnCountMax);
			return count;
		}
	}

	public class CardCommonPropertyContent
	{
		public ItemHorizontalAlignment? LabelHorizontalAlignment { get; set; }

		public CardElementMargin ItemGapMargin { get; set; }

		public CardElementMargin ItemEdgeMargin { get; set; }

		public CardElementMargin GroupGapMargin { get; set; }

		public CardElementMargin GroupEdgeMargin { get; set; }

		public ItemPlacementType PlacementType { get; set; }

		public Int32 LogicalColumnCountRequest { get; set; }

		public ItemPlacementOrder PlacementOrder { get; set; }

		public LabelColumnWidthDataContent LabelColumnWidthData { get; set; }

		public EditorColumnWidthDataContent EditorColumnWidthData { get; set; }

		public GridColumnDefinitionContent[] GridColumnDefinitions { get; set; }
	}

}
