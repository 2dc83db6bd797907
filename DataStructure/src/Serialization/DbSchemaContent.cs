/*
 * Serializable undo/redo snapshot of a whole database schema. It holds the app version text,
 * sharing and owner information, age counters, table schemas and value lists with their maximum
 * ids, the auto-number bytes and the unique properties. The internal constructor takes all of
 * these from an IImplDatabase and its Common part. SetContext is passed on to every table.
 */
using System.Linq;
using CommonData;
using DataStructure.Impl;
using WebApiCommon.Db;

namespace DataStructure.Serialization
{
    /// <summary>
    /// undo/redo用のデータベース。
    /// </summary>
    /// <remarks>可変だが次のような制限がある。
    /// ・格納される順序はそれぞれのIdで昇順
    /// ・格納される要素は編集に許される頻度でのみ追加される
    /// ・削除は存在し得る
    /// </remarks>
    public class DbSchemaContent : ActionContent
    {
        public string AppVersion { get; set; }

        public long ShareDbId { get; set; }

        public long ShareSettingAge { get; set; }

        public string OwnerId { get; set; }

        public string OwnerName { get; set; }

        public long Age { get; set; }

        public long AllSchemaAge { get; set; }

        public TableSchemaContent[] Tables { get; set; }

        public int MaxTableId { get; set; }

        public ValueListContent[] ValueLists { get; set; }

        public int MaxValueListId { get; set; }

        public byte[] AutoNumber { get; set; }

        public DbUniquePropertiesContent UniqueProperties { get; set; }

        public DbSchemaContent()
        {
        }

        /// <summary>
        /// Tables and value lists are copied in the order of the database's id lists. AppVersion
        /// becomes null when the database has no version.
        /// </summary>
        internal DbSchemaContent(IImplDatabase db)
        {
            this.AppVersion = db.AppVersion?.ToString();
            this.ShareDbId = db.ShareDbId.Value;
            this.ShareSettingAge = db.ShareSettingAge;
            this.OwnerId = db.OwnerId;
            this.OwnerName = db.OwnerName;
            this.Age = db.Age;
            this.AllSchemaAge = db.GetAllSchemaAge();
            this.Tables = db.TableIds.Select(id => new TableSchemaContent(db.GetImplTable(id))).ToArray();
            this.MaxTableId = db.GetMaxTableId();
            this.ValueLists = db.ValueListIds.Select(id => new ValueListContent(db.GetValueList(id))).ToArray();
            this.MaxValueListId = db.GetMaxValueListId();
            this.AutoNumber = db.Common.AutoNumberBytes;
            this.UniqueProperties = db.Common.GetUniqueProperties();
        }

        public VersionInfo GetAppVersion()
        {
            return VersionInfo.Parse(AppVersion);
        }

        /// <summary>
        /// 子要素のSetContextを呼び出す。
        /// </summary>
        protected override void TraverseSettingContext(SharedContext context)
        {
            // A null table array passes nothing on; value lists do not receive the context.
            var ts = this.Tables;
            if (ts == null) return;
            foreach (var t in ts)
            {
                t.SetContext(context);
            }
        }
    }
}
