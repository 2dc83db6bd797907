/*
 * Shows the trash-box databases of one share space in a read-only, single-select grid and lets the
 * user pick one to restore. The constructor builds the grid's column layout and wires its events,
 * and SetData then binds the space's trash records. The Restore button checks the logged-in user's
 * permission for that space, asks for confirmation and stores the chosen record in
 * SelectedViewRecord before closing. The window does no restore itself: the caller reads
 * SelectedViewRecord once the window has closed.
 */
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.ShareSpace;

namespace Main.DbShare {
  public partial class TrashBoxWindow {
    readonly UiGlobal _uiGlobal;
    /// <summary>
    /// Set by SetData; RestoreButtonClick uses it to look up the user's permissions, so SetData
    /// must run before a restore can be attempted.
    /// </summary>
    SpaceId _spaceId;

    public ShareDbInfoViewRecord SelectedViewRecord { get; private set; }

    public TrashBoxWindow(UiGlobal uiGlobal) {
      InitializeComponent();
      _uiGlobal = uiGlobal;
      SetupDataGrid(DataGrid);
      SetupDbFieldsLayout(DataGrid.FieldLayouts);
      DataGrid.RecordActivated += DataGridRecordActivated;
      RestoreButton.Click += RestoreButtonClick;
      // Runs before any data is bound, so with no active record the Restore button starts
      // disabled.
      UpdateControls();
    }

    void UpdateControls() {
      // DataItem が ShareDbInfoViewRecord か否かで判定
      var dr = DataGrid.ActiveRecord as DataRecord;
      // When no record is active, or the active record is not a DataRecord, the pattern test is
      // false and the button is disabled.
      RestoreButton.IsEnabled = dr?.DataItem is ShareDbInfoViewRecord;
    }

    static void SetupDataGrid(XamDataGrid dataGrid) {
      ControlUtility.SetupDataGrid(dataGrid, DataGridSettingMode.View);
      dataGrid.FieldLayoutSettings.SelectionTypeRecord = SelectionType.Single;
      dataGrid.AutoFit = true;
    }

    void SetupDbFieldsLayout(FieldLayoutCollection fieldLayouts) {
      var fieldLayout = new FieldLayout();

      var fieldCollection = fieldLayout.Fields;

      fieldCollection.Add(CreateField("Name"));
      var countField = CreateField("RecordCountString", autoWidth: true);
      countField.HorizontalContentAlignment = HorizontalAlignment.Right;
      fieldCollection.Add(countField);

      var field = CreateField("TrashLimit", autoWidth: true);
      var style = new Style(typeof(XamDateTimeEditor));
      style.Setters.Add(new Setter(XamMaskedEditor.MaskProperty, "yyyy/mm/dd {time}"));
      field.Settings.EditorStyle = style;
      fieldCollection.Add(field);

      fieldLayouts.Add(fieldLayout);
    }

    static Field CreateField(string name, bool autoWidth = false) {
      var field = new Field(name);
      if (autoWidth) {
        field.Width = FieldLength.Auto;
      }

      return field;
    }

    void DataGridRecordActivated(object sender, RecordActivatedEventArgs e) {
      var record = DataGrid.ActiveRecord;
      if (record != null) {
        // アクティブ行を選択行へ置く
        DataGrid.SelectedItems.Records.Clear();
        record.IsSelected = true;
      }

      UpdateControls();
    }

    public void SetData(ShareSpaceInfoItem spaceInfo) {
      _spaceId = spaceInfo.SpaceId;
      SpaceNameTextBox.Text = spaceInfo.Name;
      DataGrid.DataSource = spaceInfo.TrashDbInfoRecords;

      // An empty list is still bound; only the message text tells the user the trash box is empty,
      // and the loading pane is hidden in both cases.
      if (!spaceInfo.TrashDbInfoRecords.Any()) {
        MsgTextBlock.Text = "ごみ箱は空です";
        MsgTextBlock.Foreground = Brushes.DimGray;
        MsgTextBlock.Visibility = Visibility.Visible;
      }
      InitializingMsgPane.IsShown = false;
    }

    void RestoreButtonClick(object sender, RoutedEventArgs e) {
      var userInfo = Data.AppData.UserLoginManager.GetLoginUserSpacePermissionsHolder(_spaceId);

      // Permission is checked before selection, so a user without it gets the not-permitted
      // message even when no database is selected.
      if (!userInfo.DbReturnFromTrashBox) {
        _uiGlobal.ShowNotPermittedMessage("ごみ箱から復元");
        return;
      }

      var vr = DataGrid.ActiveDataItem as ShareDbInfoViewRecord;
      if (vr == null) {
        _uiGlobal.ShowMessage("ごみ箱から復元するデータベースを選択してください。", Title);
        return;
      }

      var message = "「" + vr.Name + "」をごみ箱から復元します。\nよろしいですか？";
      if (_uiGlobal.ShowMessage(message, Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
        return;
      }

      // Set only after OK, so cancelling leaves the property unchanged (null if it was never set).
      SelectedViewRecord = vr;
      Close();
    }
  }
}
