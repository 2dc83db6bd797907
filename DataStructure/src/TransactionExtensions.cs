/*
 * Extension helpers for ITransaction: GetImplTransaction narrows a transaction to its
 * implementation interface, and the other methods use it or the owning database to commit, to copy
 * the database's auto-number bytes into the transaction before an upload, and, in DEBUG builds
 * only, to check the held locks against the lock the transaction needs.
 */
using DataStructure.EditLock;
using DataStructure.Impl;
using System;
using System.Diagnostics;
using UtilitiesLib.Basic;

namespace DataStructure {

    /// <summary>
    /// ITransaction の拡張メソッド集。
    /// </summary>
    public static class TransactionExtensions {

        /// <summary>
        /// IImplTransaction を返します。
        /// </summary>
        internal static IImplTransaction GetImplTransaction(this ITransaction transaction) {
            IImplTransaction implTransaction = transaction as IImplTransaction;
            // An ITransaction that does not also implement IImplTransaction is rejected with
            // ArgumentException instead of yielding null.
            if (transaction is IImplTransaction == false) {
                // ここには来ないはず。
                throw new ArgumentException("transaction");
            }
            return implTransaction;
        }

        /// <summary>
        /// データベースにコミットし、トランジション年齢を返します。
        /// </summary>
        public static long Commit(this ITransaction transaction) {
            return transaction.Db.Commit(transaction);
        }

        public static void SetupUpload(this ITransaction transaction, IDatabase db) {
            byte[] autoNumberInfo = db.GetDbCommon().AutoNumberBytes;
            // With no auto-number bytes in the database, the transaction is left unchanged.
            if (autoNumberInfo != null) {
                transaction.GetImplTransaction().SetAutoNumberInfo(autoNumberInfo);
            }
        }

        #region 内部メソッド

        /// <summary>
        /// 必要なロックに対するチェック。
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="lockManager"></param>
        [Conditional("DEBUG")]
        internal static void VerifyNecessaryLock(this ITransaction transaction, LockManager lockManager) {
            // Hands the held lock numbers, the required lock and the database's session id to
            // LockManager.LockCheck.
            EditLockNo[] lockNos = transaction.GetLockNos();
            LockInfo necessaryInfo = transaction.GetNecessaryLock();
            lockManager.LockCheck(lockNos, necessaryInfo, transaction.Db.SessionId);
        }
        #endregion
    }
}
