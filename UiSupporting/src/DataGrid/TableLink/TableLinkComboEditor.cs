/*
 * Grid cell editor for link fields that shows the current linked value in a non-editable combo box
 * and replaces the drop-down with a record selection window for the link table. Opening the
 * drop-down toggles that window. While it is open, each selection change builds a new
 * TableLinkFieldValue through the value's container and stores it in both Value and _editingValue.
 * When the window ends, the handlers are removed and the edit is committed or discarded depending
 * on whether the row can be written.
 */
using System.Threading.Tasks;
using System.Windows;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using UiSupporting.Managers;
using UiSupporting.ValueList;
using UiSupporting.UiUtilities;

namespace UiSupporting.DataGrid.TableLink
{
    public class TableLinkComboEditor : XamComboEditor
    {
        static TableLinkComboEditor()
        {
        }

        /// <summary>
        /// Holds the selection made in the open window; while it is set, ValueChangedHandler
        /// replaces any other change of Value with it. It is cleared when a window opens or ends.
        /// </summary>
        private TableLinkFieldValue _editingValue;

        internal TableLinkFieldValue RealValue
        {
            get { return Value as TableLinkFieldValue; }
        }

        private readonly NonReentrantBlock _valueBlock = new NonReentrantBlock();

        public TableLinkComboEditor()
        {
            IsEditable = false;

            DropDownOpened += DropDownOpenedHandler;
            EditModeStarting += (a, b) => UpdateItemsSource();
            // The handler assigns Value itself, so it is wrapped with _valueBlock to go through
            // the non-reentrant guard.
            ValueChanged += NonReentrant.GetRoutedPropertyChanged<object>(ValueChangedHandler, _valueBlock);
        }

        /// <summary>
        /// カレント値のみを持つItemSourceとする。値が変化する毎に再構築を行う（リストボックスを開いた時とか入力を始めた時に無駄な再構築をさけるため、パフォーマンス向上はしない）
        /// </summary>
        private void UpdateItemsSource()
        {
            // The combo box shows the current value from this one-item list.
            ItemsSource = new[] { Value };
        }

        private void ValueChangedHandler(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_editingValue != null)
            {
                Value = _editingValue;
            }
            UpdateItemsSource();
        }

        /// <summary>
        /// 既定のドロップダウンは開かず、代わりにレコード選択ウィンドウを開閉する。
        /// </summary>
        private async void DropDownOpenedHandler(object sender, RoutedEventArgs e)
        {
            // デフォルトの値選択の開閉への反応を動作させない
            IsDropDownOpen = false;

            e.Handled = true;

            await OpenClosePopup();
        }

        private async Task OpenClosePopup()
        {
            var value = RealValue;
            if (value == null) return;

            var c = value.Container;
            // When no root record is found, the row is treated as new for the read-only check.
            var isNewRecord = GetViewRootRecord(c)?.IsNewRecord ?? true;
            if (c.IsReadOnly(isNewRecord)) return;

            var linkTable = c.LinkTable;
            if (linkTable == null)
            {
                c.UiGlobal.ShowMessage("リンク先のテーブルが設定されていません。ダイレクトリンク設定を行って下さい。");
                return;
            }
            if (linkTable.IsDeleted)
            {
                c.UiGlobal.ShowMessage("リンク先のテーブルは削除されています。ダイレクトリンク設定をし直して下さい。");
                return;
            }
            if (!c.UiGlobal.DbPermissions.IsTableVisible(linkTable.Id))
            {
                c.UiGlobal.ShowMessage("リンク先のテーブルのアクセス権がありません。");
                return;
            }
            var window = c.UiGlobal.RecordSelectionManager.GetWindow(linkTable.Id);
            if (window == null) return;

            // ウィンドウが開いている時はウィンドウを閉じる。開いていないときはウィンドウを開く
            if (window.IsVisible)
            {
                window.HidePopup();
            }
            else
            {
                _editingValue = null; // 前回開かれたウィンドウに値が入っていた時に乗っ取られるのを防ぐため

                // Both handlers are removed again in WindowEnded.
                window.SelectedRecordsChanged += WindowSelectedRecordsChanged;
                window.Ended += WindowEnded;

                var isMultiValue = c.IsMultiValue;
                // Clearing the selection is allowed only for single-value fields that are not
                // required to be non-empty.
                var canDeselect = !isMultiValue && !c.IsNotEmpty;
                await window.ShowPopup(this, value.RecordIds, isMultiValue, canDeselect);
            }
        }

        private void WindowSelectedRecordsChanged(object sender, System.EventArgs e)
        {
            var window = sender as IRecordSelectionWindow;
            var value = RealValue;
            if (value == null) return;
            var c = value.Container;
            var ids = window.GetSelectedRecordIds();

            Value = _editingValue = c.GetValue(ids);
        }

        private void WindowEnded(object sender, System.EventArgs e)
        {
            (sender as IRecordSelectionWindow).SelectedRecordsChanged -= WindowSelectedRecordsChanged;
            (sender as IRecordSelectionWindow).Ended -= WindowEnded;

            var isSet = _editingValue != null;
            _editingValue = null;

            if (isSet)
            {
                // 編集不可にしたかったため、EndModeして再度編集モードに（すぐにEndModeすると表の選択がされなくなる）
                var isUpdatable = ViewRecordCanWrite(RealValue?.Container);
                // A null result, where no root record is known, counts as writable; only an
                // explicit false discards the edit.
                if (isUpdatable == false)
                {
                    EndEditMode(false, false);
                    return;
                }

                // Committing and then re-entering edit mode writes the value while leaving the
                // cell in edit mode.
                EndEditMode(true, false);
                StartEditMode();
            }
        }

        private bool? ViewRecordCanWrite(IFieldElementContainer container)
        {
            return GetViewRootRecord(container)?.CanWrite;
        }

        private ViewRootRecord GetViewRootRecord(IFieldElementContainer container)
        {
            // Uses the container's own getter when it has one; otherwise walks from the host's
            // DataContext record up to its top-level parent.
            return container != null && container.HasViewRootRecordGetter ? 
                container.GetViewRootRecord() : 
                DataGridHelper.GetViewRootRecord(((Host as FrameworkElement)?.DataContext as DataRecord)?.UltimateParentRecord);
        }
    }
}
