/*
 * Provides the shared behaviour of a card item that edits one field of a record. Subclasses supply
 * the outer Element and the EditorElement and implement binding, accepting and discarding. This
 * base class manages the label, read-only state, sizing, buttons and calculated auto-input. The
 * expected sequence is construction, then UpdateControl to finish the controls, then Bind to
 * attach the item to a ViewRootRecord and cell index; many members read ViewRootRecord and
 * CellIndex and so depend on Bind having run. Edits reach the record through AcceptChanges when
 * the element loses focus, and CellChanged notifications pass through a non-reentrant block so
 * programmatic updates can suppress them.
 */
using DataStructure;
using DataStructure.Calculation;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Helpers;
using Infragistics.Windows.Ribbon;
using Main.Card.Item.Layouter;
using Main.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using UiSupporting;
using UiSupporting.Behaviors;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UiSupporting.ValueList;

namespace Main.Card.Item
{
	/// <summary>
	/// カードのアイテムを表す抽象クラスです。
	/// </summary>
	internal abstract class CardItem : ICardItem, ICardElement, IVariableLayoutItem
	{
		/// <summary>
		/// 要素の垂直方向の位置合わせに設定する値を表します。
		/// </summary>
		protected const VerticalAlignment ElementVerticalAlignment = VerticalAlignment.Top;

		// 計算自動入力ボタン
		private ToggleButtonTool _calculationAutoInputButton;
		// 編集コントロールの最大幅の算出元
		private EditorMaxWidthSource _editorMaxWidthSource;
		// 編集コントロールの幅の初期値
		private Double? _initialEditorWidth;
		// 要素が初期化済みか
		private bool _isInitialized;

		/// <summary>
		/// 編集コントロールを返します。
		/// </summary>
		public abstract FrameworkElement Element { get; }

		/// <summary>
		/// 編集コントロールを返します。
		/// </summary>
		public abstract Control EditorElement { get; }

		/// <summary>
		/// 項目をデータにバインドします。
		/// </summary>
		protected abstract void BindInternal();

		/// <summary>
		/// 変更を受け付ける処理を行います。
		/// </summary>
		protected abstract void AcceptChangesInternal();

		/// <summary>
		/// 変更を破棄する処理を行います。
		/// </summary>
		protected abstract void DiscardChangesInternal();

		// フィールド
		public IField Field { get; }
		// ラベル TextBlock
		private readonly TextBlock _nameTextBlock;
		// アイテムマネージャー
		public CardItemManager CardItemManager { get; }
		// アイテムプロパティ
		internal CardItemProperty CardItemProperty { get; }
		// 読み取り専用か
		internal bool IsReadOnly { get; private set; }
		// ビューのルートレコード
		protected ViewRootRecord ViewRootRecord { get; private set; }
		// セルのインデックス値
		protected int CellIndex { get; private set; }
		// UiGlobal
		protected UiGlobal UiGlobal => CardItemManager.UiGlobal;
		// Main
		protected MainContainer Main => CardItemManager.Main;
		// データベース
		protected IDatabase Db => UiGlobal.Db;
		// データベースの権限
		protected DataStructure.Permissions.DbPermissionsHolder DbPermissions => UiGlobal.DbPermissions;
		// バリューリストアイテムマネージャー
		protected ValueListItemsManager ValueListItemsManager => UiGlobal.ValueListItemsManager;
		// カードを開く処理
		protected CardOpener CardOpener => CardItemManager.CardOpener;
		// アイテムタイプ
		public CardItemType ItemType { get { return CardItemType.Field; } }
		// 所属しているグループ
		public CardItemGroup Group { get; set; }
		// フィールド項目の名前
		public string ItemName => Field.Name;
		// フィールド項目のラベル
		public TextBlock Name => _nameTextBlock;
		// 項目配置プロパティ
		public ILayoutProperty LayoutProperty => CardItemProperty;
		// コントロール変更時のイベント
		public event EventHandler<RoutedEventArgs> CellChanged;

		// フォーカス処理時のフラグ
		private readonly NonReentrantBlock _focusBlock = new NonReentrantBlock();
		// コントロール変更時のフラグ
		private readonly NonReentrantBlock _cellChangedBlock = new NonReentrantBlock();

		/// <summary>
		/// カードアイテムの新しいインスタンスを生成します。
		/// </summary>
		protected CardItem(CardItemManager cardItemManager, IField field, FieldCardItemContent content)
		{
			// The label starts with the field name; UpdateLabelName at the end of the constructor
			// replaces it with the configured label name when one exists.
			this._nameTextBlock = new TextBlock()
			{
				Text = field.Name,
				Margin = new Thickness(4, 4, 2, 2)
			};

			this.Field = field;
			this.CardItemManager = cardItemManager;
			this.CardItemProperty = new CardItemProperty(field, content?.Property);
			// No record is bound yet at construction, so GetReadOnly judges the field as for a new
			// record; UpdateControl recomputes this later.
			this.IsReadOnly = GetReadOnly(this.Field);
			// Kept only until the first UpdateControl, which applies it to the editor and then
			// clears it.
			this._initialEditorWidth = content?.EditorWidth;

			UpdateLabelName();
		}

		public T GetProperty<T>() where T : class
		{
			// Returns null when the item property is not a T, so callers must check the result.
			return this.CardItemProperty as T;
		}

		/// <summary>
		/// ラベルの表示内容を更新します。
		/// </summary>
		/// <remarks>
		/// プロパティ画面でラベルの名前を変更した際に呼び出されます。
		/// </remarks>
		public void UpdateLabelName()
		{
			// An empty or null label name falls back to the field name, so clearing the setting
			// never leaves the label blank.
			_nameTextBlock.Text = string.IsNullOrEmpty(CardItemProperty.LabelName) ? this.Field.Name : CardItemProperty.LabelName;
		}

		/// <summary>
		/// 属性やレコードの状態によって読み取り専用かどうかを取得します。
		/// </summary>
		/// <param name="field">
		/// フィールド項目情報を指定します。
		/// </param>
		/// <returns>
		/// 読み取り専用の場合は true、それ以外は false。
		/// </returns>
		protected bool GetReadOnly(IField field)
		{
			// With no bound record, the item is judged as if the record were new.
			var isNewRecord = this.ViewRootRecord?.IsNewRecord ?? true;
			return field.IsReadOnly(isNewRecord, DbPermissions);
		}

		/// <summary>
		/// 高さに合わせて伸び縮みするかどうかを取得します。
		/// </summary>
		/// <returns>
		/// 高さに合わせて伸び縮みする場合は true、それ以外は false。
		/// </returns>
		public bool IsHeightExpandable()
		{
			return this.CardItemProperty.IsHeightExpandable(this.Field);
		}

		/// <summary>
		/// 編集コントロール以外の幅を取得します。
		/// </summary>
		/// <returns>
		/// ラベルなどを含めた編集コントロール以外の幅を返します。
		/// </returns>
		public virtual Double GetNonEditorActualWidth()
		{
			return CardItem.GetNonEditorActualWidthInternal(this.Element, this.EditorElement);
		}

		/// <summary>
		/// 編集コントロール以外の幅を取得します。
		/// </summary>
		/// <returns>
		/// ラベルなどを含めた編集コントロール以外の幅を返します。
		/// </returns>
		protected static Double GetNonEditorActualWidthInternal(FrameworkElement element, FrameworkElement editorElement)
		{
			// When the outer element is the editor itself, the whole width belongs to the editor,
			// so nothing is left for the label or buttons.
			if (element == editorElement)
			{
				return 0;
			}
			// Subtracts the widths of the parent grid columns the editor spans from the outer
			// element's width. For example, an element 300 wide whose editor spans columns of 120
			// and 80 gives 100 for the label and buttons.
			var columns = CardItem.GetParentColumnDefinitions(editorElement);
			return element.ActualWidth - columns.Sum(d => d.ActualWidth);
		}

		/// <summary>
		/// 配置が完了したときの処理を行います。
		/// </summary>
		public void Rearranged()
		{
			// The MaxWidth binding is created only on the first call; later calls only pass the
			// current parent grid and columns to the existing source.
			if (this._editorMaxWidthSource == null)
			{
				this._editorMaxWidthSource = new EditorMaxWidthSource(this);
				var binding = new Binding("EditorMaxWidth")
				{
					Mode = BindingMode.OneWay,
					Source = this._editorMaxWidthSource,
				};

				// このバインディングはViewModeに関係ないので、
				// 編集状態に関わらず維持したいため、BindingOperationsを使わない
				this.EditorElement.SetBinding(FrameworkElement.MaxWidthProperty, binding);
			}
			// Uses the columns the outer element occupies in its parent grid, so this must run
			// after the element has been placed in that grid.
			var columnDefinitions = GetParentColumnDefinitions(this.Element);
			this._editorMaxWidthSource.SetColumnDefinitions(this.Element.Parent as Grid, columnDefinitions);
		}

		/// <summary>
		/// 親コントロールの列定義を取得します。
		/// </summary>
		private static ColumnDefinition[] GetParentColumnDefinitions(FrameworkElement element)
		{
			if (element.Parent is Grid grid)
			{
				int column;
				// A missing or non-integer attached value falls back to column 0 and span 1,
				// matching the Grid defaults.
				object obj = element.GetValue(Grid.ColumnProperty);
				if (obj is int)
				{
					column = (int)obj;
				}
				else
				{
					column = 0;
				}
				int columnSpan;
				obj = element.GetValue(Grid.ColumnSpanProperty);
				if (obj is int)
				{
					columnSpan = (int)obj;
				}
				else
				{
					columnSpan = 1;
				}
				// Skip and Take tolerate ranges past the end, so a span wider than the remaining
				// columns returns fewer definitions. For example, column 1 with span 2 returns the
				// second and third definitions.
				return grid.ColumnDefinitions.Skip(column).Take(columnSpan).ToArray();
			}

			// Returns null when the element is not a direct child of a Grid.
			return null;
		}

		/// <summary>
		/// 要素の最小の高さを設定します。
		/// </summary>
		/// <param name="locatedRowSpan">
		/// 割り当てられた行の行スパンを指定します。
		/// </param>
		public void SetMinHeight(Int32 locatedRowSpan)
		{
			// The base behaviour ignores the row span and clears any fixed height so the element
			// sizes itself; subclasses override the internal method to use the span.
			this.SetMinHeightInternal(locatedRowSpan);
		}

		/// <summary>
		/// 要素の最小の高さを設定します。
		/// </summary>
		/// <param name="locatedRowSpan">
		/// 割り当てられた行の行スパンを指定します。
		/// </param>
		protected virtual void SetMinHeightInternal(Int32 locatedRowSpan)
		{
			// Heightを未設定にしておく
			this.Element.ClearValue(FrameworkElement.HeightProperty);
		}

		/// <summary>
		/// 要素の高さを設定します。
		/// </summary>
		/// <param name="heightWithMargin">
		/// 高さ＋マージンの値を指定します。
		/// </param>
		public void SetHeight(double heightWithMargin)
		{
			// Gives subclasses a hook before the height is fixed.
			this.PreSetHeightInternal();

			// マージン引いてセット
			var marginHeight = heightWithMargin - this.Element.Margin.Top - this.Element.Margin.Bottom;
			// The argument includes the element's vertical margins. For example, 40 with a top
			// margin of 4 and a bottom margin of 2 sets a height of 34.
			this.Element.Height = marginHeight;
		}

		protected virtual void PreSetHeightInternal()
		{
		}

		/// <summary>
		/// 水平方向の位置合わせを示す値から
		/// Item.HorizontalAlignment プロパティの値に対応する値を取得します。
		/// </summary>
		/// <param name="alignment">
		/// 水平方向の位置合わせを示す値を指定します。
		/// </param>
		/// <returns>
		/// Item.HorizontalAlignment プロパティに対応する値を返します。
		/// </returns>
		private static HorizontalAlignment GetHorizontalAlignment(ItemHorizontalAlignment alignment)
		{
			// Only Left, Center and Right are mapped; any other value throws, and that exception
			// would surface from UpdateControl.
			switch (alignment)
			{
				case ItemHorizontalAlignment.Left:
					return HorizontalAlignment.Left;
				case ItemHorizontalAlignment.Center:
					return HorizontalAlignment.Center;
				case ItemHorizontalAlignment.Right:
					return HorizontalAlignment.Right;
				default:
					throw new ArgumentOutOfRangeException(nameof(alignment), alignment, null);
			}
		}

		/// <summary>
		/// 編集コントロールの幅を取得します。
		/// </summary>
		public double GetEditorElementSettingWidth()
		{
			// Returns NaN when no explicit width is set, since NaN is the unset value of Width;
			// this is what GetContent stores.
			return this.EditorElement.Width;
		}

		/// <summary>
		/// 編集コントロールの幅を設定します。
		/// </summary>
		/// <param name="width">
		/// 編集コントロールに設定する幅を指定します。
		/// </param>
		/// <remarks>
		/// 編集コントロールの幅を常に自動設定にしておくと自動設定の最大値までしか編集コントロールが広がらず、
		/// 逆に自動設定を解除すると単体の項目では幅が狭くなってしまうため、
		/// 幅を設定した場合は単体の項目でも幅を広げてオーバーした部分は収まっているように見えるようにしています。
		/// </remarks>
		public void SetEditorElementSettingWidth(Double width)
		{
			// NaN restores automatic sizing by clearing both the explicit width and the outer
			// element's alignment.
			if (Double.IsNaN(width))
			{
				this.Element.ClearValue(FrameworkElement.HorizontalAlignmentProperty);
				this.EditorElement.ClearValue(FrameworkElement.WidthProperty);
			}
			else
			{
				// A fixed width left-aligns the outer element and passes the width through
				// AdjustEditorWidth before applying it.
				this.Element.HorizontalAlignment = HorizontalAlignment.Left;
				this.EditorElement.Width = CardItemProperty.AdjustEditorWidth(width);
			}
		}

		public void UpdateControl()
		{
			// The focus handler is attached on the first call only; later calls return at once
			// from InitializeElements.
			this.InitializeElements();
			this._nameTextBlock.HorizontalAlignment = GetHorizontalAlignment(this.GetLabelHorizontalAlignment());
			// The saved width from content is applied on the first update only and then dropped,
			// so later updates do not reapply it over a width set since.
			if (this._initialEditorWidth != null)
			{
				this.SetEditorElementSettingWidth((Double)this._initialEditorWidth);
				this._initialEditorWidth = null;
			}
			// Read-only state is recomputed because the bound record, and with it the new-record
			// status, may have changed since construction. A read-only editor is removed from the
			// tab order and its auto-input button is hidden.
			this.IsReadOnly = this.GetReadOnly(this.Field);
			this.EditorElement.IsTabStop = !this.IsReadOnly;
			if (this._calculationAutoInputButton != null)
			{
				this._calculationAutoInputButton.Visibility = this.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
			}
			// Subclass-specific updates run last, after the shared state above is current.
			this.UpdateControlInternal();
		}

		/// <summary>
		/// 要素の初期化を行います。
		/// </summary>
		private void InitializeElements()
		{
			if (this._isInitialized)
			{
				return;
			}
			this._isInitialized = true;
			// While keyboard focus is inside the editor, this item is reported to the layouter as
			// the active item; when focus leaves, the active item is cleared.
			this.EditorElement.IsKeyboardFocusWithinChanged += (sender, args) =>
			{
				if (ReferenceEquals(args.Property, UIElement.IsKeyboardFocusWithinProperty))
				{
					this.CardItemManager.Layouter.SetActiveItem(true.Equals(args.NewValue) ? this : null);
				}
			};
		}

		/// <summary>
		/// コントロールを更新する処理を行います。
		/// </summary>
		protected virtual void UpdateControlInternal()
		{
		}

		/// <summary>
		/// 指定レコードにアイテムをバインドします。
		/// </summary>
		/// <param name="viewRootRecord">
		/// ビューのルートレコードの情報を指定します。
		/// </param>
		/// <param name="index">
		/// セルのインデックス値を指定します。
		/// </param>
		public void Bind(ViewRootRecord viewRootRecord, int index)
		{
			var element = this.Element;

			// The record and cell index are stored before BindInternal so that the subclass
			// binding and GetBinding can read them.
			this.ViewRootRecord = viewRootRecord;
			this.CellIndex = index;

			// イベント二重登録対策でアイテムをコントロールにバインドする際に処理を解除
			element.LostFocus -= this.ElementLostFocus;

			// The LostFocus handler is detached during BindInternal and attached again afterwards.
			// Removing a handler that is not attached does nothing, so repeated Bind calls still
			// leave exactly one subscription.
			this.BindInternal();

			// コントロールにアイテムをバインドしたタイミングでフォーカスイベントを登録
			element.LostFocus += this.ElementLostFocus;
		}

		/// <summary>
		/// フォーカスロスト時の処理を行います。
		/// </summary>
		/// <param name="sender">イベント発生元のオブジェクトを指定します。</param>
		/// <param name="e">RoutedEventArgsを指定します。</param>
		private void ElementLostFocus(Object sender, RoutedEventArgs e)
		{
			// Nothing is written when there is no record, the record is not writable, or the item
			// is read-only.
			if (this.ViewRootRecord == null ||
				!this.ViewRootRecord.CanWrite ||
				this.IsReadOnly)
			{
				return;
			}
			try
			{
				// AcceptChanges runs inside the focus block, the same block ThrowException uses to
				// restore focus when a value is rejected.
				using (this._focusBlock.Guard())
				{
					this.AcceptChanges();
				}
			}
			catch (InvalidValueException)
			{
				// レコードが無いなどで正しくない値を書き込んだ場合にスローされる
			}
		}

		/// <summary>
		/// CellName のバインディングを生成して返します。
		/// </summary>
		protected Binding GetBinding()
		{
			// The path is the record's cell name for this item's index, so Bind must have run
			// first. Unlike the named-property overload below, it does not enable
			// INotifyDataErrorInfo validation.
			return new Binding(ViewRootRecord.GetCellName(this.CellIndex))
			{
				Mode = BindingMode.TwoWay
			};
		}

		/// <summary>
		/// <paramref name="propertyName" /> のバインディングを生成して返します。
		/// </summary>
		protected Binding GetBinding(string propertyName)
		{
			return new Binding(propertyName)
			{
				Mode = BindingMode.TwoWay,
				ValidatesOnNotifyDataErrors = true
			};
		}

		/// <summary>
		/// 編集コントロールの変更イベントを処理しないブロックを取得します。
		/// </summary>
		/// <returns>
		/// 編集コントロールの変更イベントを処理しないブロックを返します。
		/// </returns>
		protected IDisposable SuppressCellChanged()
		{
			// Disposing the returned object ends the suppression; while it is held, the block that
			// non-forced InvokeCellChanged calls go through is occupied.
			return this._cellChangedBlock.Guard();
		}

		/// <summary>
		/// コントロールにイベントを登録します。
		/// </summary>
		/// <param name="args">
		/// カード項目に関連づいたデータ入力値を処理するための情報を指定します。
		/// </param>
		/// <param name="forced">
		/// 強制的に処理を行うかどうかを指定します。
		/// </param>
		/// <param name="action">
		/// 実際にレコード情報を更新する処理を指定します。
		/// </param>
		protected void InvokeCellChanged(RoutedEventArgs args, bool forced = false, Action action = null)
		{
			// Read-only items never raise CellChanged or run the update action.
			if (this.IsReadOnly)
			{
				return;
			}

			// The forced path takes the guard itself and calls the work directly, while the normal
			// path hands the work to the block's Run.
			if (forced)
			{
				using (this._cellChangedBlock.Guard())
				{
					this.InvokeCellChangedInternal(args, action);
				}
			}
			else
			{
				_cellChangedBlock.Run(() =>
				{
					this.InvokeCellChangedInternal(args, action);
				});
			}
		}

		/// <summary>
		/// イベントの実処理を行います。
		/// </summary>
		/// <param name="args">
		/// カード項目に関連づいたデータ入力値を処理するための情報を指定します。
		/// </param>
		/// <param name="action">
		/// 実際にレコード情報を更新する処理を指定します。
		/// </param>
		private void InvokeCellChangedInternal(RoutedEventArgs args, Action action)
		{
			// Listeners hear of the change first, then the record update action runs, and finally
			// auto-input is switched off. As a result, any manual edit of a calculated field stops
			// it from being recalculated automatically.
			CellChanged?.Invoke(this, args);
			action?.Invoke();

			this.SetCalculationAutoInputModeOff();
		}

		/// <summary>
		/// バインディングソースを更新します。
		/// </summary>
		/// <param name="property">
		/// プロパティを指定します。
		/// </param>
		protected void UpdateSource(DependencyProperty property)
		{
			if (IsReadOnly)
			{
				return;
			}
			// A property without a binding is skipped, and read-only items never push values back
			// to the source.
			this.EditorElement.GetBindingExpression(property)?.UpdateSource();
		}

		/// <summary>
		/// バインディングターゲットを更新します。
		/// </summary>
		/// <param name="property">
		/// プロパティを指定します。
		/// </param>
		protected void UpdateTarget(DependencyProperty property)
		{
			// Unlike UpdateSource, this also runs for read-only items, so their displayed values
			// still refresh.
			this.EditorElement.GetBindingExpression(property)?.UpdateTarget();
		}

		/// <summary>
		/// 変更を受け付ける処理を行います。
		/// </summary>
		public void AcceptChanges()
		{
			// Uses the same conditions as ElementLostFocus; they are checked again because
			// AcceptChanges is public and can be called directly.
			if (this.ViewRootRecord == null ||
				!this.ViewRootRecord.CanWrite ||
				this.IsReadOnly)
			{
				return;
			}
			this.AcceptChangesInternal();
		}

		/// <summary>
		/// 変更を破棄する処理を行います。
		/// </summary>
		/// <param name="forced">
		/// 強制的に変更を破棄するかどうかを指定。
		/// trueの場合は、常に変更を破棄する。
		/// falseの場合は、変更を破棄できるかどうか判断し、変更を破棄できない場合は変更を破棄しない。
		/// </param>
		public void DiscardChanges(bool forced)
		{
			// There is nothing to discard before Bind. Without forced, an item whose record is
			// being edited and that still has focus keeps its pending input.
			if (this.ViewRootRecord == null)
			{
				return;
			}
			// 変更が破棄できるか判断
			if (!forced && ViewRootRecord.IsEditing && FocusWithinManager.CheckFocusWithinHelper(this.Element))
			{
				// 編集状態で、まだフォーカスが外れていない場合は何もしない
				return;
			}
			// After the editor is reset from the record, the toggle button is brought in line with
			// the record's auto-input flag.
			this.DiscardChangesInternal();

			this.UpdateCalculationAutoInputButton();
		}

		/// <summary>
		/// レコードにセル値を設定します。
		/// </summary>
		/// <param name="value">
		/// 設定するセル値を指定します。
		/// </param>
		protected void SetValue(Object value)
		{
			if (IsReadOnly)
			{
				return;
			}

			// Writes through the record indexer at the bound cell, and read-only items leave the
			// record untouched; GetValue below reads regardless of read-only state.
			this.ViewRootRecord[this.CellIndex] = value;
		}

		/// <summary>
		/// レコードからセル値を取得します。
		/// </summary>
		/// <returns>
		/// レコードからセル値を返します。
		/// </returns>
		protected Object GetValue()
		{
			return this.ViewRootRecord[this.CellIndex];
		}

		/// <summary>
		/// 項目が参照記録かどうかを判断し、現在の記録の所属テーブルに応じて、
		/// カードを開くコマンドが使用可能かどうかを取得します。
		/// </summary>
		/// <returns>
		/// カードを開くコマンドが使用可能な場合、true を返します。
		/// </returns>
		private Boolean CanOpenCardForReferenceRecord()
		{
			// Only fields with a reference record accessor qualify, and only when the current
			// permissions allow the referenced table to be shown as a card.
			var accessor = Field.GetReferenceRecordAccessor();
			if (accessor == null)
			{
				return false;
			}

			return this.DbPermissions.IsTableVisible(accessor.TableId, DataStructure.Permissions.RecordDisplayFormat.Card);
		}

		/// <summary>
		/// カード番号項目が参照の場合、そのカードを開きます。
		/// </summary>
		private void OpenCardForReferenceRecord()
		{
			this.CardItemManager.OpenCardForReferenceRecord(this.Field);
		}

		/// <summary>
		/// ボタンを作成して返します。
		/// </summary>
		protected ButtonTool CreateButton(string styleName, string toolTip, Action action, int? gridColumn = null)
		{
			var button = new ButtonTool
			{
				ToolTip = toolTip,
				VerticalAlignment = VerticalAlignment.Center
			};
			// The icon comes from a named style looked up through UiGlobal. The grid column is set
			// only when given; otherwise the button stays in column 0.
			ContentBehavior.SetIconStyle(button, UiGlobal.FindStyle(styleName));
			if (gridColumn != null)
			{
				button.SetValue(Grid.ColumnProperty, gridColumn.Value);
			}
			button.Click += (a, b) => action();
			return button;
		}

		/// <summary>
		/// トグルボタンを作成して返します。
		/// </summary>
		protected ToggleButtonTool CreateToggleButton(string styleName, string toolTip, Action<bool> action, int? gridColumn = null)
		{
			var button = new ToggleButtonTool
			{
				ToolTip = toolTip,
				VerticalAlignment = VerticalAlignment.Center,
			};
			ContentBehavior.SetIconStyle(button, UiGlobal.FindStyle(styleName));
			if (gridColumn != null)
			{
				button.SetValue(Grid.ColumnProperty, gridColumn.Value);
			}
			// Passes the state after the click to the action and treats an indeterminate state as
			// off.
			button.Click += (a, b) => action(button.IsChecked ?? false);
			return button;
		}

		/// <summary>
		/// ボタンを含むグリッドを作成して返します。
		/// </summary>
		protected static Grid CreateButtonGrid(Control editorElement, IList<ButtonBase> buttonList)
		{
			// The grid takes over the editor's vertical alignment, and the editor is centred
			// inside it. Column 0 keeps the default star width for the editor, and each button
			// adds an Auto column. The buttons must already carry their column numbers; the Add
			// methods set these as list count plus one, so the first button lands in column 1 and
			// the second in column 2.
			var grid = new Grid
			{
				VerticalAlignment = editorElement.VerticalAlignment
			};
			editorElement.VerticalAlignment = VerticalAlignment.Center;
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.Children.Add(editorElement);
			foreach (var button in buttonList)
			{
				// Buttons are skipped by Tab, so keyboard navigation moves from editor to editor.
				button.IsTabStop = false;
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = GridLength.Auto
				});
				grid.Children.Add(button);
			}
			return grid;
		}

		/// <summary>
		/// 項目が参照記録かどうかを判断し、カードを開くボタンの追加が必要な場合はボタンリストに追加します。
		/// </summary>
		/// <param name="buttonList">
		/// ボタン一覧を指定します。
		/// </param>
		protected void AddCardEditButtonIfNeed(List<ButtonBase> buttonList)
		{
			var cardEditButton = this.GetCardEditButtonForReferenceRecord(buttonList.Count + 1);
			if (cardEditButton != null)
			{
				buttonList.Add(cardEditButton);
			}
		}

		/// <summary>
		/// 項目が参照記録かどうかを判断し、現在の記録の所属テーブルに応じて、
		/// 条件が一致した場合はカードを開くボタンを取得して返します。
		/// </summary>
		protected ButtonTool GetCardEditButtonForReferenceRecord(int? gridColumn = null)
		{
			if (!this.CanOpenCardForReferenceRecord())
			{
				return null;
			}
			return this.CreateButton(
				"PenIconStyle" // 書式ボタンと画像が被って見づらく使いづらかったのでペンアイコンを流用
				, "カードで編集", this.OpenCardForReferenceRecord,
				gridColumn
			);
		}

		/// <summary>
		/// フィールドの書式が計算自動入力の場合に、フィールド項目に対する計算自動入力ボタンコントロールをセットします。
		/// </summary>
		/// <param name="buttonList">
		/// ボタンリストを指定します。計算自動入力ボタンコントロールがセットされます。
		/// </param>
		protected void AddCalculationAutoInputButtonIfNeed(List<ButtonBase> buttonList)
		{
			// The button is created only for calculated auto-input fields. It is kept in a field
			// so that UpdateControl and UpdateCalculationAutoInputButton can adjust it later.
			if (Field.IsCalculationAutoInput())
			{
				_calculationAutoInputButton = CreateToggleButton(
					"UpdateIconStyle",
					"計算で自動入力",
					CalculationAutoInputButtonClicked,
					buttonList.Count + 1
				);
				buttonList.Add(_calculationAutoInputButton);
			}
		}

		/// <summary>
		/// 計算自動入力ボタンがクリックされたときの処理を行います。
		/// </summary>
		/// <param name="isOn">
		/// trueの場合は計算自動入力をオンにするという意図でクリックされた。
		/// falseの場合はオフに。
		/// </param>
		private void CalculationAutoInputButtonClicked(bool isOn)
		{
			// CellChanged is suppressed for the whole handler, so writing the computed value is
			// not treated as a user edit. The mode is stored only after the calculation, because
			// the forced InvokeCellChanged inside InputCalculationValue switches it off.
			using (this.SuppressCellChanged())
			{
				// 計算自動入力をオンにする場合、
				// 先に計算自動入力に必要なデータがすべて入力されているか調べる
				if (isOn)
				{
					try
					{
						// Turning auto-input on first computes and writes the value with errors
						// thrown, so a failed calculation leaves the mode off and shows the error
						// text to the user.
						this.InputCalculationValue(true);
					}
					catch (CalculationRuntimeException e)
					{
						isOn = false;
						this.UiGlobal.BeginShowMessage($"自動入力に失敗しました。\n{e.UserMsg}");
					}
				}

				// 計算自動入力フラグを更新
				this.ViewRootRecord.SetCalculationAutoInputMode(this.Field.Id, isOn);
				// ボタンの押下状態を更新する
				this.UpdateCalculationAutoInputButton();
			}
		}

		/// <summary>
		/// 計算自動入力項目の値を計算してレコードに入力します。
		/// </summary>
		/// <param name="throwable">
		/// 計算自動入力の計算でエラーになった際に
		/// exceptionをスローするかどうかを指定します。
		/// </param>
		private void InputCalculationValue(bool throwable)
		{
			// Raised with null arguments and forced, which also switches auto-input off; the
			// button handler turns it back on afterwards.
			this.InvokeCellChanged(null, forced: true);

			if (this.ViewRootRecord.CanWrite)
			{
				var isInputted = false;
				// The value is recalculated and written under the database access lock, and only
				// if the field is still a calculated auto-input field.
				using (Db.BeginAccessLock())
				{
					if (Field.IsCalculationAutoInput())
					{
						// 再計算して値を取得
						var record = this.ViewRootRecord.Record;
						var value = Field.CalculateAutoInputCellValue(record, throwable);

						this.ViewRootRecord.InputCell(Field, value);
						isInputted = true;
					}
				}
				// The editor is refreshed from the record after the lock is released, and only
				// when a value was written.
				if (isInputted)
				{
					this.DiscardChangesInternal();
				}
			}
		}

		/// <summary>
		/// 計算自動入力をオフにします。
		/// </summary>
		private void SetCalculationAutoInputModeOff()
		{
			// Fields without calculated auto-input have no mode to clear, so this does nothing for
			// them.
			if (Field.IsCalculationAutoInput())
			{
				ViewRootRecord.SetCalculationAutoInputMode(Field.Id, false);
				UpdateCalculationAutoInputButton();
			}
		}

		/// <summary>
		/// 計算自動入力ボタンの、UIでの状態表現を更新します。
		/// </summary>
		private void UpdateCalculationAutoInputButton()
		{
			if (this._calculationAutoInputButton != null)
			{
				// The pressed state mirrors the record's flag rather than the last click.
				this._calculationAutoInputButton.IsChecked = this.ViewRootRecord.IsCalculationAutoInputOn(this.Field);
			}
		}

		/// <summary>
		/// 紐付けテーブル項目に紐づけテーブルが存在するか取得します。
		/// </summary>
		/// <returns>
		/// 紐付けテーブル項目に紐づけテーブルが存在する場合、true を返します。
		/// </returns>
		protected bool CheckLinkTable()
		{
			return FunctionButtonPopup.CheckLinkTable(this.UiGlobal, this.Field);
		}

		/// <summary>
		/// 指定した紐づける値でカードを開きます。
		/// </summary>
		/// <param name="linkRecordId">
		/// 紐づける値を指定します。
		/// </param>
		protected void OpenLinkRecordForCalculation(RecordId linkRecordId)
		{
			ITable linkTable;
			// A non-empty id opens the card while the lock is still held. An empty id opens
			// nothing, and the message about the missing linked record is shown after the lock is
			// released.
			using (this.Db.BeginAccessLock())
			{
				linkTable = this.Field.GetLinkTable();
				if (!linkRecordId.IsEmpty)
				{
					this.CardOpener.CardOpen(linkTable, linkRecordId, null, null);
					return;
				}
			}
			// リンク先レコードが存在しない場合
			FunctionButtonPopup.ShowMessageNoLinkRecord(this.UiGlobal, linkTable);
		}

		/// <summary>
		/// 例外をスローします。
		/// </summary>
		/// <param name="element">
		/// フォーカスを当てる編集コントロールを指定します。
		/// </param>
		protected void ThrowException(IInputElement element)
		{
			// 例外をスローするとフォーカスが外れるため元に戻しておく
			this._focusBlock.Run(() =>
			{
				// Focus is put back on the editor through the focus block before throwing, because
				// the exception moves focus away. When the caller is the lost-focus handler, it
				// catches this exception.
				Keyboard.Focus(element);
			});
			throw new InvalidValueException(this.ViewRootRecord, this.CellIndex);
		}

		/// <summary>
		/// アイテムの情報を出力します。
		/// </summary>
		public virtual string GetDumpInfo()
		{
			return "";
		}

		/// <summary>
		/// アイテムのコンテンツを取得します。
		/// </summary>
		public CardItemContent GetContent()
		{
			// EditorWidth stores NaN when the editor has no explicit width, and on reload
			// UpdateControl turns this back into automatic sizing.
			return new CardItemContent
			{
				Type = CardItemType.Field,
				FieldCardItem = new FieldCardItemContent
				{
					Field = this.Field.Id.Value,
					Property = this.CardItemProperty.GetContent(),
					EditorWidth = this.GetEditorElementSettingWidth()
				}
			};
		}

		// 実装を単純にするためFieldのIdと一緒にしている
		public int GetLayoutItemIndex()
		{
			return this.Field.Id.Value;
		}

		/// <summary>
		/// レイアウトのコンテンツを取得します。
		/// </summary>
		public virtual CardItemLayoutContent GetLayoutContent()
		{
			// The base item has no layout content, and SetLayoutContent likewise does nothing
			// unless overridden.
			return null;
		}

		/// <summary>
		/// レイアウトのコンテンツを設定します。
		/// </summary>
		public virtual void SetLayoutContent(CardItemLayoutContent content)
		{
		}

		public virtual ItemInfo GetEditorInfo(DragEventArgs args)
		{
			var element = this.EditorElement;
			var pt = args.GetPosition(element);
			// Hit test against the editor's bounds with the far edges excluded. For example, in an
			// editor 100 by 20, the point (99, 19) hits and (100, 0) does not.
			if (pt.X >= 0 && pt.Y >= 0 && pt.X < element.ActualWidth && pt.Y < element.ActualHeight)
			{
				return new ItemInfo(this, element);
			}

			return null;
		}

		public virtual void Activate()
		{
			Keyboard.Focus(EditorElement);
		}

		public virtual void SetDataAndActive(object data, FrameworkElement editor)
		{
			// Data is accepted only when it is aimed at this item's own editor.
			if (!object.Equals(this.EditorElement, editor))
			{
				return;
			}

			// Writes to the record directly, then a forced discard reloads the editor from the
			// record even while it has focus, and only then focuses it.
			this.ViewRootRecord.InputCell(this.Field, data);
			this.DiscardChanges(true);
			editor.Focus();
		}

		public virtual void SetZoom(Int32 zoom)
		{
		}

		public virtual LineInfo GetLineInfo()
		{
			// Items that report line metrics must override this.
			throw new NotSupportedException(GetType().Name + ".GetLineInfo()");
		}

		public class LineInfo
		{
			public double LineHeight { get; set; }
			public double Padding { get; set; }
		}

		public class ItemInfo
		{
			public CardItem CardItem { get; }
			public FrameworkElement Element { get; }

			/// <summary>
			/// Optional region within the element; the constructor leaves it null.
			/// </summary>
			public Rect? SubRect { get; set; }

			public ItemInfo(CardItem cardItem, FrameworkElement element)
			{
				this.CardItem = cardItem;
				this.Element = element;
			}
		}
	}
}
