/*
 * Binds a set of editor controls to the styles of grid cells in a label template. The constructor
 * fills the font, alignment and wrap/shrink pickers from installed fonts and fixed lists. It also
 * builds one default font, color and style, which InitializeCell stamps onto cells revealed when
 * the sheet grows. In the other direction, UpdateControls reads every selected cell through
 * StyleInfo, whose ValueHolder fields keep a value only while all cells agree, and writes those
 * values, or null for mixed ones, back to the controls. The static Set methods carry one control's
 * current value into a cell or Style, and do nothing when the control holds no usable value.
 */
using Aspose.Cells.GridDesktop;
using Aspose.Cells.GridDesktop.Data;
using System.Linq;
using Infragistics.Controls.Editors;
using Media = System.Windows.Media;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;
using System.Drawing;
using System.Drawing.Text;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    // ラベルテンプレートのセル・スタイルを操作するクラス
    internal class CellStyleController
    {
        #region フォント

        // 既定フォント
        private readonly Font _defaultFont;

        // フォント名コンボエディタ
        private readonly XamComboEditor _fontComboEditor;

        /// <summary>
        /// Combo entry whose item value is the System.Drawing family applied to cells, with the
        /// family name as its text.
        /// </summary>
        public class FontFamilyComboItem : ComboEditorItem<System.Drawing.FontFamily>
        {
            // 表示用にFontFamilyをコンストラクタで保持しておく
            public System.Windows.Media.FontFamily FontFamily { get; }

            public FontFamilyComboItem(System.Drawing.FontFamily fontFamily)
                : base(fontFamily, fontFamily.Name)
            {
                // The WPF family is built from the name alone, so both objects refer to the same
                // installed font by name.
                this.FontFamily = new System.Windows.Media.FontFamily(fontFamily.Name);
            }
        }

        /// <summary>
        /// Picks the first installed family whose name equals the literal below; if none is
        /// installed, falls back to the family of the grid's default cell font.
        /// </summary>
        private static FontFamily GetDefaultFontFamily(FontFamily[] fontFamilies, Font defaultFont)
        {
            return fontFamilies.FirstOrDefault(f => f.Name == "ＭＳ Ｐゴシック") ?? defaultFont.FontFamily;
        }

        /// <summary>
        /// Sorts families by name and drops those for which GetFontFamilyComboItem returns null, so
        /// the combo lists only families usable with a regular style.
        /// </summary>
        private static FontFamilyComboItem[] GetFontFamilyItems(FontFamily[] fontFamilies)
        {
            return fontFamilies.OrderBy(f => f.Name)
                .Select(GetFontFamilyComboItem)
                .Where(item => item != null)
                .ToArray();
        }

        private static FontFamilyComboItem GetFontFamilyComboItem(FontFamily fontFamily)
        {
            // Only families that offer the regular style are listed, because SetFontFamily builds
            // new Font(family, size), and that constructor uses the regular style and throws
            // ArgumentException for a family lacking it.
            return fontFamily.IsStyleAvailable(FontStyle.Regular)
                ? new FontFamilyComboItem(fontFamily)
                : null;
        }

        /// <summary>
        /// セルにフォント名を設定する
        /// </summary>
        public static void SetFontFamily(GridCell cell, XamComboEditor comboEditor)
        {
            // A null or non-family selection, such as after UpdateControls cleared the combo for a
            // mixed selection, leaves the cell untouched.
            if (comboEditor.SelectedValue is FontFamily fontFamily)
            {
                var currentFont = cell.GetFont();
                // Keeps the cell's current size; the two-argument Font constructor gives a regular
                // style, so bold or italic on the current font is not carried over.
                cell.SetFont(new Font(fontFamily, currentFont.Size));
            }
        }

        #endregion

        #region フォントサイズ

        // フォントサイズ入力欄
        private readonly XamNumericInput _fontSizeInput;

        /// <summary>
        /// セルにフォントサイズを設定する
        /// </summary>
        public static void SetFontSize(GridCell cell, XamNumericInput input)
        {
            // ValueType is set to float? in the constructor, so a filled input boxes as float and
            // an empty one is null and skipped.
            if (input.Value is float size)
            {
                // Sizes outside 1 to 409 inclusive are ignored: 409 is applied, while 409.5 or 0.5
                // leave the font as it is.
                if (size >= 1 && size <= 409)
                {
                    var currentFont = cell.GetFont();
                    // Only the size changes; the family is taken from the current font.
                    cell.SetFont(new Font(currentFont.FontFamily, size));
                }
            }
        }

        #endregion

        #region フォント色

        // 既定フォント色
        private readonly Color _defaultFontColor = Color.Black;

        // フォント色
        private readonly XamColorPicker _fontColorPicker;

        /// <summary>
        /// Copies alpha as well, so a semi-transparent picker color stays semi-transparent in the
        /// cell.
        /// </summary>
        private static Color GetColor(Media.Color mediaColor)
        {
            return Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
        }

        public static void SetFontColor(GridCell cell, XamColorPicker colorPicker)
        {
            var mediaColor = colorPicker.SelectedColor;
            // A picker with no selected color, as after a mixed selection, does not change the
            // cell.
            if (mediaColor != null)
            {
                Color color = GetColor(mediaColor.GetValueOrDefault());
                cell.SetFontColor(color);
            }
        }

        #endregion

        #region 水平方向位置

        // 既定水平方向位置
        private const HorizontalAlignmentType DefaultHAlignment = HorizontalAlignmentType.General;

        // 水平方向位置
        private readonly XamComboEditor _horizontalAlignmentComboEditor;

        /// <summary>
        /// Writes into the given Style object only; applying that style to a cell is left to the
        /// caller. A null or non-matching selection leaves the alignment as it was.
        /// </summary>
        public static void SetHAlignment(Style style, XamComboEditor comboEditor)
        {
            if (comboEditor.SelectedValue is HorizontalAlignmentType alignment)
            {
                style.HAlignment = alignment;
            }
        }

        #endregion

        #region 垂直方向位置

        // 既定垂直方向位置
        private const VerticalAlignmentType DefaultVAlignment = VerticalAlignmentType.Center;
        
        // 垂直方向位置
        private readonly XamComboEditor _verticalAlignmentComboEditor;
            
        /// <summary>
        /// Same pattern as SetHAlignment, for the vertical alignment.
        /// </summary>
        public static void SetVAlignment(Style style, XamComboEditor comboEditor)
        {
            if (comboEditor.SelectedValue is VerticalAlignmentType alignment)
            {
                style.VAlignment = alignment;
            }
        }

        #endregion

        #region 折り返し・縮小

        // 既定縮小フラグ
        private const bool DefaultShrink = false;
        // 既定折り返しフラグ
        private const bool DefaultTextWrapped = true;

        // 折り返し・縮小
        private readonly XamComboEditor _alignmentControlComboEditor;

        // 折り返し・縮小設定を返す
        private static AlignmentControl GetAlignmentControl(Style style)
        {
            // Wrapping is checked first, so a style with both flags set reports TextWrapped.
            if (style.TextWrapped)
            {
                return AlignmentControl.TextWrapped;
            }
            if (style.Shrink)
            {
                return AlignmentControl.Shrink;
            }
            return AlignmentControl.None;
        }

        /// <summary>
        /// Every known choice sets both flags, so at most one is true and GetAlignmentControl reads
        /// back exactly the chosen value.
        /// </summary>
        public static void SetAlignmentControl(Style style, XamComboEditor comboEditor)
        {
            if (comboEditor.SelectedValue is AlignmentControl alignment)
            {
                switch (alignment)
                {
                    case AlignmentControl.None:
                        style.TextWrapped = false;
                        style.Shrink = false;
                        break;
                    case AlignmentControl.TextWrapped:
                        style.TextWrapped = true;
                        style.Shrink = false;
                        break;
                    case AlignmentControl.Shrink:
                        style.TextWrapped = false;
                        style.Shrink = true;
                        break;
                    default:
                        // Reached only for a value outside the three AlignmentControl members.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        #endregion

        // セルスタイルのデフォルト値
        private readonly Style _defaultStyle;

        /// <summary>
        /// Builds the template used for every initialized cell: General horizontal, Center
        /// vertical, wrapping on, shrinking off.
        /// </summary>
        private static Style GetDefaultStyle(GridDesktop gridDesktop)
        {
            return new Style(gridDesktop)
            {
                HAlignment = DefaultHAlignment,
                VAlignment = DefaultVAlignment,
                Shrink = DefaultShrink,
                TextWrapped = DefaultTextWrapped,
            };
        }

        /// <summary>
        /// Pairs each HorizontalAlignmentType with its display text; the array order is the order
        /// shown in the dropdown.
        /// </summary>
        private static ComboEditorItem<HorizontalAlignmentType>[] GetHorizontalAlignmentItems()
        {
            return new[]
            {
                GetComboItem(HorizontalAlignmentType.General, "標準"),
                GetComboItem(HorizontalAlignmentType.Left, "左詰め"),
                GetComboItem(HorizontalAlignmentType.Center, "中央揃え"),
                GetComboItem(HorizontalAlignmentType.Right, "右詰め"),
                GetComboItem(HorizontalAlignmentType.Fill, "繰り返し"),
                GetComboItem(HorizontalAlignmentType.Justify, "両端揃え"),
                GetComboItem(HorizontalAlignmentType.CenterAcrossSelection, "選択範囲内で中央"),
                GetComboItem(HorizontalAlignmentType.Distributed, "均等割り付け"),
            };
        }

        private static ComboEditorItem<VerticalAlignmentType>[] GetVerticalAlignmentItems()
        {
            return new[]
            {
                GetComboItem(VerticalAlignmentType.Top, "上詰め"),
                GetComboItem(VerticalAlignmentType.Center, "中央揃え"),
                GetComboItem(VerticalAlignmentType.Bottom, "下詰め"),
                GetComboItem(VerticalAlignmentType.Justify, "両端揃え"),
                GetComboItem(VerticalAlignmentType.Distributed, "均等割り付け"),
            };
        }

        /// <summary>
        /// Items for the wrap/shrink combo come from the AlignmentControl enum via ItemCreator,
        /// unlike the hand-written alignment lists.
        /// </summary>
        private static IEnumerable GetAlignmentControlItems()
        {
            return ItemCreator.CreateItemsFromEnum(typeof(AlignmentControl));
        }

        private static ComboEditorItem<T> GetComboItem<T>(T value, string text)
        {
            return new ComboEditorItem<T>(value, text);
        }

        /// <summary>
        /// Creates the default font and style that InitializeCells uses, and keeps the control
        /// references that UpdateControls writes to, so it must run before either.
        /// </summary>
        public CellStyleController(
            GridDesktop gridDesktop,
            XamComboEditor fontComboEditor,
            XamNumericInput fontSizeInput,
            XamColorPicker fontColorPicker,
            XamComboEditor horizontalAlignmentComboEditor,
            XamComboEditor verticalAlignmentComboEditor,
            XamComboEditor alignmentControlComboEditor)
        {
            // The same installed-family array feeds both the default font lookup and the font
            // combo items.
            var fontFamilies = new InstalledFontCollection().Families;
            // The default cell font is 10 points in the chosen family.
            _defaultFont = new Font(GetDefaultFontFamily(fontFamilies, gridDesktop.DefaultCellFont), 10);
            _defaultStyle = GetDefaultStyle(gridDesktop);
            _fontComboEditor = fontComboEditor;
            _fontSizeInput = fontSizeInput;
            _fontColorPicker = fontColorPicker;
            _horizontalAlignmentComboEditor = horizontalAlignmentComboEditor;
            _verticalAlignmentComboEditor = verticalAlignmentComboEditor;
            _alignmentControlComboEditor = alignmentControlComboEditor;

            ControlUtility.SetupSelectComboEditor(fontComboEditor);
            fontComboEditor.ItemsSource = GetFontFamilyItems(fontFamilies);
            // Makes the numeric input hold float?, which SetFontSize relies on when it tests for a
            // float.
            fontSizeInput.ValueType = typeof (float?);
            fontColorPicker.ShowRecentColorsPalette = false;
            ControlUtility.SetupSelectComboEditor(horizontalAlignmentComboEditor);
            horizontalAlignmentComboEditor.ItemsSource = GetHorizontalAlignmentItems();
            ControlUtility.SetupSelectComboEditor(verticalAlignmentComboEditor);
            verticalAlignmentComboEditor.ItemsSource = GetVerticalAlignmentItems();
            ControlUtility.SetupSelectComboEditor(alignmentControlComboEditor);
            alignmentControlComboEditor.ItemsSource = GetAlignmentControlItems();
        }

        /// <summary>
        /// 行・列が追加されたらセルを初期化する
        /// </summary>
        /// <param name="sheet">対象シート</param>
        /// <param name="oldColumnCount">旧表示セル幅</param>
        /// <param name="oldRowCount">旧表示セル高</param>
        /// <param name="newColumnCount">現在表示セル幅</param>
        /// <param name="newRowCount">現在表示セル高</param>
        public void InitializeCells(Worksheet sheet, int oldColumnCount, int oldRowCount, int newColumnCount, int newRowCount)
        {
            var cells = sheet.Cells;

            // First pass covers every row of each newly added column; for example, growing from 3
            // to 5 columns and 4 to 6 rows covers columns 3 and 4 on rows 0 to 5.
            for (int comumnIx = oldColumnCount; comumnIx < newColumnCount; comumnIx++)
            {
                for (int rowIx = 0; rowIx < newRowCount; rowIx++)
                {
                    InitializeCell(cells[rowIx, comumnIx]);
                }
            }

            // Second pass covers every column of each newly added row; in the example, rows 4 and
            // 5 on columns 0 to 4. Cells in both new columns and new rows are therefore reset
            // twice with the same values, and when neither count grows both loops run zero times.
            for (int rowIx = oldRowCount; rowIx < newRowCount; rowIx++)
            {
                for (int comumnIx = 0; comumnIx < newColumnCount; comumnIx++)
                {
                    InitializeCell(cells[rowIx, comumnIx]);
                }
            }
        }

        private void InitializeCell(GridCell cell)
        {
            // 初期化時はスタイルを設定してよい
            cell.SetStyle(_defaultStyle.Clone());
            // Each cell got its own clone of the default style above, whereas the font passed here
            // is the same _defaultFont instance for every cell.
            cell.SetFont(_defaultFont);
            cell.SetFontColor(_defaultFontColor);
        }

        /// <summary>
        /// Collects one ValueHolder per control across all pushed cells; each holder ends with a
        /// value only when every cell agreed on it.
        /// </summary>
        private class StyleInfo
        {
            public ValueHolder<FontFamily> FontFamily { get; } = new ValueHolder<FontFamily>();

            public ValueHolder<float> FontSize { get; } = new ValueHolder<float>();

            public ValueHolder<Color> FontColor { get; } = new ValueHolder<Color>();

            public ValueHolder<HorizontalAlignmentType> HAlignment { get; } = new ValueHolder<HorizontalAlignmentType>();

            public ValueHolder<VerticalAlignmentType> VAlignment { get; } = new ValueHolder<VerticalAlignmentType>();

            public ValueHolder<AlignmentControl> AlignmentControl { get; } = new ValueHolder<AlignmentControl>();

            /// <summary>
            /// セルの状態から値を取り出して保持する
            /// </summary>
            public void Push(GridCell cell)
            {
                var font = cell.GetFont();
                FontFamily.Push(font.FontFamily);
                FontSize.Push(font.Size);
                FontColor.Push(cell.GetFontColor());

                var style = cell.GetStyle();
                HAlignment.Push(style.HAlignment);
                VAlignment.Push(style.VAlignment);
                // Wrap and shrink are reduced to one AlignmentControl value so they can be
                // compared like the other settings.
                AlignmentControl.Push(GetAlignmentControl(style));
            }
        }

        // 値を保持するクラス
        // Pushメソッドで値を保持。同じ値が入り続けるとGetValueで値が取れる
        // 違う値が入ると、GetValueではnullになる
        private class ValueHolder<T>
        {
            /// <summary>
            /// Stays false until the first Push, so the first value becomes the reference instead
            /// of being compared with default(T).
            /// </summary>
            private bool _initialized;

            public T Value { get; private set; }

            public bool HasValue { get; private set; }

            /// <summary>
            /// 値がないときはnullを返す
            /// </summary>
            public object GetValue()
            {
                // Boxing lets a missing value be reported as null even for value types such as
                // float or Color.
                return HasValue ? (object) Value : null;
            }

            public void Push(T value)
            {
                // 違う値が入ったらHasValueをfalseにして、その後は何もしない
                if (_initialized)
                {
                    // Once HasValue is false it never becomes true again, and Value keeps the
                    // first value: pushing 10, 12, 10 still ends with no value.
                    if (!Equals(value, Value))
                    {
                        HasValue = false;
                    }
                }
                else
                {
                    _initialized = true;
                    Value = value;
                    HasValue = true;
                }
            }
        }

        // 選択範囲のセルに共通するスタイル設定をUIに反映
        public void UpdateControls(ArrayList selected, int maxColumns, int maxRows)
        {
            // A fresh StyleInfo per call makes the result reflect only the current selection; with
            // an empty selection nothing is pushed and every control is cleared.
            var info = new StyleInfo();

            foreach (CellRange range in selected)
            {
                if (range != null)
                {
                    var cells = range.Worksheet.Cells;

                    // Clamps to the displayed area: a range ending far past maxColumns stops at
                    // maxColumns - 1, and a range starting beyond the limit makes the loop run
                    // zero times.
                    int endColumn = Math.Min(range.EndColumn, maxColumns - 1);
                    int endRow = Math.Min(range.EndRow, maxRows - 1);

                    for (int columnIx = range.StartColumn; columnIx <= endColumn; columnIx++)
                    {
                        for (int rowIx = range.StartRow; rowIx <= endRow; rowIx++)
                        {
                            var cell = cells[rowIx, columnIx];
                            info.Push(cell);
                        }
                    }
                }
            }

            // Each control gets the common value, or null so that it shows blank when the selected
            // cells differ.
            _fontComboEditor.SelectedValue = info.FontFamily.GetValue();
            _fontSizeInput.Value = info.FontSize.GetValue();
            // The color needs conversion to a WPF color, so it goes through GetMediaColor instead
            // of GetValue.
            _fontColorPicker.SelectedColor = GetMediaColor(info.FontColor);
            _horizontalAlignmentComboEditor.SelectedValue = info.HAlignment.GetValue();
            _verticalAlignmentComboEditor.SelectedValue = info.VAlignment.GetValue();
            _alignmentControlComboEditor.SelectedValue = info.AlignmentControl.GetValue();
        }

        /// <summary>
        /// Returns the common color as a WPF color with alpha kept, or null when the cells differ
        /// or no cell was read.
        /// </summary>
        private static Media.Color? GetMediaColor(ValueHolder<Color> color)
        {
            if (color.HasValue)
            {
                Color drawingColor = color.Value;
                return Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
            }
            return null;
        }
    }
}
