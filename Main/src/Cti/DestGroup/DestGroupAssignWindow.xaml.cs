/*
 * Lets the user pick which destination groups to show. It loads the saved DestGroupAssign setting
 * into the radio buttons, the checkbox and a grid of view records. On OK it writes a new setting
 * back through the CTI manager. For a shared database, binding waits until WindowLoaded has
 * fetched terminal data from the Web API into _terminalPropertieList. Each record gets that same
 * list instance when the grid initializes it. Otherwise the records are bound at once and the list
 * stays null.
 */
namespace Main.Cti.DestGroup
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    using Infragistics.Windows.DataPresenter;
    using Infragistics.Windows.DataPresenter.Events;

    using DataStructure;

    using UiSupporting;
    using UiSupporting.DataGrid;
    using UiSupporting.UiUtilities;

    using WebApiCommon;

    using DbShare;

    /// <summary>
    /// 引き継ぎ先グループ指定ウィンドウ。
    /// </summary>
    public partial class DestGroupAssignWindow : Window
    {
        /// <summary>
        /// グローバル情報。
        /// </summary>
        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// CTIマネージャー。
        /// </summary>
        private readonly CtiManager _ctiManager;

        /// <summary>
        /// 表示レコードのリスト。
        /// </summary>
        private readonly DestGroupViewRecord[] _viewRecords;

        /// <summary>
        /// 端末情報リスト。
        /// </summary>
        private readonly List<WebApiCommon.ShareSpace.TerminalProperty> _terminalPropertieList;

        /// <summary>
        /// データベース。
        /// </summary>
        private IDatabase Db
        {
            get { return this._uiGlobal.Db; }
        }
        
        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="uiGlobal">グローバル情報。</param>
        /// <param name="ctiManager">CTIマネージャー。</param>
        public DestGroupAssignWindow(UiGlobal uiGlobal, CtiManager ctiManager)
        {
            this.InitializeComponent();

            this._uiGlobal = uiGlobal;
            this._ctiManager = ctiManager;

            // Only a shared database gets a list instance here. WindowLoaded later appends to this
            // instance instead of replacing it.
            if (this.Db.IsShare())
            {
                this._terminalPropertieList = new List<WebApiCommon.ShareSpace.TerminalProperty>();
            }

            this.ErrorPane.IsShown = false;
            this.DataGrid.SetupDataGrid(DataGridSettingMode.Change);
            this.SetupFieldsLayout(this.DataGrid.FieldLayouts);
            this.DataGrid.FieldLayoutSettings.RecordSelectorLocation = RecordSelectorLocation.None; // レコードセレクタ
            this.DataGrid.AutoFit = true;

            // When no setting is stored, a default object is used. Any SelectGroup value other
            // than true, including null, checks the All radio button.
            DestGroupAssignSetting setting = ctiManager.CtiSettingData.DestGroupAssign ?? new DestGroupAssignSetting();
            if (setting.SelectGroup == true)
            {
                this.SelectRadioButton.IsChecked = true;
            }
            else
            {
                this.AllRadioButton.IsChecked = true;
            }

            this.ShowUndefinedGroupCheckBox.IsChecked = setting.ShowUndefinedGroup;

            // In the shared case the records are built while the terminal list is still empty.
            // Terminal data reaches them later, through DataGridInitializeRecord.
            this._viewRecords = DestGroupViewRecord.CreateRecords(ctiManager.CtiSettingData.DestGroup, this._terminalPropertieList, setting);

            // In the shared case the loading pane stays visible and binding is left to
            // WindowLoaded.
            if (this.IsShareDb() == false)
            {   // 共有DBでない場合はすぐにデータを表示する。
                this.InitializingMsgPane.IsShown = false;
                this.SetDataSource(this._viewRecords);
            }

            this.Loaded += this.WindowLoaded;
            this.DataGrid.InitializeRecord += this.DataGridInitializeRecord;
            this.OkButton.Click += this.OkButtonClick;
        }

        /// <summary>
        /// 起動後。
        /// </summary>
        /// <param name="sender">送信元。</param>
        /// <param name="e">引き渡し情報。</param>
        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            if (this.IsShareDb() == false)
            {
                return; // 共有DBでない場合は何もしない
            }

            // The grid stays disabled during the await, so OK cannot be pressed before the records
            // are bound.
            this.MainGrid.IsEnabled = false;
            try
            {
                ShareDbManagement manager = new ShareDbManagement(this._uiGlobal);
                var response = await manager.GetInfo(false);

                // A non-null message means the request failed. The window closes without binding
                // any data.
                string errorMessage = WebApiResponse.GetErrorMessage(response);
                if (errorMessage != null)
                {
                    // エラーなのでウィンドウを閉じる。
                    this._uiGlobal.ShowMessage(errorMessage, "エラー", MessageBoxButton.OK, null);
                    this.Close();
                    return;
                }

                // Terminals are taken from the share space that matches this database's ShareDbId.
                // If the space or its terminals are missing, the list stays empty, but the records
                // are still bound.
                var shareSpace = response.Result.FindShareSpace(this.Db.ShareDbId);
                WebApiCommon.ShareSpace.TerminalProperty[] terminals = shareSpace?.Terminals;
                if (terminals != null)
                {
                    this._terminalPropertieList.AddRange(terminals);
                }
                
                this.SetDataSource(this._viewRecords);
            }
            finally
            {
                // Runs on every exit path, including the error close and exceptions. It re-enables
                // the grid and hides the loading pane.
                this.MainGrid.IsEnabled = true;
                this.InitializingMsgPane.IsShown = false;
            }
        }

        /// <summary>
        /// データソースを設定する。
        /// </summary>
        /// <param name="viewRecords">表作成用データリスト。</param>
        private void SetDataSource(DestGroupViewRecord[] viewRecords)
        {
            this.DataGrid.DataSource = viewRecords;
            // An empty array is still bound. Only the error pane signals that there are no groups.
            if (viewRecords.Length == 0)
            {
                this.ErrorPane.IsShown = true;
            }
        }

        /// <summary>
        /// 共有DBかどうか取得する。
        /// </summary>
        private bool IsShareDb()
        {
            // HasContainer is checked first, so Db.IsShare() is queried only when a container
            // exists.
            return this._uiGlobal.HasContainer && this._uiGlobal.Db.IsShare();
        }

        /// <summary>
        /// フィールドレイアウトをセットアップする。
        /// </summary>
        /// <param name="fieldLayouts">表示レイアウトリスト</param>
        private void SetupFieldsLayout(FieldLayoutCollection fieldLayouts)
        {
            // 物理的な実体はDestGroupViewRecordクラスで管理する。
            var fieldLayout = new FieldLayout();
            // The field names must match property names of DestGroupViewRecord. Show is sized to
            // its content, and Description is star-sized to take the remaining width.
            var g = new DataGridFieldSet<DestGroupViewRecord>(fieldLayout.Fields, false);
            g.CreateField("Show").Width = FieldLength.Auto;
            g.CreateField("GroupName", false);
            g.CreateField("Description", false).Width = new FieldLength(1, FieldLengthUnitType.Star);

            fieldLayouts.Add(fieldLayout);
        }

        /// <summary>
        /// レコードの初期化。
        /// </summary>
        /// <param name="sender">送信元。</param>
        /// <param name="e">引き渡し情報。</param>
        private void DataGridInitializeRecord(object sender, InitializeRecordEventArgs e)
        {   // 件数が多いと重くなる都合上、起動時にあらかじめ取得せず必要に応じて取得する
            DataRecord record = e.Record as DataRecord;
            if (record == null)
            {
                return;
            }

            DestGroupViewRecord viewRecord = (DestGroupViewRecord)record.DataItem;
            // The list reference is handed over as each record is initialized by the grid. In the
            // shared case this happens after the API data has been added.
            viewRecord.SetTerminalPropertieList(this._terminalPropertieList);
        }

        /// <summary>
        /// OKボタン押下時処理。
        /// </summary>
        /// <param name="sender">送信元。</param>
        /// <param name="e">引き渡し情報。</param>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Commits any pending cell edit, such as a toggled Show checkbox. Without it,
            // GetSetting could read a stale Show value.
            DataPresenterCommands.EndEditModeAndAcceptChanges.Execute(null, this.DataGrid);

            // Only DestGroupAssign is replaced on a copy of the current setting. The other CTI
            // settings pass through unchanged.
            CtiSettingData settingData = this._ctiManager.DuplicateSetting();
            settingData.DestGroupAssign = this.GetSetting();
            this._ctiManager.SetSetting(settingData);

            this.Close();
        }

        /// <summary>
        /// 設定オブジェクトを取得する。
        /// </summary>
        /// <returns>設定オブジェクト</returns>
        private DestGroupAssignSetting GetSetting()
        {
            // ShowGroupIds keeps the record order, listing only rows with Show set. Unset check
            // states count as false.
            return new DestGroupAssignSetting()
            {
                SelectGroup = this.SelectRadioButton.IsChecked ?? false,
                ShowGroupIds = this._viewRecords.Where(r => r.Show).Select(r => r.GroupId).ToArray(),
                ShowUndefinedGroup = this.ShowUndefinedGroupCheckBox.IsChecked ?? false
            };
        }
    }
}
