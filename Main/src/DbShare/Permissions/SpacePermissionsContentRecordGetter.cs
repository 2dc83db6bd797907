/*
 * Turns a space's detailed permission settings into flat text rows for display. Rows are grouped
 * under headings for the space, common DB items, each listed DB, PCs and users. A database gets
 * its own group only when it appears both in the settings and in the space property. Those groups
 * follow GetDbProperties order: active DBs by name, then trashed DBs by name.
 */
using System.Collections.Generic;
using Main.DbShare.Permissions;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;

namespace Main.DbShare.Permissions
{
    internal class SpacePermissionsContentRecordGetter
    {
        private readonly ShareSpaceProperty _spaceProperty;

        public SpacePermissionsContentRecordGetter(ShareSpaceProperty spaceProperty)
        {
            _spaceProperty = spaceProperty;
        }

        public IList<PermissionsTextViewRecord> GetViewRecords(SpacePermissionsContent spaceContent)
        {
            var recordList = new List<PermissionsTextViewRecord>();
            // Null content or null detail gives an empty list, not null.
            if (spaceContent?.Detail != null)
            {
                GetViewRecordsInternal(spaceContent.Detail, recordList);
            }
            return recordList;
        }

        private void GetViewRecordsInternal(SpaceDetailPermissionsContent spaceContent, IList<PermissionsTextViewRecord> recordList)
        {
            // Each group is a NameItemList built on a heading and the shared list, and is disposed
            // at the end of its block, so groups are written in block order.
            using (var spaceViewNode = new NameItemList("共有スペース", recordList))
            {
                spaceViewNode.Add(spaceContent.SpaceRename, "スペース名変更");
            }

            using (var dbCommonViewNode = new NameItemList("DB共通", recordList))
            {
                dbCommonViewNode.Add(spaceContent.DbOpen, "開く");
                dbCommonViewNode.Add(spaceContent.DbAdd, "追加");
                dbCommonViewNode.Add(spaceContent.DbDelete, "削除");
                dbCommonViewNode.Add(spaceContent.DbRename, "名前変更");
                dbCommonViewNode.Add(spaceContent.DbHistory, "更新履歴の表示");
                dbCommonViewNode.Add(spaceContent.DbDownload, "PCにダウンロード");
                dbCommonViewNode.Add(spaceContent.DbRestore, "過去の状態にリストア");
                dbCommonViewNode.Add(spaceContent.DbShowTrashBox, "ごみ箱を表示");
                dbCommonViewNode.Add(spaceContent.DbReturnFromTrashBox, "ごみ箱から復元");
            }

            // A null or empty Dbs map skips all per-DB groups.
            if (spaceContent.Dbs?.Count > 0)
            {
                foreach (var dbProperty in GetDbProperties(_spaceProperty))
                {
                    var dbId = dbProperty.Db;
                    // Databases of the space that have no entry in the settings map get no group.
                    if (spaceContent.Dbs.TryGetValue(dbId, out var dbContent))
                    {
                        var dbName = dbProperty.Name;
                        using (var dbViewNode = new NameItemList($"「{dbName}」DB", recordList))
                        {
                            // Per-DB items also pass the space-wide setting of the same item as a
                            // third argument.
                            dbViewNode.Add(dbContent.DbOpen, "開く", spaceContent.DbOpen);
                            dbViewNode.Add(dbContent.DbDelete, "削除", spaceContent.DbDelete);
                            dbViewNode.Add(dbContent.DbRename, "名前変更", spaceContent.DbRename);
                            dbViewNode.Add(dbContent.DbHistory, "更新履歴の表示", spaceContent.DbHistory);
                            dbViewNode.Add(dbContent.DbDownload, "PCにダウンロード", spaceContent.DbDownload);
                            dbViewNode.Add(dbContent.DbRestore, "過去の状態にリストア", spaceContent.DbRestore);
                        }
                    }
                }
            }

            using (var terminalViewNode = new NameItemList("PC", recordList))
            {
                terminalViewNode.Add(spaceContent.TerminalJoin, "スペースへ参加させる");
                terminalViewNode.Add(spaceContent.TerminalRelease, "参加を解除する");
            }

            using (var userViewNode = new NameItemList("ユーザー", recordList))
            {
                userViewNode.Add(spaceContent.UserManagement, "ユーザー管理");
                userViewNode.Add(spaceContent.UserPermissions, "アクセス権の設定");
                userViewNode.Add(spaceContent.UserHistory, "操作履歴の表示");
            }
        }

        /// <summary>
        /// Lazy iterator that copies each list before sorting, so the space property's own lists
        /// keep their order. Active DBs are yielded sorted by culture-aware name comparison, then
        /// trash DBs sorted separately, so the two never interleave. Either list may be null and is
        /// then skipped.
        /// </summary>
        public static IEnumerable<DbProperty> GetDbProperties(ShareSpaceProperty spaceProperty)
        {
            if (spaceProperty.Dbs != null)
            {
                var orderedList = new List<DbProperty>(spaceProperty.Dbs);
                orderedList.Sort((a, b) => string.Compare(a.Name, b.Name));

                foreach (var item in orderedList)
                {
                    yield return item;
                }
            }

            if (spaceProperty.TrashDbs != null)
            {
                var orderedList = new List<DbProperty>(spaceProperty.TrashDbs);
                orderedList.Sort((a, b) => string.Compare(a.Name, b.Name));

                foreach (var item in orderedList)
                {
                    yield return item;
                }
            }
        }
    }
}
