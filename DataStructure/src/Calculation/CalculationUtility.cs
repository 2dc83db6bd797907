/*
 * Defines the fixed tokens of formula text and the helpers that build it: escaped display names,
 * band and field paths, save-format field and record references, and string literals. It also maps
 * an actual data type to the type used to show a calculated value. It builds a reference table's
 * display name too, adding the link field name when the same two tables are linked more than once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UtilitiesLib;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 計算式に関するユーティリティクラス。
    /// </summary>
    public class CalculationUtility
    {
        #region 計算式の特殊文字列
        //// 共通部分

        /// <summary>
        /// レコード群を参照する場合の接頭文字列。
        /// </summary>
        public const string RefTablePrefix = "records:";

        /// <summary>
        /// レコードを参照する場合の接頭文字列。
        /// </summary>
        public const string RecordPrefix = "record:";

        //// ここから下はリンク式専用

        /// <summary>
        /// リンク参照を示す記号文字列。(スラッシュ 2 回)
        /// </summary>
        public const string LinkSeparator = "//";
        #endregion

        #region ショートセグメント名で使用する特殊文字

        /// <summary>
        /// 連結先レコード, 連結元レコードのショートセグメント名で使われる特殊文字。
        /// </summary>
        public const char RefRecordsShortNameSpecialSplitter = '!';

        #endregion

        #region 計算結果の型

        /// <summary>
        /// 項目の実際のデータ型に対応する表示用の型を取得する。
        /// </summary>
        public static CalcValueDisplayType GetCalcValueDisplayType(IField field)
        {
            DataType actualDataType = field.GetActualDataType();
            return GetCalcValueDisplayType(actualDataType);
        }

        /// <summary>
        /// 実際のデータ型に対応する表示用の型を取得する。
        /// </summary>
        public static CalcValueDisplayType GetCalcValueDisplayType(DataType actualDataType)
        {
            // Both text types map to Text and both link types map to Record. Calculation is
            // rejected because an actual, resolved type is expected, and any unlisted value
            // throws.
            switch (actualDataType)
            {
                case DataType.ShortText:
                case DataType.LongText:
                    return CalcValueDisplayType.Text;
                case DataType.Number:
                    return CalcValueDisplayType.Number;
                case DataType.DateTime:
                    return CalcValueDisplayType.DateTime;
                case DataType.TableLink:
                case DataType.AutoLink:
                    return CalcValueDisplayType.Record;
                case DataType.Calculation:
                    throw new InvalidOperationException("GetCalcValueDisplayType(Calculation) は不正。");
                case DataType.Bool:
                    return CalcValueDisplayType.Bool;
                default:
                    throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
            }
        }
        #endregion

        #region 計算式への入力文字列生成
        /// <summary>
        /// 表示文字列をもとに、計算式への入力文字列を生成する。
        /// </summary>
        private static string GetInputText(string displayText)
        {
            if (displayText == null)
            {
                return string.Empty;
            }

            // Each special character gets a single quote placed in front of it. The quote itself
            // is first in SpacialChars, so quotes added for later characters are not escaped
            // again: a/b.c becomes a'/b'.c, and it's becomes it''s.
            foreach (string splitter in SpacialChars)
            {
                displayText = displayText.Replace(splitter, "'" + splitter);
            }

            return displayText;
        }

        /// <summary>
        /// フィールドアイテム文字列を取得する。
        /// </summary>
        public static string GetFieldItem(string fieldPath, string optionStr = null)
        {
            // A null optionStr adds nothing, so GetFieldItem("Price") gives [Price].
            return "[" + fieldPath + optionStr + "]";
        }

        /// <summary>
        /// バンドを指定するパスのベース文字列を取得する。
        /// </summary>
        public static string GetRootBandInputText()
        {
            return "/";
        }

        /// <summary>
        /// バンドを指定するパスのベース文字列を取得する。
        /// </summary>
        public static string GetParentBandInputText()
        {
            return "../";
        }

        /// <summary>
        /// バンドを指定するパスのベース文字列を取得する。
        /// </summary>
        public static string GetChildBandInputText(string displayText, bool isLinked = false)
        {
            // Linked children get the // prefix, and names are escaped; for example, display text
            // A/B with isLinked true gives //A'/B/.
            return (isLinked ? LinkSeparator : null) + GetInputText(displayText) + "/";
        }

        /// <summary>
        /// フィールドを指定するパスのベース文字列を取得する。
        /// </summary>
        public static string GetFieldInputText(string displayText, bool isLinked = false)
        {
            return (isLinked ? LinkSeparator : null) + GetInputText(displayText);
        }

        /// <summary>
        /// 保存用フィールド名文字列を取得する。
        /// </summary>
        public static string GetFieldSaveText(IField field)
        {
            // The save format refers to the field by its id text, not by its name.
            return field.Id.Text;
        }

        /// <summary>
        /// テーブルのレコードの文字列を取得する。
        /// </summary>
        public static string GetRecordInputText(ITable table, RecordId recordId)
        {
            // Produces the escaped table name, a colon and the record number; for example, table
            // Orders with record 12 gives Orders:12.
            return string.Format("{0}:{1}", GetInputText(table.Name), recordId.Value);
        }

        /// <summary>
        /// 保存用レコード参照文字列を取得する。
        /// </summary>
        public static string GetRecordSaveItem(TableId tableId, RecordId recordId)
        {
            // Table id text and record id text are joined with no separator inside the
            // [record:...] brackets.
            return $"[{RecordPrefix}{tableId.Text}{recordId.Text}]";
        }

        /// <summary>
        /// 参照テーブルの表示名を取得する。
        /// </summary>
        public static string GetRefTableDisplayName(ITable table, IField field)
        {
            // The link target table's link-reference dictionary is checked for entries from this
            // table. With more than one, the field name is appended, as in Orders(Buyer);
            // otherwise the bare table name is used.
            return (GetLinkFieldCount(table.Db.GetTable(field.LinkInfo.LinkTableId), table.Id) > 1) ? table.Name + "(" + field.Name + ")" : table.Name;
        }

        /// <summary>
        /// 同じテーブル間の連結項目数を取得する。
        /// 連結がない場合は 0 が返る。
        /// </summary>
        private static int GetLinkFieldCount(ITable linkTable, TableId sourceTableId)
        {
            // A missing entry means there are no links from that source table, which counts as 0.
            if (linkTable.GetLinkRefDictionary().TryGetValue(sourceTableId, out var dic))
            {
                return dic.Count;
            }

            return 0;
        }

        #endregion

        private static readonly string[] SpacialChars =
        {
            "'",
            "[",
            "]",
            "/",
            ".",
            ":",
            "@",
        };

        /// <summary>
        /// 文字列を文字列リテラルに変換します。
        /// </summary>
        public static string GetStringLiteral(string str)
        {
            // Quotes are doubled, CR is removed and LF becomes a space, so CRLF turns into one
            // space, and null gives an empty literal. For example, He said "hi" followed by CRLF
            // and ok becomes "He said ""hi"" ok".
            string replaced = str?.Replace("\"", "\"\"").Replace("\r", "").Replace("\n", " ") ?? "";
            return $"\"{replaced}\"";
        }
    }
}
