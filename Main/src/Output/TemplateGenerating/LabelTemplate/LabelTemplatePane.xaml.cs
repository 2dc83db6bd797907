/*
 * Lets the user design a label template on an Aspose grid and, on confirmation, generates a
 * workbook and mapping data from it. Initialize stores the UI context and table and seeds
 * defaults. The Loaded handler restores the last paper, refreshes the controls and attaches every
 * event handler. The state shared by all handlers is the column and row size headers, the item
 * matrix keyed column-first, the chosen paper and the error collector. Each edit writes into that
 * state and then resizes or rewrites the grid, and Done validates everything again before
 * generating.
 */
using Aspose.Cells;
using Aspose.Cells.GridDesktop;
using Aspose.Cells.GridDesktop.Data;
using DataStructure;
using Infragistics.Controls.Editors;
using Main.Data;
using Main.Output.CustomItem;
using Main.Output.Mapping;
using Main.Output.TemplateGenerating.ExcelConsole;
using Main.Output.Zoom;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;
using UtilitiesLib.Collections;
using CellRange = Aspose.Cells.GridDesktop.CellRange;
using Style = Aspose.Cells.GridDesktop.Style;
using Worksheet = Aspose.Cells.GridDesktop.Worksheet;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    /// <summary>
    /// 各種ラベルのテンプレート生成変更画面
    /// </summary>
    public partial class LabelTemplatePane : IGeneratingContentPane
    {
        /// <summary>
        /// Applied to all four label margin inputs by SetupDefaultValues; GetItemMargin later
        /// clamps whatever the user enters to zero or more.
        /// </summary>
        private const double DefaultItemMargin = 2d;

        // 各種データ
        private UiGlobal _uiGlobal;
        /// <summary>
        /// Report table set by Initialize; its schema supplies the default caption field, and its
        /// root band and layer item feed the item editors.
        /// </summary>
        private ITable _table;

        // 項目設定
        private readonly LabelItemHeader _itemColumns = new LabelItemHeader();
        /// <summary>
        /// Row-height settings, one LabelItemSize per row; kept at the same count as the row combo,
        /// the matrix rows and the worksheet rows by UpdateItemCount.
        /// </summary>
        private readonly LabelItemHeader _itemRows = new LabelItemHeader();
        /// <summary>
        /// Item settings keyed column first (DataMatrixKey(column, row), Get(column, row)), while
        /// grid cells are indexed [row, column]; every access in this class swaps the order
        /// accordingly.
        /// </summary>
        private readonly DataMatrix<LabelItemSetting> _itemMatrix = new DataMatrix<LabelItemSetting>();

        // 処理
        private readonly NonReentrantBlock _updateControlsBlock = new NonReentrantBlock();
        /// <summary>
        /// Built over the same header objects the pane edits, so changes made by a header drag show
        /// up directly in _itemColumns and _itemRows.
        /// </summary>
        private readonly LabelItemHeaderController _labelItemHeaderController;
        /// <summary>
        /// Links the grid with the font, size, colour and alignment controls; it also clears cells
        /// when the item count changes.
        /// </summary>
        private readonly CellStyleController _cellStyleController;
        /// <summary>
        /// Collects separate paper, column and row error lists and shows them in ErrorBorder and
        /// ErrorTextBlock; GetError gives the combined text Done checks.
        /// </summary>
        private readonly LabelTemplateError _error;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LabelTemplatePane()
        {
            // Must run first: every control used below, including Desktop, is created here.
            InitializeComponent();

            // The controllers are created after InitializeComponent because they take the named
            // controls as arguments.
            _labelItemHeaderController = new LabelItemHeaderController(_itemColumns, _itemRows);
            _cellStyleController = new CellStyleController(Desktop, FontComboEditor, FontSizeInput, FontColorPicker,
                HorizontalAlignmentComboEditor, VerticalAlignmentComboEditor, AlignmentControlComboEditor);
            _error = new LabelTemplateError(ErrorBorder, ErrorTextBlock);

            // Called with all error lists still empty, so the error area starts out reflecting no
            // errors.
            _error.Update();

            // シートタブを非表示
            Desktop.SheetsBarVisible = false;

            // 編集不可
            Desktop.SetNonEditable();

            // 倍率指定パネルを初期化
            ZoomPane.Setup(Desktop);

            // ヘルプ初期設定
            ItemCountHelpLink.SetHelp("1つのラベルを複数のセルに分割して項目を割り当て出来ます。\nいくつに分割するかを指定して下さい。");
            ItemMarginHelpLink.SetHelp("1つのラベルの内側の余白です。余白を大きくするとその分、\n項目設定のセルが小さくなります。");

            // 列設定初期設定
            ControlUtility.SetupSelectComboEditor(ItemRowsComboEditor);
            ControlUtility.SetupSelectComboEditor(ItemColumnsComboEditor);

            // 列の数の設定
            ItemRowsComboEditor.ItemsSource = GetIntComboEditorItems(start: 1, count: 99);
            ItemColumnsComboEditor.ItemsSource = GetIntComboEditorItems(start: 1, count: 99);

            // 表示情報サイズ設定
            ControlUtility.SetupSelectComboEditor(ItemSizeWidthComboEditor);
            ControlUtility.SetupSelectComboEditor(ItemSizeHeightComboEditor);
            // Both unit combos list the LabelItemSizeUnit enum values; the selected value is read
            // back as LabelItemSizeUnit? in the size handlers.
            ItemSizeWidthComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(LabelItemSizeUnit));
            ItemSizeHeightComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(LabelItemSizeUnit));
        }

        /// <summary>
        /// 生成するタイトル
        /// </summary>
        public string Title => "各種ラベル";

        /// <summary>
        /// 生成したExcel Workbook
        /// </summary>
        public Workbook ResultWorkbook { get; private set; }

        /// <summary>
        /// 生成結果
        /// </summary>
        public MappingData ResultMappingData { get; private set; }

        /// <summary>
        /// Both properties go through _uiGlobal, so they throw until Initialize has stored it.
        /// </summary>
        private IDatabase Db => _uiGlobal.Db;
        private OutputManager OutputManager => _uiGlobal.Container<MainContainer>().OutputManager;
        /// <summary>
        /// Re-read on every use rather than cached.
        /// </summary>
        private Worksheet ActiveWorksheet => Desktop.GetActiveWorksheet();

        /// <summary>
        /// 初期化する
        /// </summary>
        /// <param name="uiGlobal">uiGlobal</param>
        /// <param name="table">帳票テーブル</param>
        public void Initialize(UiGlobal uiGlobal, ITable table)
        {
            // Both fields must be set before SetupDefaultValues, which reads Db and _table.
            _uiGlobal = uiGlobal;
            _table = table;

            SetupDefaultValues();

            // Handler wiring waits for Loaded, so the default values set above raise no change
            // handlers.
            Loaded += WindowLoaded;
        }

        /// <summary>
        /// ウィンドウの初期化が完了した
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        /// <param name="e">データ</param>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Detaching first makes the restore and wiring run once even if the pane is loaded
            // again.
            Loaded -= WindowLoaded;

            // 前回保存した紙情報を設定
            LabelPaperInfo lastLabelPaper = OutputManager.GetSettingContent().LastLabelPaper;
            if (lastLabelPaper != null)
            {
                SetPaperInfo(lastLabelPaper);
            }

            // コントロール状態更新
            UpdateControls();

            // 物理キーボードの[Enter]を無効にする
            PreviewKeyDown += PanePreviewKeyDown;

            // 用紙設定ボタン
            PaperSettingButton.Click += PaperSettingButtonClick;

            // 項目列・行数指定
            ItemRowsComboEditor.SelectionChanged += (_, __) => UpdateItemCount();
            // Both go through the parameterless overload, which does nothing until both combos
            // hold an int item.
            ItemColumnsComboEditor.SelectionChanged += (_, __) => UpdateItemCount();

            // ラベル余白
            ItemMarginLeftInput.ValueChanged += (_, __) => UpdateDesktopColumns(refresh: true);
            ItemMarginTopInput.ValueChanged += (_, __) => UpdateDesktopRows(refresh: true);
            ItemMarginRightInput.ValueChanged += (_, __) => UpdateDesktopColumns(refresh: true);
            ItemMarginBottomInput.ValueChanged += (_, __) => UpdateDesktopRows(refresh: true);

            // セルの結合ボタン
            CellMergeToggleButton.Click += CellMergeToggleButtonClick;

            // セル選択処理
            Desktop.FocusedCellChanged += (_, __) => UpdateControls();
            // Focus and selection changes refresh every control from the current selection.
            Desktop.SelectedCellRangeChanged += (_, __) => UpdateControls();
            Desktop.CellDoubleClick += (_, __) => EditItemContent();
            // Mouse down and up bracket a header drag; see DesktopMouseDown and
            // DesktopMouseUpInternal.
            Desktop.MouseDown += (_, __) => DesktopMouseDown();
            Desktop.MouseUp += (_, __) => DesktopMouseUp();
            ItemContentButton.Click += (_, __) => EditItemContent();

            // セルサイズ
            ItemSizeWidthInput.ValueChanged += (_, __) => SetSelectedColumnValue(item => item.Value = ItemSizeWidthInput.Value as double?);
            ItemSizeWidthComboEditor.SelectionChanged += (_, __) => SetSelectedColumnValue(item => item.Unit = ItemSizeWidthComboEditor.SelectedValue as LabelItemSizeUnit?);
            ItemSizeHeightInput.ValueChanged += (_, __) => SetSelectedRowValue(item => item.Value = ItemSizeHeightInput.Value as double?);
            ItemSizeHeightComboEditor.SelectionChanged += (_, __) => SetSelectedRowValue(item => item.Unit = ItemSizeHeightComboEditor.SelectedValue as LabelItemSizeUnit?);

            // 文字情報
            FontComboEditor.SelectionChanged += (_, __) => SetSelectedCell(cell => CellStyleController.SetFontFamily(cell, FontComboEditor));
            FontSizeInput.ValueChanged += (_, __) => SetSelectedCell(cell => CellStyleController.SetFontSize(cell, FontSizeInput));
            FontColorPicker.SelectedColorChanged += (_, __) => SetSelectedCell(cell => CellStyleController.SetFontColor(cell, FontColorPicker));
            HorizontalAlignmentComboEditor.SelectionChanged += (_, __) => SetSelectedCellStyle(style => CellStyleController.SetHAlignment(style, HorizontalAlignmentComboEditor));
            VerticalAlignmentComboEditor.SelectionChanged += (_, __) => SetSelectedCellStyle(style => CellStyleController.SetVAlignment(style, VerticalAlignmentComboEditor));
            AlignmentControlComboEditor.SelectionChanged += (_, __) => SetSelectedCellStyle(style => CellStyleController.SetAlignmentControl(style, AlignmentControlComboEditor));
        }

        /// <summary>
        /// ウィンドウが作成された
        /// </summary>
        /// <param name="window">window</param>
        public void WindowCreated(TemplateGeneratingWindow window)
        {
            // Fixed initial size of the host window for this pane.
            window.Width = 750;
            window.Height = 500;
        }

        /// <summary>
        /// 表示倍率を取得する
        /// </summary>
        /// <returns>表示倍率</returns>
        private Point GetVisualFactor()
        {
            // Returns the display scale. Its X component converts millimetre widths to pixels in
            // UpdateDesktopColumns and is also passed to the header controller and to the
            // generator.
            return ControlUtility.GetVisualFactor(this, false);
        }

        /// <summary>
        /// 物理キーボードの[Enter]を無効にする
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        /// <param name="e">e</param>
        private static void PanePreviewKeyDown(object sender, KeyEventArgs e)
        {
            // デフォルトのボタン機能を無効にする
            if (e.Key == Key.Return)
            {
                // Return is swallowed only in an editable TextBox; for any other focused element
                // the key keeps its normal behaviour.
                if (Keyboard.FocusedElement is TextBox { IsReadOnly: false })
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// デフォルト値を設定する
        /// </summary>
        private void SetupDefaultValues()
        {
            // 縦横を１個に
            ItemRowsComboEditor.SelectedValue = 1;
            // Handlers are not attached yet, so UpdateItemCount is called explicitly. No paper is
            // set at this point, so the column and row updates stop early after recording the
            // paper error.
            ItemColumnsComboEditor.SelectedValue = 1;
            UpdateItemCount();

            // ラベル余白
            ItemMarginLeftInput.Value = DefaultItemMargin;
            ItemMarginTopInput.Value = DefaultItemMargin;
            ItemMarginRightInput.Value = DefaultItemMargin;
            ItemMarginBottomInput.Value = DefaultItemMargin;

            // 項目設定
            using (Db.BeginAccessLock())
            {
                // When the schema has a caption field, cell (0, 0) gets an item made of that
                // single field. Otherwise the matrix stays empty and every cell shows no text.
                if (_table.Schema.GetCaptionField() is { } captionField)
                {
                    // 見出し
                    CustomItemPartsConcatInfo concatInfo = new()
                    {
                        ItemParts = new CustomItemPart[]
                        {
                            new()
                            {
                                Field = captionField,
                            },
                        },
                    };
                    CustomItemInfo customItemInfo = new(_table.GetRootBand());
                    customItemInfo.SetConcatInfo(concatInfo);

                    _itemMatrix[new DataMatrixKey(0, 0)] = new LabelItemSetting
                    {
                        CustomItemInfo = customItemInfo,
                    };
                }
            }

            // 罫線を更新する
            UpdateDesktopCells();
        }

        /// <summary>
        /// Builds the label padding from the four inputs. Example: Left = -3 gives 0, and an empty
        /// input (null) gives 0.
        /// </summary>
        private Thickness GetItemMargin()
        {
            return new Thickness
            {
                Left = GetZeroOrPlusValue(ItemMarginLeftInput),
                Top = GetZeroOrPlusValue(ItemMarginTopInput),
                Right = GetZeroOrPlusValue(ItemMarginRightInput),
                Bottom = GetZeroOrPlusValue(ItemMarginBottomInput),
            };

            static double GetZeroOrPlusValue(ValueInput input) => Math.Max(0, input.Value as double? ?? 0);
        }

        /// <summary>
        /// 用紙設定ボタン - クリック
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        /// <param name="e">イベント データ</param>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void PaperSettingButtonClick(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current paper, which may be null.
            LabelPaperSettingWindow window = new(_uiGlobal, _paperInfo)
            {
                Owner = ControlUtility.FindWindow(this),
            };

            // A null or false dialog result leaves the paper unchanged.
            if (window.ShowDialog() ?? false)
            {
                SetPaperInfo(window.PaperInfo);
            }
        }

        /// <summary>
        /// 用紙情報を保存する
        /// </summary>
        /// <param name="paperInfo">用紙情報</param>
        private void SetPaperInfo(LabelPaperInfo paperInfo)
        {
            // Accepts null; the description then becomes empty and both updates below stop at the
            // paper check.
            _paperInfo = paperInfo;

            // 説明文を更新する
            PaperInfoTextBox.Text = _paperInfo?.GetDisplayName() ?? "";

            // デスクトップのセルを更新する
            UpdateDesktopColumns();
            // Columns and rows are recalculated without their own refresh so the grid redraws only
            // once.
            UpdateDesktopRows();
            Desktop.Refresh();
        }

        // 用紙情報
        private LabelPaperInfo _paperInfo;

        /// <summary>
        /// 行列数を更新する
        /// </summary>
        private void UpdateItemCount()
        {
            // 選択されている行列数
            if (ItemRowsComboEditor.SelectedItem is not ComboEditorItem<int> itemRows
                || ItemColumnsComboEditor.SelectedItem is not ComboEditorItem<int> itemColumns)
            {
                // Happens while either combo has no int item selected.
                return;
            }

            UpdateItemCount(itemRows.Value, itemColumns.Value);
        }

        /// <summary>
        /// 行列数を更新する
        /// </summary>
        /// <param name="rowCount">行数</param>
        /// <param name="columnCount">列数</param>
        private void UpdateItemCount(int rowCount, int columnCount)
        {
            // 更新前の行列数
            int oldRowsCount = _itemMatrix.Rows;
            int oldColumnsCount = _itemMatrix.Columns;

            // 変更した行列数
            _itemColumns.SetCount(columnCount);
            _itemRows.SetCount(rowCount);
            _itemMatrix.SetSize(columns: columnCount, rows: rowCount);
            Worksheet worksheet = ActiveWorksheet;
            worksheet.RowsCount = rowCount;
            worksheet.ColumnsCount = columnCount;

            // 行列数が減っている場合はセルの罫線、左右上下分割を削除する
            _cellStyleController.InitializeCells(worksheet, oldColumnCount: oldColumnsCount, oldRowCount: oldRowsCount, newColumnCount: columnCount, newRowCount: rowCount);

            // デスクトップのセルを更新する
            UpdateDesktopColumns();
            UpdateDesktopRows();
            Desktop.Refresh();
        }

        /// <summary>
        /// デスクトップの列を更新する
        /// </summary>
        /// <param name="refresh">すぐに再描画する場合はtrue</param>
        private void UpdateDesktopColumns(bool refresh = false)
        {
            (LabelPaperSetting paperSetting, LabelItemsSetting itemSetting) = GetSettingsAndUpdateError();
            // Without a paper nothing is resized; the paper error has already been recorded.
            if (paperSetting == null) { return; }

            // 印刷時ラベル列サイズを設定
            IList<string> columnsError = _error.ColumnsError;
            // Cleared before GetRealMmColumns refills it, so the list reflects only the current
            // calculation.
            columnsError.Clear();
            Point factor = GetVisualFactor();
            // Gets the real millimetre width for each column from paper, padding and column
            // settings, adding any problems to columnsError.
            IList<double> realMmColumns = LabelTemplateGenerator.GetRealMmColumns(paperSetting, itemSetting, factor.X, columnsError);
            var cells = ActiveWorksheet.Cells;
            // Loops over the generator's result rather than _itemColumns.Count.
            for (int i = 0; i < realMmColumns.Count; i++)
            {
                // 列幅から 列[i]のピクセル数を取得する
                int cellWidthPix = CellColumnWidthSetter.GetWidthPix(realMmColumns[i], factor.X);
                // The width is applied in pixels, which is why the visual factor is needed here
                // but not for rows.
                cells.SetColumnWidthPixel(i, cellWidthPix);
            }
            // Publishes the refreshed column errors.
            _error.Update();

            if (refresh)
            {
                Desktop.Refresh();
            }
        }

        /// <summary>
        /// デスクトップの行を更新する
        /// </summary>
        /// <param name="refresh">すぐに再描画する場合はtrue</param>
        private void UpdateDesktopRows(bool refresh = false)
        {
            (LabelPaperSetting paperSetting, LabelItemsSetting itemSetting) = GetSettingsAndUpdateError();
            // Same early return as for columns when no paper is chosen.
            if (paperSetting == null) { return; }

            // 印刷時ラベル行サイズを設定
            IList<string> rowsError = _error.RowsError;
            rowsError.Clear();
            // Unlike the column path, row sizing takes no visual factor.
            IList<double> realMmRows = LabelTemplateGenerator.GetRealMmRows(paperSetting, itemSetting, rowsError);
            var cells = ActiveWorksheet.Cells;
            for (int i = 0; i < realMmRows.Count; i++)
            {
                // 値の単位を行の高さの単位へ変換する
                double heightMm = CellRowHeightSetter.GetHeightUnit(realMmRows[i]);
                // Row heights are set in the unit returned by CellRowHeightSetter.GetHeightUnit,
                // not in pixels.
                cells.SetRowHeight(i, heightMm);
            }

            // Publishes the refreshed row errors.
            _error.Update();

            if (refresh)
            {
                Desktop.Refresh();
            }
        }

        /// <summary>
        /// 設定情報を取得する。エラーがある場合はエラー情報を更新する
        /// </summary>
        /// <returns>設定情報</returns>
        private (LabelPaperSetting paperSetting, LabelItemsSetting itemSetting) GetSettingsAndUpdateError()
        {
            // Cleared on every call so the paper errors always match the current paper and
            // margins.
            IList<string> paperError = _error.PaperError;
            paperError.Clear();

            LabelPaperSetting paperSetting = _paperInfo?.PaperSetting;
            // Item settings are built even without a paper, so callers always receive a non-null
            // itemSetting.
            LabelItemsSetting itemSetting = GetLabelItemsSetting();

            // ラベル用紙情報
            if (paperSetting == null)
            {
                // The padding check runs only when a paper is present.
                paperError.Add("ラベル用紙を指定して下さい。");
            }
            else
            {
                // 設定エラー
                LabelTemplateGenerator.VerifyLabelPadding(itemSetting.LabelPadding, paperError);
            }

            // エラーを更新
            _error.Update();

            // Callers test paperSetting for null before using either value.
            return (paperSetting, itemSetting);
        }

        /// <summary>
        /// ラベル項目の設定情報を取得する
        /// </summary>
        /// <returns>ラベル項目の設定</returns>
        private LabelItemsSetting GetLabelItemsSetting()
        {
            // Assigns the pane's own header and matrix objects, together with a freshly computed
            // padding.
            return new LabelItemsSetting
            {
                ItemMatrix = _itemMatrix,
                Columns = _itemColumns,
                Rows = _itemRows,
                LabelPadding = GetItemMargin(),
            };
        }

        /// <summary>
        /// デスクトップのセルを更新する
        /// </summary>
        private void UpdateDesktopCells()
        {
            // Outer loop over columns (i) and inner loop over rows (j); the matrix is read as (i,
            // j) and the grid as [j, i]. An empty entry writes null.
            var cells = ActiveWorksheet.Cells;
            for (int i = 0; i < _itemColumns.Count; i++)
            {
                for (int j = 0; j < _itemRows.Count; j++)
                {
                    LabelItemSetting itemSetting = _itemMatrix.Get(i, j);
                    cells[j, i].PutValue(itemSetting?.CellText);
                }
            }

            Desktop.Refresh();
        }

        /// <summary>
        /// 処理 - 画面の更新
        /// </summary>
        private void UpdateControls()
        {
            // All control refreshes go through the shared block; see _updateControlsBlock.
            _updateControlsBlock.Run(UpdateControlsInternal);
        }

        /// <summary>
        /// 処理 - 画面の更新
        /// </summary>
        private void UpdateControlsInternal()
        {
            Worksheet worksheet = ActiveWorksheet;
            // The selected ranges are read once and used for every decision below.
            ArrayList selected = worksheet.GetAllSelectedRanges();

            // 結合ボタン
            bool? isSelected = GetSelectedState(selected, worksheet);
            // A null state (nothing or only single cells selected) disables the merge button and
            // unchecks it.
            if (isSelected == null)
            {
                CellMergeToggleButton.IsEnabled = false;
                CellMergeToggleButton.IsChecked = false;
            }
            else
            {
                CellMergeToggleButton.IsEnabled = true;
                CellMergeToggleButton.IsChecked = isSelected.Value;
            }

            // 表示項目
            if (IsMultiCell(selected))
            {
                // セルが結合していない規定以上の範囲が選択された
                ItemContentTextBox.Text = "";
                ItemContentTextBox.IsEnabled = false;
                ItemContentButton.IsEnabled = false;
            }
            else
            {
                // Content is looked up at the focused cell, column first.
                GridCell cell = worksheet.GetFocusedCell();

                LabelItemSetting itemSetting = _itemMatrix.Get(cell.Column, cell.Row);
                ItemContentTextBox.Text = itemSetting?.DisplayFullName ?? "";
                ItemContentTextBox.IsEnabled = true;
                ItemContentButton.IsEnabled = true;
            }

            // 項目の大きさ・表示形式を取得する:
            LabelItemSize[] columnItems = GetColumnHeaderItems(selected);
            LabelItemSize[] rowItems = GetRowHeaderItems(selected);

            // 共通の値であれば、その値を表示
            LabelItemSize commonWidth = GetCommonValueItem(columnItems);
            LabelItemSize commonHeight = GetCommonValueItem(rowItems);

            // A field that differs across the selection arrives as null and shows blank. Writing
            // these values fires the size handlers, which go through the same block.
            ItemSizeWidthInput.Value = commonWidth.Value;
            ItemSizeWidthComboEditor.SelectedValue = commonWidth.Unit;
            ItemSizeHeightInput.Value = commonHeight.Value;
            ItemSizeHeightComboEditor.SelectedValue = commonHeight.Unit;

            // セル情報
            _cellStyleController.UpdateControls(selected, maxColumns: _itemMatrix.Columns, maxRows: _itemMatrix.Rows);
        }

        /// <summary>
        /// 複数選択済みかの状態
        /// </summary>
        /// <param name="selected">選択されたCellRange</param>
        /// <returns>true:複数選択中 false:複数選択していない</returns>
        private bool IsMultiCell(ArrayList selected)
        {
            // 範囲選択が2個以上の場合は複数選択
            if (selected.Count > 1)
            {
                return true;
            }

            if (selected.Count == 1)
            {
                // 1セルだけが選択されている
                if (selected[0] is CellRange range)
                {
                    // Example: a 1x1 range gives Columns * Rows = 1, a single cell; a 2x3 range
                    // gives 6.
                    if (range.Columns * range.Rows == 1)
                    {
                        // 1セルのみの場合は複数選択ではない
                        return false;
                    }

                    // A multi-cell range that lies within a merge is treated as one cell.
                    if (ActiveWorksheet.CellRangeInMerge(range))
                    {
                        // 結合済み
                        return false;
                    }

                    return true;
                }
            }

            // Reached when nothing is selected or the only entry is not a CellRange.
            return false;
        }

        /// <summary>
        /// デスクトップ - マウスドラッグ開始
        /// </summary>
        private void DesktopMouseDown()
        {
            GridCells cells = ActiveWorksheet.Cells;
            // Starts a possible header drag with the current cells; DesktopMouseUpInternal ends
            // it.
            _labelItemHeaderController.Begin(cells);
        }

        /// <summary>
        /// デスクトップ - マウスドラッグ終了
        /// </summary>
        private void DesktopMouseUp()
        {
            // Queued through BeginInvoke, so it runs after the current mouse-up handler returns.
            Desktop.BeginInvoke((Action)DesktopMouseUpInternal);
        }

        /// <summary>
        /// デスクトップ - マウスドラッグ終了
        /// </summary>
        private void DesktopMouseUpInternal()
        {
            GridCells cells = ActiveWorksheet.Cells;
            // When End reports a header change, the controls and sizes are recomputed and the grid
            // is redrawn once.
            if (_labelItemHeaderController.End(cells, visualFactor: GetVisualFactor()))
            {
                UpdateControls();
                UpdateDesktopColumns();
                UpdateDesktopRows();
                Desktop.Refresh();
            }
        }

        /// <summary>
        /// 列ヘッダへ値を設定する
        /// </summary>
        /// <param name="action">操作</param>
        private void SetSelectedColumnValue(Action<LabelItemSize> action)
        {
            // Applies the action to each distinct selected column header, then recomputes widths
            // and redraws.
            _updateControlsBlock.Run(() =>
            {
                // サイズ情報を更新する
                ArrayList selected = ActiveWorksheet.GetAllSelectedRanges();
                foreach (LabelItemSize item in GetColumnHeaderItems(selected))
                {
                    action(item);
                }

                // デスクトップの列を更新する
                UpdateDesktopColumns(refresh: true);
            });
        }

        /// <summary>
        /// 行ヘッダへ値を設定する
        /// </summary>
        /// <param name="action">操作</param>
        private void SetSelectedRowValue(Action<LabelItemSize> action)
        {
            // The row counterpart of SetSelectedColumnValue; it recomputes heights instead of
            // widths.
            _updateControlsBlock.Run(() =>
            {
                // サイズ情報を更新する
                ArrayList selected = ActiveWorksheet.GetAllSelectedRanges();
                foreach (LabelItemSize item in GetRowHeaderItems(selected))
                {
                    action(item);
                }

                // デスクトップの行を更新する
                UpdateDesktopRows(refresh: true);
            });
        }

        /// <summary>
        /// 選択されているセルのスタイルに値を設定する
        /// </summary>
        /// <param name="action">操作</param>
        private void SetSelectedCellStyle(Action<Style> action)
        {
            // セルを更新
            SetSelectedCell(cell =>
            {
                // The style is fetched, changed by the action and written back, so the action
                // alone does not alter the cell.
                var style = cell.GetStyle();
                action(style);
                cell.SetStyle(style);
            });
        }

        /// <summary>
        /// 選択されているセルに値を設定する
        /// （セルのサイズは更新しないので注意）
        /// </summary>
        /// <param name="action">操作</param>
        private void SetSelectedCell(Action<GridCell> action)
        {
            // Visits each selected cell that lies inside the label grid. The redraw after the
            // block runs on every call.
            _updateControlsBlock.Run(() =>
            {
                foreach (CellRange range in ActiveWorksheet.GetAllSelectedRanges())
                {
                    if (range == null) { continue; }

                    var cells = range.Worksheet.Cells;
                    // Example: with 3 matrix columns, a selection over columns 1 to 10 is clamped
                    // to min(10, 2) = 2, so only columns 1 and 2 are visited.
                    int columnEnd = Math.Min(range.EndColumn, _itemMatrix.Columns - 1);
                    int rowEnd = Math.Min(range.EndRow, _itemMatrix.Rows - 1);
                    for (int column = range.StartColumn; column <= columnEnd; column++)
                    {
                        for (int row = range.StartRow; row <= rowEnd; row++)
                        {
                            GridCell cellStyle = cells[row, column];

                            action(cellStyle);
                        }
                    }
                }
            });
            Desktop.Refresh();
        }

        /// <summary>
        /// 選択中の列ヘッダを取得する
        /// </summary>
        /// <param name="selected">選択中の範囲</param>
        /// <returns>列ヘッダ配列</returns>
        private LabelItemSize[] GetColumnHeaderItems(ArrayList selected)
        {
            // 列インデックスを取得
            HashSet<int> indexes = new();

            // Null ranges are skipped; overlapping ranges add the same index once thanks to the
            // HashSet.
            foreach (CellRange range in selected)
            {
                if (range == null) { continue; }

                // Clamped to the header count, so selecting past the last column adds nothing
                // beyond it.
                int end = Math.Min(range.EndColumn, _itemColumns.Count - 1);
                for (int column = range.StartColumn; column <= end; column++)
                {
                    // 範囲選択された列
                    indexes.Add(column);
                }
            }
            // Indexes are returned in ascending order.
            return indexes.OrderBy(i => i).Select(i => _itemColumns[i]).ToArray();
        }

        /// <summary>
        /// 選択中の行ヘッダを取得する
        /// </summary>
        /// <param name="selected">選択中の範囲</param>
        /// <returns>行ヘッダ配列</returns>
        private LabelItemSize[] GetRowHeaderItems(ArrayList selected)
        {
            // 行インデックスを取得
            HashSet<int> indexes = new();

            foreach (CellRange range in selected)
            {
                if (range == null) { continue; }

                // Rows are clamped the same way against _itemRows.Count.
                int end = Math.Min(range.EndRow, _itemRows.Count - 1);
                for (int row = range.StartRow; row <= end; row++)
                {
                    // 範囲選択された行
                    indexes.Add(row);
                }
            }
            return indexes.OrderBy(i => i).Select(i => _itemRows[i]).ToArray();
        }

        /// <summary>
        /// コントロール更新 - ラベル項目へ値を設定する
        /// </summary>
        /// <param name="items">対象となるラベル項目</param>
        /// <returns>共通の値</returns>
        private static LabelItemSize GetCommonValueItem(LabelItemSize[] items)
        {
            // With an empty array both Value and Unit stay null, so the inputs show blank.
            LabelItemSize common = new();
            for (int i = 0; i < items.Length; i++)
            {
                LabelItemSize item = items[i];

                // Example: widths 10, 10 and 12 with the same unit give Value null and keep the
                // Unit. Once a field becomes null it stays null.
                if (i == 0)
                {
                    // 1回目は全アイテムの値を取得
                    common.Value = item.Value;
                    common.Unit = item.Unit;
                }
                else
                {
                    // 2回目以降は比較して値が異なる場合は取得しない
                    if (common.Value != null && !Equals(common.Value, item.Value))
                    {
                        common.Value = null;
                    }
                    if (common.Unit != null && common.Unit != item.Unit)
                    {
                        common.Unit = null;
                    }
                }
            }
            return common;
        }

        /// <summary>
        /// コントロール更新 - セルの結合状態を取得する
        /// </summary>
        /// <param name="selected">選択されたセル範囲</param>
        /// <param name="sheet">シート</param>
        /// <returns>true:結合されている false:結合されていない null：判定不能</returns>
        private static bool? GetSelectedState(ArrayList selected, Worksheet sheet)
        {
            // Any selected range containing a merged cell returns true at once. Otherwise any
            // multi-cell range gives false. Only single cells, or no selection, give null.
            bool isCell = false;
            foreach (CellRange cell in selected)
            {
                if (cell != null)
                {
                    // 結合済みかどうか
                    if (sheet.IncludeMergedCell(cell))
                    {
                        return true;    // 結合済み
                    }

                    if (cell.StartColumn < cell.EndColumn || cell.StartRow < cell.EndRow)
                    {
                        // 単セルではない
                        isCell = true;
                    }
                }
            }

            if (isCell == false)
            {
                // 単セルのみの場合はまだ結合されていない
                return null;    // 判定不能
            }
            else
            {
                // 結合されていない
                return false;
            }
        }

        /// <summary>
        /// ボタン - セル結合 クリック
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="routedEventArgs">イベントデータ</param>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void CellMergeToggleButtonClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // The toggle has already switched when Click fires, so isChecked is the requested new
            // state.
            bool isChecked = CellMergeToggleButton.IsChecked ?? false;
            Worksheet sheet = ActiveWorksheet;
            ArrayList selected = sheet.GetAllSelectedRanges();
            if (selected == null) { return; }

            foreach (CellRange range in selected)
            {
                if (range == null) { continue; }

                if (isChecked)
                {
                    // 結合する
                    if ((range.StartColumn < range.EndColumn || range.StartRow < range.EndRow)   // 1セルのみの場合は結合しない
                        && !sheet.IncludeMergedCell(range))   // 結合済みのシートは無視
                    {
                        sheet.Merge(range);

                        // 範囲内のセルを 結合されたセルのアイテムに置き換える
                        Merge(_itemMatrix, range);
                    }
                }
                else
                {
                    // 結合解除する
                    for (int column = range.StartColumn; column <= range.EndColumn; column++)
                    {
                        for (int row = range.StartRow; row <= range.EndRow; row++)
                        {
                            var location = new CellLocation(row: row, column: column);

                            // 結合を解除する
                            sheet.Unmerge(location);
                        }
                    }
                }
            }

            // デスクトップのセルを更新する
            UpdateDesktopCells();

            // コントロールの更新
            UpdateControls();
        }

        /// <summary>
        /// アイテムの結合を行う
        /// </summary>
        /// <param name="itemMatrix">対象マトリックス</param>
        /// <param name="range">セル結合の対象</param>
        private static void Merge(DataMatrix<LabelItemSetting> itemMatrix, CellRange range)
        {
            // Scans row by row, keeps the first non-null item found and removes every entry in the
            // range. Example: rows 0–1 by columns 0–1, with (0,0) empty and column 1 of row 0
            // holding A, leaves A alone at (0,0).
            LabelItemSetting newSetting = null;

            for (int row = range.StartRow; row <= range.EndRow; row++)
            {
                for (int column = range.StartColumn; column <= range.EndColumn; column++)
                {
                    var matrixKey = new DataMatrixKey(column, row);

                    // 新しいアイテム = 一番左上のアイテムを設定
                    newSetting ??= itemMatrix.Get(matrixKey);

                    // 既存のアイテムは削除する
                    itemMatrix.Remove(matrixKey);
                }
            }

            // セル結合時は 結合セルの左上に設定値を登録
            if (newSetting != null)
            {
                itemMatrix.Set(range.StartColumn, range.StartRow, newSetting);
            }
        }

        /// <summary>
        /// 行列数を取得する
        /// </summary>
        /// <param name="start">開始番号</param>
        /// <param name="count">個数</param>
        /// <returns>行列数</returns>
        private static IList<ComboEditorItem<int>> GetIntComboEditorItems(int start, int count)
        {
            // Fills an array of count items; item i has value start + i and the same number as its
            // caption.
            ComboEditorItem<int>[] items = new ComboEditorItem<int>[count];
            for (int i = 0; i < count; i++)
            {
                int value = start + i;
                items[i] = new ComboEditorItem<int>(value: value, caption: value.ToString());
            }
            return items;
        }

        /// <summary>
        /// 処理 - ラベル項目の編集
        /// </summary>
        private void EditItemContent()
        {
            GridCell cell = ActiveWorksheet.GetFocusedCell();

            // An empty cell gets a new setting, which is stored only if the dialog is confirmed.
            LabelItemSetting itemSetting = _itemMatrix.Get(cell.Column, cell.Row) ?? new LabelItemSetting();

            // レイヤ
            LayerViewItem layerItem = LayerViewItem.CreateRootItem(table: _table);

            // プレビュー
            CustomItemSettingWindow window = new(
                uiGlobal: _uiGlobal,
                mappingType: MappingType.Label,
                customItemInfo: itemSetting.CustomItemInfo,
                targetLayerItem: layerItem)
            {
                Owner = ControlUtility.FindWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "項目設定",
            };

            bool? ret = window.ShowDialog();
            // Cancel, or a null result, leaves the matrix unchanged.
            if (!(ret ?? false))
            {
                return;
            }
            itemSetting.CustomItemInfo = window.CustomItemInfo;

            // Stored at the focused cell, column first.
            _itemMatrix.Set(cell.Column, cell.Row, itemSetting);

            // デスクトップのセルを更新する
            UpdateDesktopCells();

            // コントロールの更新
            UpdateControls();
        }

        /// <summary>
        /// 『OK』が押された
        /// </summary>
        /// <returns>true：この画面内容で確定可能</returns>
        public bool Done()
        {
            (LabelPaperSetting paperSetting, LabelItemsSetting itemSetting) = GetSettingsAndUpdateError();

            // The settings are rebuilt first so the error lists are current; any collected error
            // blocks generation.
            string error = _error.GetError();
            if (error != null)
            {
                _uiGlobal.ShowMessage(error, "エラー");

                return false;
            }

            LabelTemplateGenerator generator = new();

            // ワークシート生成
            LabelTemplateSetting setting = new()
            {
                PaperSetting = paperSetting,
                ItemSetting = itemSetting,
            };
            try
            {
                // Generation targets the first worksheet of the grid's own workbook.
                Workbook workbook = Desktop.GetWorkbook();
                generator.Generate(setting, _table, workbook.Worksheets[0], visualFactor: GetVisualFactor());
            }
            catch (InvalidOperationException ex)
            {
                _uiGlobal.ShowMessage(ex.Message, "エラー");

                return false;
            }

            // Results are taken only after a successful Generate.
            ResultWorkbook = generator.ResultWorkbook;
            ResultMappingData = generator.ResultMappingData;

            // 紙情報を保存する
            OutputManager.SetPaperInfo(_paperInfo);

            return true;
        }
    }
}
