/*
 * Lets the user edit incoming-call group definitions in a grid and save them into the CTI
 * settings. The constructor builds the columns, loads view records from the current DestGroup
 * setting, and can insert a caller-supplied new record at the top. On a shared database the grid's
 * data source is attached only in WindowLoaded, after the terminal combo items have been fetched.
 * Group ids come from one counter, _maxGroupId, which new rows advance and which is saved with the
 * items. OK commits any open edit, checks that every group has a name, then writes a duplicated
 * setting through the CtiManager.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using CommonData;
using Cti;
using DataStructure;
using Infragistics.Collections;
using Infragistics.Controls.Editors;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using JetBrains.Annotations;
using Main.DbShare;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Sort;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using WebApiCommon;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;

namespace Main.Cti.DestGroup
{
  /// <summary>
  /// 着信グループ指定ウィンドウの制御
  /// </summary>
  [SuppressMessage("ReSharper", "RedundantArgumentDefaultValue", Justification = "アノテーションが冗長なので")]
  [SuppressMessage("ReSharper", "RedundantCheckBeforeAssignment", Justification = "元の値がnullの時がありえる")]
  [SuppressMessage("ReSharper", "RedundantCheckBeforeAssignment", Justification = "null 代入があるので、冗長ではない")]
  public partial class DestGroupDefWindow
  {
    /// <summary>
    /// Display text for the empty choice, used both for the no-terminal combo item and in place of
    /// the None device type's name.
    /// </summary>
    private const string EmptyItemLabel = "(指定なし)";
    /// <summary>
    /// TapiServerExtention and Other are left out of both the device combo and the set a new record may keep;
    /// any other type a new record arrives with falls back to None.
    /// </summary>
    private static readonly CtiType[] AvailableCtiTypes = SignAttribute.GetOrderdEnums<CtiType>()
                                                                       .Where(c => c != CtiType.TapiServerExtention && c != CtiType.Other)
                                                                       .ToArray();
    private readonly UiGlobal _uiGlobal;
    private readonly CtiManager _ctiManager;
    /// <summary>
    /// Setting data captured at construction; it is passed to UpdateSetting as the previous setting
    /// when OK is pressed.
    /// </summary>
    private readonly CtiSettingData _prevSettingData;
    private readonly ObservableCollectionExtended<DestGroupViewRecord> _viewRecords = new ObservableCollectionExtended<DestGroupViewRecord>();
    /// <summary>
    /// Set only when a new record is passed in; it runs at the end of WindowLoaded to put the first
    /// row's group name cell into edit mode.
    /// </summary>
    [CanBeNull]
    private readonly Action _initialAction;
    /// <summary>
    /// Created only on a shared database and filled in WindowLoaded; view records keep a reference
    /// to this same list, so terminal names show in their descriptions once it is filled. Otherwise
    /// it stays null.
    /// </summary>
    private readonly System.Collections.Generic.List<TerminalProperty> _terminalPropertieList;
    private Field _groupNameField;
    private Field _popupColorField;
    /// <summary>
    /// Highest group id issued so far; it starts from the stored setting and is written back as
    /// MaxGroupId in GetSetting.
    /// </summary>
    private long _maxGroupId;
    private DataStructure.IDatabase Db => _uiGlobal.Db;
    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="uiGlobal">着信設定画面を開いた画面のuiGlobal</param>
    /// <param name="ctiManager">着信ポップアップ</param>
    /// <param name="newRecord">新規に登録する1レコード</param>
    public DestGroupDefWindow([NotNull] UiGlobal uiGlobal, [NotNull] CtiManager ctiManager,
                              [CanBeNull] DestGroupViewRecord newRecord)
    {
      InitializeComponent();
      _uiGlobal = uiGlobal;
      _ctiManager = ctiManager;
      _prevSettingData = ctiManager.CtiSettingData;
      
      if (Db.IsShare())
      {
        _terminalPropertieList = new System.Collections.Generic.List<TerminalProperty>();
      }

      // UI要素の設定
      const string aboutText = "・着信グループ指定で、このパソコンで表示するポップアップをグループ毎に指定出来ます。\n" +
                               "・CTIポップアップ設定で「着信先」をオンにするとポップアップにグループ名が表示されます。\n" +
                               "・CTIポップアップ設定にて、着信履歴や新規顧客などにグループ情報を自動的に入力出来ます。\n" +
                               "\n" +
                               "着信グループの例：東京本店、大阪支店、注文用番号、採用用番号など";
      AboutHelpLink.SetHelp(aboutText);
      ControlUtility.SetupDataGrid(DataGrid, DataGridSettingMode.Select);
      // ReSharper disable once ObjectCreationAsStatement
      new SortHelper(DataGrid, true, true, false, null, false);
      // SetupFieldsLayout must run before _initialAction or CheckSetting use _groupNameField. Its
      // result is the width freed by hidden columns: on a local database with history off, 120 +
      // 55 = 175 is taken off the window.
      double needWidth = SetupFieldsLayout(DataGrid.FieldLayouts);
      Width -= needWidth;
      
      // レコードの設定
      DestGroupSetting destGroup = ctiManager.CtiSettingData.DestGroup ?? new DestGroupSetting();
      // Records already stored keep their ids; only rows with GroupId <= 0 get a new id from this
      // counter.
      _maxGroupId = destGroup.GetMaxGroupId();
      _viewRecords.AddRange(DestGroupViewRecord.CreateRecords(destGroup, _terminalPropertieList));

      // 新規レコードの準備
      if (newRecord != null)
      {
        // Gives the new record its id before insertion, e.g. a stored maximum of 5 makes it 6 and
        // the counter 6.
        InitializeViewRecord(newRecord);
        if (!AvailableCtiTypes.Contains(newRecord.DeviceType))
        {
          newRecord.DeviceType = CtiType.None; // 利用不可能な機器だと警告が出るので、警告を避ける
        }
        _viewRecords.Insert(0, newRecord);
        // DataGridのセルの編集モード・入力待ちにする処理
        _initialAction = () =>
                         {
                           // Targets the first grid record, where the new record was inserted.
                           if (DataGrid.Records.FirstOrDefault() is DataRecord newDataRecord)
                           {
                             newDataRecord.Cells[_groupNameField].IsActive = true;
                             DataPresenterCommands.StartEditMode.Execute(null, DataGrid);
                           }
                         };
      }

      // 共有データベースの場合はロード後にビューを更新させる
      if (!IsShareDb())
      {
        // On a local database the records are bound at once and the loading pane hidden; on a
        // shared one both wait for WindowLoaded.
        DataGrid.DataSource = _viewRecords;
        InitializingMsgPane.IsShown = false;
      }

      // イベントの入力
      Loaded += WindowLoaded;
      DataGrid.InitializeRecord += DataGridInitializeRecord;
      DataGrid.CellChanged += DataGridCellChanged;
      OkButton.Click += OkButtonClick;
    }

    /// <summary>
    /// Async void handler: on a shared database it disables the main grid while fetching
    /// share-space info, builds the terminal combo items, and only then binds the data source; the
    /// finally block re-enables the grid and hides the loading pane whether or not the fetch
    /// succeeds.
    /// </summary>
    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
      if (IsShareDb())
      {
        MainGrid.IsEnabled = false;
      }
      
      try
      {
        if (IsShareDb())
        {
          // 共有データベースだった場合、着信 PCを取得して、コンボボックスアイテムを作成
          var resp = await new ShareDbManagement(_uiGlobal).GetInfo();
          string error = WebApiResponse.GetErrorMessage(resp);
          if (error != null)
          {
            // On an error response the message is shown and the window closes without binding
            // records or running _initialAction.
            _uiGlobal.ShowMessage(error);
            Close();
            return;
          }

          ShareSpaceProperty shareSpace = resp.Result.FindShareSpace(Db.ShareDbId);
          // The empty terminal item comes first, so a group can be left without a terminal.
          var items = new System.Collections.Generic.List<ComboBoxDataItem> { GetTerminalItem(TerminalId.Empty, EmptyItemLabel) };
          System.Collections.Generic.IEnumerable<ComboBoxDataItem> terminalItems =
            shareSpace?.Terminals?.Select(t => GetTerminalItem(t.GetTerminalId(), t.Name));
          if (terminalItems != null)
          {
            items.AddRange(terminalItems);
            // Terminals are added to the shared list only when the share space and its terminal
            // list both exist; otherwise only the empty item is offered.
            _terminalPropertieList.AddRange(shareSpace.Terminals);
          }
          var terminalItemsProvider = (ComboBoxItemsProvider)Resources["TerminalItemsProvider"];
          terminalItemsProvider.ItemsSource = items.ToArray();
          // Bound only after the terminal items provider has its items.
          DataGrid.DataSource = _viewRecords;
        }
      }
      finally
      {
        if (IsShareDb())
        {
          MainGrid.IsEnabled = true;
          InitializingMsgPane.IsShown = false;
        }
      }
      
      // Runs last, once the data source is bound, so the first record exists.
      _initialAction?.Invoke();
    }

    private static ComboBoxDataItem GetTerminalItem(TerminalId terminalId, string text)
    {
      return new ComboBoxDataItem(new TerminalComboValue(terminalId), text);
    }
    
    private bool IsShareDb()
    {
      // True only when the UI has a container and the database is shared; the terminal column, the
      // terminal fetch and the deferred binding all depend on it.
      return _uiGlobal.HasContainer && _uiGlobal.Db.IsShare();
    }
    
    /// <summary>
    /// グリッドのカラムウィドウを調整したうえで、必要なウィンドウの横幅を返す
    /// </summary>
    private double SetupFieldsLayout(FieldLayoutCollection fieldLayouts)
    {
      // Columns are created in display order: group name, terminal (shared only), device, detail,
      // history (when enabled), color, delete.
      var layout = new FieldLayout();
      var fieldSet = new DataGridFieldSet<DestGroupViewRecord>(layout.Fields, false);
      double needWidth = 0.0;

      // グループ名
      _groupNameField = fieldSet.CreateField(nameof(DestGroupViewRecord.GroupName));
      if (IsShareDb())
      {
        Field terminalField = fieldSet.CreateField(nameof(DestGroupViewRecord.TerminalComboValue));
        terminalField.Settings.EditorType = typeof(Infragistics.Windows.Editors.XamComboEditor);
        terminalField.Settings.EditorStyle = (Style)Resources["TerminalFieldStyle"];
      }
      else
      {
        // Width of the terminal column that is not shown.
        needWidth += 120;
      }
      
      // 機器選択
      var itemsProvider = (ComboBoxItemsProvider)Resources["DeviceTypeItemsProvider"];
      // The device combo lists only AvailableCtiTypes, with None relabelled as EmptyItemLabel.
      ComboBoxDataItem[] items = ItemCreator.CreateItemsFromEnums(AvailableCtiTypes.Cast<Enum>());
      foreach (ComboBoxDataItem comboBoxDataItem in items)
      {
        if (Equals(comboBoxDataItem.Value, CtiType.None))
        {
          comboBoxDataItem.DisplayText = EmptyItemLabel;
        }
      }
      itemsProvider.ItemsSource = items;
      Field deviceTypeField = fieldSet.CreateField(nameof(DestGroupViewRecord.DeviceType));
      deviceTypeField.Settings.EditorType = typeof(Infragistics.Windows.Editors.XamComboEditor);
      deviceTypeField.Settings.EditorStyle = (Style)Resources["DeviceTypeFieldStyle"];
      
      // 番号/COM
      fieldSet.CreateField(nameof(DestGroupViewRecord.Detail));
      
      // 履歴
      if (_ctiManager.CtiSettingData.Popup.UseHistory)
      {
        fieldSet.CreateField(nameof(DestGroupViewRecord.SaveHistory)).Width = FieldLength.Auto;
      }
      else
      {
        // 履歴欄を非表示にしたときは少し横幅を減らせる
        needWidth += 55;
      }
      
      // 色
      _popupColorField = fieldSet.CreateField(nameof(DestGroupViewRecord.PopupColor));
      {
        _popupColorField.Settings.EditorType = typeof(XamTextEditor);
        _popupColorField.Settings.EditorStyle = (Style)Resources["ColorStyle"];
        _popupColorField.Width = FieldLength.Auto;
        // Both the normal and the active background are bound one-way to PopupColorBrush, so the
        // cell shows the group's color even while it is active.
        _popupColorField.CellBindings.Add(new CellBinding
                                          {
                                            Target = CellBindingTarget.CellValuePresenter,
                                            Property = "Background",
                                            Binding = new Binding
                                                      {
                                                        Path = new PropertyPath("DataItem.PopupColorBrush"),
                                                        Mode = BindingMode.OneWay,
                                                      },
                                          });
        _popupColorField.CellBindings.Add(new CellBinding
                                          {
                                            Target = CellBindingTarget.CellValuePresenter,
                                            Property = "BackgroundActive",
                                            Binding = new Binding
                                                      {
                                                        Path = new PropertyPath("DataItem.PopupColorBrush"),
                                                        Mode = BindingMode.OneWay,
                                                      },
                                          });
      }
      
      // 削除ボタン
      Field deleteField = fieldSet.CreateField(nameof(DestGroupViewRecord.DeleteButton), false);
      deleteField.Settings.EditorStyle = (Style)Resources["DeleteButtonStyle"];
      deleteField.Width = FieldLength.Auto;

      fieldLayouts.Add(layout);
      return needWidth;
    }

    private void DataGridInitializeRecord(object sender, InitializeRecordEventArgs e)
    {
      if (!(e.Record is DataRecord dataRecord))
      {
        return;
      }
      // Each data record the grid initializes gets the shared terminal list and, if it has no id
      // yet, a new one.
      var viewRecord = (DestGroupViewRecord)dataRecord.DataItem;
      InitializeViewRecord(viewRecord);
    }
    
    private void InitializeViewRecord(DestGroupViewRecord viewRecord)
    {
      // The list is set even for records that keep their id, so their descriptions can resolve
      // terminal names.
      viewRecord.SetTerminalPropertieList(_terminalPropertieList);
      if (viewRecord.GroupId > 0)
      {
        return;
      }

      // Pre-increment keeps the counter equal to the last id issued, e.g. 6 then 7 for the next
      // new row.
      viewRecord.GroupId = ++_maxGroupId;
    }
    
    private void DataGridCellChanged(object sender, CellChangedEventArgs e)
    {
      // セル編集で1レコード分のレコードを追加
      CommitAddRecord(e.Cell.Record);
    }

    private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
    {
      var picker = (XamColorPicker)sender;
      // パレットを自前の色にする
      ColorPatchCollection colors = picker.CurrentPalette.Colors;
      // NOTE: 1列にしたいがサイズ指定が効かないので、その場合は最後に黒を置く
      Color[] newColors = DestGroupViewRecord.PaletteColors;
      // Every palette slot is overwritten: slot i takes PaletteColors[i] while one exists and
      // every later slot becomes black, e.g. with ten entries slot 10 onward is black.
      for (int i = 0; i < colors.Count; i++)
      {
        if (i < newColors.Length)
        {
          colors[i] = new ColorPatch(newColors[i]);
        }
        else
        {
          colors[i] = new ColorPatch(Color.FromRgb(0, 0, 0));
        }
      }
      // 新規追加で初期値黒になるので、色を再設定する
      if (!picker.SelectedColor.HasValue)
      {
        picker.SelectedColor = CtiPopupManager.GetDefaultPopupColor();
      }

      picker.ShowRecentColorsPalette = false;
    }

    private void XamColorPicker_OnSelectedColorChanged(object sender, SelectedColorChangedEventArgs e)
    {
      // 色を選択したらレコードを追加する
      CommitAddRecord(DataGrid.ActiveRecord);

      var record = DataGrid.ActiveRecord as DataRecord;
      Color? selectedColor = ((XamColorPicker)sender).SelectedColor;
      // Black is not written to the cell, so choosing a black filler slot leaves the record's
      // color unchanged.
      if (selectedColor.HasValue && !Equals(selectedColor, Colors.Black))
      {
        record.SetCellValue(_popupColorField, selectedColor);
      }
    }
    
    /// <summary>
    /// 削除ボタン押下時の処理
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
      // Returns quietly when the sender is not inside a grid cell.
      CellValuePresenter cellValuePresenter = sender.GetCellValuePresenter();
      if (cellValuePresenter == null)
      {
        return;
      }
      var record = cellValuePresenter.Record.DataItem as DestGroupViewRecord;
      // Removing from the bound collection removes the row, and the group drops out of the items
      // saved on OK.
      _viewRecords.Remove(record);
    }

    /// <summary>
    /// Shared by the cell-change and color-change handlers.
    /// </summary>
    private static void CommitAddRecord(Record record)
    {
      DataGridHelper.CommitAddRecord(record);
    }
    
    private async void OkButtonClick(object sender, RoutedEventArgs e)
    {
      // Ends any open cell edit and accepts it first, so a group name still being typed is in the
      // record before CheckSetting reads it.
      DataPresenterCommands.EndEditModeAndAcceptChanges.Execute(null, DataGrid);
      if (!CheckSetting())
      {
        return;
      }
      // The current setting is duplicated and only DestGroup replaced; the window closes before
      // the awaited update, which receives the setting captured at construction as the previous
      // one.
      CtiSettingData newSetting = _ctiManager.DuplicateSetting();
      newSetting.DestGroup = GetSetting();
      Close();
      await _ctiManager.UpdateSetting(newSetting, _prevSettingData);
    }

    private bool CheckSetting()
    {
      // Stops at the first record with a null or empty name, shows a message, puts that record's
      // name cell in edit mode when the grid has it, and returns false; returns true only when
      // every name is filled.
      foreach (DestGroupViewRecord viewRecord in _viewRecords)
      {
        if (string.IsNullOrEmpty(viewRecord.GroupName))
        {
          string propertyName = ObjectUtility.GetDisplayName<DestGroupViewRecord>(nameof(DestGroupViewRecord.GroupName));
          _uiGlobal.ShowMessage(propertyName + "を入力して下さい。");
          DataRecord record = DataGrid.GetRecordFromDataItem(viewRecord, false);
          if (record != null)
          {
            // グループ名のセルを編集モードにして入力待ちにする
            record.Cells[_groupNameField].IsActive = true;
            DataPresenterCommands.StartEditMode.Execute(null, DataGrid);
          }
          return false;
        }
      }
      return true;
    }
    
    private DestGroupSetting GetSetting()
    {
      // Items follow the collection's order, including rows added at the top.
      return new DestGroupSetting
             {
               MaxGroupId = _maxGroupId,
               Items = _viewRecords.Select(r => r.GetSetting()).ToArray()
             };
    }
  }
}
