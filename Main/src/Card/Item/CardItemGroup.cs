/*
 * Groups card items into one pane, keeping the item list and the pane settings together and
 * converting both to CardItemGroupContent for saving. InsertChild and RemoveChild keep each item's
 * Group reference in step with the list, so items should be added and removed through them rather
 * than through Children directly. The width helpers read the pane's content grid and the column
 * the pane occupies in its parent grid.
 */
using Main.Card.Item.Layouter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Main.Card.Item
{
	/// <summary>
	/// カードのアイテムグループを表すクラスです。
	/// </summary>
	internal class CardItemGroup : ICardElement
	{
		// Sizes that CardItemGroupPane.xaml reads with x:Static.
		public static readonly double DefaultLabelRowHeight = CardItemLayouter.RowHeightMin;
		public static readonly GridLength MarginBetErrorMsgRow = new GridLength(2);
		public static readonly GridLength ErrorMsgRowHeight = GridLength.Auto;
		public static readonly GridLength MarginBetweenRows = new GridLength(4);

		private readonly CardItemGroupPane _pane;

		/// <summary>
		/// アイテムマネージャーへの参照を取得します。
		/// </summary>
		public CardItemManager CardItemManager { get; }

		/// <summary>
		/// カード項目グループのプロパティ
		/// </summary>
		internal CardItemGroupProperty CardItemGroupProperty { get; }

		/// <summary>
		/// カード項目配置先を取得します。
		/// </summary>
		public FrameworkElement Element => this._pane;

		/// <summary>
		/// アイテムの集合が表示されているグリッドを取得します。
		/// </summary>
		public Grid ContentGrid => this._pane.ContentGrid;

		/// <summary>
		/// カード項目のコレクションを取得します。
		/// </summary>
		public List<ICardItem> Children { get; }

		/// <summary>
		/// カード項目グループのタイトルを取得または設定します。
		/// </summary>
		public String Title
		{
			get => _pane.Title;
			set => _pane.Title = value;
		}

		/// <summary>
		/// カードのアイテムグループの新しいインスタンスを生成します。
		/// </summary>
		public CardItemGroup(CardItemManager cardItemManager, CardItemGroupContent content)
		{
			this.CardItemManager = cardItemManager;
			this.CardItemGroupProperty = new CardItemGroupProperty(content?.Property);
			this._pane = new CardItemGroupPane(this.CardItemGroupProperty);
			this.Children = new List<ICardItem>();
			// Missing content or a missing title gives a default title.
			this.Title = content?.Title ?? "グループ";
		}

		/// <summary>
		/// コンテンツを取得します。
		/// </summary>
		public CardItemGroupContent GetContent()
		{
			// Children are saved in list order, which is the order InsertChild produced.
			return new CardItemGroupContent
			{
				Property = this.CardItemGroupProperty.GetContent(),
				CardItems = this.Children.Select(c => c.GetContent()).ToArray(),
				Title = this.Title
			};
		}

		/// <summary>
		/// アイテム配置作業用のプロパティを取得します。
		/// </summary>
		/// <typeparam name="T">
		/// アイテム配置作業で使用するプロパティのタイプを指定します。
		/// </typeparam>
		/// <returns>
		/// アイテム配置作業用のプロパティを返します。
		/// </returns>
		public T GetProperty<T>() where T : class
		{
			return this.CardItemGroupProperty as T;
		}

		/// <summary>
		/// 指定の位置にカード項目を挿入します。
		/// </summary>
		/// <param name="index">
		/// 挿入位置のインデックスを指定します。
		/// </param>
		/// <param name="cardItem">
		/// 挿入するカード項目を指定します。
		/// </param>
		public void InsertChild(Int32 index, ICardItem cardItem)
		{
			this.Children.Insert(index, cardItem);
			// Setting Group after inserting keeps the item's back reference matching the list.
			cardItem.Group = this;
		}

		/// <summary>
		/// 指定のカード項目を削除します。
		/// </summary>
		/// <param name="cardItem">
		/// 削除するカード項目を指定します。
		/// </param>
		public void RemoveChild(ICardItem cardItem)
		{
			// Group is cleared even when the item is not in the list.
			cardItem.Group = null;
			this.Children.Remove(cardItem);
		}

		/// <summary>
		/// すべてのアイテムのコントロールを更新をします。
		/// </summary>
		public void UpdateControl()
		{
			foreach (var item in this.Children)
			{
				item.UpdateControl();
			}
		}

		/// <summary>
		/// 列定義から GroupArrayColumnWidth を作成して返します。
		/// </summary>
		/// <returns>
		/// GroupArrayColumnWidth を返します。
		/// </returns>
		public GroupArrayColumnWidth GetGroupArrayColumnWidth()
		{
			bool IsVariableColumn(ColumnDefinition definition)
			{
				// カード編集エリアの幅に合わせて列幅が変わる場合は可変なので true
				return definition.Width.IsStar;
			}
			var columns = this.ContentGrid.ColumnDefinitions;
			// An automatic column count yields a calculated width. Otherwise the result depends on
			// the number of columns and whether any column is star-sized; for example, three
			// columns with one star column give Get(3, true).
			if (ItemPlacementPropertyExtensions.IsColumnCountAuto(this.CardItemGroupProperty))
			{
				return GroupArrayColumnWidth.Calculated();
			}
			var hasVariableColumn = columns.Any(IsVariableColumn);
			return GroupArrayColumnWidth.Get(columns.Count, hasVariableColumn);
		}

		/// <summary>
		/// グループ列幅の算出基準値を取得します。
		/// </summary>
		public double GetBaseWidth()
		{
			var parentColumn = CardItemGroup.GetParentColumnDefinition(this.Element);
			// When the pane has no parent grid column, 1 is passed as the base width.
			return this._pane.GetBaseWidth(parentColumn?.ActualWidth ?? 1);
		}

		/// <summary>
		/// 親コントロールの列定義を取得します。
		/// </summary>
		public static ColumnDefinition GetParentColumnDefinition(FrameworkElement element)
		{
			if (element.Parent is Grid grid)
			{
				int column;
				object obj = element.GetValue(Grid.ColumnProperty);
				if (obj is int)
				{
					column = (int)obj;
				}
				else
				{
					column = 0;
				}
				// A column index beyond the parent's definitions yields null, and so does a parent
				// that is not a Grid.
				if (column < grid.ColumnDefinitions.Count)
				{
					return grid.ColumnDefinitions[column];
				}
			}

			return null;
		}
	}
}
