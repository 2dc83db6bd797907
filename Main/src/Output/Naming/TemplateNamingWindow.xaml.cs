/*
 * Dialog that collects a template name and an optional custom file-name formula, then writes both
 * into the shared TemplateOperatingContext and calls Complete. The formula is held in
 * _customNameFormula, a FormulaSetting rebuilt from a saved-format string by the example buttons,
 * the field menu or the formula editor; the text box only shows its display form. Database reads
 * happen inside BeginAccessLock blocks. On OK the name is validated unless "do not register" is
 * checked, in which case the template name is set to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Aspose.Cells;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Permissions;
using Infragistics.Windows.Ribbon;
using Main.Data;
using Main.FieldDefinition.Calculation;
using Main.Output.Mapping;
using UiSupporting;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;

namespace Main.Output.Naming {
// ReSharper disable once RedundantExtendsListEntry
public partial class TemplateNamingWindow : Window {
    private readonly TemplateOperatingContext _context;
    private readonly MappingType _mappingType;
    /// <summary>
    /// Current custom-name formula; the constructor assigns it from the context before any handler
    /// can read it.
    /// </summary>
    private FormulaSetting _customNameFormula;

    private UiGlobal UiGlobal => _context.UiGlobal;
    private IDatabase Db => UiGlobal.Db;
    private OutputManager OutputManager => UiGlobal.Container<MainContainer>().OutputManager;

    public TemplateNamingWindow(TemplateOperatingContext context, MappingType mappingType) {
        InitializeComponent();

        _context = context;
        _mappingType = mappingType;
        CustomNameHelpLink.SetHelp("ファイルに出力時、ファイル名で「カスタム」を選ぶと\nここで指定した内容がファイル名になります。");
        NameTextBox.Text = _context.GetDefaultTemplateName();
        // Must run after InitializeComponent, because it fills both _customNameFormula and
        // CustomNameTextBox.
        UpdateCustomNameFormula(context.CustomFileNameFormula);

        // In Add mode the name is preselected and focused once loaded; in other modes the "do not
        // register" option is forced off and hidden, so a name is always required.
        if (context.Mode == TemplateOperatingContext.ActionMode.Add) {
            NameTextBox.SelectAll();
            NameTextBox.Loaded += (_, __) => { NameTextBox.Focus(); };
        } else {
            NotRegisterCheckBox.IsChecked = false;
            NotRegisterCheckBox.Visibility = Visibility.Collapsed;
        }
        if (!_context.CanBack) {
            BackButton.Visibility = Visibility.Collapsed;
        }

        CustomNameButton.Click += CustomNameButtonClick;

        // 属性情報要素名
        var tableItem = InfoElementNames.GetItem(InfoElementType.Table);
        var recordItem = InfoElementNames.GetItem(InfoElementType.Record);
        var templateItem = InfoElementNames.GetItem(InfoElementType.Template);

        CustomNameTextBox.MouseEnter += CustomNameTextBoxMouseEnter;

        // Builds a saved-format formula that joins the table and record info element names with a
        // hyphen literal.
        Ex1Button.Click += (_, __) => {
            // 内容: テーブル名---レコード名
            UpdateCustomNameFormula(tableItem + " & \"-\" & " + recordItem);
        };
        // Template name, a hyphen, then today's date formatted as yyyyMMdd.
        Ex2Button.Click += (_, __) => {
            // 内容: テンプレート名---yyyyMMdd
            var formula = templateItem + " & \"-\" & TEXT.D(TODAY(), \"yyyyMMdd\")";
            UpdateCustomNameFormula(formula);
        };
        Ex3Button.Click += (_, __) => {
            // フィールドを選んで、名前に設定
            OpenCustomNameMenu();
        };
        NotRegisterCheckBox.Checked += (_, __) => { UpdateControls(); };
        NotRegisterCheckBox.Unchecked += (_, __) => { UpdateControls(); };
        BackButton.Click += (_, __) => { _context.Back(); };
        OkButton.Click += OkButtonClick;
        CancelButton.Click += (_, __) => { Close(); };
        // Applies the initial checkbox state to NameGrid.
        UpdateControls();
    }

    private void UpdateControls() {
        var check = NotRegisterCheckBox.IsChecked == true;
        NameGrid.IsEnabled = !check;
    }

    /// <summary>
    /// Lists the root fields of the context table that the permissions allow to be seen; picking
    /// one replaces the whole formula with that field. If no field is visible, a message is shown
    /// instead of an empty menu.
    /// </summary>
    private void OpenCustomNameMenu() {
        var contextMenu = new ContextMenu();

        using (Db.BeginAccessLock()) {
            var permissions = UiGlobal.DbPermissions;
            var table = _context.Table;
            foreach (var field in table.GetRootFields()) {
                // 表示許可されているフィールドのみ
                if (!permissions.IsFieldVisible(table.Id, field.Id)) {
                    continue;
                }
                var item = MenuMaker.Leaf(field.Name, () => { UpdateCustomNameFormula(field); });
                contextMenu.Items.Add(item);
            }
        }

        if (contextMenu.Items.Count > 0) {
            contextMenu.IsOpen = true;
        } else {
            UiGlobal.ShowMessage("選択出来るフィールドがありません。");
        }
    }

    private void UpdateCustomNameFormula(IField field) {
        var item = CalculationUtility.GetFieldItem(GetFieldPath(field));
        UpdateCustomNameFormula(item);
    }

    /// <summary>
    /// Returns the field's saved-format path. For a link field it appends "//" and the saved text
    /// of the linked table's caption field, so the name uses the caption value.
    /// </summary>
    private string GetFieldPath(IField field) {
        using (Db.BeginAccessLock()) {
            var saveText = CalculationUtility.GetFieldSaveText(field);
            if (!field.IsLink()) {
                return saveText;
            }
            var captionField = field.GetLinkTable();
            // テーブルの場合は常にキャプションフィールド
            var captionText = CalculationUtility.GetFieldSaveText(
                captionField.GetField(captionField.Schema.CaptionFieldId)
            );
            return $"{saveText}//{captionText}";
        }
    }

    private void UpdateCustomNameFormula(string savingFormula) {
        _customNameFormula = GetFormulaSetting(savingFormula);
        UpdateCustomNameTextBox();
    }

    private void UpdateCustomNameTextBox() {
        // ExpressionResult may be null, and then the text box is left empty.
        var result = _customNameFormula.ExpressionResult?.GetExpression(ExpressionFormat.Display) ?? "";
        CustomNameTextBox.Text = result;
    }

    private void CustomNameTextBoxMouseEnter(object sender, MouseEventArgs e) {
        var text = CustomNameTextBox.Text;
        // The tooltip shows the full text only when it does not fit in the box.
        CustomNameTextBox.ToolTip = ControlUtility.IsTextTooLong(CustomNameTextBox, text) ? text : null;
    }

    private string GetCustomNameSavingFormula() {
        // Returns null when there is no expression result, and OK stores that null in the context.
        return _customNameFormula.ExpressionResult?.GetExpression(ExpressionFormat.Save);
    }

    private void CustomNameButtonClick(object sender, RoutedEventArgs e) {
        // 式設定から編集
        var setting = GetFormulaSetting(GetCustomNameSavingFormula());
        var option = new FormulaInputOption {
            TemplateMappingType = _mappingType,
        };
        var win = new FormulaInputWindow(UiGlobal, setting, option) {
            Owner = this,
        };
        win.ShowDialog();
        if (!win.IsOk) {
            return; // キャンセル
        }
        _customNameFormula = setting;
        UpdateCustomNameTextBox();
    }

    private FormulaSetting GetFormulaSetting(string savingFormula) {
        using (Db.BeginAccessLock()) {
            var table = _context.Table;
            return new FormulaSetting(
                ExpressionType.CustomText,
                savingFormula,
                table.GetRootBand(),
                null,
                new RefTableDictionary(table)
            );
        }
    }

    private void OkButtonClick(object sender, RoutedEventArgs e) {
        // The name is trimmed; an empty or duplicate name keeps the dialog open and shows a
        // message.
        if (NotRegisterCheckBox.IsChecked != true) {
            // 名前チェック
            var name = (NameTextBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(name)) {
                UiGlobal.ShowMessage("テンプレート名を指定してください。");
                return;
            }
            var message = CheckName(name);
            if (message != null) {
                UiGlobal.ShowMessage(message);
                return;
            }
            // 登録するとき: テンプレートを登録
            _context.TemplateName = name;

        } else {
            _context.TemplateName = null;
        }
        // The formula is stored whether or not the template is registered.
        _context.CustomFileNameFormula = GetCustomNameSavingFormula();
        _context.Complete();
    }

    private string CheckName(string name) {
        // The duplicate check is scoped to the context's DataId.
        if (OutputManager.HasSameName(_context.DataId, name)) {
            return "名前が重複します。別の名前を指定して下さい。";
        }
        return null; // 使用できる
    }
}
}
