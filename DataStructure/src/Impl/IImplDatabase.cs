/*
 * Internal database contract that adds to IDatabase the members the implementation needs. These
 * cover maximum table and value-list ids, a write lock returned as an IDisposable, and creating
 * tables from header content. Transactions can be applied either as objects or from a binary
 * reader at a given age. Notifications for data, session, custom data, errors, info, user info,
 * permissions and edit-lock loss are raised through Invoke-style calls.
 */
using System;
using System.IO;
using DataStructure.Serialization;
using DataStructure.Net;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure.Impl
{
    interface IImplDatabase : IDatabase
    {
        DbCommon Common { get; }
        int GetMaxTableId();
        int GetMaxValueListId();

        IDisposable BeginWriteLock();

        IImplTable NewTable(TableHeaderContent content);
        /// <summary>
        /// context defaults to null, so callers without a shared context can omit it.
        /// </summary>
        void NetApplyTransaction(ITransaction transaction, long newAge, SharedContext context = null);
        void ApplyTransactionBinary(long age, BinaryReader reader);
        void UpdateShareSetting(DbSettingsContent settings);
        void InvokeDataChanged(long newAge, bool timeChangeOnly = false);
        void InvokeSessionChanged();
        void InvokeCustomDataReceived(string name, byte[] bytes, DbMessageInfo messageInfo);
        /// <summary>
        /// Only msg and isFatal are required; the deletion, restoration and response-option details
        /// default to false, false and null.
        /// </summary>
        void InvokeErrorOccurred(string msg, bool isFatal, bool isDbDeleted = false, bool isRestoration = false, DbResponseOption responseOption = null);
        void InvokeInfoNotified(DbInfoEventArg arg);
        void InvokeUserInfoUpdated(UserInfoResult userInfo);
        void InvokePermissionsUpdated();
        void LostEditLock();
    }
}
