/*
 * Holds the settings for a label template: the paper layout (size, orientation, margins, label
 * grid, label size and spacing) and the layout of items inside each label. LabelPaperSetting
 * derives the right and bottom margins from the other values, and Validate relies on them to
 * reject a grid that does not fit the paper, throwing InvalidOperationException with the first
 * problem found. AdjustPaperType turns a rotated paper type into its base type plus the IsRotated
 * flag, and ContentEquals and SizeEquals compare lengths with a small tolerance. Item layout is a
 * matrix of item settings with column and row headers whose new entries default to 10 relative
 * units.
 */
using Aspose.Cells;
using System;
using System.Windows;
using UtilitiesLib.Collections;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    public class LabelTemplateSetting
    {
        public LabelPaperSetting PaperSetting { get; set; }
        public LabelItemsSetting ItemSetting { get; set; }
    }

    public class LabelPaperSetting
    {
        //用紙サイズの向き
        public PaperSizeType PaperSize { get; set; }
        /// <summary>
        /// Set by AdjustPaperType when a rotated paper type is normalized; SizeEquals can use it to
        /// swap width and height.
        /// </summary>
        public bool IsRotated { get; set; }

        // 用紙サイズ設定
        public double Width { get; set; }
        public double Height { get; set; }

        // 用紙余白設定(左・上)
        public double MarginLeft { get; set; }
        public double MarginTop { get; set; }


        //ラベルマトリックス設定
        public ElementMatrix LabelMatrix { get; set;}

        // ラベルサイズ設定
        public Size LabelSize { get; set; }

        // ラベル間隔設定
        public Size LabelSpacing { get; set; }

        /// <summary>回転済みの用紙サイズの場合は、回転前の用紙サイズにして回転扱いにする。</summary>
        public void AdjustPaperType()
        {
            // Local helper: puts in the base type and marks the setting rotated.
            void Rotate(PaperSizeType type)
            {
                PaperSize = type;
                IsRotated = true;
            }

            // When IsRotated is already true nothing changes, even if PaperSize is a rotated type.
            if (IsRotated)
                return;

            // Types not listed, including unrotated ones, are left as they are.
            switch (PaperSize)
            {
                case PaperSizeType.PaperA3Rotated:
                    Rotate(PaperSizeType.PaperA3);
                    break;
                case PaperSizeType.PaperA4Rotated:
                    Rotate(PaperSizeType.PaperA4);
                    break;
                case PaperSizeType.PaperA5Rotated:
                    Rotate(PaperSizeType.PaperA5);
                    break;
                case PaperSizeType.PaperA6Rotated:
                    Rotate(PaperSizeType.PaperA6);
                    break;
                case PaperSizeType.PaperJISB4Rotated:
                    Rotate(PaperSizeType.PaperB4);
                    break;
                case PaperSizeType.PaperJISB5Rotated:
                    Rotate(PaperSizeType.PaperB5);
                    break;
                case PaperSizeType.PaperJapanesePostcardRotated:
                    Rotate(PaperSizeType.PaperJapanesePostcard);
                    break;
            }
        }


        /// <summary>
        /// <see cref="LabelMatrix"/>, <see cref="LabelSize"/>, <see cref="LabelSpacing"/> , <see cref="Height"/> , <see cref="MarginTop"/>から求める。
        /// つまり、height - margin_top - ラベルサイズ*行数 - スペース*（行数-1）
        /// ただし、行数は 1 以上。
        /// </summary>
        public double? GetMarginBottom()
        {
            // Height 297, MarginTop 10, label height 40, 6 rows and spacing 5 give 297 - 10 - 240
            // - 25 = 22. A negative result means the labels run past the paper; null means a
            // required value is not positive.
            int rows = this.LabelMatrix.Rows;
            if (this.Height <= 0 || this.LabelSize.Height <= 0 || rows <= 0)
                return null;

            return this.Height - this.MarginTop
                    - LabelSize.Height * rows
                    - LabelSpacing.Height * (rows - 1);
        }

        /// <summary>
        /// <see cref="LabelMatrix"/>, <see cref="LabelSize"/>, <see cref="LabelSpacing"/> , <see cref="Width"/> , <see cref="MarginLeft"/>から求める。
        /// つまり、width - margin_left - ラベルサイズ*列数 - スペース*（列数-1）
        /// ただし、列数は 1 以上。
        /// </summary>
        public double? GetMarginRight()
        {
            // Width 210, MarginLeft 5, label width 60, 3 columns and spacing 2 give 210 - 5 - 180
            // - 4 = 21.
            int columns = this.LabelMatrix.Columns;
            if (this.Width <= 0 || this.LabelSize.Width <= 0 || columns <= 0)
                return null;
            
            return this.Width - this.MarginLeft
                    - LabelSize.Width * columns
                    - LabelSpacing.Width * (columns - 1);                
        }

        /// <summary>
        /// <paramref name="other"/>と、<see cref="PaperSize"/> , <see cref="IsRotated"/>, <see cref="Width"/>, <see cref="Height"/>, <see cref="MarginLeft"/>, <see cref="MarginTop"/>, <see cref="LabelMatrix"/>, <see cref="LabelSize"/>, <see cref="LabelSpacing"/>の値が等しいか。
        /// </summary>
        public bool ContentEquals(LabelPaperSetting other)
        {
            if (other == null)
                return false;

            // Paper width and height are compared without rotation; grid counts must match exactly
            // and every length within the MmEquals tolerance.
            return PaperSize == other.PaperSize
                    && IsRotated == other.IsRotated
                    && SizeEquals(other.Width, other.Height)
                    && MmEquals(MarginLeft, other.MarginLeft)
                    && MmEquals(MarginTop, other.MarginTop)
                    && LabelMatrix.Columns == other.LabelMatrix.Columns
                    && LabelMatrix.Rows == other.LabelMatrix.Rows
                    && MmEquals(LabelSize.Width, other.LabelSize.Width)
                    && MmEquals(LabelSize.Height, other.LabelSize.Height)
                    && MmEquals(LabelSpacing.Width, other.LabelSpacing.Width)
                    && MmEquals(LabelSpacing.Height, other.LabelSpacing.Height);
        }
        
        /// <param name="width">比較する横幅。</param>
        /// <param name="height">比較する縦幅。</param>
        /// <param name="useRotation">true なら <see cref="IsRotated"/> に応じて縦横を入れ替えて比較する。the default is false.</param>
        public bool SizeEquals(double width, double height, bool useRotation = false)
        {
            // With IsRotated true, Width 210 and Height 297, SizeEquals(297, 210, true) is true
            // while SizeEquals(297, 210) is false.
            var isSetRotation = useRotation && IsRotated;
            return MmEquals(width, isSetRotation ? Height : Width)
                    && MmEquals(height, isSetRotation ? Width : Height);
        }

        /// <summary>
        /// Two lengths count as equal when they differ by less than 0.0001.
        /// </summary>
        static bool MmEquals(double a, double b) => Math.Abs(a - b) < 0.0001;

        /// <summary>
        /// 設定値の妥当性を調べます。
        /// </summary>
        public void Validate()
        {
            // Checks run in this order and the first failure throws, so the caller sees one
            // message at a time.
            if (Width <= 0 || Height <= 0)
                throw Error("用紙サイズを指定して下さい。");

            if (MarginLeft < 0)
                throw Error("用紙余白(左)は 0mm 以上を指定して下さい。");
            
            if (MarginTop < 0)
                throw Error("用紙余白(上)は 0mm 以上を指定して下さい。");

            if (this.LabelMatrix.Columns <= 0)
                throw Error("ラベル個数(横)を指定して下さい。");

            if (this.LabelMatrix.Rows <= 0)
                throw Error("ラベル個数(縦)を指定して下さい。");

            if (LabelSize.Width <= 0)
                throw Error("ラベルサイズ(横)を指定して下さい。");

            if (this.LabelSize.Height <= 0)
                throw Error("ラベルサイズ(縦)を指定して下さい。");

            if (LabelSpacing.Width < 0)
                throw Error("ラベル間隔(横)は 0mm 以上を指定して下さい。");

            if (this.LabelSpacing.Height < 0)
                throw Error("ラベル間隔(縦)は 0mm 以上を指定して下さい。");
            
            // Spacing is also bounded by the limits that CellColumnWidthSetter and
            // CellRowHeightSetter report.
            if (LabelSpacing.Width > CellColumnWidthSetter.GetMaxWidthMm(1))
                throw Error("ラベル間隔(横)が大き過ぎます。");

            if (LabelSpacing.Height > CellRowHeightSetter.MaxHeightMm)
                throw Error("ラベル間隔(縦)が大き過ぎます。");

            // By now every input these use is positive, so the derived margins are not null; a
            // negative one means the grid overflows the paper.
            if (GetMarginRight() < 0)
                throw Error("ラベルの領域が用紙の横幅をはみ出します。");

            if (GetMarginBottom() < 0)
                throw Error("ラベルの領域が用紙の縦幅をはみ出します。");
        }

        /// <summary>
        /// Every validation failure is an InvalidOperationException carrying the message.
        /// </summary>
        static Exception Error(string msg) => new InvalidOperationException(msg);

        /// <summary>四隅すべてに1mm以上の余白があるならtrue。</summary>
        public bool HasAllMargins() =>
            MarginLeft >= 1 && MarginTop >= 1 &&
            GetMarginRight() >= 1 && GetMarginBottom() >= 1;
    }

    // アイテムの配置
    public class LabelItemsSetting
    {
        public Thickness LabelPadding { get; set; } // 内部余白
                                                    //Item レイアウト（列or行を文字列、値の順番ごとに並び替える）
        public LabelItemHeader Columns { get; set; }
        public LabelItemHeader Rows { get; set; }
        /// <summary>
        /// Both counts read ItemMatrix, so it must be set before they are used.
        /// </summary>
        public int ColumnCount => ItemMatrix.Columns; // 1つのラベル内に表示する項目の列数
        public int RowCount => ItemMatrix.Rows; // 1つのラベル内に表示する項目の行数
        public DataMatrix<LabelItemSetting> ItemMatrix { get; set; }
    }

    //Itemの列 or 行
    public class LabelItemHeader : FlexibleList<LabelItemSize>
    {
        /// <summary>
        /// Value given to entries made by NewInstance, together with the relative unit.
        /// </summary>
        public const double DefaultValue = 10;
        public const LabelItemSizeUnit DefaultUnit = LabelItemSizeUnit.RelativeValue;

        /// <summary>
        /// The FlexibleList base receives NewInstance, whose entries have size 10 in relative
        /// units.
        /// </summary>
        public LabelItemHeader() : base(NewInstance) { }

        static LabelItemSize NewInstance() =>
            new LabelItemSize()
            {
                Value = DefaultValue,
                Unit = LabelItemSizeUnit.RelativeValue
            };
    }

    public class LabelItemSize
    {
        public double? Value { get; set; } // 割合での表示に使われる
        public LabelItemSizeUnit? Unit { get; set; } // 単位
    }

    public class LabelItemSetting
    {
        /// <summary>
        /// Both texts are null when no CustomItemInfo is set.
        /// </summary>
        public string DisplayFullName => CustomItemInfo?.DisplayFullName;
        public string CellText => CustomItemInfo?.CellText;
        public CustomItem.CustomItemInfo CustomItemInfo { get; set; }

    }

    // ラベルマトリックス
    public struct ElementMatrix
	{
        public int Columns { get; set; }
        public int Rows { get; set; }

        /// <summary>
        /// Total number of labels, so 3 columns by 6 rows give 18; a default struct has 0 columns
        /// and rows, which Validate rejects.
        /// </summary>
        public int GetCount() => Columns * Rows;
    }
}
