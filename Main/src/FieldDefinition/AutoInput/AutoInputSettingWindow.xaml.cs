/*
 * Dialog that edits an AutoInputSetting, where radio buttons choose between no auto-input, an
 * initial value, a calculation and an auto-number. The constructor fills the controls from the
 * setting and wires each editor so that changing it checks its own radio button. Work that needs
 * the combo editor's inner text box is queued and runs on Loaded. The initial-value editor depends
 * on the data type: for text and number it is a text box or value-list combo, for date it is a
 * combo of initial kinds, and for table link it is a one-item record combo fed by a record
 * selection popup. On OK, only the checked option is validated. All four values are then written
 * back to the setting, any unchosen ones as empty, and IsOk is set before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Editors;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;
using UiSupporting.ValueList;
using DataStructure;
using DataStructure.Calculation;
using Main.FieldDefinition.Calculation;
using Main.Parts.RecordSelection;
using CommonData;

namespace Main.FieldDefinition.AutoInput
{
	public partial class AutoInputSettingWindow : Window
	{
		private readonly UiGlobal _uiGlobal;
		private readonly AutoInputSetting _autoInputSetting;
		/// <summary>
		/// Starts as the setting's formula result and is replaced each time the formula window is
		/// confirmed. OK copies it into the setting.
		/// </summary>
		private ExpressionResult _lastExpressionResult;
		/// <summary>
		/// Filled in WindowLoaded, and only when the combo editor is visible at that point.
		/// Otherwise it stays null.
		/// </summary>
		private TextBox _initComboInnerTextBox;
		/// <summary>
		/// Actions queued during construction that need the loaded visual tree. They run once in
		/// WindowLoaded.
		/// </summary>
		private readonly List<Action> _loadedActionList = new List<Action>();

		public bool IsOk { get; private set; }
		private IDatabase Db => _uiGlobal.Db;

		public AutoInputSettingWindow(UiGlobal uiGlobal, AutoInputSetting setting)
		{
			InitializeComponent();

			this._uiGlobal = uiGlobal;
			this._autoInputSetting = setting;
			this._lastExpressionResult = setting.FormulaSetting.ExpressionResult;

			this.Title += $" ({NameAttribute.GetName(setting.DataType)})";

			AutoNumberFormatHelpLink.SetHelp(
				"短いテキスト型では詳細設定で書式が指定出来ます。\n" +
				"先頭に文字を付けたり、日付毎の連番にしたり出来ます。\n" +
				"数値型では書式は指定出来ませんが、より効率的です。");

			SetRadioButton(setting);
			SetInitValue(setting);
			CalcTextBox.Text = setting.GetAutoInputFormula(ExpressionFormat.Display);
			// Shows an increment of 1 when no auto-number is stored.
			AutoNumberTextBox.Text = $"{setting.AutoNumberIncremental ?? 1}";

			this.CalcGrid.IsEnabled = setting.SupportsCalculationAutoInput;
			this.AutoNumberPanel.IsEnabled = setting.SupportsAutoNumber;

			this.HelpHyperlink.Click += (a, b) => uiGlobal.JumpWebPage("https://www.dbapp.example/_auto_input_setting/");
			this.InitTextBox.TextChanged += (a, b) => this.InitRadioButton.IsChecked = true;
			this.InitComboEditor.SelectionChanged += (a, b) => this.InitRadioButton.IsChecked = true;
			this.AutoNumberTextBox.TextChanged += (a, b) => this.AutoNumberRadioButton.IsChecked = true;
			this.CalcButton.Click += CalcButtonClick;
			this.OkButton.Click += OkButtonClick;
			this.Loaded += WindowLoaded;
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribes first so this work runs only once.
			this.Loaded -= WindowLoaded;

			if (InitComboEditor.Visibility == Visibility.Visible)
			{
				// The inner text box only exists once the control's template has been applied,
				// which is why it is fetched here and not in the constructor.
				_initComboInnerTextBox = InitComboEditor.GetInnerTextBox();
				_initComboInnerTextBox.TextChanged += (a, b) => this.InitRadioButton.IsChecked = true;
			}

			_loadedActionList.ForEach(action => action.Invoke());
		}

		/// <summary>
		/// Uses the same priority order as AutoInputSetting.ToString: initial value or kind, then
		/// formula, then auto-number, then none.
		/// </summary>
		private void SetRadioButton(AutoInputSetting setting)
		{
			if (setting.InitialValue != null || setting.InitialKind != ValueKind.None)
			{
				this.InitRadioButton.IsChecked = true;
				return;
			}

			if (setting.FormulaSetting.ExpressionResult != null)
			{
				this.CalcRadioButton.IsChecked = true;
				return;
			}

			if (setting.AutoNumberIncremental.HasValue)
			{
				this.AutoNumberRadioButton.IsChecked = true;
				return;
			}

			this.NoneRadioButton.IsChecked = true;
		}

		/// <summary>
		/// ShortText and Number leave the switch and go on to the value-list setup below it.
		/// DateTime and TableLink return early.
		/// </summary>
		private void SetInitValue(AutoInputSetting setting)
		{
			var initialValue = setting.InitialValue;

			switch (setting.DataType)
			{
				case DataType.ShortText:
					break;

				case DataType.Number:
					InitComboEditor.Width = InitTextBox.Width = 100;
					InitTextBox.HorizontalAlignment = InitComboEditor.HorizontalAlignment = HorizontalAlignment.Left;
					break;

				case DataType.DateTime:
					InitTextBox.Visibility = Visibility.Collapsed;
					InitComboEditor.IsEditable = false;
					InitComboEditor.ItemsSource =
						ItemCreator.CreateItemsFromEnums(
							DataTypeDefines.GetSupportInitialKinds(DataType.DateTime)
							.Where(kind => kind != ValueKind.None)
							.Cast<Enum>());
					// Date fields keep their initial value as InitialKind; with nothing stored (None)
					// no item is selected, because None is filtered out of the items.
					InitComboEditor.SelectedValue = setting.InitialKind;
					return;

				case DataType.TableLink:
					InitTextBox.Visibility = Visibility.Collapsed;
					InitComboEditor.IsEditable = false;
					var linkTableId = setting.LinkTableId;
					// The combo holds only the current record as its single item. With no initial
					// value, the link table's first record is preselected, or Empty if the table
					// has no records.
					SetRecordId(InitComboEditor, initialValue as RecordId? ?? FirstRecordId(linkTableId));

					// Opening the drop-down is turned into showing the record selection popup.
					InitComboEditor.DropDownOpening += RecordIdDropDownOpening;
					return;

				default:
					throw new ArgumentOutOfRangeException(nameof(setting.DataType));
			}

			// If the value list is deleted, the plain text box is used. Otherwise an editable
			// combo that accepts custom values replaces it.
			using (Db.BeginAccessLock())
			{
				var initText = $"{initialValue}";
				var valueList = Db.GetValueList(setting.ValueListId);

				if (valueList.IsDeleted)
				{
					InitComboEditor.Visibility = Visibility.Collapsed;
					InitTextBox.Text = initText;
					return;
				}

				InitTextBox.Visibility = Visibility.Collapsed;

				InitComboEditor.IsEditable = true;
				InitComboEditor.CustomValueEnteredAction = CustomValueEnteredActions.Allow;

				var valueListItems = ValueListItemsManager.CreateDataItems(valueList, null);
				InitComboEditor.ItemsSource = valueListItems;

				InitComboEditor.SelectedValue = initText;

				if (string.IsNullOrEmpty(initText) == false)
				{
					// The inner text box does not exist yet, so the text is set after loading.
					// This is skipped for empty text.
					this._loadedActionList.Add(() => SetInitComboText(initText));
				}
			}
		}

		/// <summary>
		/// Switches off open-on-typing while the text is set, so that setting it does not open the
		/// drop-down. The previous setting is restored later, at Background dispatcher priority.
		/// </summary>
		private void SetInitComboText(string text)
		{
			var openDropDownOnTyping = InitComboEditor.OpenDropDownOnTyping;
			try
			{
				InitComboEditor.OpenDropDownOnTyping = false;
				_initComboInnerTextBox.Text = text;
			}
			finally
			{
				Dispatcher.BeginInvoke((Action)(() => InitComboEditor.OpenDropDownOnTyping = openDropDownOnTyping),
					System.Windows.Threading.DispatcherPriority.Background);
			}
		}

		private RecordId FirstRecordId(TableId tableId)
		{
			using (Db.BeginAccessLock())
			{
				var table = Db.GetTable(tableId);
				return table.FirstOrDefault()?.Id ?? RecordId.Empty;
			}
		}

		private void SetRecordId(XamComboEditor comboEditor, RecordId recordId)
		{
			var caption = _autoInputSetting.GetRecordName(recordId);
			comboEditor.ItemsSource = new[] { new ComboEditorItem<RecordId>(recordId, caption) };
			comboEditor.SelectedValue = recordId;
		}

		/// <summary>
		/// The native drop-down is always cancelled. With no records, a message is shown. With no
		/// selection window, nothing happens. A second open while the popup is visible hides it.
		/// The handlers are attached before showing and removed in RecordSelectionWindowEnded.
		/// </summary>
		private async void RecordIdDropDownOpening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			e.Cancel = true;

			if (HasLinkRecord() == false)
			{
				ShowMessage("リンク先のテーブルにはレコードがありません。");
				return;
			}

			var recordSelectionWindow = _uiGlobal.RecordSelectionManager.GetWindow(_autoInputSetting.LinkTableId);
			if (recordSelectionWindow == null)
			{
				return;
			}

			if (recordSelectionWindow.IsVisible)
			{
				recordSelectionWindow.HidePopup();
				return;
			}

			recordSelectionWindow.SelectedRecordsChanged += RecordSelectionWindowSelectedRecordsChanged;
			recordSelectionWindow.Ended += RecordSelectionWindowEnded;

			var currentRecordId = InitComboEditor.SelectedValue as RecordId? ?? RecordId.Empty;

			// The current record is passed as a preselection only when it is not empty.
			var currentRecordIds = currentRecordId.IsEmpty ? null : new[] { currentRecordId };
			await recordSelectionWindow.ShowPopup(InitComboEditor, currentRecordIds, false);
		}

		private bool HasLinkRecord()
		{
			using (Db.BeginAccessLock())
			{
				var table = Db.GetTable(_autoInputSetting.LinkTableId);
				return table.Any();
			}
		}

		private void RecordSelectionWindowSelectedRecordsChanged(object sender, EventArgs e)
		{
			var window = sender as RecordSelectionWindow;
			var recordIds = window.GetSelectedRecordIds();
			// Takes the first selected id, or the default RecordId when nothing is selected.
			SetRecordId(InitComboEditor, recordIds.FirstOrDefault());
		}

		private void RecordSelectionWindowEnded(object sender, EventArgs e)
		{
			var window = sender as RecordSelectionWindow;
			window.SelectedRecordsChanged -= RecordSelectionWindowSelectedRecordsChanged;
			window.Ended -= RecordSelectionWindowEnded;
		}

		/// <summary>
		/// The formula window edits a fresh copy of the formula setting. Cancelling leaves the
		/// previous result and text unchanged.
		/// </summary>
		private void CalcButtonClick(object sender, RoutedEventArgs e)
		{
			var formulaSetting = GetFormulaSetting();
			var window = new FormulaInputWindow(_uiGlobal, formulaSetting, null) { Owner = this };
			window.ShowDialog();
			if (window.IsOk)
			{
				this._lastExpressionResult = formulaSetting.ExpressionResult;
				this.CalcTextBox.Text = formulaSetting.ToString();
				this.CalcRadioButton.IsChecked = true;
			}
		}

		/// <summary>
		/// Built from the latest result, with the original setting's band, field and reference
		/// tables, as a CalculationAutoInput expression.
		/// </summary>
		private FormulaSetting GetFormulaSetting()
		{
			var currentSetting = _autoInputSetting.FormulaSetting;
			return new FormulaSetting(_lastExpressionResult, ExpressionType.CalculationAutoInput,
				currentSetting.Band, currentSetting.Field, currentSetting.RefTableDictionary);
		}

		/// <summary>
		/// Every value starts out empty, and only the checked option fills its own value. Any
		/// failed check shows a message and returns, leaving the window open and IsOk false.
		/// </summary>
		private void OkButtonClick(object sender, RoutedEventArgs e)
		{
			object initValue = null;
			var initKind = ValueKind.None;
			double? autoNumberIncremental = null;
			ExpressionResult formulaSetting = null;

			if (NoneRadioButton.IsChecked != true)
			{
				if (InitRadioButton.IsChecked == true)
				{
					switch (_autoInputSetting.DataType)
					{
						case DataType.ShortText:
						case DataType.Number:
							{
								var initText = GetInitText();
								double initNumeric;

								if (string.IsNullOrEmpty(initText))
								{
									ShowMessage("初期値を指定して下さい。");
									return;
								}

								if (_autoInputSetting.DataType == DataType.ShortText)
								{
									initValue = initText;
									break;
								}
								else if (double.TryParse(initText, out initNumeric) == false)
								{
									ShowMessage("初期値には数値を指定して下さい。");
									return;
								}
								else if ((double.MinValue <= initNumeric && initNumeric <= double.MaxValue) == false)
								{
									ShowMessage("初期値が不正です。");
									return;
								}

								initValue = initNumeric;
								break;
							}

						case DataType.DateTime:
							// When no kind is selected, the result is None, which is rejected
							// below.
							initKind = (ValueKind?)InitComboEditor.SelectedValue ?? ValueKind.None;

							if (initKind == ValueKind.None)
							{
								ShowMessage("初期値を選択して下さい。");
								return;
							}

							break;

						case DataType.TableLink:
							var id = (RecordId)InitComboEditor.SelectedValue;

							if (id.IsEmpty)
							{
								ShowMessage("初期値を選択して下さい。");
								return;
							}

							initValue = id;
							break;

						default:
							throw new ArgumentOutOfRangeException(nameof(_autoInputSetting.DataType));
					}
				}
				else if (CalcRadioButton.IsChecked == true)
				{
					// A missing formula result and one with an error are both refused.
					if (_lastExpressionResult?.HasError ?? true)
					{
						ShowMessage("計算/参照の内容を指定して下さい。");
						return;
					}

					formulaSetting = _lastExpressionResult;
				}
				else if (AutoNumberRadioButton.IsChecked == true)
				{
					var incremental = AutoNumberTextBox.GetDoubleValue(_uiGlobal, "オートナンバーの増分");
					// A null value from GetDoubleValue stops the save.
					if (incremental == null)
					{
						return;
					}

					// The magnitude is checked against AutoNumberValueLimit, and zero is refused.
					// For example, -5 within the limit is stored as -5.
					var absAutoNumberIncremental = Math.Abs(incremental.Value);
					if (absAutoNumberIncremental > AutoNumberDefinition.AutoNumberValueLimit)
					{
						ShowMessage("オートナンバーの増分が不正です。");
						return;
					}
					if (absAutoNumberIncremental > 0)
					{
						autoNumberIncremental = incremental;
					}
					else
					{
						ShowMessage("オートナンバーの増分には 0 以外の数値を指定してください。");
						return;
					}
				}
			}

			_autoInputSetting.InitialValue = initValue;
			_autoInputSetting.InitialKind = initKind;
			_autoInputSetting.AutoNumberIncremental = autoNumberIncremental;
			// Sets the result on the setting's existing FormulaSetting object.
			_autoInputSetting.FormulaSetting.ExpressionResult = formulaSetting;

			this.IsOk = true;

			Close();
		}

		/// <summary>
		/// Returns the text of whichever editor has the same visibility as the window, or null if
		/// neither does.
		/// </summary>
		private string GetInitText()
		{
			if (InitTextBox.Visibility == this.Visibility)
			{
				return InitTextBox.Text;
			}
			else if (InitComboEditor.Visibility == this.Visibility)
			{
				return _initComboInnerTextBox.Text;
			}

			return null;
		}

		private void ShowMessage(string msg)
		{
			_uiGlobal.ShowMessage(msg, Title, MessageBoxButton.OK, null);
		}
	}
}
