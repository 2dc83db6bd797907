/*
 * Simulates incoming CTI calls by building TelInfo objects and passing them to the CtiManager's
 * OpenCtiPopup. A number can come from the text box or from a context menu, and a call can also
 * have no number at all. When MainInfo.IsBrirarel is true, the menu offers one number per popup
 * search table plus one number that no table holds, followed by past numbers not already shown,
 * newest first. TableItem objects are kept between menu openings, so a table keeps offering the
 * same number while that number still qualifies. The destination box supplies either a destination
 * number or a COM port name, depending on whether its text is all digits and hyphens.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Cti;
using DataStructure;
using Main.Data;
using Main.DbCreation;
using UiSupporting;
using UiSupporting.Commands;
using UtilitiesLib.Basic;

namespace Main.Cti.Tool
{
    /// <summary>CTI着信シミュレーション用の画面です。</summary>
    public partial class CtiSimulationWindow : Window
    {
        private const string UnregisteredTableName = "(未登録)";

        /// <summary>
        /// Matches strings made only of digits and hyphens: "03-1234" matches, "COM3" does not.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex("^(\\d|-)+$", RegexOptions.Compiled);

        private readonly UiGlobal _uiGlobal;

        private readonly CtiManager _ctiManager;

        private MainContainer Main => _uiGlobal.Container<MainContainer>();

        private IDatabase Db => _uiGlobal.Db;

        public bool UseDestGroup { get => DestCheckBox.IsChecked.GetValueOrDefault(); set => DestCheckBox.IsChecked = value; }

        /// <summary>
        /// Passed back into GetTableItems so that each table's cached number survives between menu
        /// openings.
        /// </summary>
        private TableItem[] _tableItems = Array.Empty<TableItem>();

        /// <summary>
        /// Numbers opened so far, oldest first. It never holds duplicates because
        /// SetAndOpenCtiPopup removes a number before appending it.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _historyList = new();

        public CtiSimulationWindow(UiGlobal uiGlobal)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _ctiManager = Main.CtiManager;

            DestHelpLink.SetHelp("着信先を着信ポップアップに表示するには、CTIポップアップ設定で「着信先」をオンにして下さい。");
            // First throws if DemoValues.DestGroupInfos is empty.
            DestTextBox.Text = DemoValues.DestGroupInfos.First().Item.Detail;

            if (!MainInfo.IsBrirarel)
            {
                // フルフリではないときは、無料版WEB対応画面としてCTI項目を非表示にした状態で動作させます
                AboutCtiTextBlock.Visibility = Visibility.Collapsed;
                // With the box unchecked, GetTelNoToOrComPort returns null for both the number and
                // the COM port.
                DestCheckBox.IsChecked = false;
                DestPanel.Visibility = Visibility.Collapsed;
            }

            AboutCtiHyperlink.Click += (_, _) => uiGlobal.JumpWebPage("https://www.product-site.example/_cti_system/");
            DestListButton.Click += DestListButtonClick;
            TelListButton.Click += TelListButtonClick;
            CallButton.Click += CallButtonClick;
            PrivateCallButton.Click += PrivateCallButtonClick;
        }

        private void DestListButtonClick(object? sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu();

            foreach(DestGroupInfo destGroupInfo in DemoValues.DestGroupInfos)
            {
                // 内線電話番号を取得
                string dest = destGroupInfo.Item.Detail;
                // The formatted number is only used for the header; clicking the item puts the raw
                // detail into the text box.
                string telNoToHeader = _uiGlobal.TelNoSplitter.Split(dest);
                string name = destGroupInfo.DisplayName;
                MenuItem menuItem = new MenuItem(){ Header = telNoToHeader + "\t" + name };
                menuItem.Click += (_, _) => DestTextBox.Text = dest;
                menu.Items.Add(menuItem);
            }

            menu.IsOpen = true;
        }

        /// <summary>着信テスト用の番号選択メニューを表示します。</summary>
        private void TelListButtonClick(object? sender, RoutedEventArgs e)
        {
            ContextMenu menu = new();

            if (MainInfo.IsBrirarel)
            {
                // The access lock is held for the whole table scan and menu build, and is released
                // when the method returns.
                using var dbLock = Db.BeginAccessLock();
                _tableItems = GetTableItems(_tableItems, _ctiManager.CtiSettingData.Popup);

                System.Collections.Generic.HashSet<string> telSet = new();
                foreach (TableItem item in _tableItems)
                {
                    string? tel = item.GetTel(_tableItems);
                    // Tables with no number of their own are skipped. telSet collects the numbers
                    // shown so that history entries repeating them are left out.
                    if (tel is null) continue;

                    _ = telSet.Add(tel);
                    AddMenuItem(menu, tel, item.Name);
                }

                // Example: history [A, B, C] with B already shown gives [A, C], which is listed as
                // C then A. Each entry is labelled with the table whose index now holds it, or
                // with the unregistered name.
                string[] historyWhereNotIncludedInTableItems = _historyList.Where(tel => !telSet.Contains(tel)).ToArray();
                if (historyWhereNotIncludedInTableItems.Length > 0)
                {
                    menu.Items.Add(new Separator());
                    for (int i = historyWhereNotIncludedInTableItems.Length - 1; i >= 0; i--) // 新しい順に表示したいので逆順です
                    {
                        string tel = historyWhereNotIncludedInTableItems[i];
                        string tableName = GetTableName(tel, _tableItems);
                        AddMenuItem(menu, tel, tableName);
                    }
                }
            }
            else
            {
                // 無料版WEB対応向けのダミーで作成したテスト表の電話番号
                AddMenuItem(menu, "0311112222", "テスト1");
                AddMenuItem(menu, "0753334444", "テスト2");
                AddMenuItem(menu, "09012345678", "テスト3");
            }

            menu.IsOpen = true;
        }

        /// <summary>対応テーブルの一覧を返します。なお電話番号が無いテーブルもあります。</summary>
        private TableItem[] GetTableItems(TableItem[] oldItems, PopupSetting popupSetting)
        {
            System.Collections.Generic.List<TableItem> newItems = new();

            // When search is off, only the unregistered item is returned. Each used, undeleted
            // search table reuses its existing item, which keeps its cached number, or else gets a
            // new item with that setting's field id.
            if (popupSetting.UseSearch)
            {
                SearchSetting[] searchSettings = popupSetting.Search;
                foreach (SearchSetting setting in searchSettings)
                {
                    if (!setting.IsUsed) continue;

                    ITable table = Db.GetTable(setting.SearchTableId);
                    if (table.IsDeleted) continue;

                    TableItem item = oldItems.FirstOrDefault(item => item.Table == table) ?? new TableItem(table, setting.SearchFieldId);
                    newItems.Add(item);
                }
            }

            // 未登録の電話番号でテストしたい場合
            TableItem demoTableItem = oldItems.FirstOrDefault(item => item.Table is null) ?? new TableItem();
            newItems.Add(demoTableItem);

            return newItems.ToArray();
        }

        /// <summary>着信テストした電話番号のテーブル名を求めます。</summary>
        private static string GetTableName(string tel, System.Collections.Generic.IEnumerable<TableItem> tableItems)
        {
            // The unregistered item never matches, because HasTel returns false when there is no
            // table.
            TableItem? item = tableItems.FirstOrDefault(item => item.HasTel(tel));
            return item?.Name ?? UnregisteredTableName;
        }

        /// <summary>番号の選択肢の項目を追加します。</summary>
        private void AddMenuItem(ContextMenu menu, string tel, string? text)
        {
            string telToHeader = _uiGlobal.TelNoSplitter.Split(tel);
            MenuItem menuItem = new MenuItem()
            {
                Header = telToHeader + (text is null ? null : "\t" + text),
            };
            menuItem.Click += (_, _) => SetAndOpenCtiPopup(tel);
            menu.Items.Add(menuItem);
        }

        /// <summary>電話をかける時の電話番号のボタンのイベント。</summary>
        private void CallButtonClick(object? sender, RoutedEventArgs e)
        {
            string tel = StringUtility.ToHankaku(TelTextBox.Text);
            // The plus sign is tested before DigitOnlyString and restored afterwards, so a leading
            // plus survives. When no digits remain, a message dialog is shown instead of a call.
            bool startsWithPlus = tel.StartsWith("+");
            string number = StringUtility.DigitOnlyString(tel);
            if (number.Length == 0)
            {
                CtiSimMessageWindow window = new()
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                window.ShowDialog();
                return;
            }

            SetAndOpenCtiPopup((startsWithPlus ? "+" : null) + number);
        }

        /// <summary>着信ポップアップを開き、入力した番号を記録します。</summary>
        private void SetAndOpenCtiPopup(string tel)
        {
            // Removing first moves a repeated number to the newest position instead of storing it
            // twice.
            _ = _historyList.Remove(tel);
            _historyList.Add(tel);
            TelTextBox.Text = tel;
            // Only one of the two destination slots can be filled, depending on whether the
            // destination text looks like a number.
            TelInfo telInfo = new(CtiType.Tel, tel, null, GetTelNoToOrComPort(true), GetTelNoToOrComPort(false));
            _ctiManager.OpenCtiPopup(telInfo);
        }

        /// <summary>電話番号を持たない着信をシミュレートします。</summary>
        private void PrivateCallButtonClick(object? sender, RoutedEventArgs e)
        {
            TelInfo telInfo = new(CtiType.Tel, null, null, GetTelNoToOrComPort(true), GetTelNoToOrComPort(false));
            _ctiManager.OpenCtiPopup(telInfo);
        }

        /// <summary>着信先テキストボックスの値を返します。</summary>
        private string? GetTelNoToOrComPort(bool isTelNoTo)
        {
            // Example: "0312345678" is returned when isTelNoTo is true and null when it is false;
            // "COM3" gives the reverse. An unchecked box or blank text gives null.
            if (!DestCheckBox.IsChecked.GetValueOrDefault()) return null;

            string str = (DestTextBox.Text ?? "").Trim();
            if (str.Length == 0) return null;

            if (NumberRegex.IsMatch(str) == isTelNoTo)
            {
                // 着信先が電話番号でありTelNoToを求められた場合、またはCOMポート名でありComPortToを求められた場合
                return str;
            }

            return null;
        }

        /// <summary>
        /// Holds one popup search table with its search field, or, when there is no table, the
        /// entry for unregistered numbers. It caches the last number chosen for the menu.
        /// </summary>
        private class TableItem
        {
            private readonly FieldId _searchFieldId;

            public ITable? Table { get; }
            public string Name => Table is null ? UnregisteredTableName : Table.Name;

            private string? _tel;

            /// <summary>未登録の番号用</summary>
            public TableItem()
            {
            }

            public TableItem(ITable table, FieldId searchFieldId)
            {
                Table = table;
                _searchFieldId = searchFieldId;
            }

            public string? GetTel(TableItem[] otherTableItems)
            {
                // Recomputed on every call, reusing the cached number while it is still valid.
                _tel = Table is null ? GetUnregisteredTel(otherTableItems, _tel) : GetRegisteredTel(otherTableItems, _tel, this);
                return _tel;
            }

            private static string? GetRegisteredTel(TableItem[] otherTableItems, string? oldTel, TableItem thisItem)
            {
                if (oldTel is not null && IsRegisteredTel(otherTableItems, oldTel, thisItem))
                {
                    return oldTel;
                }

                // Takes the first digit-only value in this table's field that no earlier item
                // holds and that this table's index finds; null if there is none.
                return thisItem.GetTels().FirstOrDefault(tel => IsRegisteredTel(otherTableItems, tel, thisItem));
            }

            private static bool IsRegisteredTel(System.Collections.Generic.IEnumerable<TableItem> otherTableItems, string tel, TableItem thisItem)
            {
                // Only items before thisItem in the array are checked for conflicts, so a number
                // that a later table also holds still counts for this one. If thisItem is not in
                // the array, the result is false.
                foreach (TableItem item in otherTableItems)
                {
                    // 自分のアイテムならあればtrueを、なければfalseを返します
                    // 他のアイテムは、あればfalse、なければループを継続します
                    if (item == thisItem) return item.HasTel(tel);

                    if (item.HasTel(tel)) return false;
                }

                return false;
            }

            private static string GetUnregisteredTel(TableItem[] otherTableItems, string? oldTel)
            {
                // Without a parsable cached number, the search starts at 9011111111. D11 pads it
                // to "09011111111", and if any table holds that number, "09011111112" is tried
                // next. A cached "09011111111" parses back to the same value, so the number stays
                // stable.
                if (!long.TryParse(oldTel, out long number))
                {
                    number = 9011111111L;
                }

                while (true)
                {
                    string tel = $"{number:D11}";
                    if (otherTableItems.All(item => !item.HasTel(tel))) return tel;

                    number++;
                }
            }

            private System.Collections.Generic.IEnumerable<string> GetTels()
            {
                // 登録されているすべての番号候補を返します
                foreach (IRootRecord record in Table!)
                {
                    object? tels = record.GetCell(_searchFieldId, false);
                    if (tels is string[] arr)
                    {
                        foreach (string tel in arr)
                        {
                            if (IsTel(tel)) yield return tel;
                        }
                    }
                    else
                    {
                        string? tel = tels as string;
                        if (IsTel(tel)) yield return tel!;
                    }
                }
            }

            private static bool IsTel(string? str)
            {
                // Null and empty values are rejected before StringUtility.IsDigitOnly is
                // consulted.
                if (string.IsNullOrEmpty(str)) return false;

                return StringUtility.IsDigitOnly(str);
            }

            public bool HasTel(string tel)
            {
                ITable? table = Table;
                if (table is null) return false;

                // Looks the number up in the index of the field the item was built with, rather
                // than scanning the records.
                var records = table.GetRecordIdsFromIndex(_searchFieldId, tel);
                return records.Length > 0;
            }
        }
    }
}
