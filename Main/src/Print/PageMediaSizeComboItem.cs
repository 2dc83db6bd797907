/*
 * Wraps a System.Printing PageMediaSize as a combo box item whose DisplayText describes it in
 * Japanese. The text is a localized paper name from a fixed table, followed by, or replaced with,
 * its size in whole millimetres. Find locates the item matching a given media size by name, width
 * and height. DisplayText is rebuilt on every read through GetDisplayText, which combines
 * GetDisplayName with GetSizeString, and the latter uses GetMilli for the conversion and rounding.
 */
using System;
using System.Linq;
using System.Printing;
using System.Text;
using UtilitiesLib.Basic;

namespace Main.Print {
    /// <summary>
    /// 用紙サイズコンボアイテム
    /// </summary>
    public class PageMediaSizeComboItem {
        #region コンストラクタ

        /// <summary>
        /// Expects a non-null size, since DisplayText and Compare read its members without a null
        /// check.
        /// </summary>
        public PageMediaSizeComboItem(PageMediaSize pageMediaSize) {
            PageMediaSize = pageMediaSize;
        }

        #endregion



        #region パブリックメソッド

        /// <summary>
        /// ページメディアサイズ検索メソッド
        /// </summary>
        /// <param name="items">用紙サイズコンボアイテム配列</param>
        /// <param name="pageMediaSize">ページメディアサイズ。</param>
        /// <returns>見つかった時は用紙サイズコンボアイテム、見つからない時はnull。</returns>
        public static PageMediaSizeComboItem Find(PageMediaSizeComboItem[] items, PageMediaSize pageMediaSize) {
            // A null size matches nothing, so null is returned before any item is compared.
            if (pageMediaSize == null) {
                return null;
            }
            // Returns the first match in array order, so when entries are duplicated the earliest
            // one wins; an empty array gives null.
            return items.FirstOrDefault(item => item.Compare(pageMediaSize));
        }

        #endregion



        #region プライベートメソッド

        /// <summary>
        /// Two sizes match only when name, width and height are all equal. The nullable members
        /// compare equal when both are null, so two unnamed sizes with the same dimensions match,
        /// but the same name with a width missing on one side does not.
        /// </summary>
        bool Compare(PageMediaSize pageMediaSize) {
            return PageMediaSize.PageMediaSizeName == pageMediaSize.PageMediaSizeName &&
                    PageMediaSize.Width == pageMediaSize.Width &&
                    PageMediaSize.Height == pageMediaSize.Height;
        }



        /// <summary>
        /// Builds the label from up to two parts: name and size give "A4 (210x297mm)", a name alone
        /// gives "A4", a size alone gives "210x297mm", and neither gives "-".
        /// </summary>
        private static string GetDisplayText(PageMediaSize pageMediaSize) {
            var builder = new StringBuilder();
            // Null when the name is absent or not in the table, in which case the size text is
            // used on its own.
            var name = GetDisplayName(pageMediaSize.PageMediaSizeName);
            if (name != null) {
                builder.Append(name);
            }
            // Computed even when a name was found, so a known paper shows its measured dimensions
            // alongside its label.
            var sizeString = GetSizeString(pageMediaSize);
            if (sizeString != null) {
                // The size is put in brackets only when it follows a name.
                if (name == null) {
                    builder.Append(sizeString);
                } else {
                    builder.Append(" (" + sizeString + ")");
                }
            }
            // The builder is empty only when both parts were null, and the placeholder keeps the
            // combo box entry from being blank.
            if (builder.Length > 0) {
                return builder.ToString();
            }
            return "-";
        }


        /// <summary>
        /// Reports whichever dimensions are known and positive. Both give "WxHmm", only the width
        /// gives the 幅 prefix, only the height gives the 高さ prefix, and neither gives null, which
        /// GetDisplayText treats as having no size.
        /// </summary>
        private static string GetSizeString(PageMediaSize pageMediaSize) {
            var width = GetMilli(pageMediaSize.Width);
            var height = GetMilli(pageMediaSize.Height);
            // GetMilli gives -1 for a missing length, and a zero or negative result is treated the
            // same way, so only strictly positive millimetre values are shown.
            if (width > 0 && height > 0) {
                return $"{width}x{height}mm";
            } else if (width > 0) {
                return $"幅:{width}mm";
            } else if (height > 0) {
                return $"高さ:{height}mm";
            }
            return null;
        }


        /// <summary>
        /// Converts a nullable pixel length to whole millimetres through PxToMillimeter. -1 marks a
        /// missing value and cannot be taken for a real size, because callers only accept results
        /// above zero.
        /// </summary>
        private static int GetMilli(double? length) {
            if (!length.HasValue) {
                return -1;
            }
            // Math.Round uses banker's rounding by default, so a converted 209.6 becomes 210 and
            // an exact 2.5 becomes 2, not 3.
            return (int)Math.Round(length.Value.PxToMillimeter());
        }




        /// <summary>
        /// Maps a paper name to its Japanese label. A null name and any enum value not listed both
        /// give null rather than throwing, so such names fall back to the size text alone.
        /// </summary>
        private static string GetDisplayName(PageMediaSizeName? name) {
            if (name.HasValue) {
                // Rotated variants are labelled with 横 and envelopes with 封筒. Unknown has its own
                // label, so it is still shown as a name followed by its size in brackets.
                return name.Value switch {
                    PageMediaSizeName.Unknown => "不明なサイズ",
                    PageMediaSizeName.ISOA0 => "A0",
                    PageMediaSizeName.ISOA1 => "A1",
                    PageMediaSizeName.ISOA10 => "A10",
                    PageMediaSizeName.ISOA2 => "A2",
                    PageMediaSizeName.ISOA3 => "A3",
                    PageMediaSizeName.ISOA3Rotated => "A3 横",
                    PageMediaSizeName.ISOA3Extra => "A3 上質紙",
                    PageMediaSizeName.ISOA4 => "A4",
                    PageMediaSizeName.ISOA4Rotated => "A4 横",
                    PageMediaSizeName.ISOA4Extra => "A4 上質紙",
                    PageMediaSizeName.ISOA5 => "A5",
                    PageMediaSizeName.ISOA5Rotated => "A5 横",
                    PageMediaSizeName.ISOA5Extra => "A5 上質紙",
                    PageMediaSizeName.ISOA6 => "A6",
                    PageMediaSizeName.ISOA6Rotated => "A6 横",
                    PageMediaSizeName.ISOA7 => "A7",
                    PageMediaSizeName.ISOA8 => "A8",
                    PageMediaSizeName.ISOA9 => "A9",
                    PageMediaSizeName.ISOB0 => "B0",
                    PageMediaSizeName.ISOB1 => "B1",
                    PageMediaSizeName.ISOB10 => "B10",
                    PageMediaSizeName.ISOB2 => "B2",
                    PageMediaSizeName.ISOB3 => "B3",
                    PageMediaSizeName.ISOB4 => "B4",
                    PageMediaSizeName.ISOB4Envelope => "B4 封筒",
                    PageMediaSizeName.ISOB5Envelope => "B5 封筒",
                    PageMediaSizeName.ISOB5Extra => "B5 上質紙",
                    PageMediaSizeName.ISOB7 => "B7",
                    PageMediaSizeName.ISOB8 => "B8",
                    PageMediaSizeName.ISOB9 => "B9",
                    PageMediaSizeName.ISOC0 => "C0",
                    PageMediaSizeName.ISOC1 => "C1",
                    PageMediaSizeName.ISOC10 => "C10",
                    PageMediaSizeName.ISOC2 => "C2",
                    PageMediaSizeName.ISOC3 => "C3",
                    PageMediaSizeName.ISOC3Envelope => "C3 封筒",
                    PageMediaSizeName.ISOC4 => "C4",
                    PageMediaSizeName.ISOC4Envelope => "C4 封筒",
                    PageMediaSizeName.ISOC5 => "C5",
                    PageMediaSizeName.ISOC5Envelope => "C5 封筒",
                    PageMediaSizeName.ISOC6 => "C6",
                    PageMediaSizeName.ISOC6Envelope => "C6 封筒",
                    PageMediaSizeName.ISOC6C5Envelope => "C6C5 封筒",
                    PageMediaSizeName.ISOC7 => "C7",
                    PageMediaSizeName.ISOC8 => "C8",
                    PageMediaSizeName.ISOC9 => "C9",
                    PageMediaSizeName.ISODLEnvelope => "DL 封筒",
                    PageMediaSizeName.ISODLEnvelopeRotated => "DL 封筒 横",
                    PageMediaSizeName.ISOSRA3 => "SRA 3",
                    PageMediaSizeName.JapanQuadrupleHagakiPostcard => "四面連刷はがき",
                    PageMediaSizeName.JISB0 => "B0 (JIS)",
                    PageMediaSizeName.JISB1 => "B1 (JIS)",
                    PageMediaSizeName.JISB10 => "B10 (JIS)",
                    PageMediaSizeName.JISB2 => "B2 (JIS)",
                    PageMediaSizeName.JISB3 => "B3 (JIS)",
                    PageMediaSizeName.JISB4 => "B4 (JIS)",
                    PageMediaSizeName.JISB4Rotated => "B4 (JIS) 横",
                    PageMediaSizeName.JISB5 => "B5 (JIS)",
                    PageMediaSizeName.JISB5Rotated => "B5 (JIS) 横",
                    PageMediaSizeName.JISB6 => "B6 (JIS)",
                    PageMediaSizeName.JISB6Rotated => "B6 (JIS) 横",
                    PageMediaSizeName.JISB7 => "B7 (JIS)",
                    PageMediaSizeName.JISB8 => "B8 (JIS)",
                    PageMediaSizeName.JISB9 => "B9 (JIS)",
                    PageMediaSizeName.JapanChou3Envelope => "長形 3 封筒",
                    PageMediaSizeName.JapanChou3EnvelopeRotated => "長形 3 号 封筒 横",
                    PageMediaSizeName.JapanChou4Envelope => "長形 4 封筒",
                    PageMediaSizeName.JapanChou4EnvelopeRotated => "長形 4 号 封筒 横",
                    PageMediaSizeName.JapanHagakiPostcard => "はがき",
                    PageMediaSizeName.JapanHagakiPostcardRotated => "はがき 横",
                    PageMediaSizeName.JapanKaku2Envelope => "角形 2 封筒",
                    PageMediaSizeName.JapanKaku2EnvelopeRotated => "角形 2 号 封筒 横",
                    PageMediaSizeName.JapanKaku3Envelope => "角形 3 封筒",
                    PageMediaSizeName.JapanKaku3EnvelopeRotated => "角形 3 号 封筒 横",
                    PageMediaSizeName.JapanYou4Envelope => "洋形 4 封筒",
                    PageMediaSizeName.NorthAmerica10x11 => "10 × 11 インチ",
                    PageMediaSizeName.NorthAmerica10x14 => "10 × 14 インチ",
                    PageMediaSizeName.NorthAmerica11x17 => "11 × 17 インチ",
                    PageMediaSizeName.NorthAmerica9x11 => "9 × 11 インチ",
                    PageMediaSizeName.NorthAmericaArchitectureASheet => "Architecture A Sheet",
                    PageMediaSizeName.NorthAmericaArchitectureBSheet => "Architecture B Sheet",
                    PageMediaSizeName.NorthAmericaArchitectureCSheet => "Architecture C Sheet",
                    PageMediaSizeName.NorthAmericaArchitectureDSheet => "Architecture D Sheet",
                    PageMediaSizeName.NorthAmericaArchitectureESheet => "Architecture E Sheet",
                    PageMediaSizeName.NorthAmericaCSheet => "C Sheet",
                    PageMediaSizeName.NorthAmericaDSheet => "D Sheet",
                    PageMediaSizeName.NorthAmericaESheet => "E Sheet",
                    PageMediaSizeName.NorthAmericaExecutive => "エグゼクティブ",
                    PageMediaSizeName.NorthAmericaGermanLegalFanfold => "ドイツ リーガル ファンフォールド",
                    PageMediaSizeName.NorthAmericaGermanStandardFanfold => "ドイツ標準ファンフォールド",
                    PageMediaSizeName.NorthAmericaLegal => "リーガル",
                    PageMediaSizeName.NorthAmericaLegalExtra => "リーガル上質紙",
                    PageMediaSizeName.NorthAmericaLetter => "レター",
                    PageMediaSizeName.NorthAmericaLetterRotated => "レター 横",
                    PageMediaSizeName.NorthAmericaLetterExtra => "レター上質紙",
                    PageMediaSizeName.NorthAmericaLetterPlus => "レター プラス",
                    PageMediaSizeName.NorthAmericaMonarchEnvelope => "最高級封筒",
                    PageMediaSizeName.NorthAmericaNote => "メモ",
                    PageMediaSizeName.NorthAmericaNumber10Envelope => "#10 封筒",
                    PageMediaSizeName.NorthAmericaNumber10EnvelopeRotated => "#10 封筒 横",
                    PageMediaSizeName.NorthAmericaNumber9Envelope => "#9 封筒",
                    PageMediaSizeName.NorthAmericaNumber11Envelope => "#11 封筒",
                    PageMediaSizeName.NorthAmericaNumber12Envelope => "#12 封筒",
                    PageMediaSizeName.NorthAmericaNumber14Envelope => "#14 封筒",
                    PageMediaSizeName.NorthAmericaPersonalEnvelope => "6 3/4 封筒",
                    PageMediaSizeName.NorthAmericaQuarto => "四つ折り",
                    PageMediaSizeName.NorthAmericaStatement => "ステートメント",
                    PageMediaSizeName.NorthAmericaSuperA => "Super A",
                    PageMediaSizeName.NorthAmericaSuperB => "Super B",
                    PageMediaSizeName.NorthAmericaTabloid => "タブロイド紙",
                    PageMediaSizeName.NorthAmericaTabloidExtra => "タブロイド上質紙",
                    PageMediaSizeName.OtherMetricA4Plus => "A4 プラス",
                    PageMediaSizeName.OtherMetricA3Plus => "A3 プラス",
                    PageMediaSizeName.OtherMetricFolio => "二つ折り",
                    PageMediaSizeName.OtherMetricInviteEnvelope => "招待封筒",
                    PageMediaSizeName.OtherMetricItalianEnvelope => "イタリア封筒",
                    PageMediaSizeName.PRC1Envelope => "PRC #1 封筒",
                    PageMediaSizeName.PRC1EnvelopeRotated => "PRC #1 封筒 横",
                    PageMediaSizeName.PRC10Envelope => "PRC #10 封筒",
                    PageMediaSizeName.PRC10EnvelopeRotated => "PRC #10 封筒 横",
                    PageMediaSizeName.PRC16K => "PRC 16K",
                    PageMediaSizeName.PRC16KRotated => "PRC 16K 横",
                    PageMediaSizeName.PRC2Envelope => "PRC #2 封筒",
                    PageMediaSizeName.PRC2EnvelopeRotated => "PRC #2 横",
                    PageMediaSizeName.PRC32K => "PRC 32K",
                    PageMediaSizeName.PRC32KRotated => "PRC 32K 横",
                    PageMediaSizeName.PRC32KBig => "PRC 32K 大",
                    PageMediaSizeName.PRC3Envelope => "PRC #3 封筒",
                    PageMediaSizeName.PRC3EnvelopeRotated => "PRC #3 封筒 横",
                    PageMediaSizeName.PRC4Envelope => "PRC #4 封筒",
                    PageMediaSizeName.PRC4EnvelopeRotated => "PRC #4 封筒 横",
                    PageMediaSizeName.PRC5Envelope => "PRC #5 封筒",
                    PageMediaSizeName.PRC5EnvelopeRotated => "PRC #5 封筒 横",
                    PageMediaSizeName.PRC6Envelope => "PRC #6 封筒",
                    PageMediaSizeName.PRC6EnvelopeRotated => "PRC #6 封筒 横",
                    PageMediaSizeName.PRC7Envelope => "PRC #7 封筒",
                    PageMediaSizeName.PRC7EnvelopeRotated => "PRC #7 封筒 横",
                    PageMediaSizeName.PRC8Envelope => "PRC #8 封筒",
                    PageMediaSizeName.PRC8EnvelopeRotated => "PRC #8 封筒 横",
                    PageMediaSizeName.PRC9Envelope => "PRC #9 封筒",
                    PageMediaSizeName.PRC9EnvelopeRotated => "PRC #9 封筒 横",
                    PageMediaSizeName.Roll04Inch => "4 インチ幅ロール",
                    PageMediaSizeName.Roll06Inch => "6 インチ幅ロール",
                    PageMediaSizeName.Roll08Inch => "8 インチ幅ロール",
                    PageMediaSizeName.Roll12Inch => "12 インチ幅ロール",
                    PageMediaSizeName.Roll15Inch => "15 インチ幅ロール",
                    PageMediaSizeName.Roll18Inch => "18 インチ幅ロール",
                    PageMediaSizeName.Roll22Inch => "22 インチ幅ロール",
                    PageMediaSizeName.Roll24Inch => "24 インチ幅ロール",
                    PageMediaSizeName.Roll30Inch => "30 インチ幅ロール",
                    PageMediaSizeName.Roll36Inch => "36 インチ幅ロール",
                    PageMediaSizeName.Roll54Inch => "54 インチ幅ロール",
                    PageMediaSizeName.JapanDoubleHagakiPostcard => "往復はがき",
                    PageMediaSizeName.JapanDoubleHagakiPostcardRotated => "往復はがき 横",
                    PageMediaSizeName.JapanLPhoto => "L版 写真",
                    PageMediaSizeName.Japan2LPhoto => "2L 版写真",
                    PageMediaSizeName.JapanYou1Envelope => "封筒 洋形 1 号",
                    PageMediaSizeName.JapanYou2Envelope => "封筒 洋形 2 号",
                    PageMediaSizeName.JapanYou3Envelope => "封筒 洋形 3 号",
                    PageMediaSizeName.JapanYou4EnvelopeRotated => "洋形 4 号 封筒 横",
                    PageMediaSizeName.JapanYou6Envelope => "洋形 6 号 封筒",
                    PageMediaSizeName.JapanYou6EnvelopeRotated => "洋形 6 号 封筒 横",
                    PageMediaSizeName.NorthAmerica4x6 => "4 × 6 インチ",
                    PageMediaSizeName.NorthAmerica4x8 => "4 × 8 インチ",
                    PageMediaSizeName.NorthAmerica5x7 => "5 × 7 インチ",
                    PageMediaSizeName.NorthAmerica8x10 => "8 × 10 インチ",
                    PageMediaSizeName.NorthAmerica10x12 => "10 × 12 インチ",
                    PageMediaSizeName.NorthAmerica14x17 => "14 × 17 インチ",
                    PageMediaSizeName.BusinessCard => "名刺",
                    PageMediaSizeName.CreditCard => "クレジットカード",
                    _ => null,
                };
            }
            // Reached only for a null name, because unlisted values already return null from the
            // default arm above.
            return null;
        }
        #endregion



        #region パブリックプロパティ
        /// <summary>用紙サイズ</summary>
        public PageMediaSize PageMediaSize { get; }



        /// <summary>表示テキスト</summary>
        public string DisplayText => GetDisplayText(PageMediaSize);
        #endregion
    }
}
