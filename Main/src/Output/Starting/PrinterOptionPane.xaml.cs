/*
 * Edits the printer part of the output options: the selected print queue, the print position
 * offsets and the printer-setting flag, all written into the shared OutputOptionData. The
 * constructor fills the controls from that data, hooks every control's change event to UpdateData,
 * and then calls UpdateData once so the data matches what the controls show. The settings button
 * opens a print dialog and may store its queue and ticket. Because UpdateData clears the stored
 * ticket whenever the queue name changes, the combo is repopulated under the _updatingCombo guard
 * so a new ticket survives.
 */
using System;
using System.Printing;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Editors;
using Main.Print;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Output.Starting
{
    /// <summary>
    /// PrinterOptionPane.xaml の相互作用ロジック
    /// </summary>
    public partial class PrinterOptionPane : IOptionPane
    {
        private readonly OutputOptionData _optionData;
        private readonly Func<Task> _doneFunc;
        /// <summary>
        /// True only while UpdatePrinterCombo replaces the items and selection; the
        /// SelectionChanged handler skips UpdateData during that time.
        /// </summary>
        private bool _updatingCombo;
        
        public PrinterOptionPane(OutputOptionData optionData, Func<Task> doneFunc)
        {
            InitializeComponent();
            _optionData = optionData;
            _doneFunc = doneFunc;

            PrinterSettingPanel.Visibility = Visibility.Collapsed;
            PositionHelpLink.SetHelp("印刷位置を調整します。左または上へは－値、右または下へは＋値を指定して下さい。\n" +
                "余白の調整で位置をずらすため、ずらす方向に少なくとも指定値分の余白が必要です。");
            PrinterSettingHelpLink.SetHelp("プリンターの設定ダイアログを利用します。オンにすると内部の印刷方法が変わります。\n" +
                "正しく印刷されない場合はオン/オフを試してみて下さい。");
            
            ControlUtility.SetupSelectComboEditor(PrinterComboEditor);
            PrinterComboEditor.DisplayMemberPath = "DisplayText";
            UpdatePrinterCombo();
            BasePositionXInput.Value = optionData.BasePositionX;
            BasePositionYInput.Value = optionData.BasePositionY;
            UsePrinterSettingCheckBox.IsChecked = optionData.UsePrinterSetting;
            
            PrinterComboEditor.SelectionChanged += (a, b) =>
            {
                if (!_updatingCombo)
                {
                    UpdateData();
                }
            };
            BasePositionXInput.ValueChanged += (a, b) => UpdateData();
            BasePositionYInput.ValueChanged += (a, b) => UpdateData();
            UsePrinterSettingCheckBox.Checked += (a, b) => UpdateData();
            UsePrinterSettingCheckBox.Unchecked += (a, b) => UpdateData();
            PrinterSettingButton.Click += PrinterSettingButtonClick;
            // If the stored queue name matches no listed item, the combo shows the fallback item,
            // and this call replaces the stored name and drops its ticket.
            UpdateData();
        }

        /// <summary>
        /// The dialog starts from the current queue and ticket, or the default queue if the stored
        /// one cannot be found. A changed ticket reference is stored whatever the dialog result is.
        /// Only an OK result runs the done callback.
        /// </summary>
        private async void PrinterSettingButtonClick(object sender, RoutedEventArgs e)
        {
            var (printQueue, printTicket) = _optionData.GetQueueAndTicket(true);
            var dialog = new PrintDialog {PrintQueue = printQueue};
            if (printTicket != null)
            {
                dialog.PrintTicket = printTicket;
            }
            var ans = dialog.ShowDialog();
            if (!ReferenceEquals(printTicket, dialog.PrintTicket))
            {
                SetPrinterInfo(dialog.PrintQueue.FullName, dialog.PrintTicket);
                UpdateData();
            }
            if (ans == true)
            {
                await _doneFunc();
            }
        }
        
        private void SetPrinterInfo(string printQueueFullName, PrintTicket printTicket)
        {
            _optionData.SetPrinterInfo(printQueueFullName, printTicket);
            // Reselecting the combo does not write back to the option data, so the new
            // ticket is not cleared.
            UpdatePrinterCombo();
        }

        private void UpdatePrinterCombo()
        {
            var fullName = _optionData.GetPrintQueueFullName();
            var printerItems = PrintManager.GetPrintQueueItems(out var none);
            // Matches on FullName, giving null when nothing matches, so the second item from
            // GetPrintQueueItems is selected instead.
            var selecItem = printerItems.FirstOrDefault(item => item.Value.FullName == fullName);
            _updatingCombo = true;
            try
            {
                PrinterComboEditor.ItemsSource = printerItems;
                PrinterComboEditor.SelectedItem = selecItem ?? none;
            }
            finally
            {
                _updatingCombo = false;
            }
        }

        private void UpdateData()
        {
            // This is null when the selection is not a ComboEditorItem<PrintQueue> or its Value is
            // null.
            var printQueueFullName = (PrinterComboEditor.SelectedItem as ComboEditorItem<PrintQueue>)?.Value?.FullName;
            // The ticket is reset only when the queue name changes, so edits to the offsets or the
            // check box keep a ticket chosen in the dialog.
            if (_optionData.GetPrintQueueFullName() != printQueueFullName)
            {
                _optionData.SetPrinterInfo(printQueueFullName, null);
            }
            // A null or non-double value becomes 0.0.
            _optionData.BasePositionX = (BasePositionXInput.Value as double?) ?? 0.0;
            _optionData.BasePositionY = (BasePositionYInput.Value as double?) ?? 0.0;
            _optionData.UsePrinterSetting = UsePrinterSettingCheckBox.IsChecked == true;
        }
        
        public void Validate()
        {
            // Checks only that a queue name is stored. It does not check that the queue still
            // exists.
            if (string.IsNullOrEmpty(_optionData.GetPrintQueueFullName()))
            {
                throw new InvalidOperationException("プリンターを選択してください。");
            }
        }

        /// <summary>
        /// Explicit interface member that forwards to the WPF Visibility property of this control.
        /// </summary>
        Visibility IOptionPane.Visibility
        {
            get => Visibility;
            set => Visibility = value;
        }

        public Task UpdateControlsAsync()
        {
            return Task.CompletedTask;
        }
    }
}
