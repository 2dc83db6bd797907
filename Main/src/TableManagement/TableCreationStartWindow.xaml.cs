/*
 * First step of table creation, offering four creation methods as radio buttons and handing the
 * chosen one to the shared transition stack. The Excel-clipboard option is enabled only while the
 * clipboard holds spreadsheet data, and this is rechecked when the window is built and each time
 * keyboard focus enters it. Next rejects an empty choice and prepares the main container. Start
 * then opens a name window, hands CSV or Excel files to TableMakingController, or reads the
 * clipboard and opens a confirm window directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using Main.DbCreation;
using Main.FileExchange.TableMaking;
using UiSupporting.UiUtilities;

namespace Main.TableManagement
{
	/// <summary>
	/// Interaction logic for TableCreationStartWindow.xaml
	/// </summary>
	public partial class TableCreationStartWindow
	{
		private readonly UiSupporting.UiGlobal _uiGlobal;
		private readonly WindowTransitionStack _windowTransitionStack;

		public TableCreationStartWindow(UiSupporting.UiGlobal uiGlobal, WindowTransitionStack windowTransitionStack)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_windowTransitionStack = windowTransitionStack;

			UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.help-site.example/_create_table/"));
			ExcelClipboardHelpLink.SetHelp("Excelで表をクリップボードにコピーすると利用出来ます。");

			SetupRadioButtons(TableDefRadioButton, CsvRadioButton, ExcelFileRadioButton, ExcelClipboardRadioButton);
			// Rechecks the clipboard when focus returns, since the user may copy cells elsewhere
			// while this window is open. NewValue is a boxed object, so true.Equals compares it.
			IsKeyboardFocusWithinChanged += (sender, args) =>
			{
				if (true.Equals(args.NewValue))
				{
					UpdateExcelClipboardRadioButton();
				}
			};

			NextButton.Click += (a, b) =>
			{
				var type = GetMethodType();
				if (type == MethodType.None)
				{
					_uiGlobal.ShowMessage("作成方法を選択して下さい。", Title, MessageBoxButton.OK);
					return;
				}

				// Runs before every creation path, and only once a method is chosen.
				DbCreationManager.PrepareMainContainer(uiGlobal);
				Start(type);
			};
			CancelButton.Click += (a, b) => { Close(); };

			// Sets the initial enabled state before any focus change has happened.
			UpdateExcelClipboardRadioButton();
		}

		private static void SetupRadioButtons(params RadioButton[] radioButtons)
		{
			foreach (var radioButton in radioButtons)
			{
				radioButton.SetupCheckBox();
			}
		}

		private void UpdateExcelClipboardRadioButton()
		{
			// A null stream means the clipboard has no spreadsheet data.
			var ms = ExcelExchangeTable.GetSpreadsheetMemoryStream();
			ExcelClipboardRadioButton.IsEnabled = ms != null;
		}

		/// <summary>
		/// Checks in fixed order and the first checked button wins. IsChecked is nullable, so ==
		/// true treats null as unchecked.
		/// </summary>
		private MethodType GetMethodType()
		{
			if (TableDefRadioButton.IsChecked == true)
				return MethodType.TableDefinition;
			if (CsvRadioButton.IsChecked == true)
				return MethodType.FromCsv;
			if (ExcelFileRadioButton.IsChecked == true)
				return MethodType.FromExcelFile;
			if (ExcelClipboardRadioButton.IsChecked == true)
				return MethodType.FromExcelClipboard;
			return MethodType.None;
		}

		private void Start(MethodType type)
		{
			switch (type)
			{
				case MethodType.TableDefinition:
					{
						// When this window moves forward, the stack's next-action callback turns
						// its name into a new table.
						var nameWindow = new TableNameWindow(_uiGlobal, true, null, _windowTransitionStack);
						_windowTransitionStack.OpenWindow(nameWindow);
						break;
					}

				case MethodType.FromCsv:
					{
						var controller = new TableMakingController(_uiGlobal);
						controller.StartFromCsvFile(_windowTransitionStack);
						break;
					}

				case MethodType.FromExcelFile:
					{
						var controller = new TableMakingController(_uiGlobal);
						controller.StartFromExcelFile(_windowTransitionStack);
						break;
					}

				case MethodType.FromExcelClipboard:
					{
						// Reads the clipboard again at click time, because its content may have
						// changed since the enable check.
						var exchangeTable = ExcelExchangeTable.ReadFromClipboard();
						if (exchangeTable == null)
						{
							_uiGlobal.ShowMessage("クリップボードの内容がExcelの表ではありません。", "Excelのクリップボードから作成", MessageBoxButton.OK);
							break;
						}

						// Either dimension being zero stops here, for example 3 rows by 0 columns,
						// and the window stays open.
						if (exchangeTable.RowCount == 0 || exchangeTable.ColumnCount == 0)
						{
							_uiGlobal.ShowMessage("データがありません。データのあるセルをクリップボードにコピーして下さい。", "Excelのクリップボードから作成", MessageBoxButton.OK);
							break;
						}

						var confirmWindow = new TableConfirmWindow(_uiGlobal, exchangeTable, null, _windowTransitionStack);
						_windowTransitionStack.OpenWindow(confirmWindow);
						break;
					}

				// Next already rejects None before calling Start, so nothing is done here.
				case MethodType.None:
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		private enum MethodType
		{
			None = 0x00,
			TableDefinition = 0x01,
			FromCsv = 0x02,
			FromExcelFile = 0x03,
			FromExcelClipboard = 0x04,
		}
	}
}
