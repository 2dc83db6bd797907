/*
 * Holds the arguments for a linked-records pane, plus the latest linked record and record
 * position, until CreateRealPane builds a full LinkRefRecordsPane on the same ContentPane with the
 * same ZoomProperty. Until then, edit-related calls do nothing and report success with nothing to
 * commit. Layout-width, display-record, layout-setting and zoom-window calls throw
 * InvalidOperationException. GetCardTableLayoutContent returns the stored content only when its
 * flag matches. Zoom is read from the parent window's layout keeper.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using DataStructure;
using Infragistics.Windows.DockManager;
using Main.LayoutKeeping;
using Main.LayoutKeeping.FieldWidth;
using UiSupporting;
using UiSupporting.DataGrid;

namespace Main.Card
{
    class InitialLinkRefRecordsPane : ILinkRefRecordsPane
    {
        readonly CardWindow _parentWindow;
        readonly UiGlobal _uiGlobal;
        readonly ITable _table;
        readonly FieldId _fieldId;
        readonly CardTableLayoutContent _tableLayoutContent;
        readonly LinkRefRecordsPane.ZoomProperty _zoomProperty;

        /// <summary>
        /// Replaced by UpdateData, so CreateRealPane hands the newest record to the real pane.
        /// </summary>
        ViewRootRecord _linkedRecord;
        /// <summary>
        /// Last position given to JumpRecordTo, or the default value if it was never called; it is
        /// replayed on the real pane after creation.
        /// </summary>
        RecordPosition _recordPosition;

        public ITable Table => _table;

        public TableId TableId => _table.Id;

        public FieldId FieldId => _fieldId;

        public IBand Band => _table.GetRootBand();

        public ContentPane ContentPane { get; }

        public bool HandleTabInItem => true;

        public bool IsKeyboardFocusWithin => ContentPane.IsKeyboardFocusWithin;

        public int Zoom => GetZoom();

        public InitialLinkRefRecordsPane(
            CardWindow parent,
            ContentPane contentPane,
            UiGlobal uiGlobal,
            ITable table,
            FieldId fieldId,
            ViewRootRecord linkedViewRootRecord,
            CardTableLayoutContent tableLayoutContent)
        {
            _parentWindow = parent;
            _uiGlobal = uiGlobal;
            _table = table;
            _fieldId = fieldId;
            _linkedRecord = linkedViewRootRecord;
            _tableLayoutContent = tableLayoutContent;
            // This one object is also passed to the real pane, so the zoom read by GetZoom here
            // and the real pane's zoom keeper are keyed by the same property.
            _zoomProperty = new LinkRefRecordsPane.ZoomProperty
            {
                Table = table,
                ParentTable = _parentWindow.Table,
            };

            ContentPane = contentPane;
        }

        public ILinkRefRecordsPane CreateRealPane()
        {
            var pane = new LinkRefRecordsPane(
                _parentWindow,
                ContentPane,
                _uiGlobal,
                _table,
                _fieldId,
                _linkedRecord,
                _tableLayoutContent,
                _zoomProperty);

            // The jump is queued at Loaded priority instead of being called directly, so it runs
            // after higher-priority dispatcher work for the new pane. The lambda reads
            // _recordPosition when it runs, not when it is queued.
            pane.Dispatcher.BeginInvoke(new Action(() => pane.JumpRecordTo(_recordPosition)), DispatcherPriority.Loaded);
            return pane;
        }

        /// <summary>
        /// Nothing is shown yet, so there is nothing to focus.
        /// </summary>
        public void Activate(bool isForward)
        {
        }

        public void UpdateData(ViewRootRecord record, bool isLayoutEditing)
        {
            _linkedRecord = record;
        }

        public void UpdateHeader(bool detail)
        {
            ContentPane.Header = LinkRefRecordsPane.GetHeaderName(detail, _table, _fieldId);
        }

        /// <summary>
        /// No grid exists, so nothing can be pending; ending edit mode, unlocking and building a
        /// transaction all succeed at once.
        /// </summary>
        public bool HasDataToCommit()
        {
            return false;
        }

        public void LostEditLock()
        {
        }

        public bool EndEditMode(bool discard = false)
        {
            return true;
        }

        public Task UnlockAllAsync()
        {
            return Task.CompletedTask;
        }

        public Task CreateTransactionAsync(ITransaction transaction, CommitHelper commitHelper)
        {
            return Task.CompletedTask;
        }

        public CardTableLayoutContent GetCardTableLayoutContent(bool? hasFieldOrder)
        {
            // The stored content is returned only when the requested flag equals
            // CardTableLayoutContent.HasFieldOrder; any other request throws.
            var hasFiledOrder = CardTableLayoutContent.HasFieldOrder;
            if (hasFiledOrder == hasFieldOrder)
            {
                return _tableLayoutContent;
            }

            throw new InvalidOperationException("呼び出し不可");
        }

        public void SetCardTableLayoutContent(CardTableLayoutContent content, bool explicitInitialize)
        {
            throw new InvalidOperationException("呼び出し不可");
        }

        public DataGridFieldWidthController GetFieldWidthController()
        {
            throw new InvalidOperationException("呼び出し不可");
        }

        public DisplayRecords GetDisplayRecords()
        {
            throw new InvalidOperationException("呼び出し不可");
        }

        public void SetZoom(int zoom)
        {
        }

        /// <summary>
        /// Looks up the layout of this table inside the parent table's card window, then its zoom
        /// keeper; a null stored zoom gives 100.
        /// </summary>
        int GetZoom()
        {
            var tableLayout = _parentWindow.LayoutKeeper
                .GetTableDataGridLayout(_table.Id, TableWindow.Card, _parentWindow.TableId);

            return _parentWindow.LayoutKeeper.GetZoomValueKeeper(tableLayout, _zoomProperty).GetZoom() ?? 100;
        }

        public void ShowZoomWindow()
        {
            throw new InvalidOperationException("呼び出し不可");
        }

        public void JumpRecordTo(RecordPosition position)
        {
            _recordPosition = position;
        }

        public void Dispose()
        {
        }
    }
}
