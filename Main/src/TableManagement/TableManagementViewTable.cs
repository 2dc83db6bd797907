/*
 * Holds view records for the tables that the permissions allow, in the order the database sorts
 * them. Update rebuilds the list and keeps existing record objects by table id, then raises one
 * Reset event so bound views refresh.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using DataStructure;
using DataStructure.Permissions;
using JetBrains.Annotations;
using UtilitiesLib.Collections;

namespace Main.TableManagement {
    internal class TableManagementViewTable : AbstractList<TableManagementViewRecord>, INotifyCollectionChanged {
        [NotNull]
        private readonly DbPermissionsHolder _dbPermissions;

        [NotNull]
        private readonly List<TableManagementViewRecord> _list = new List<TableManagementViewRecord>();

        /// <summary>
        /// The empty default handler lets NotifyCollectionChanged raise the event with no null
        /// check when nothing is subscribed.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged = (a, b) => { };

        public TableManagementViewTable([NotNull] DbPermissionsHolder dbPermissions) {
            _dbPermissions = dbPermissions;
        }

        internal void NotifyCollectionChanged() {
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public TableManagementViewRecord GetViewRecord(ITable table) {
            // The match compares table references, not ids, and returns null when no record holds
            // that table.
            return _list.FirstOrDefault(record => record.Table == table);
        }

        public void Update(IDatabase db) {
            // Records are indexed by Id before clearing so they can be reused, and ToDictionary
            // throws if two share an Id.
            Dictionary<TableId, TableManagementViewRecord> d = _list.ToDictionary(table => table.Id);
            _list.Clear();
            foreach (ITable t in db.GetTablesBySort(_dbPermissions)) {
                if (!d.TryGetValue(t.Id, out TableManagementViewRecord record)) {
                    // Only tables seen for the first time get a new record.
                    record = new TableManagementViewRecord(t, _dbPermissions);
                }
                _list.Add(record);
            }
            NotifyCollectionChanged();
        }

        protected override int ListGetCount() => _list.Count;
        protected override TableManagementViewRecord ListGetItem(int index) => _list[index];
        protected override IEnumerator<TableManagementViewRecord> ListGetEnumerator() => _list.GetEnumerator();
    }
}
