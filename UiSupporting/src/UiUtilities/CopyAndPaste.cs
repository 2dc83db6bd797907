/*
 * Puts selected record IDs on the clipboard together with plain text, and reads record IDs back on
 * paste. The IDs are stored as JSON in a MemoryStream under a custom format name, tagged with the
 * table ID and AppSerial. On paste that payload is used only when both tags match the target table
 * and the current AppSerial. Otherwise the plain text is matched against each record's caption,
 * and no match or several matches raise CopyAndPasteException.
 */
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Linq;
using DataStructure.Serialization;
using UtilitiesLib.Basic;

namespace UiSupporting.UiUtilities {
    /// <summary>
    /// コピー・ペーストデータのシリアライズ。
    /// </summary>
    public static class CopyAndPaste {
        #region Fields

        /// <summary>
        /// The clipboard format name for the JSON record-ID stream; the writer and the reader must
        /// use the same string.
        /// </summary>
        private const string RecordIdsFormatName = "Brirarel.RecordIds";

        #endregion
        #region Properties

        /// <summary>
        /// Compared with the serial stored in the payload, so IDs copied under a different serial
        /// are ignored and the text fallback is used instead.
        /// </summary>
        public static long AppSerial { get; set; }

        #endregion
        #region Methods

        [Conditional("DEBUG")]
        private static void VerifyInitialize() {}

        public static DataObject GetRecordIdsDataObject(TableId tableId, RecordId[] recordIds, string text) {
            DataObject ret = new DataObject();

            MemoryStream recordIdsStream = GetRecordIdsMemoryStream(tableId, recordIds);
            ret.SetData(RecordIdsFormatName, recordIdsStream);
            ret.SetText(text);

            return ret;
        }

        /// <summary>
        /// コピー・ペーストデータからレコードIDを取り出します。
        /// </summary>
        /// <param name="isMultiValue">複数選択可能かどうかを示す値。</param>
        /// <returns>レコードID。</returns>
        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        public static RecordId[] GetRecordIds(IDataObject dataObj, ITable table, bool isMultiValue) {
            if (dataObj.GetData(RecordIdsFormatName) is MemoryStream recordIdsStream) {
                var content = (TableRecordIdsContent)JsonUtility.Deserialize(recordIdsStream, typeof(TableRecordIdsContent));
                if (content != null) {
                    if (content.IsEmpty) {
                        return RecordId.EmptyArray;
                    } else if (content.Table == table.Id.Value && content.AppSerial == AppSerial) {
                        RecordId[] ret = content.GetRecordId();
                        // When only one value is allowed, a payload with several records is cut to
                        // its first ID; for example, three IDs with isMultiValue false return only
                        // the first.
                        if (isMultiValue || ret.Length <= 1) {
                            return ret;
                        } else {
                            return new[] { ret[0] };
                        }
                    }
                }
            }

            // 違う制御器からの場合
            if (dataObj.GetData(DataFormats.UnicodeText) is var text && text is string str) {
                // 文字列の場合は検索で取得
                if (string.IsNullOrEmpty(str)) {
                    // Empty text gives null, the same result as a data object that has neither a
                    // payload nor text.
                    return null;
                } else {
                    var result = table
                        .Where(record => record.GetCaptionName() == str)
                        .Select(record => record.Id)
                        .ToArray();

                    // The caption must match exactly one record; no match or several matches
                    // throw, with the text in the message.
                    switch (result.Length) {
                    case 0:
                        throw new CopyAndPasteException("レコード「" + str + "」が見つかりません。");
                    case 1:
                        return result;
                    default:
                        throw new CopyAndPasteException("レコード「" + str + "」が複数あり、一つに特定できません。");
                    }
                }
            }
            return null;
        }

        private static MemoryStream GetRecordIdsMemoryStream(TableId tableId, RecordId[] recordIds) {
            var content = new TableRecordIdsContent(tableId, recordIds, AppSerial);
            return new MemoryStream(JsonUtility.Serialize(content));
        }

        #endregion
    }

    public class CopyAndPasteException : Exception {
        #region Constructors

        public CopyAndPasteException(string msg) : base(msg) {}

        #endregion
    }
}
