/*
 * Holds the state of one row drag in a XamDataGrid and moves the dragged items inside the grid's
 * source list. GetTarget builds an instance from the element under the pointer, and DragPrepare
 * decides whether a drag may start. BeginDrag and EndDrag capture and release the mouse.
 * SetSourceRecords and DestVisibleIndex record what moves and where, and ShouldMove guards
 * MoveRecords. Record positions are taken as VisibleIndex values and used directly as indexes into
 * SourceItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Infragistics.Windows.DataPresenter;
using System.Windows.Input;
using UiSupporting.UiUtilities;

namespace UiSupporting.DataGrid.Sort
{
    public class DraggingTarget
    {
        private readonly RecordSelector _recordSelector;
        private readonly DataRecordPresenter _dataRecordPresenter;
        private readonly UIElement _targetElement;

        private FrameworkElement _draggingElement;
        private Cursor _draggingCursor;

        public Record Record => _dataRecordPresenter.Record;

        public RecordManager RecordManager { get; }

        /// <summary>
        /// -1 means there is no drop position, and ShouldMove then returns false.
        /// </summary>
        public int DestVisibleIndex { get; set; } = -1;

        // ドラッグ選択中のレコードのVisibleIndexを、昇順でソートしたもの
        public int[] SourceVisibleIndexes { get; private set; }

        // ドラッグ選択を行う準備が整った場合はインスタンスを返すが、そうでない場合はnullを返す
        internal static DraggingTarget GetTarget(object originalSource, bool rowDraggable)
        {
            var element = originalSource as DependencyObject;
            if (element == null) return null;

            DataRecordPresenter drp;
            var recordSelector = element.GetAncestorFromType<RecordSelector>(); // RecordSelector上の場合はこれ
            if (recordSelector == null)
            {
                if (rowDraggable)
                {
                    drp = element.GetDataRecordPresenter(); // セルの場合はこれ
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // 見出しセルの時にtouchされた場合を考慮し、ParentをDataRecordPresenterに限定しないようにする
                drp = recordSelector.GetDataRecordPresenter();
            }
            if (drp?.Record == null) return null;

            var recordManager = drp.GetRecordManager(); // どのレコードをドラッグしたか選定するのにRecordManagerも必要

            var list = recordManager.SourceItems as System.Collections.IList;
            // A reorder removes and inserts items, so the source must be an IList that is neither
            // fixed size nor read-only; otherwise no target is made.
            if (list == null || list.IsFixedSize || list.IsReadOnly)
            {
                return null; // 項目順変更を行えないグリッド
            }

            return new DraggingTarget(recordSelector, drp, recordManager);
        }

        private DraggingTarget(RecordSelector recordSelector, DataRecordPresenter dataRecordPresenter, RecordManager recordManager)
        {
            _recordSelector = recordSelector;
            _dataRecordPresenter = dataRecordPresenter;
            _targetElement = (UIElement)recordSelector ?? dataRecordPresenter;
            RecordManager = recordManager;
        }

        internal bool DragPrepare()
        {
            var record = Record;
            // Only data records in an unsorted record manager can be dragged.
            if (!record.IsDataRecord || RecordManager.IsSorted) return false;

            // クリック操作時にレコード選択を行った、または変更しているため、カーソル表示のみ変化させる
            if (_recordSelector != null)
            {
                // A drag from the record selector starts only on a record that is already active
                // or selected; otherwise the hand cursor is shown and false is returned.
                var b = record.IsActive || record.IsSelected;
                _recordSelector.Cursor = b ? Cursors.ScrollNS : Cursors.Hand;
                return b;
            }

            _dataRecordPresenter.Cursor = Cursors.ScrollNS;
            return true;
        }

        internal void BeginDrag(FrameworkElement element)
        {
            _draggingElement = element;
            // The element's cursor is saved here and restored by EndDrag, which must follow this
            // call because it relies on _draggingElement.
            _draggingCursor = element.Cursor;
            element.CaptureMouse();
            element.Cursor = Cursors.ScrollNS;
        }

        internal void EndDrag()
        {
            _draggingElement.ReleaseMouseCapture();
            _draggingElement.Cursor = _draggingCursor;
            _draggingElement = null;
        }

        // ユーザーが選択したレコードから、自身と同一のレコードリストを保持している表行の選択レコードのVisibleIndexだけを、重複無しで昇順にソートしたものに変換してメンバに保持する
        internal bool SetSourceRecords(IEnumerable<Record> sourceRecords)
        {
            // Records from other record managers are dropped; false means none of the selection is
            // in this layer.
            var array = sourceRecords.Where(r => r.RecordManager == RecordManager).Select(r => r.VisibleIndex).ToArray();
            if (array.Length == 0) return false;

            Array.Sort(array);

            SourceVisibleIndexes = array;
            return true;
        }

        internal bool IsSameLayer(DataRecordPresenter dataRecordPresenter)
        {
            return dataRecordPresenter.GetRecordManager() == RecordManager;
        }

        internal bool ShouldMove()
        {
            // 自身(群)の「すぐ上」または「すぐ下」にマウスがある場合は移動しない
            if (DestVisibleIndex < 0) return false;
            // Example: sources 3, 4 and 5 leave every destination from 3 to 6 in place, because a
            // drop there gives the same order; 2 or 7 moves them.
            if (SourceVisibleIndexes.Min() <= DestVisibleIndex && DestVisibleIndex <= SourceVisibleIndexes.Max() + 1) return false;

            return true;
        }

        internal void MoveRecords()
        {
            // 配列を昇順にソートすること！
            MoveRecords(RecordManager.SourceItems as System.Collections.IList, SourceVisibleIndexes, DestVisibleIndex);
        }

        // ListManagerがリストデータから別スレッドに置き換えられた場合でも、正常に動作できるように、static 化。保持しているVisibleIndexのデータが現状と異なっていたらエラーが起こると思われる
        internal static void MoveRecords(System.Collections.IList list, int[] sourceIndexes, int destIndex)
        {
            using (list.BeginUpdate())
            {
                var items = new List<object>();

                // Removing from the highest index down keeps the lower indexes valid, and each
                // removal below the destination shifts it back by one. Example: with list A B C D
                // E, sources 1 and 2 and destination 4, removing C makes it 3 and removing B makes
                // it 2, leaving A D E.
                foreach (var index in Enumerable.Reverse(sourceIndexes))
                {
                    var src = list[index];
                    items.Add(src);
                    list.RemoveAt(index);
                    if (index < destIndex) destIndex--;
                }

                // items holds the removed items in reverse order, so inserting each one at the
                // same index restores their order: C and then B at 2 gives A D B C E.
                foreach (var src in items)
                {
                    list.Insert(destIndex, src);
                }
            }
        }
    }
}
