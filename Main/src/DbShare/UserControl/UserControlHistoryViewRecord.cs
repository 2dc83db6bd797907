/*
 * Wraps one user-control history item as a display row whose DisplayName attributes supply the
 * column headers. The constructor resolves user, terminal and DB names once through the name store
 * and builds an initial description from the operation type. Afterwards callers can set an end
 * time, set login connection text and apply a filter that records the hidden state. Internal
 * getters return the raw ids and type from the wrapped item, not the resolved names.
 */
using System;
using DataStructure.UserControl;
using UtilitiesLib.Basic;
using WebApiCommon.License;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
    public class UserControlHistoryViewRecord
    {
        /// <summary>
        /// Source of truth for the internal getters, so ids stay available after names have been
        /// turned into display text.
        /// </summary>
        private readonly UserControlHistoryItemContent _content;

        [System.ComponentModel.DisplayName("開始日時")]
        public DateTime StartDateTime { get; }

        [System.ComponentModel.DisplayName("終了日時")]
        public DateTime? EndDateTime { get; private set; }

        [System.ComponentModel.DisplayName("操作")]
        public string Operation { get; }

        [System.ComponentModel.DisplayName("ユーザー")]
        public string UserName { get; }

        [System.ComponentModel.DisplayName("PC")]
        public string TerminalName { get; }

        [System.ComponentModel.DisplayName("DB")]
        public string DbName { get; }

        [System.ComponentModel.DisplayName("補足説明")]
        public string Description { get; private set; }

        public bool IsHidden { get; private set; }

        /// <summary>
        /// Names are looked up once here, so later changes in the name store do not reach an
        /// existing row.
        /// </summary>
        internal UserControlHistoryViewRecord(UserControlHistoryItemContent content, UserControlNameStore nameStore)
        {
            _content = content;

            StartDateTime = content.GetLocalTime();
            Operation = content.GetUserControlTypeName();
            UserName = nameStore.GetUserName(content.GetSpaceUserId());
            TerminalName = nameStore.GetTerminalName(content.GetTerminalId());
            DbName = nameStore.GetDbName(content.GetDbId());
            Description = GetInitialDescription(content, nameStore);
        }

        internal DateTime GetLocalTime()
        {
            return _content.GetLocalTime();
        }

        internal UserControlType GetControlType()
        {
            return _content.GetControlType();
        }

        internal SpaceUserId GetSpaceUserId()
        {
            return _content.GetSpaceUserId();
        }

        internal TerminalId GetTerminalId()
        {
            return _content.GetTerminalId();
        }

        internal DataStructure.DbId GetDbId()
        {
            return _content.GetDbId();
        }

        private static string GetInitialDescription(UserControlHistoryItemContent content,
            UserControlNameStore nameStore)
        {
            UserControlType controlType = content.GetControlType();
            // With no A payload the target falls back to SpaceUserId.Empty, and its name is still
            // looked up even for operation types that never use it.
            SpaceUserId targetUserId = content.A?.GetTargetUserId() ?? SpaceUserId.Empty;
            string targetUserName = nameStore.GetUserName(targetUserId);

            switch (controlType)
            {
                case UserControlType.RenameDb:
                    // A missing A makes both names interpolate as empty text, giving 「」→「」 rather
                    // than null.
                    return $"「{content.A?.S}」→「{content.A?.S2}」";

                case UserControlType.RestoreDb:
                    DateTime? dateTime = content.A?.GetLocalTime();
                    // A restore without a recorded time gets no description at all.
                    if (!dateTime.HasValue) return null;
                    return $"{dateTime.Value:yyyy/MM/dd HH:mm:ss} 時点にリストア";

                case UserControlType.AddUser:
                    return $"「{targetUserName}」を追加";

                case UserControlType.UpdateUser:
                    return $"「{targetUserName}」を更新";

                case UserControlType.DeleteUser:
                    return $"「{targetUserName}」を削除";

                case UserControlType.ResetUserPassword:
                    return $"「{targetUserName}」のパスワードをリセット";

                // Login and any other unlisted type start with a null description; login rows get
                // their text later from SetEndDateTime or SetLoginDescription.
                default:
                    return null;
            }
        }

        internal void SetEndDateTime(DateTime dateTime)
        {
            EndDateTime = dateTime;

            // Replaces whatever description was set before, including rename or user text, with a
            // relative duration from start to end followed by 接続.
            Description = $"{TimeUtility.GetRelativeString(dateTime, StartDateTime, false)}接続";
        }

        internal void SetLoginDescription(bool hasSession)
        {
            // Only login rows are touched, and only while no end time is set, so a duration
            // written by SetEndDateTime is never overwritten.
            if (_content.GetControlType() != UserControlType.Login) return;
            if (EndDateTime != null) return;

            Description = hasSession ? "接続中" : "通信切断 (終了日時不明)";
        }

        internal bool Filter(UserControlHistoryFilterSet filterSet)
        {
            // The return value is the hidden flag, so true means the filter rejected this row.
            IsHidden = filterSet.FilterFunc(this) == false;
            return IsHidden;
        }
    }
}
