/*
 * Edits how a field's auto number is formatted: whether a formula format is used, the format
 * expression itself, and whether the number resets to a given value. The window works on a private
 * expression that starts from the incoming formula setting. Preset buttons and the formula editor
 * replace it, and it is written back to that setting only when OK succeeds. OK validates the
 * inputs and builds a new definition, which callers read through GetResult after a true dialog
 * result.
 */
using DataStructure;
using DataStructure.Calculation;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Ribbon;
using Main.Data;
using Main.FieldDefinition.Calculation;
using System;
using System.Linq;
using System.Text;
using UiSupporting;
using System.Windows;
using System.Windows.Controls;
using DataStructure.Util;

namespace Main.FieldDefinition.AutoInput {
    /// <summary>
    /// AutoNumberFormatSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AutoNumberFormatSettingWindow : Window {
        private readonly UiGlobal _uiGlobal;
        /// <summary>
        /// Copied from the incoming definition and carried unchanged into every definition this
        /// window builds.
        /// </summary>
        private readonly double _incremental;
        private readonly FormulaSetting _formulaSetting;
        /// <summary>
        /// Working expression; null means no format. _formulaSetting keeps its old value until OK,
        /// so cancelling leaves it untouched.
        /// </summary>
        private ExpressionResult _lastExpressionResult;
        private AutoNumberDefinition _result;

        IDatabase Db => _uiGlobal.Db;

        /// <summary>
        /// Builds a run of '?' placeholders; A(3) gives "???", and per the help text each '?'
        /// stands for at least one digit.
        /// </summary>
        static string A(int count) => string.Join("", Enumerable.Repeat('?', count));
        /// <summary>
        /// Produces a quoted formula string literal: a double quote, "A", five '?', and a closing
        /// double quote.
        /// </summary>
        public static string GetA5Format() => "\"A" + A(5) + "\"";

        public AutoNumberFormatSettingWindow(UiGlobal uiGlobal, AutoNumberDefinition autoNumber, FormulaSetting formulaSetting) {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _formulaSetting = formulaSetting;
            _lastExpressionResult = formulaSetting.ExpressionResult;
            FormatHelpLink.SetHelp("書式: ? 一つが最低 1 桁のオートナンバーになります。計算式で指定して下さい。\n例: \"A???\" を指定 → A001, A002, A003,..., A999, A1000, A1001,...に変換");
            _incremental = autoNumber.Incremental;

            // The box starts checked only when the existing definition already has a non-empty
            // formula format.
            UseFormatCheckBox.IsChecked = !string.IsNullOrEmpty(autoNumber.FormulaFormat);
            FormatTextBox.Text = formulaSetting.ToString();
            ResetCheckBox.IsChecked = autoNumber.ResetEnable;
            ResetValueTextBox.Text = autoNumber.InitValue.ToString();

            // Type1 passes no format, so the expression becomes null and the box is unchecked.
            // Types 4 and 5 wrap the placeholders in a TEXT.D(TODAY(), ...) date format and also
            // turn reset on.
            Type1ButtonTool.Click += (a, b) => Set(false);
            Type2ButtonTool.Click += (a, b) => Set(true, "\"" + A(5) + "\"");
            Type3ButtonTool.Click += (a, b) => Set(true, GetA5Format());
            Type4ButtonTool.Click += (a, b) => Set(true, "TEXT.D(TODAY(), \"yyyy-" + A(4) + "\")", reset: true );
            Type5ButtonTool.Click += (a, b) => Set(true, "TEXT.D(TODAY(), \"yyyyMMdd-" + A(3) + "\")", reset: true );

            FormatButton.Click += FormatButtonClick;
            OkButton.Click += OkButtonClick;
        }

        private void Set(bool useFormat, string format = null, bool reset = false, double initValue = 1.0) {
            // An empty or null format clears the expression instead of parsing it.
            _lastExpressionResult = string.IsNullOrEmpty(format) ? null : _formulaSetting.ParseExpression(format);

            // オリジナルを使わず上のように個別指定。理由: 指定元に RowNumber() とかがあると振り出した次のレコードで再振りが発生する現象の発生対策。

            UseFormatCheckBox.IsChecked = useFormat;
            // The text is produced from a freshly built setting so that it shows the parsed
            // expression, not the raw preset string.
            FormatTextBox.Text = GetFormulaSetting().ToString();
            ResetCheckBox.IsChecked = reset; 
            // Every preset leaves initValue at its default, so the reset value box shows 1 after
            // any of them.
            ResetValueTextBox.Text = initValue.ToString();
        }

        /// <summary>
        /// The formula editor edits a temporary copy. If it is cancelled, neither the working
        /// expression nor the text box changes.
        /// </summary>
        void FormatButtonClick(object sender, RoutedEventArgs e) {
            var formulaSetting = GetFormulaSetting();
            var window = new FormulaInputWindow(_uiGlobal, formulaSetting) { Owner = this };
            window.ShowDialog();
            if (!window.IsOk)
                return;
            _lastExpressionResult = formulaSetting.ExpressionResult;
            FormatTextBox.Text = formulaSetting.ToString();
        }

        FormulaSetting GetFormulaSetting() {
            // Band, Field 情報は外部で計算式を作成して渡されているため、記述は必須 (正確でなくても大丈夫)
            var f = _formulaSetting;
            // Each call creates a new object typed as an auto-number format, so editing it never
            // changes _formulaSetting itself.
            return new FormulaSetting(_lastExpressionResult, ExpressionType.AutoNumberFormat, f.Band, f.Field, f.RefTableDictionary);
        }

        /// <summary>
        /// The checks run in order: format in use, expression valid, then the reset value is
        /// present, numeric and within range. The first failure sets error and returns a no-format
        /// definition, which OkButtonClick discards.
        /// </summary>
        private AutoNumberDefinition GetAutoNumber(out string error) {
            error = null;

            if (!(UseFormatCheckBox.IsChecked ?? false))
                return NonFormatResult();

            // A null expression and an expression with errors are both reported as a missing
            // format.
            if (_lastExpressionResult?.HasError ?? true) {
                error = "書式を指定して下さい。";
                return NonFormatResult();
            }

            var resetEnable = ResetCheckBox.IsChecked ?? false;
            // When reset is off, the initial value stays 1.0 and the reset text box is ignored.
            var initValue = 1.0;
            if (resetEnable) {
                var text = ResetValueTextBox.Text;
                if(string.IsNullOrEmpty(text)) {
                    error = "リセット後の値を指定して下さい。";
                    return NonFormatResult();
                }
                if (!DataUtility.Convert(text, out initValue)) {
                    error = "リセット後の値には数値を指定して下さい。";
                    return NonFormatResult();
                }
                // The limit applies to both signs through Math.Abs, so a negative value beyond the
                // limit is rejected as well.
                if(Math.Abs(initValue) > AutoNumberDefinition.AutoNumberValueLimit) {
                    error = "リセット後の値が不正です。";
                    return NonFormatResult();
                }
            }

            // The expression is stored in its save format, not in the form shown in the text box.
            var expression = _lastExpressionResult.GetExpression(ExpressionFormat.Save);
            return new AutoNumberDefinition(_incremental, Db, expression, resetEnable, initValue);
        }

        /// <summary>
        /// Keeps the increment but has no database, no expression, reset off and an initial value
        /// of 1.0.
        /// </summary>
        private AutoNumberDefinition NonFormatResult() => new AutoNumberDefinition(_incremental, null, null, false, 1.0);

        void OkButtonClick(object sender, RoutedEventArgs e) {
            var result = GetAutoNumber(out var error);
            if (error != null) {
                _uiGlobal.ShowMessage(error, Title);
                return;
            }
            // ?? binds tighter than ?:, so this reads (IsChecked ?? false) ? _lastExpressionResult
            // : null. Unchecking the box clears the stored expression.
            _formulaSetting.ExpressionResult = UseFormatCheckBox.IsChecked ?? false ? _lastExpressionResult : null;
            _result = result;
            DialogResult = true;
        }

        /// <summary>
        /// Returns null until OK has passed validation.
        /// </summary>
        public AutoNumberDefinition GetResult() => _result;
    }
}
