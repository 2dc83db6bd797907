using System;

namespace DataStructure.EditLock
{
    /// <summary>
    /// 編集ロック管理のインターフェース
    /// </summary>
    public interface ILockManager
    {
        /// <summary>
        /// 基準のロック番号
        /// </summary>
        long BaseLockNo { get; }

        /// <summary>
        /// ロック状態が変わったとき
        /// </summary>
        event EventHandler<LockResult> LockChanged;

        /// <summary>
        /// ロック状態のダンプ文字列を取得する
        /// </summary>
        string GetDumpString();

        /// <summary>
        /// ロック情報の取得
        /// </summary>
        /// <param name="lockNo">ロック番号</param>
        LockInfo GetLockInfo(EditLockNo lockNo);
    }
}
