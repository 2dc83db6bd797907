/*
 * For every packing setting node the user turned off, removes the matching content from the
 * database copy being packed. Table, record and value list removals are queued on one transaction.
 * Layouts, output templates, records per page, zoom and CTI device settings are deleted or cleared
 * directly through the container. The tree is walked depth first, handling a node before its
 * children, so a table node is seen before its record nodes. _deletingTableIdSet carries that
 * knowledge between the two. Process holds the database access lock for the whole walk and hands
 * the transaction back to the caller, which decides whether to commit it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataStructure;
using Main.Cti;
using Main.Data;
using Main.DbCreation;
using Main.LayoutKeeping;
using Main.Output;

namespace Main.DbPacking
{
    /// <summary>共有DBの梱包時のデータ内容の処理</summary>
    internal class PackingDataProcessor
    {
        private readonly IDatabase _db;
        private readonly MainContainer _container;
        private readonly DataStructure.Util.IdCreator _idCreator;
        private readonly ITransaction _transaction;
        private OutputManager OutputManager => _container.OutputManager;
        /// <summary>
        /// Tables already queued for deletion during this walk. Record nodes of these tables are
        /// skipped because the whole table is going away.
        /// </summary>
        private readonly HashSet<TableId> _deletingTableIdSet = new HashSet<TableId>();


        public PackingDataProcessor(IDatabase db, MainContainer container)
        {
            _db = db;
            _container = container;
            _idCreator = new DataStructure.Util.IdCreator(db);
            // One transaction collects every table, record and value list deletion from the walk,
            // and Process returns it.
            _transaction = DbCreator.CreateTransaction(db);
        }

        public async Task<ITransaction> Process(IList<PackingItemViewNode> settingNodes)
        {
            using (_db.BeginAccessLock())
            {
                await ProcessInternal(settingNodes);
                return _transaction;
            }
        }

        private async Task ProcessInternal(IList<PackingItemViewNode> settingNodes)
        {
            // Leaf nodes have null ChildNodes, which ends the recursion here.
            if (settingNodes == null) { return; }
            foreach (var node in settingNodes)
            {
                // IsEnabled is a bool?, so only an explicit false triggers removal. A partially
                // checked node (null) removes nothing itself, but its children are still visited
                // below.
                if (node.IsEnabled == false)
                {
                    switch (node.ItemType)
                    {
                        case PackingItemType.None:
                            break;

                        case PackingItemType.Table:
                            // Ids from the settings tree are rebuilt through this database's
                            // IdCreator from their raw Value before use.
                            var tableId = GetTableId(node.TableId);
                            _transaction.DeletingTable(tableId);
                            _deletingTableIdSet.Add(tableId);
                            // レイアウト保存用にテーブルレイアウトを永続化したものもあるので削除
                            var namedLayouts = _container.TableLayoutManager.GetContent(null)
                                .FindTableContent(tableId)?.NamedLayouts;
                            // A table with no stored layout content yields null here, and nothing
                            // is deleted.
                            if (namedLayouts != null)
                            {
                                foreach (var layout in namedLayouts)
                                {
                                    await _container.TableLayoutManager.DeleteLayoutContent(tableId, layout);
                                }
                            }

                            break;

                        case PackingItemType.Record:
                            var tableId2 = GetTableId(node.TableId);
                            // Example: when a table node and its record node are both off, the
                            // table node runs first and adds the id, so this check prevents
                            // queuing record deletions for a table that is already being deleted.
                            if (_deletingTableIdSet.Contains(tableId2) == false)
                            {
                                var table = _db.GetTable(tableId2);
                                // Every record of the table is queued, each id rebuilt against
                                // this database.
                                var recordIdList = GetRecordIds(tableId2, table.GetAllRecordIdList());
                                _transaction.DeletingRecords(tableId2, recordIdList);
                            }

                            break;

                        case PackingItemType.OutputTemplate:
                            var tableId3 = GetTableId(node.TableId);
                            // Templates are matched by target table id, and each match is deleted
                            // on its own.
                            var templateDataList = OutputManager.GetTemplateDataList(null, null)
                                .Where(t => t.TargetTable.Id == tableId3);
                            foreach (var templateData in templateDataList)
                            {
                                await OutputManager.DeleteLayoutContent(templateData.Id);
                            }

                            break;
                        case PackingItemType.ValueList:
                            var valueListId = GetValueListId(node.ValueListId);
                            _transaction.DeletingValueList(valueListId);
                            break;

                        case PackingItemType.RecordsPerPage:
                            _container.LayoutKeeper.ClearRecordsPerPage();
                            break;

                        case PackingItemType.Zoom:
                            _container.LayoutKeeper.ClearAllZoom();
                            break;

                        case PackingItemType.CtiDeviceSetting:
                            var ctiSetting = CtiSettingData.Load(_container.DataStore, _db);
                            // If no CTI settings are stored, Load gives null and nothing is
                            // changed. Otherwise the device list is emptied and auto-connect is
                            // turned off before saving.
                            if (ctiSetting != null)
                            {
                                ctiSetting.Devices = new DeviceSetting[] { };
                                ctiSetting.AutoConnect = false;
                                ctiSetting.Save(_container.DataStore);
                            }

                            break;

                        default:
                            // Any item type not handled above stops the whole walk with an
                            // exception.
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // Children are processed whether or not this node is enabled, because a partly
                // checked parent can still hold disabled children.
                await ProcessInternal(node.ChildNodes);
            }
        }

        private IList<RecordId> GetRecordIds(TableId tableId, IList<RecordId> recordIdList)
        {
            return recordIdList.Select(id => _idCreator.GetRecordId(tableId.Value, id.Value)).ToArray();
        }

        private TableId GetTableId(TableId id)
        {
            return _idCreator.GetTableId(id.Value);
        }

        private ValueListId GetValueListId(ValueListId id)
        {
            return _idCreator.GetValueListId(id.Value);
        }
    }
}
