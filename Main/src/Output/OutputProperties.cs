/*
 * Bundles two optional record-supplying callbacks for output and exposes them so that a missing
 * callback, or one returning null, yields an empty list instead of null.
 */
using System.Collections.Generic;
using DataStructure;
using DataStructure.Permissions;

namespace Main.Output {
    /// <summary>
    /// 出力するテーブルの情報をまとめたクラス
    /// </summary>
    public class OutputProperties {
        /// <summary>
        /// 表示中のレコードを取得するFUNCTIONを取得／設定する
        /// </summary>
        public System.Func<IList<IRootRecord>> GetShownRecordsFunc { get; set; }

        /// <summary>
        /// 選択中のレコードを取得するFUNCTIONを取得／設定する
        /// </summary>
        public System.Func<IList<IRootRecord>> GetSelectedRecordsFunc { get; set; }

        /// <summary>
        /// 表示中のレコードを取得する。
        /// </summary>
        /// <returns></returns>
        public IList<IRootRecord> GetShownRecords() {
            // The callback runs on every call, including each count, so records are fetched again
            // every time.
            return GetShownRecordsFunc?.Invoke() ?? System.Array.Empty<IRootRecord>();
        }

        /// <summary>
        /// 選択中のレコードを取得する。
        /// </summary>
        /// <returns></returns>
        public IList<IRootRecord> GetSelectedRecords() {
            return GetSelectedRecordsFunc?.Invoke() ?? System.Array.Empty<IRootRecord>();
        }

        /// <summary>
        /// 表示中のレコード数を取得する。
        /// </summary>
        /// <returns></returns>
        public int GetShownRecordCount() {
            return GetShownRecords().Count;
        }

        /// <summary>
        /// 選択中のレコード数を取得する。
        /// </summary>
        /// <returns></returns>
        public int GetSelectedRecordCount() {
            return GetSelectedRecords().Count;
        }
    }
}
