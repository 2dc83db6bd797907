using System;
using System.Windows.Controls;
using DataStructure;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;

namespace UiSupporting.Managers
{
    /// <summary>
    /// Opens record cards from grid cells: the record itself, the records a link field points at
    /// (or a new record of the link table), and menus to choose one of several records.
    /// </summary>
    public class CardOpener
    {
        private const string NewRecordCaption = "（新規レコード）";

        private readonly UiGlobal _uiGlobal;
        private readonly Func<ICardBinder> _getCardBinderFunc;

        /// <summary>The popup that hides itself while a card opens from it, if any.</summary>
        public PopupState PopupState { get; set; }

        public CardOpener(UiGlobal uiGlobal, Func<ICardBinder> getCardBinderFunc)
        {
            _uiGlobal = uiGlobal;
            _getCardBinderFunc = getCardBinderFunc;
        }

        /// <summary>
        /// Opens the card of the record (a new record when recordId is empty), focusing fieldId.
        /// </summary>
        public ICard CardOpen(ITable table, RecordId recordId, Action<ICard> initializeAction, FieldId? fieldId, IRootRecord contentRecord = null)
        {
            PopupState?.Busy();
            RecordId? targetId = recordId.IsEmpty ? (RecordId?)null : recordId;
            return _uiGlobal.CardManager.Open(table, targetId, initializeAction, fieldId, contentRecord, _getCardBinderFunc?.Invoke());
        }

        /// <summary>
        /// A table link: opens the linked record, or for an empty cell a new record of the link
        /// table; initializeAction gets the opened card (e.g. to write the new id back).
        /// </summary>
        public void OpenCardTableLink(IViewRecord viewRecord, IField field, RecordId linkRecordId, Action<ICard> initializeAction)
        {
            ITable linkTable;
            using (_uiGlobal.Db.BeginAccessLock())
            {
                linkTable = field.GetLinkTable();
            }
            CardOpen(linkTable, linkRecordId, initializeAction, null);
        }

        /// <summary>
        /// An auto link: opens the linked record, or for an empty cell a new record of the link
        /// table whose link field starts with this record's source value.
        /// </summary>
        public void OpenCardAutoLink(IViewRecord viewRecord, IField field, RecordId linkRecordId)
        {
            ITable linkTable;
            IRootRecord contentRecord = null;
            using (_uiGlobal.Db.BeginAccessLock())
            {
                linkTable = field.GetLinkTable();
                var linkInfo = field.LinkInfo;
                if (linkRecordId.IsEmpty && !linkInfo.SourceFieldId.IsEmpty && !linkInfo.LinkFieldId.IsEmpty)
                {
                    var sourceValue = viewRecord.Record.GetCell(linkInfo.SourceFieldId);
                    if (sourceValue != null)
                    {
                        contentRecord = linkTable.CreateRecord();
                        contentRecord.SetCell(linkInfo.LinkFieldId, sourceValue);
                    }
                }
            }
            CardOpen(linkTable, linkRecordId, null, null, contentRecord);
        }

        /// <summary>A menu with one item per record; choosing one runs action with its id.</summary>
        public ContextMenu CreateRecordMenu(RecordId[] recordIds, string[] displayStrings, Action<RecordId> action)
        {
            var menu = new ContextMenu();
            for (var i = 0; i < recordIds.Length; i++)
            {
                var recordId = recordIds[i];
                var caption = recordId.IsEmpty ? NewRecordCaption : (i < displayStrings?.Length ? displayStrings[i] : recordId.ToString());
                var item = new MenuItem { Header = caption };
                item.Click += (_, __) => action(recordId);
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>Like the above, captioned with the records of the field's link table.</summary>
        public ContextMenu CreateRecordMenu(RecordId[] recordIds, IField field, Action<RecordId> action)
        {
            var captions = new string[recordIds.Length];
            using (_uiGlobal.Db.BeginAccessLock())
            {
                var linkTable = field.GetLinkTable();
                for (var i = 0; i < recordIds.Length; i++)
                    captions[i] = recordIds[i].IsEmpty ? NewRecordCaption : linkTable.GetCaptionName(recordIds[i]);
            }
            return CreateRecordMenu(recordIds, captions, action);
        }

        /// <summary>
        /// A menu to choose one of the values of a multi-value link field; record ids are shown by
        /// the caption of the link table's record.
        /// </summary>
        public static ContextMenu CreateLinkValueSelectContextMenu(IField linkField, Array values, Action<object> selectAction)
        {
            var menu = new ContextMenu();
            var linkTable = linkField.IsLink() ? linkField.GetLinkTable() : null;
            foreach (var value in values)
            {
                var caption = value is RecordId recordId && linkTable != null
                    ? linkTable.GetCaptionName(recordId)
                    : value?.ToString();
                var item = new MenuItem { Header = caption };
                var selected = value;
                item.Click += (_, __) => selectAction(selected);
                menu.Items.Add(item);
            }
            return menu;
        }
    }
}
