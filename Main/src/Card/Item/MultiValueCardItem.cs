/*
 * Presents an array-valued field as a card item by wrapping a MultiValueEditor, whose inner
 * XamDataGrid is the actual editing control. The constructor builds the editor, adds a column of
 * calculation or edit buttons to its right when any apply, and forwards the editor's cell-change
 * and error events. Values flow both ways: DiscardChangesInternal loads the field's current array
 * into the editor, and AcceptChangesInternal validates the editor and writes its array back
 * through SetValue, each inside a SuppressCellChanged scope. The height is computed from the
 * editor's row metrics, which are fetched and cached the first time a minimum height is set.
 */
using System.Collections.Generic;
using Infragistics.Windows.DataPresenter;
using Main.Card.Item.Layouter;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UserControls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Main.Card.Item
{
    internal class MultiValueCardItem : CardItem
    {
        private readonly MultiValueEditor _multiEditor;

        /// <summary>
        /// Row metrics cached by SetMinHeightInternal on its first call; null until then.
        /// </summary>
        private MultiValueEditor.Dimension _rowHeight;

        public override FrameworkElement Element { get; }

        public override Control EditorElement { get; }

        public MultiValueCardItem(UiGlobal uiGlobal, CardItemManager cardItemManager,
            DataStructure.IField field, FieldCardItemContent content)
            : base(cardItemManager, field, content)
        {
            // Top alignment keeps the editor at the height SetMinHeightInternal assigns instead of
            // stretching; CreateGrid copies this alignment to the wrapper grid.
            _multiEditor = new MultiValueEditor(uiGlobal, true)
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            SetupDataGrid(_multiEditor.GetDataGrid());

            var buttonList = new List<ButtonBase>();
            AddCalculationAutoInputButtonIfNeed(buttonList);
            AddCardEditButtonIfNeed(buttonList);

            // Without buttons the editor itself is the element, so no wrapper grid is created.
            if (buttonList.Count > 0)
                Element = CreateGrid(_multiEditor, buttonList);
            else
                Element = _multiEditor;

            // EditorElement is the inner data grid, not Element, which may be the button wrapper
            // grid.
            EditorElement = _multiEditor.GetDataGrid();

            _multiEditor.CellChanged += (sender, args) => { InvokeCellChanged(args); };

            // Editor errors are reported to the user as a message, not thrown.
            _multiEditor.ErrorOccurred += (sender, args) => { UiGlobal.ShowMessage(args.Message); };
        }

        /// <summary>
        /// Builds a two-column grid: column 0 is star-sized and holds the editor, column 1 is
        /// auto-sized and holds the buttons stacked vertically, so the buttons take only their own
        /// width and the editor gets the rest.
        /// </summary>
        private static FrameworkElement CreateGrid(MultiValueEditor multiEditor,
            List<ButtonBase> buttonList)
        {
            var grid = new Grid { VerticalAlignment = multiEditor.VerticalAlignment };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(multiEditor);

            var sp = new StackPanel();
            sp.SetValue(Grid.ColumnProperty, 1);
            foreach (var button in buttonList) sp.Children.Add(button);

            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0, GridUnitType.Auto)
            });
            grid.Children.Add(sp);

            return grid;
        }

        private static void SetupDataGrid(XamDataGrid dataGrid)
        {
            DataGridUtility.SetInactiveWhenLostFocus(dataGrid, null);

            // Uses the TextBoxBorderBrush resource when it resolves to a Brush, and falls back to
            // silver when it is missing or of another type.
            var brush = dataGrid.TryFindResource("TextBoxBorderBrush") as Brush;

            dataGrid.BorderThickness = new Thickness(1);
            dataGrid.BorderBrush = brush ?? Brushes.Silver;
        }

        public override double GetNonEditorActualWidth()
        {
            return GetNonEditorActualWidthInternal(Element, _multiEditor);
        }

        /// <summary>
        /// Height is line count times row length plus twice the offset; for example, no
        /// EditorLineCount, a row span of 3, a Length of 20 and an Offset of 2 give 3 × 20 + 4 =
        /// 64. Throws a LayoutException if the editor cannot report its row metrics yet.
        /// </summary>
        protected override void SetMinHeightInternal(int locatedRowSpan)
        {
            if (_rowHeight == null)
            {
                _rowHeight = _multiEditor.GetRowHeight();
                if (_rowHeight == null) throw new LayoutException("複数値エディタの高さ不明");
            }

            // An explicit EditorLineCount overrides the row span assigned by the layout.
            var lineCount = CardItemProperty.EditorLineCount ?? locatedRowSpan;

            _multiEditor.Height = lineCount * _rowHeight.Length + _rowHeight.Offset * 2;
        }

        /// <summary>
        /// No binding is set up; the editor is filled by DiscardChangesInternal instead.
        /// </summary>
        protected override void BindInternal() { }

        protected override void AcceptChangesInternal()
        {
            using (SuppressCellChanged())
            {
                // Validation errors abort before SetValue, so an editor in an error state never
                // overwrites the stored value.
                if (_multiEditor.HasError())
                    ThrowException(_multiEditor);

                var v = _multiEditor.GetDataArray();
                SetValue(v);
            }
        }

        protected override void DiscardChangesInternal()
        {
            using (SuppressCellChanged())
            {
                // A missing ViewRootRecord is treated as a new record, and a stored value that is
                // not an Array is passed on as null.
                var isNewRecord = ViewRootRecord?.IsNewRecord ?? true;
                var value = GetValue() as System.Array;
                _multiEditor.UpdateDataSource(value, ValueListItemsManager, Field, isNewRecord);
            }
        }

        public override ItemInfo GetEditorInfo(DragEventArgs args)
        {
            // Returns item info only when the drag is over an editor cell; anywhere else it
            // returns null.
            var cell = _multiEditor.FindEditorCell(args);
            if (cell != null) return new ItemInfo(this, cell);

            return null;
        }

        public override void Activate()
        {
            base.Activate();

            // Queued at Loaded priority so the first cell is activated only after the dispatcher
            // has processed higher-priority work that is already pending.
            EditorElement.Dispatcher.BeginInvoke(() =>
            {
                _multiEditor.ActiveFirstCell();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public override void SetDataAndActive(object data, FrameworkElement editor)
        {
            // Only a CellValuePresenter can receive data; any other editor is ignored.
            if (editor is not CellValuePresenter p) return;

            _multiEditor.SetDataAndActive(data, p);
        }

        public override void SetZoom(int zoom)
        {
            _multiEditor.SetZoom(zoom);
        }

        /// <summary>
        /// Reads the row metrics fresh rather than from the cache; Padding is twice Offset,
        /// matching the formula in SetMinHeightInternal.
        /// </summary>
        public override LineInfo GetLineInfo()
        {
            var rowHeight = _multiEditor.GetRowHeight();
            if (rowHeight == null) throw new LayoutException("複数値エディタの高さ不明");

            return new LineInfo
            {
                LineHeight = rowHeight.Length,
                Padding = rowHeight.Offset * 2
            };
        }
    }
}
