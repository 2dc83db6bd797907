/*
 * Picks a string conversion for a DataFormat value, one for display and one for normalizing input,
 * and implements the telephone, postal code and code conversions those choices return. Telephone
 * display goes to the injected splitter. Postal codes get a hyphen after the third digit.
 * Normalizing strips hyphens again.
 */
using DataStructure;
using System;
using System.Text.RegularExpressions;
using UtilitiesLib.Basic;
using UtilitiesLib.Format;

namespace Main.Data
{
    public class ShortTextFormatter : IShortTextFormatter
    {
        private readonly ITelNoSplitter _telNoSplitter;

        /// <summary>
        /// Anchored at both ends, so the whole string must be digits; .NET's \d also accepts other
        /// Unicode decimal digits, such as full-width ones.
        /// </summary>
        private static readonly Regex NumRegex = new Regex(@"^\d*$", RegexOptions.Compiled);

        /// <summary> コンストラクタ </summary>
        public ShortTextFormatter(ITelNoSplitter telNoSplitter)
        {
            _telNoSplitter = telNoSplitter;
        }

        /// <summary> 表示変換を行う関数を返す </summary>
        public Func<string, string> GetDisplayShortTextFunc(DataFormat format)
        {
            switch (format)
            {
                // A null function means this format has no conversion, the same as any unlisted
                // value.
                case DataFormat.None:
                    return null;
                case DataFormat.Hankaku:
                    return StringUtility.ToHankaku;
                case DataFormat.Zenkaku:
                    return StringUtility.ToZenkaku;
                case DataFormat.Tel:
                    return SplitTelNo;
                case DataFormat.ZipCode:
                    return SplitZipCode;
                default:
                    return null;
            }
        }

        /// <summary> 正規化を行う関数を返す </summary>
        public Func<string, string> GetNormalizeShortTextFunc(DataFormat format)
        {
            switch (format)
            {
                case DataFormat.None:
                    return null;
                case DataFormat.Hankaku:
                    return StringUtility.ToHankaku;
                case DataFormat.Zenkaku:
                    return StringUtility.ToZenkaku;
                case DataFormat.Tel:
                // Both formats normalize the same way but display differently: SplitTelNo for
                // telephone, SplitZipCode for postal code.
                case DataFormat.ZipCode:
                    // ハイフンをはずす
                    return NormalizeCode;
                default:
                    return null;
            }
        }

        /// <summary> 電話番号を分割した文字列を返す </summary>
        public string SplitTelNo(string telNo)
        {
            return _telNoSplitter.Split(telNo);
        }

        /// <summary> 郵便番号を表す文字列に変換する </summary>
        public string SplitZipCode(string zipCode)
        {
            if (zipCode == null) return "";

            // 3 桁以下なら変換しない
            if (zipCode.Length <= 3) return zipCode;

            // 数値文字列でない場合は変換しない
            if (!NumRegex.IsMatch(zipCode)) return zipCode;

            // For example, "1234567" becomes "123-4567"; everything after the third digit goes in
            // the second part.
            return $"{zipCode.Substring(0, 3)}-{zipCode.Substring(3)}";
        }

        /// <summary> コード文字列を正規化する </summary>
        public static string NormalizeCode(string str)
        {
            // Unlike SplitZipCode, null stays null rather than becoming empty.
            if (str == null) return null;
            str = StringUtility.ToHankaku(str);
            // Hyphens and the half-width prolonged sound mark are removed after the ToHankaku
            // call, and trimming comes last.
            str = str.Replace("-", "").Replace("ｰ", "");
            return str.Trim();
        }
    }
}
