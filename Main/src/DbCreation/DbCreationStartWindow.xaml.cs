/*
 * First page of the database-creation wizard, where the user picks a creation method with radio
 * buttons. Next maps the checked button to a MethodType and prepares the main container. It then
 * opens the matching next page on the shared transition stack or starts a CSV or Excel import
 * through TableMakingController. The Excel clipboard option is enabled only while the clipboard
 * holds spreadsheet data. That is rechecked when the window is built and whenever keyboard focus
 * enters it.
 */
using System;
using System.Windows;
using Main.FileExchange.TableMaking;
using UiSupporting;
using UiSupporting.UiUtilities;
using Control = System.Windows.Controls.Control;

namespace Main.DbCreation
{
    public partial class DbCreationStartWindow
    {
        private readonly UiGlobal _uiGlobal;
        private readonly WindowTransitionStack _windowTransitionStack;

        public DbCreationStartWindow(UiGlobal uiGlobal, WindowTransitionStack windowTransitionStack)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            _windowTransitionStack = windowTransitionStack;

            UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://help.example/_create_db/#create"));

            ExcelClipboardHelpLink.SetHelp("Excelで表をクリップボードにコピーすると利用出来ます。");

            SetupRadioButtons(ListRadioButton, CsvRadioButton, ExcelFileRadioButton, ExcelClipboardRadioButton,
                EmptyRadioButton);

            // The clipboard can change while another app has focus, so availability is refreshed
            // each time focus returns to this window.
            IsKeyboardFocusWithinChanged += (sender, args) =>
            {
                // NewValue is a boxed bool, and comparing with true.Equals avoids casting it.
                if (true.Equals(args.NewValue))
                {
                    UpdateExcelClipboardRadioButton();
                }
            };

            NextButton.Click += (a, b) =>
            {
                var type = GetMethodType();
                // None means no button is checked. The user is asked to choose and stays on this
                // page.
                if (type == MethodType.None)
                {
                    _uiGlobal.ShowMessage("作成方法を選択して下さい。", Title);
                    return;
                }

                DbCreationManager.PrepareMainContainer(uiGlobal);
                Start(type);
            };
            CancelButton.Click += (a, b) =>
            {
                Close();
            };

            UpdateExcelClipboardRadioButton();
        }

        private static void SetupRadioButtons(params System.Windows.Controls.RadioButton[] radioButtons)
        {
            foreach (var radio in radioButtons)
            {
                radio.SetupCheckBox();
            }
        }

        private void UpdateExcelClipboardRadioButton()
        {
            var memoryStream = ExcelExchangeTable.GetSpreadsheetMemoryStream();
            // Only the presence of spreadsheet data is tested here. The table itself is read when
            // Next is pressed.
            ExcelClipboardRadioButton.IsEnabled = memoryStream != null;
        }

        private MethodType GetMethodType()
        {
            // Checked in a fixed order and the first checked button wins. None is returned when
            // all are unchecked or indeterminate.
            if (ListRadioButton.IsChecked.GetValueOrDefault()) return MethodType.TableSelection;
            if (CsvRadioButton.IsChecked.GetValueOrDefault()) return MethodType.FromCsv;
            if (ExcelFileRadioButton.IsChecked.GetValueOrDefault()) return MethodType.FromExcelFile;
            if (ExcelClipboardRadioButton.IsChecked.GetValueOrDefault()) return MethodType.FromExcelClipboard;
            if (EmptyRadioButton.IsChecked.GetValueOrDefault()) return MethodType.Empty;
            return MethodType.None;
        }

        private void Start(MethodType type)
        {
            switch (type)
            {
                case MethodType.TableSelection:
                    var window = new CreationTableSelectionWindow(_uiGlobal, _windowTransitionStack);
                    _windowTransitionStack.OpenWindow(window);
                    break;

                case MethodType.FromCsv:
                    var csvController = new TableMakingController(_uiGlobal);
                    csvController.StartFromCsvFile(_windowTransitionStack);
                    break;

                case MethodType.FromExcelFile:
                    var excelController = new TableMakingController(_uiGlobal);
                    excelController.StartFromExcelFile(_windowTransitionStack);
                    break;

                case MethodType.FromExcelClipboard:
                    // The clipboard is read again at this point because it may have changed since
                    // the button was enabled. A null table or one with zero rows or columns is
                    // refused with a message.
                    var excelTable = ExcelExchangeTable.ReadFromClipboard();
                    if (excelTable == null)
                    {
                        _uiGlobal.ShowMessage("クリップボードの内容がExcelの表ではありません。", "Excelのクリップボードから作成");
                        return;
                    }

                    if (excelTable.RowCount == 0 || excelTable.ColumnCount == 0)
                    {
                        _uiGlobal.ShowMessage("データがありません。データのあるセルをクリップボードにコピーして下さい。", "Excelのクリップボードから作成");
                        return;
                    }
                    var confirmWindow = new TableConfirmWindow(_uiGlobal, excelTable, null, _windowTransitionStack);
                    _windowTransitionStack.OpenWindow(confirmWindow);
                    break;

                case MethodType.Empty:
                    // An empty database goes straight to the final window without a transaction
                    // holder, so no table is added and no CTI prompt appears.
                    var finalWindow = new DbCreationFinalWindow(_uiGlobal, _windowTransitionStack);
                    _windowTransitionStack.OpenWindow(finalWindow);
                    break;

                case MethodType.None:
                    break;
                // Only undefined enum values reach here. None is handled above as a no-op.
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// None stands for no selection. Every other member matches one radio button.
        /// </summary>
        private enum MethodType
        {
            None,
            TableSelection,
            FromCsv,
            FromExcelFile,
            FromExcelClipboard,
            Empty
        }
    }
}
