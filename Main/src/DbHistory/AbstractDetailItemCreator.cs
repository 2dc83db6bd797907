/*
 * Builds a tree of label/value DetailItem nodes that describe one history entry. Subclasses call
 * CreateItem with an action that opens nested Layer scopes and calls the Add overloads inside
 * them. Each Layer saves the enclosing current value and child list and starts fresh ones. Its
 * disposer wraps the collected children into one item, appends that item to the parent list (or
 * stores it as the result at the root), and restores the saved state. The root layer holds a
 * database access lock until the whole tree is built, and Db must be set before any table or field
 * name lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonData;
using DataStructure;
using DataStructure.History;
using DataStructure.Permissions;
using DataStructure.Util;
using JetBrains.Annotations;
using UiSupporting;
using UiSupporting.ConditionalFormatting;
using UtilitiesLib;
using WebApiCommon.License;

namespace Main.DbHistory
{
    internal abstract class AbstractDetailItemCreator
    {
        /// <summary>
        /// Default formats, applied when a caller passes no format of its own.
        /// </summary>
        private const string TableFormat = "テーブル: {0}";
        private const string FieldFormat = "フィールド: {0}";

        private IDatabase _db;
        
        /// <summary>
        /// Assigned only when the root layer is disposed, so it stays null until the first
        /// CreateItem finishes and is replaced by each later one.
        /// </summary>
        private DbHistoryViewModel.DetailItem _resultItem;
        /// <summary>
        /// Value of the innermost open layer; SetValue overwrites it, and the layer's disposer
        /// reads it.
        /// </summary>
        private string _currentValue;
        /// <summary>
        /// Child list of the innermost open layer; it is null outside any layer, and that null is
        /// how Layer recognises the root.
        /// </summary>
        private List<DbHistoryViewModel.DetailItem> _childItemList;

        #region プロパティ

        // 通常はnullが入る
        [CanBeNull]
        public string RootLabel { get; set; }
        [NotNull]
        protected DbHistoryModelManager ModelManager { get; }

        protected DbHistoryContentProcessor ContentProcessor { get; }
        [NotNull]
        protected DbPermissionsHolder DbPermissions { get; private set; }
        [CanBeNull]
        public IDatabase Db
        {
            get => _db;
            set
            {
                _db = value;
                // Setting Db rebuilds the permission holder from the previous holder and the new
                // database, and replaces IdCreator, so IdCreator stays null until Db is first
                // assigned.
                DbPermissions = new DbPermissionsHolder(DbPermissions, value);
                IdCreator = new IdCreator(value);
            }
        }

        [CanBeNull]

        public IdCreator IdCreator { get; private set; }


        #endregion

        #region コンストラクタ

        protected AbstractDetailItemCreator([NotNull] DbHistoryModelManager modelManager, [NotNull] DbPermissionsHolder dbPermissions)
        {
            ModelManager = modelManager;
            ContentProcessor = modelManager.ContentProcessor;
            DbPermissions = dbPermissions;
        }

        #endregion

        /// <summary>
        /// The root layer takes RootLabel as its label, so a null RootLabel gives the result item a
        /// null label.
        /// </summary>
        public void CreateItem<T>(T data, [NotNull] Action<T> action)
        {
            using (Layer(RootLabel)) {
                action(data);
            }
        }

        public DbHistoryViewModel.DetailItem GetResultItem()
        {
            return _resultItem;
        }

        /// <summary>
        /// Lets a subclass set the enclosing layer's value after its children are added, because
        /// the disposer reads the value only when the layer closes.
        /// </summary>
        protected void SetValue([NotNull] string value)
        {
            _currentValue = value;
        }

        [NotNull]
        protected string GetTableName(TableId tableId, [CanBeNull] string format = null)
        {
            // An empty id returns an empty string without touching Db, so Db may still be null in
            // that case.
            if (tableId.IsEmpty)
                return "";

            var table = Db.GetTable(tableId);
            // A deleted table shows the deleted marker in place of its name, and a null name
            // becomes an empty string before formatting.
            string name = table.IsDeleted ? "(削除済み)" : table.Name ?? "";
            return string.Format(format ?? TableFormat, name);
        }

        [NotNull]
        protected string GetFieldName(TableId tableId, FieldId fieldId, [CanBeNull] string format = null)
        {
            if (tableId.IsEmpty || fieldId.IsEmpty)
                return "";

            var field = Db.GetTable(tableId).GetField(fieldId);
            // A field missing from the table shows the deleted marker; the table lookup itself has
            // no null check here.
            string name = field is not null ? field.Name ?? "" : "(削除済み)";
            return string.Format(format ?? FieldFormat, name);
        }


        [NotNull]
        protected string GetTerminalName(TerminalId terminalId)
        {
            return ContentProcessor.GetTerminalName(terminalId);
        }

        protected void Add([NotNull] string label, bool b)
        {
            string value = GetBoolValue(b);
            Add(label, value);
        }

        protected void Add([NotNull] Enum e, [NotNull] string value)
        {
            string label = NameAttribute.GetName(e);
            Add(label, value);
        }

        protected void Add([NotNull] string label, [NotNull] Enum e)
        {
            string value = NameAttribute.GetName(e);
            Add(label, value);
        }

        protected void Add([NotNull] string label, TableId tableId)
        {
            Add(label, GetTableName(tableId));
        }

        protected void Add([NotNull] string label, TableId tableId, FieldId fieldId)
        {
            Add(label, GetFieldName(tableId, fieldId));
        }

        protected void Add([NotNull] string label, TableId tableId, FieldId[] fieldIds)
        {
            // Empty ids are dropped and each name is formatted bare with "{0}", so the field
            // prefix appears only once; for example, fields A and B give "フィールド: A, B". A null or
            // all-empty array still adds the item, with an empty value.
            var texts = fieldIds?
                .Where(id => !id.IsEmpty)
                .Select(id => GetFieldName(tableId, id, "{0}"))
                .ToArray() ?? new string[0];
            if (texts.Length == 0) {
                Add(label, "");
                return;
            }

            string text = string.Join(", ", texts);
            Add(label, string.Format(FieldFormat, text));
        }

        protected void Add([NotNull] string label, TerminalId terminalId)
        {
            Add(label, GetTerminalName(terminalId));
        }

        protected void Add([NotNull] string label, [NotNull] string value,
            DbHistoryViewModel.DetailText detailText = null, CellFormat format = null)
        {
            // Appends to the innermost open layer, so it must be called inside a Layer scope.
            _childItemList.Add(CreateDetailItem(label, value, detailText: detailText, format: format));
        }

        protected void AddIfNotNull([NotNull] string label, [CanBeNull] string value)
        {
            // 値がnullの場合は追加しない（保存バージョンが古い場合など）
            if (value is null)
                return;

            Add(label, value);
        }

        [NotNull]
        protected IDisposable Layer([NotNull] Enum e)
        {
            string label = NameAttribute.GetName(e);
            return Layer(label);
        }

        [NotNull]
        protected IDisposable Layer([NotNull] string label, bool b)
        {
            string value = GetBoolValue(b);
            return Layer(label, value);
        }

        [NotNull]
        protected IDisposable Layer([NotNull] string label, [NotNull] string value = "", bool valueIsTitle = false)
        {
            // The enclosing state is saved here so the disposer can restore it. Layers must close
            // in reverse order of opening, as nested using blocks do, or the stack is corrupted.
            string prevValue = _currentValue;
            var prevChildItemList = _childItemList;

            bool isRoot = prevChildItemList is null;
            // ルートの場合はdbがnullの可能性もあるのでロックの取得を遅らせる（履歴参照のロック回避）
            var dbLock = GetDbLock(isRoot);

            _currentValue = value;
            _childItemList = new List<DbHistoryViewModel.DetailItem>();
            return new Disposer(() => {
                // A layer with no children gets null Children, not an empty array.
                var children = _childItemList.Count > 0 ? _childItemList.ToArray() : null;
                // The value is read at dispose time, so a SetValue call made inside the layer
                // takes effect.
                var item = CreateDetailItem(label, _currentValue, children);
                item.ValueIsLabel = valueIsTitle;

                if (isRoot)
                    _resultItem = item;
                else
                    prevChildItemList.Add(item);

                _currentValue = prevValue;
                _childItemList = prevChildItemList;

                // The lock is released only after the root item is stored and the state is
                // restored.
                dbLock?.Dispose();
            });
        }

        // カッコで囲むときなど
        [NotNull]
        protected static DbHistoryViewModel.DetailText CreateDetailText([NotNull] string label, [NotNull] string text)
        {
            return new DbHistoryViewModel.DetailText {
                Label = label,
                Text = text,
            };
        }

        [CanBeNull]
        private IDisposable GetDbLock(bool isRoot)
        {
            // Only the root layer takes a lock; nested layers get null, and a null Db also gives
            // null.
            return !isRoot ? null : Db?.BeginAccessLock();
        }

        [NotNull]
        private static DbHistoryViewModel.DetailItem CreateDetailItem(
            [NotNull] string label, [NotNull] string value,
            [CanBeNull] DbHistoryViewModel.DetailItem[] children = null,
            DbHistoryViewModel.DetailText detailText = null, CellFormat format = null)
        {
            return new DbHistoryViewModel.DetailItem {
                Label = label,
                Value = value,
                Children = children,
                DetailText = detailText,
                CellFormat = format
            };
        }

        [NotNull]
        private static string GetBoolValue(bool b)
        {
            // Booleans are shown as yes/no text.
            return b ? "はい" : "いいえ";
        }
    }
}
