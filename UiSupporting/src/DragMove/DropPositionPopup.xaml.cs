/*
 * Works out where a dragged element would be inserted among its panel's children and shows a
 * marker popup there. For each mouse position it collects the visible children of the given type
 * in the row under the pointer. It then picks the child the element would go before and stores it
 * in InsertionPositionElement, where null means after the last child. HasInsertionPosition is
 * false when that spot matches the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace UiSupporting.DragMove
{
	/// <summary>
	/// Interaction logic for DropPositionPopup.xaml
	/// </summary>
	public partial class DropPositionPopup : UserControl
	{
		public bool HasInsertionPosition { get; private set; }
		public UIElement InsertionPositionElement { get; private set; }

		private readonly Panel _parentPanel;
		private readonly FrameworkElement _dragElement;
		/// <summary>
		/// Captured at construction, because inserting before this element or before the dragged
		/// element itself leaves the order unchanged.
		/// </summary>
		private readonly UIElement _nextElement;
		private readonly Type _elementType;

		public DropPositionPopup(Panel parent, FrameworkElement element, Type elementType)
		{
			InitializeComponent();

			_parentPanel = parent;
			_dragElement = element;
			_nextElement = GetNextUiElement(_parentPanel.Children, element);
			_elementType = elementType;

			var popup = MainPopup;
			popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
			popup.PlacementTarget = parent;
		}

		private static UIElement GetNextUiElement(UIElementCollection collection , FrameworkElement element)
		{
			for (var i = 0; i < collection.Count; i++)
			{
				if(collection[i] == element)
				{
					return i + 1 < collection.Count ? collection[i + 1] : null;
				}
			}
			return null;
		}

		public void UpdatePosition(Point pointInParent)
		{
			// The update is queued on the dispatcher rather than run inside the mouse event.
			Dispatcher.BeginInvoke( new Action(() => { UpdatePositionInternal(pointInParent); }));
		}

		private void UpdatePositionInternal(Point pointInParent)
		{
			var list = GetDropCandidateList(pointInParent.Y);

			//指定座標にあるアイテムを取得
			var target = FindTarget(list, pointInParent.X);
			if (target != null)
			{
				var point = target.Point;
				MainPopup.HorizontalOffset = point.X;
				MainPopup.VerticalOffset = point.Y;
				MainBorder.Height = target.Element.ActualHeight;
				InsertionPositionElement = target.Element;
			}
			else
			{
				//ターゲットが見つからない場合、末尾のアイテムの横に表示する
				var last = list.Last();
				var point = last.Point;
				MainPopup.HorizontalOffset = point.X + last.Element.ActualWidth;
				MainPopup.VerticalOffset = point.Y;
				MainBorder.Height = last.Element.ActualHeight;
				// The marker sits after the row's last item, and the element goes before whatever
				// child follows that item in the panel, or is appended when none does.
				InsertionPositionElement = GetNextUiElement(_parentPanel.Children, last.Element);
			}

			HasInsertionPosition = IsSamePosition(InsertionPositionElement) == false;

			if (MainPopup.IsOpen == false)
			{
				MainPopup.IsOpen = true;
			}
		}

		private bool IsSamePosition(UIElement element)
		{
			return element == _dragElement || element == _nextElement;
		}

		private static ElementAndPoint FindTarget(List<ElementAndPoint> list, double clickX)
		{
			// Scans from the right for the first item starting at or left of clickX. The left half
			// of that item selects it, and the right half selects the item after it, or null past
			// the row's end. With items at X 0 and 100, each 100 wide, clickX 130 returns the
			// second item and 160 returns null.
			for(var i = list.Count - 1; 0 <= i; i--)
			{
				var item = list[i];
				if (item.Point.X <= clickX)
				{
					//指定座標が現在のアイテム範囲内ならそのアイテムを返す
					if(clickX < item.Point.X + item.Element.ActualWidth / 2 )
					{
						return item;
					}
					
					//指定座標が現在のアイテム範囲外なら、次のアイテムを返す
					return i + 1 < list.Count ? list[i + 1] : null;
				}
			}
			
			//指定座標が現在のアイテム範囲外であり、かつ見つからない場合の処理は呼び出し側に任せる
			return list.First();
		}

		/// <summary>
		/// 基本的にはclickYで丸めた項目のリストを返す
		/// ただし、マージンの関係でない場合は次の行も含める
		/// 項目の高さは揺らぎすぎないように0.01以下は無視する
		/// </summary>
		private List<ElementAndPoint> GetDropCandidateList(double clickY)
		{
			// With rows spanning 0–20 and 20–40 and clickY 30, the first row's items join the list
			// in turn. The first item of the second row overlaps it by less than 0.01 and starts
			// at or above clickY, so the list restarts with it, and the rest of that row joins
			// after it.
			var list = new List<ElementAndPoint>();
			var minY = double.MaxValue;
			var maxY = double.MinValue;
			foreach (var c in _parentPanel.Children)
			{
				var element = c as FrameworkElement;
				if (element == null)
				{
					continue;
				}

				if (_elementType.IsInstanceOfType(element) == false)
				{
					continue;
				}

				if (element.IsVisible == false)
				{
					continue;
				}

				// The child's top-left corner in panel coordinates, used both for grouping rows
				// and for placing the marker.
				var point = element.TranslatePoint(default(Point), _parentPanel);
				var elementMinY = point.Y;
				var elementMaxY = elementMinY + element.ActualHeight;

				//初回 or 段が変わった or 同じ段
				if (minY > maxY || 
				    minY < elementMaxY - 0.01 && elementMinY + 0.01 < maxY)
				{
					list.Add(new ElementAndPoint(element, point));
					minY = Math.Min(minY, elementMinY);
					maxY = Math.Max(maxY, elementMaxY);
				}
				//elementの範囲にclickYが含まれる => リストのクリア、追加
				else if (clickY < minY && elementMaxY - 0.01 < minY || maxY <= clickY && elementMinY <= clickY)
				{
					list.Clear();
					list.Add(new ElementAndPoint(element, point));
					minY = point.Y;
					maxY = point.Y + element.ActualHeight;
				}
			}
			return list;
		}

		private class ElementAndPoint
		{
			public FrameworkElement Element { get; }
			public Point Point { get; }

			public ElementAndPoint(FrameworkElement element, Point point)
			{
				Element = element;
				Point = point;
			}
		}

		public void Close()
		{
			MainPopup.IsOpen = false;
		}
	}
}
