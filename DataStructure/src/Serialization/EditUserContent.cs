/*
 * Serializable record of who created and last updated a record or field. It stores user ids as
 * ints and times as UTC tick counts, and converts them back to SpaceUserId values and local times.
 */
using System;
using WebApiCommon.ShareSpace.UserControl;

namespace DataStructure.Serialization
{
    /// <summary>
    /// レコード/フィールドの編集ユーザー情報コンテンツ。
    /// </summary>
    public class EditUserContent
    {
        /// <summary>
        /// 作成ユーザーID
        /// </summary>
        public int Cu { get; set; }

        /// <summary>
        /// 作成時刻
        /// </summary>
        public long Ct { get; set; }

        /// <summary>
        /// 最終更新ユーザーID
        /// </summary>
        public int Lu { get; set; }

        /// <summary>
        /// 最終更新時刻
        /// </summary>
        public long Lt { get; set; }

        public SpaceUserId GetCreationUserId()
        {
            return SpaceUserId.Get(this.Cu);
        }

        public DateTime? GetCreationLocalTime()
        {
            // A tick count of zero or less means no time was recorded and gives null. Any other
            // value is read as UTC ticks and converted to the machine's local time zone.
            if(this.Ct <= 0)
            {
                return null;
            }
            return new DateTime(this.Ct, DateTimeKind.Utc).ToLocalTime();
        }

        public SpaceUserId GetLastUpdateUserId()
        {
            return SpaceUserId.Get(this.Lu);
        }

        public DateTime? GetLastUpdateLocalTime()
        {
            if (this.Lt <= 0)
            {
                return null;
            }
            return new DateTime(this.Lt, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
