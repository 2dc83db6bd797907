/*
 * Backs a WPF dialog for writing a formula: operator buttons, a tree of item paths and a
 * searchable function tree all insert text at the caret of FormulaTextBox. Check parses the
 * trimmed text through the shared FormulaSetting and shows either at most three error messages or
 * the evaluated result in ResultPane. The constructor wires every handler first, then calls
 * UpdateItemPath, UpdateFuncTree and UpdateFuncHelp once so the panes match the initial control
 * state. Only a successful parse on OK writes the result back into the FormulaSetting, sets IsOk
 * and closes; otherwise the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Calculation.Function;
using Infragistics.Controls.Menus;
using UiSupporting;

namespace Main.FieldDefinition.Calculation;

using UtilitiesLib.Log;

/// <summary>
/// 式フィールド・カウンタフィールド設定ウィンドウ
/// </summary>
public partial class FormulaInputWindow
{
    #region プロパティー

    /// <summary>
    /// Set to true only by OkButtonClick after an error-free parse, so a caller reading it after
    /// the dialog closes knows FormulaSetting.ExpressionResult was replaced.
    /// </summary>
    public bool IsOk { get; private set; }

    /// <summary>
    /// These properties are not cached; each access reads through _formulaSetting, and Table and Db
    /// go through Band.
    /// </summary>
    private RefTableDictionary RefTableDictionary => _formulaSetting.RefTableDictionary;
    private IBand Band => _formulaSetting.Band;
    private IField Field => _formulaSetting.Field;

    private ITable Table => Band.GetTable();
    private IDatabase Db => Table.Db;

    #endregion

    #region privateフィールド

    private readonly FormulaSetting _formulaSetting;
    private readonly DataTemplate _treeItemDataTemplate;
    private readonly FormulaInputOption _option;

    /// <summary>
    /// One node per FunctionCategory, ordered by the enum's numeric value so categorized view order
    /// follows the enum.
    /// </summary>
    private readonly CalcCategoryNode[] _categoryNodes;
    private readonly CalcFunctionNode[] _functionNodes;
    /// <summary>
    /// Built once from _functionNodes and passed to each category node whenever the categorized
    /// tree is filtered.
    /// </summary>
    private readonly Dictionary<FunctionCategory, List<CalcFunctionNode>> _functionNodesDic;

    /// <summary>
    /// The same instance is handed to every item node built in GetItemTreeNodes; UpdateItemPath
    /// sets NotFormat on it before reading a node's Path.
    /// </summary>
    private readonly CalcItemNodeOption _itemNodeOption = new CalcItemNodeOption();

    /// <summary>
    /// Last active function tree item, or null when nothing or a category is active; UpdateFuncHelp
    /// reads it to toggle the help link.
    /// </summary>
    private CalcFunctionNode? _currentFunctionNode;

    #endregion

    #region コンストラクタ

    public FormulaInputWindow(UiGlobal uiGlobal, FormulaSetting formulaSetting, FormulaInputOption? option = null)
    {
        InitializeComponent();

        _formulaSetting = formulaSetting;
        _treeItemDataTemplate = (DataTemplate)Resources["TreeItemDataTemplate"];
        _option = option ?? new FormulaInputOption();

        _categoryNodes = Enum.GetValues(typeof(FunctionCategory)).Cast<FunctionCategory>().OrderBy(c => (int)c)
                             .Select(c => new CalcCategoryNode(c)).ToArray();

        _functionNodes = PublicFunctionInfo.All.Select(info => new CalcFunctionNode(info)).ToArray();
        _functionNodesDic = GetFunctionNodesDic(_functionNodes);

        // ExpressionResult is null when the setting was built from a null expression, and the box
        // then starts empty; the Input format gives text that can be parsed again.
        var formula = formulaSetting.ExpressionResult?.GetExpression(ExpressionFormat.Input);
        FormulaTextBox.Text = formula ?? "";
        // Stays hidden until the first Check shows an error or a result.
        ResultPane.Hide();

        #region 関数入力タブの設定

        HelpHyperlink.Click += (_, _) => { uiGlobal.JumpWebPage("https://www.formula-guide.example/_formula/"); };

        #region テンプレート項目

        // Each button inserts its literal token at the caret; EmptyButton inserts a pair of double
        // quotes.
        SetOperatorButton(AddOpButton, "+", "足し算");
        SetOperatorButton(SubOpButton, "-", "引き算");
        SetOperatorButton(MulOpButton, "*", "かけ算");
        SetOperatorButton(DivOpButton, "/", "割り算");
        SetOperatorButton(PowOpButton, "^", "べき乗");
        SetOperatorButton(LtOpButton, "<", "比較：左辺が小さい");
        SetOperatorButton(GtOpButton, ">", "比較：左辺が大きい");
        SetOperatorButton(LeOpButton, "<=", "比較：等しいか、左辺が小さい");
        SetOperatorButton(GeOpButton, ">=", "比較：等しいか、左辺が大きい");
        SetOperatorButton(EqOpButton, "=", "比較：等しい");
        SetOperatorButton(NotOpButton, "<>", "比較：異なる");
        SetOperatorButton(PercentOpButton, "%", "1/100倍");
        SetOperatorButton(ConcatOpButton, "&", "文字連結");
        SetOperatorButton(OpenOpButton, "(", "カッコ開く");
        SetOperatorButton(CloseOpButton, ")", "カッコ閉じる");
        SetOperatorButton(EmptyButton, "\"\"", "空の値");

        ClearButton.ToolTip = "計算式をクリア";
        ClearButton.Click += ClearButtonClick;

        #endregion

        #region 項目パスツリー

        // Single selection keeps ActiveDataItem to one node, which UpdateItemPath and InsertItem
        // read.
        CalcItemTree.SelectionSettings.NodeSelection = TreeSelectionType.Single;
        SetupItemTreeLayout(CalcItemTree.GlobalNodeLayouts);
        CalcItemTree.ItemsSource = GetItemTreeNodes(Band);
        CalcItemTree.ActiveNodeChanged += (_, _) => UpdateItemPath();
        CalcItemTree.MouseDoubleClick += (_, _) => InsertItem();
        CalcItemTree.KeyDown += (_, args) =>
                                {
                                    if (args.Key == Key.Return)
                                    {
                                        InsertItem();
                                    }
                                };
        CalcItemTree.ToolTip = new ToolTip { Content = "ダブルクリックで項目入力", Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        // Both check states refresh the path because NotFormat must change before Path is read
        // again.
        NoFormatCheckBox.Checked += (_, _) => UpdateItemPath();
        NoFormatCheckBox.Unchecked += (_, _) => UpdateItemPath();
        NoFormatHelpLink.SetHelp("書式を無視して内部データを直接参照します。電話番号や郵便番号の \"-\" はなし、\n数値のコンマ区切りなどはなし、日付型はシリアル値を表す数値型となります。");

        #endregion

        #region 関数ツリー

        CalcFuncTree.SelectionSettings.NodeSelection = TreeSelectionType.Single;
        SetupFuncTreeLayout(CalcFuncTree.GlobalNodeLayouts);
        CalcFuncTree.ActiveNodeChanged += (_, _) => UpdateFuncDescription();
        CalcFuncTree.MouseDoubleClick += (_, _) => InsertFunction();
        CalcFuncTree.KeyDown += (_, args) =>
                                {
                                    if (args.Key == Key.Return)
                                    {
                                        InsertFunction();
                                    }
                                };
        // Toggling grouping or typing in the search box rebuilds the whole function tree.
        CategorizeToggleButton.Checked += (_, _) => UpdateFuncTree();
        CategorizeToggleButton.Unchecked += (_, _) => UpdateFuncTree();
        SearchTextBox.TextChanged += (_, _) => UpdateFuncTree();
        CalcFuncTree.ToolTip = new ToolTip { Content = "ダブルクリックで関数入力", Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        FuncContentViewer.SizeChanged += (_, _) => UpdateFuncHelp();
        FuncHelpLink.SetHelp("記号の説明：\n　[ ] ・・・省略可能な引数\n　* ・・・配列の指定が可能な引数\n　→ 型 ・・・戻り値のデータ型\n　→ 型* ・・・引数によっては戻り値が配列になる可能性あり");

        #endregion

        #endregion

        CheckButton.Click += CheckButtonClick;
        OkButton.Click += OkButtonClick;

        // Order matters: NotFormat is synced before any path is shown, and UpdateFuncTree sets
        // _currentFunctionNode before UpdateFuncHelp reads it.
        UpdateItemPath();
        UpdateFuncTree();
        UpdateFuncHelp();
    }

    #endregion

    #region ツリー項目取得

    /// <summary>
    /// The access lock is held while every root node is constructed and released on return; the
    /// list is filled eagerly, so no node is built after the lock is gone.
    /// </summary>
    private IEnumerable<CalcItemNode> GetItemTreeNodes(IBand band)
    {
        using var accessLock = band.GetDatabase().BeginAccessLock();

        var list = new List<CalcItemNode>();

        void Add(CalcItemNode itemNode)
        {
            // A root whose NodeCount is zero is left out of the tree entirely.
            if (itemNode.NodeCount > 0)
            {
                list.Add(itemNode);
            }
        }

        Add(new CalcBandNode(band, Field, _itemNodeOption));
        Add(new CalcParentBandNode(band, Field, _itemNodeOption));
        Add(new CalcRecordTypeNode(Field, _itemNodeOption));
        Add(new CalcRefTableNode(RefTableDictionary, Field, _itemNodeOption));
        // Unlike the other roots, this one gets the window's FormulaInputOption instead of the
        // shared item option.
        Add(new CalcInfoNode(Field, _option));

        return list;
    }

    #endregion

    #region 項目パス

    private void UpdateItemPath()
    {
        _itemNodeOption.NotFormat = NoFormatCheckBox.IsChecked ?? false;

        // Concatenating with an empty string turns a null path into "", so losing the active item
        // clears the box.
        ItemPathTextBox.Text = "" + (CalcItemTree.ActiveDataItem as CalcItemNode)?.Path;
    }

    private void InsertItem()
    {
        var path = (CalcItemTree.ActiveDataItem as CalcItemNode)?.Path;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // Deferred through the dispatcher so the insert and the focus move to FormulaTextBox run
        // after the tree finishes handling the current double-click or Enter key.
        Dispatcher.BeginInvoke(() => InsertFormulaString(path));
    }

    #endregion

    #region 関数

    private void UpdateFuncDescription()
    {
        var functionNode = CalcFuncTree.ActiveDataItem as CalcFunctionNode;

        // Cleared first so a null node leaves an empty title rather than the previous one.
        FuncTitleSpan.Inlines.Clear();
        if (functionNode != null)
        {
            FuncTitleSpan.Inlines.Add(functionNode.Title);
        }

        FuncDescriptionTextBlock.Text = functionNode?.Description;

        _currentFunctionNode = functionNode;
        // A new description always starts scrolled to the top.
        FuncContentViewer.ScrollToVerticalOffset(0);

        UpdateFuncHelp();
    }

    private void InsertFunction()
    {
        var funcNode = CalcFuncTree.ActiveDataItem as CalcFunctionNode;
        if (funcNode == null)
        {
            return;
        }

        // With parameters the caret lands between the parentheses: inserting a three-letter name
        // plus "()" at caret 3 gives 3 + 5 - 1 = 7, just after "(".
        var offset = funcNode.HasParam ? -1 : 0;
        Dispatcher.BeginInvoke(() => InsertFormulaString(funcNode.Name + "()", offset));
    }

    private void UpdateFuncTree()
    {
        var categorize = CategorizeToggleButton.IsChecked ?? false;
        var normalizedText = CalcFunctionNode.NormalizeText(SearchTextBox.Text);

        // Replacing ItemsSource drops the tree's selection, so SetActive walks the new nodes and
        // reactivates whichever one has IsSelected set; only then does UpdateFuncDescription read
        // ActiveDataItem.
        CalcFuncTree.ItemsSource = GetFuncTreeNodes(categorize, normalizedText);
        CalcFuncTree.TraverseNodes(SetActive);
        UpdateFuncDescription();
    }

    private void UpdateFuncHelp()
    {
        // A null node or a false Exists collapses the link.
        FuncHelpLink.Visibility = _currentFunctionNode?.Exists ?? false ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetActive(XamDataTreeNode node)
    {
        // Nodes whose data is not a CalcNode are skipped.
        if (node.Data is not CalcNode calcNode)
        {
            return;
        }

        if (calcNode.IsSelected)
        {
            node.IsSelected = true;
            node.IsActive = true;
        }
    }

    private IEnumerable<CalcNode> GetFuncTreeNodes(bool categorize, string normalizedText)
    {
        if (categorize)
        {
            // The Where is lazy, so filtering and each category's update run when the tree
            // enumerates ItemsSource, not here.
            return _categoryNodes.Where(node => node.UpdateAndShouldShow(_functionNodesDic, normalizedText));
        }

        return _functionNodes.Where(node => node.ShouldShow(normalizedText));
    }

    /// <summary>
    /// Groups nodes by category, keeping the order of PublicFunctionInfo.All within each list; a
    /// category with no functions gets no key.
    /// </summary>
    private static Dictionary<FunctionCategory, List<CalcFunctionNode>> GetFunctionNodesDic(CalcFunctionNode[] functionNodes)
    {
        var dic = new Dictionary<FunctionCategory, List<CalcFunctionNode>>();
        foreach (var node in functionNodes)
        {
            var category = node.Category;
            if (!dic.TryGetValue(category, out var list))
            {
                dic[category] = list = new List<CalcFunctionNode>();
            }

            list.Add(node);
        }

        return dic;
    }

    #endregion

    #region ツリーレイアウト

    private void SetupItemTreeLayout(GlobalNodeLayoutCollection layouts)
    {
        layouts.Add(CreateNodeLayout<CalcItemNode>());
    }

    private void SetupFuncTreeLayout(GlobalNodeLayoutCollection layouts)
    {
        layouts.Add(CreateNodeLayout<CalcCategoryNode>());
        layouts.Add(CreateNodeLayout<CalcFunctionNode>());
    }

    /// <summary>
    /// TargetTypeName is the type's short name, so the layout applies to nodes of that type, with
    /// display text, expansion and selection bound to CalcNode properties; for CalcItemNode the key
    /// becomes "CalcItemNodeLayout".
    /// </summary>
    private NodeLayout CreateNodeLayout<T>() where T : CalcNode
    {
        var name = typeof(T).Name;

        return new NodeLayout
               {
                   Key = name + "Layout",
                   DisplayMemberPath = nameof(CalcNode.DisplayName),
                   TargetTypeName = name,
                   ItemTemplate = _treeItemDataTemplate,
                   IsExpandedMemberPath = nameof(CalcNode.IsExpanded),
                   IsSelectedMemberPath = nameof(CalcNode.IsSelected),
               };
    }

    #endregion

    #region テンプレート項目

    private void SetOperatorButton(Infragistics.Windows.Ribbon.ButtonTool button, string op, string toolTip)
    {
        button.ToolTip = toolTip;
        button.Click += (sender, args) => InsertFormulaString(op);
    }

    private void InsertFormulaString(string str, int offset = 0)
    {
        // Inserts at the caret and moves it past the inserted text plus offset; a null Text is
        // treated as empty.
        var caretIndex = FormulaTextBox.CaretIndex;
        var text = FormulaTextBox.Text ?? "";

        FormulaTextBox.Text = text.Insert(caretIndex, str);
        FormulaTextBox.CaretIndex = (caretIndex + str.Length) + offset;
        FormulaTextBox.Focus();
    }

    private void ClearButtonClick(object sender, RoutedEventArgs e)
    {
        FormulaTextBox.Clear();
        FormulaTextBox.Focus();
    }

    #endregion

    #region チェックボタン

    private void CheckButtonClick(object sender, RoutedEventArgs e)
    {
        Check();
    }

    #endregion

    #region OKボタン

    private void OkButtonClick(object sender, RoutedEventArgs e)
    {
        // The pattern rejects both a null return (empty formula) and a result with errors, so the
        // window stays open in either case.
        var result = Check();
        if (result is { HasError: false })
        {
            _formulaSetting.ExpressionResult = result;
            IsOk = true;
            Close();
        }
    }

    #endregion

    #region チェック処理

    private static readonly Logger Log = Logger.Get(nameof(FormulaInputWindow));

    private ExpressionResult? Check()
    {
        // Trimmed first, so a whitespace-only formula gets the empty-input message and the parser
        // never sees edge spaces.
        var formula = (FormulaTextBox.Text ?? "").Trim();
        if (string.IsNullOrEmpty(formula))
        {
            ShowError("計算式を入力して下さい。");
            return null;
        }

        var result = _formulaSetting.ParseExpression(formula);
        if (result.HasError)
        {
            ShowError(result.Errors.Select(error => error.Message).ToArray());
        }
        else
        {
            // ParseResult is taken to be set whenever HasError is false.
            var parseResult = result.ParseResult!;
            ShowResult(parseResult);
        }

        return result;
    }

    private void ShowError(params string[] msgs)
    {
        // Each message gets a "・" bullet and at most the first three are joined by newlines; five
        // parse errors show only three.
        var msg = string.Join("\n", msgs.Select(msg => "・" + msg).Take(3));
        ResultPane.ShowError(msg);
    }

    private void ShowResult(ParseResult parseResult)
    {
        // Producing the result string reads the database, so it runs under the access lock.
        using var dba = Db.BeginAccessLock();
        ResultPane.ShowResult(parseResult.GetResultString(Db));
    }

    #endregion
}
