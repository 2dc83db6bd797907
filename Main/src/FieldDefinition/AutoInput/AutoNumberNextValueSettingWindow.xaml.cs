/*
 * Shows a field's next auto-number value and lets the user change it. The constructor reads the
 * current value. The update handler parses and range-checks the input, then disables the window
 * while the change is applied. A new field stores the value on the field definition directly. An
 * existing field commits a database transaction that carries both the last known value and the new
 * one. On failure the error is shown and the value is read again.
 */
using UiSupporting;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Infragistics.Windows.Helpers;
using DataStructure;

namespace Main.FieldDefinition.AutoInput {
    /// <summary>
    /// AutoNumberNextValueSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AutoNumberNextValueSettingWindow : Window {
        private readonly UiGlobal _uiGlobal;
        private readonly DefViewField _viewField;
        /// <summary>
        /// The last value known to be stored; it is also sent with the transaction as the previous
        /// value.
        /// </summary>
        private double _lastValue;

        IDatabase Db => _uiGlobal.Db;

        public AutoNumberNextValueSettingWindow(UiGlobal uiGlobal, DefViewField viewField) {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _viewField = viewField;
            UpdateLastValue();

            UpdateButton.Click += UpdateButtonClick;
        }

        private void UpdateLastValue() {
            _lastValue = _viewField.GetAutoNumberNextValue();
            NextValueTextBox.Text = _lastValue.ToString();
        }

        private async void UpdateButtonClick(object sender, RoutedEventArgs e) {
            double? nextValue = NextValueTextBox.GetDoubleValue(_uiGlobal, "次の値");
            // A null result ends the handler; no message is shown from this method.
            if (nextValue == null)
                return;
            if (Math.Abs((double)nextValue) > AutoNumberDefinition.AutoNumberValueLimit) {
                ShowMessage("次の値が不正です。");
                return;
            }
            // The whole window is disabled so a second click cannot start another update while the
            // first is awaited. The finally block re-enables it even if the update throws.
            IsEnabled = false;
            try {
                await UpdateNextValue((double)nextValue);
            } finally {
                IsEnabled = true;
            }
        }

        private async Task UpdateNextValue(double nextValue) {
            // Entering the same value as the last known one does nothing, so no transaction is
            // created.
            if (object.Equals(_lastValue, nextValue))
                return;
            // A field that is not yet saved keeps the value on its definition and needs no commit.
            if (_viewField.IsNewField) {
                _viewField.SetAutoNumberNextValueForNewField(nextValue);
                _lastValue = nextValue;
                return;
            }
            var result = await CommitNextValue(nextValue);
            if (!result.IsSuccess) {
                _uiGlobal.ShowError(result, Title, this);
                UpdateLastValue(); // 元に戻し。
                return;
            }
            _lastValue = nextValue;
        }

        private async Task<EditingResult> CommitNextValue(double nextValue) {
            var transaction = Db.CreateTransaction();
            // Both the previous value and the new value go into the transaction.
            transaction.SetAutoNumberNextValue(_viewField.Table, _viewField.Field.Id, _lastValue, nextValue);
            var check = EditingResult.CheckTransaction(transaction);
            if (!check.IsSuccess)
                return check;
            var result = await Db.CommitAsync(transaction);
            // A negative commit result is reported as a commit error; zero or more counts as
            // success.
            return result < 0 ? EditingResult.CommitError(transaction) : EditingResult.Success();
        }

        private void ShowMessage(string msg) => _uiGlobal.ShowMessage(msg, Title);
    }
}
