using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Sorting;
using UiSupporting;

namespace Main.MainPanes.RecordList
{
    /// <summary>
    /// Puts the records of a table into an order of the user's choice (the table's stored record order).
    /// </summary>
    public class RecordOrderingWindow : Window
    {
        public class Param
        {
            public RecordListPane RecordListPane { get; set; }

            /// <summary>When set, ordering starts from this sort instead of the stored order.</summary>
            public SortingField[] SortingFields { get; set; }

            public RecordId SelectedRecordId { get; set; }
        }

        private class Item
        {
            public RecordId Id { get; }
            public string Text { get; }

            public Item(RecordId id, string text)
            {
                Id = id;
                Text = text;
            }

            public override string ToString() => Text;
        }

        private readonly UiGlobal _uiGlobal;
        private readonly ITable _table;
        private readonly ObservableCollection<Item> _items = new ObservableCollection<Item>();
        private readonly ListBox _listBox;

        private RecordOrderingWindow(UiGlobal uiGlobal, ITable table, Param param)
        {
            _uiGlobal = uiGlobal;
            _table = table;
            Title = "レコードの並び替え (任意な順)";
            Width = 420;
            Height = 480;
            ShowInTaskbar = false;

            // The lock is held across reading ids, sorting and fetching captions, so all of them
            // see one consistent state.
            using (table.Db.BeginAccessLock())
            {
                // The starting list follows the table's stored order numbers, so with no sorting
                // fields the user edits the current stored order.
                var ids = table.GetAllRecordIdList().OrderBy(table.GetRecordOrderNo).ToArray();
                if (param.SortingFields != null && param.SortingFields.Length > 0)
                {
                    var sorter = new FieldSorter<RecordId>(table, param.SortingFields, ids.Length, true);
                    for (var i = 0; i < ids.Length; i++)
                        sorter.SetRecord(i, table.GetRecord(ids[i]), ids[i], i);
                    ids = sorter.Sort();
                }
                foreach (var id in ids)
                    _items.Add(new Item(id, table.GetCaptionName(id)));
            }

            _listBox = new ListBox {ItemsSource = _items, Margin = new Thickness(8, 8, 0, 8)};
            // If no record matches, nothing is selected and the move buttons do nothing until the
            // user picks an item.
            _listBox.SelectedItem = _items.FirstOrDefault(item => item.Id == param.SelectedRecordId);
            // Scrolling waits for Loaded, because the list has no laid-out items before the window
            // is shown.
            Loaded += (a, b) => _listBox.ScrollIntoView(_listBox.SelectedItem);

            var moveButtons = new StackPanel {Margin = new Thickness(8)};
            // Steps are halved so that index + diff cannot overflow int; the clamp in Move then
            // pins the result to 0. For example, index 3 plus int.MinValue / 2 clamps to 0.
            moveButtons.Children.Add(CreateButton("先頭へ", () => Move(int.MinValue / 2)));
            moveButtons.Children.Add(CreateButton("上へ", () => Move(-1)));
            moveButtons.Children.Add(CreateButton("下へ", () => Move(1)));
            moveButtons.Children.Add(CreateButton("末尾へ", () => Move(int.MaxValue / 2)));

            var okButton = CreateButton("OK", Commit);
            okButton.IsDefault = true;
            var cancelButton = CreateButton("キャンセル", Close);
            cancelButton.IsCancel = true;
            var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4)};
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(moveButtons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(moveButtons);
            panel.Children.Add(_listBox);
            Content = panel;
        }

        /// <summary>
        /// True when the new order was committed.
        /// </summary>
        public static bool Open(UiGlobal uiGlobal, ITable table, Window owner, Param param)
        {
            var window = new RecordOrderingWindow(uiGlobal, table, param)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            return window.ShowDialog() == true;
        }

        private static Button CreateButton(string text, System.Action action)
        {
            var button = new Button {Content = text, MinWidth = 80, Margin = new Thickness(4)};
            button.Click += (a, b) => action();
            return button;
        }

        private void Move(int diff)
        {
            if (!(_listBox.SelectedItem is Item item))
                return;

            var index = _items.IndexOf(item);
            // Clamps the target to [0, Count - 1], so moving the first item up or the last item
            // down is a no-op.
            var newIndex = System.Math.Max(0, System.Math.Min(_items.Count - 1, index + diff));
            if (newIndex == index)
                return;

            _items.Move(index, newIndex);
            // The moved item is reselected and scrolled to, so repeated clicks keep moving the
            // same record.
            _listBox.SelectedItem = item;
            _listBox.ScrollIntoView(item);
        }

        private async void Commit()
        {
            var db = _table.Db;
            var transaction = db.CreateTransaction();
            // The full id list is sent in display order and replaces the table's record order.
            transaction.UpdatingRecordOrder(_table.Id, _items.Select(item => item.Id).ToList());
            var check = EditingResult.CheckTransaction(transaction);
            // On a failed check or commit, the window stays open so the user can retry or cancel.
            if (!check.IsSuccess)
            {
                _uiGlobal.ShowError(check, Title, this);
                return;
            }

            var result = await db.CommitAsync(transaction);
            if (result < 0)
            {
                _uiGlobal.ShowError(EditingResult.CommitError(transaction), Title, this);
                return;
            }

            // Setting DialogResult closes the window and makes Open return true.
            DialogResult = true;
        }
    }
}
