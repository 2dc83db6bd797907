/*
 * First step of creating an output template. The user picks a table, unless the context already
 * fixes one, and then chooses either a built-in generated template from a two-level tree or an
 * existing Excel file plus a mapping type. Next hands control to the context: a generated template
 * opens the generating window with a newly created content pane, while an Excel file is read into
 * a workbook, paired with new mapping data and opens the mapping window. The last chosen generated
 * template name is saved through OutputManager and reselected when the tree loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Aspose.Cells;
using DataStructure;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Menus;
using Main.Data;
using Main.Output.Mapping;
using Main.Output.Naming;
using Main.Output.TemplateGenerating;
using Themes;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Output.NewTemplate {
// ReSharper disable once RedundantExtendsListEntry
public partial class NewTemplateWindow : Window {
    private readonly TemplateOperatingContext _context;
    /// <summary>
    /// True when the context already carried a table; the table is then shown read-only and
    /// NextButtonClick does not overwrite it.
    /// </summary>
    private readonly bool _isTableFixed;
    private readonly IList<TemplateItemViewNode> _viewNodes;
    private TemplateItemViewNode _defaultNode;

    private UiGlobal UiGlobal => _context.UiGlobal;
    private IDatabase Db => UiGlobal.Db;
    private OutputManager OutputManager => UiGlobal.Container<MainContainer>().OutputManager;

    public NewTemplateWindow(TemplateOperatingContext context) {
        InitializeComponent();

        _context = context;
        var table = context.Table;
        _isTableFixed = table != null;

        if (_isTableFixed) {
            TableNameTextBox.Text = table.Name;
            TableComboEditor.Visibility = Visibility.Collapsed;

        } else {
            TableNameTextBox.Visibility = Visibility.Collapsed;
            TableComboEditor.SetupSelectComboEditor();
            var items = GetTableItems();
            TableComboEditor.ItemsSource = items;
            // Preselects the first table; with no tables this is null and Next reports that a
            // table is required.
            TableComboEditor.SelectedItem = items.FirstOrDefault();
        }

        UsageHelpLink.SetAction(() => { UiGlobal.JumpWebPage("https://www.product-help.example/_output/"); });

        // The layout is registered before ItemsSource is set, so nodes render with the item
        // template.
        SetLayout(DataTree.GlobalNodeLayouts);
        DataTree.ItemsSource = _viewNodes = GetViewNodes();

        {
            // 種類
            MappingTypeComboEditor.SetupSelectComboEditor();
            MappingTypeComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(MappingType));
            MappingTypeComboEditor.SelectedValue = MappingType.Form; // 初期値
        }

        DataTree.Loaded += DataTreeLoaded;
        DataTree.ActiveNodeChanged += DataTreeActiveNodeChanged;
        ExcelPathButton.Click += ExcelPathButtonClick;
        ExcelPathTextBox.TextChanged += ExcelPathTextBoxTextChanged;
        BackButton.Click += (_, __) => { context.Back(); };
        NextButton.Click += NextButtonClick;
        CancelButton.Click += (_, __) => { Close(); };
    }

    private IList<ComboEditorItem<ITable>> GetTableItems() {
        using (Db.BeginAccessLock()) {
            var tables = Db.GetTables();
            return tables.Select(table => new ComboEditorItem<ITable>(table, table.Name)).ToArray();
        }
    }

    /// <summary>
    /// Groups hold leaves, and each leaf carries a factory for its pane type. _defaultNode is
    /// assigned to the general form leaf as a side effect.
    /// </summary>
    private IList<TemplateItemViewNode> GetViewNodes() {
        return new[] {
            CreateGroup("帳票", "1レコード毎に適用するテンプレート", new[] {
                _defaultNode = CreateItem<TemplateGenerating.GeneralForm.GeneralFormPane>(
                    "汎用帳票", "カード形式で表示されるすべてのフィールドが出力出来る汎用のテンプレートです。自由にフォーマットを修正して使って下さい。請求書、納品書などが作成できます。"
                ),
            }),
            CreateGroup("ラベル", "複数レコードをタイル状に配置するテンプレート（横:1個 x 縦:複数個 に並べて表も可能）", new[] {
                CreateItem<TemplateGenerating.LabelTemplate.LabelTemplatePane>(
                    "各種ラベル", "ラベル用紙を選択、または、手動で定義して、レコードをラベルに出力するテンプレートです。宛名ラベル、商品ラベルなどが作成できます。"
                ),
            }),
        };
    }

    private static TemplateItemViewNode CreateGroup(
        string name, string description, IList<TemplateItemViewNode> children
    ) {
        return new TemplateItemViewNode(name, true) {
            Children = children,
            IsExpanded = true,
            Description = description,
        };
    }

    private static TemplateItemViewNode CreateItem<T>(
        string name, string description
    ) where T : IGeneratingContentPane, new() {
        // Each call to GetContentPaneFunc creates a new pane, so pressing Next again after going
        // back does not reuse an earlier pane.
        return new TemplateItemViewNode(name, false) {
            Description = description,
            GetContentPaneFunc = () => new T(),
        };
    }

    private void SetLayout(GlobalNodeLayoutCollection layouts) {
        layouts.Add(new NodeLayout {
            Key = "ItemLayout",
            TargetTypeName = "TemplateItemViewNode",
            IsExpandedMemberPath = "IsExpanded",
            ItemTemplate = (DataTemplate)Resources["DataTreeItemTemplate"],
        });
    }

    /// <summary>
    /// Restores the selection by name lookup; a saved name that matches no leaf is ignored.
    /// </summary>
    private void DataTreeLoaded(object sender, RoutedEventArgs e) {
        // 前回の選択状態を復元
        var templateName = OutputManager.GetSettingContent().LastSelectedTemplateName;
        var viewNode = templateName == null ? null : FindLeafNode(templateName, _viewNodes);
        if (viewNode != null) {
            var node = DataTree.GetNodesFromItems(new object[] { viewNode }, true).FirstOrDefault();
            if (node != null) {
                node.IsActive = true;
                node.IsSelected = true;
            }
        }

        // 選択状態が変わったら、常に「整形済みを使用する」を checked にする。
        DataTree.ActiveNodeChanged += (_, __) => { BrirarelRadioButton.IsChecked = true; };
    }

    /// <summary>
    /// Depth-first search over leaves only: group names are never compared, only their children,
    /// and the first match wins.
    /// </summary>
    private static TemplateItemViewNode FindLeafNode(string name, IList<TemplateItemViewNode> viewNodes) {
        if (viewNodes == null) {
            return null;
        }
        foreach (var viewNode in viewNodes) {
            if (viewNode.IsGroup) {
                var hit = FindLeafNode(name, viewNode.Children);
                if (hit == null) {
                    continue;
                }
                return hit;
            }
            if (viewNode.Name == name) {
                return viewNode;
            }
        }
        return null;
    }

    private void DataTreeActiveNodeChanged(object sender, ActiveNodeChangedEventArgs e) {
        var node = e.NewActiveTreeNode?.Data as TemplateItemViewNode;

        // description 変更
        DescriptionTextBox.Text = node?.Description ?? "";
    }

    private void ExcelPathButtonClick(object sender, RoutedEventArgs e) {
        // An empty or null path, such as from a cancelled dialog, leaves the text box unchanged.
        var path = TemplateEditWindow.GetExcelTemplatePath(null, Title);
        if (!string.IsNullOrEmpty(path)) {
            ExcelPathTextBox.Text = path;
        }
    }

    private void ExcelPathTextBoxTextChanged(object sender, TextChangedEventArgs e) {
        // Entering a path selects the Excel option; clearing it does not switch back.
        if (!string.IsNullOrEmpty(ExcelPathTextBox.Text)) {
            ExcelRadioButton.IsChecked = true;
        }
    }

    private void NextButtonClick(object sender, RoutedEventArgs e) {
        // The table is validated first, so the context table is set before either branch runs.
        if (!_isTableFixed) {
            // テーブルが指定されたか
            if (!(TableComboEditor.SelectedItem is ComboEditorItem<ITable> tableItem)) {
                UiGlobal.ShowMessage("テーブルを指定してください。", Title);
                return;
            }
            _context.Table = tableItem.Value;
        }

        if (BrirarelRadioButton.IsChecked == true) {
            // 整形済みのテンプレートを作成
            if (!(DataTree.ActiveDataItem is TemplateItemViewNode viewNode) || viewNode.IsGroup) {
                UiGlobal.ShowMessage("生成するテンプレートを指定してください。", Title);
                return;
            }

            // Saved before the pane is created, so the choice is remembered the next time the
            // window opens.
            OutputManager.SetSelectedTemplateName(viewNode.Name);
            var pane = viewNode.GetContentPaneFunc();
            pane.Initialize(UiGlobal, _context.Table);
            _context.OpenTemplateGeneratingWindow(pane);

        } else if (ExcelRadioButton.IsChecked == true) {
            // Excel テンプレートを読み込んで mapping
            var path = ExcelPathTextBox.Text;
            // A non-null message means the file failed the check and nothing further happens.
            var message = OutputManager.CheckExcelTemplateFile(path);
            if (message != null) {
                UiGlobal.ShowMessage(message, Title);
                return;
            }

            // 種類
            MappingType type;
            if (MappingTypeComboEditor.SelectedValue is MappingType t) {
                type = t;
            } else {
                UiGlobal.ShowMessage("種類を選択してください。", Title);
                return;
            }

            // Null means reading failed; the error has already been logged and shown.
            var workbook = ReadWorkbook(path);
            if (workbook == null) {
                return;
            }

            var setter = new MappingLocationSetter(workbook);
            // Location information found in the workbook is reported and then dropped:
            // GetLocation(null) returns the workbook that replaces the local one.
            if (setter.HasMappingLocation()) {
                var m = "項目の位置情報が見つかりましたが、新規登録では無視されます。";
                UiGlobal.ShowMessage(m, Title);
                (workbook, _) = setter.GetLocation(null);
            }

            // New mapping data carries only the chosen type; no elements or label setting are
            // taken over.
            var mappingData = MappingData.Create(type, 0,
                elements: null, labelSetting: null
            );
            _context.SetTemplateData(new WorkbookData(workbook, path), mappingData);
            _context.OpenMappingWindow();
        }
    }

    private Workbook ReadWorkbook(string path) {
        try {
            return WorkbookManipulator.ReadWorkbook(path);
        } catch (Exception ex) {
            App.WriteErrorLog("new template Excel error", ex);
            UiGlobal.ShowMessage("Excel ファイルの読み込みに失敗しました。");
        }
        return null;
    }
}
}
