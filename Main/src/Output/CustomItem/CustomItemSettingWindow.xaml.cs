/*
 * Dialog that builds a CustomItemInfo for a chosen layer, either by concatenating field and text
 * parts or from a calculation formula. Every change to the parts panel, the multi-value checkbox
 * or the separator text runs UpdateFromItemConcat, which rebuilds CustomItemInfo from the panel;
 * the formula radio button and the formula dialog rebuild it from a formula string instead. Both
 * routes build against the band of the current layer inside the database access lock. OK closes
 * with DialogResult true only while CustomItemInfo is non-null, and the caller then reads
 * CustomItemInfo and TargetLayerItem.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Calculation;
using Infragistics.Controls.Editors;
using Main.FieldDefinition.Calculation;
using Main.Output.Mapping;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.Menu;
using UiSupporting.UiUtilities;

namespace Main.Output.CustomItem
{
    public partial class CustomItemSettingWindow
    {
        /// <summary>
        /// Replaced when the user picks another layer through LayerButton.
        /// </summary>
        public LayerViewItem TargetLayerItem { get; private set; }

        /// <summary>
        /// Null whenever the current mode yields nothing, which keeps OK from closing the dialog.
        /// </summary>
        public CustomItemInfo CustomItemInfo { get; private set; }

        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Wraps each concat update; setting ItemConcatRadioButton.IsChecked inside that update
        /// raises its Checked handler, which calls UpdateFromItemConcat again while the first call
        /// is still running.
        /// </summary>
        private readonly NonReentrantBlock _updateBlock = new NonReentrantBlock();

        private readonly MappingType _mappingType;
        private readonly IList<LayerViewItem> _layerItemList;
        /// <summary>
        /// Not readonly because choosing a layer with another band replaces it, and Db follows it.
        /// </summary>
        private IBand _band;

        private IDatabase Db
        {
            get { return _band.GetDatabase(); }
        }

        /// <summary>
        /// Shown in the separator combo in place of "\n"; GetSeparatorString and Setup convert
        /// between the two.
        /// </summary>
        private const string NewLineDisplayItem = "(改行)";

        public CustomItemSettingWindow(UiGlobal uiGlobal, MappingType mappingType, CustomItemInfo customItemInfo, LayerViewItem targetLayerItem, IList<LayerViewItem> layerItemList = null)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _mappingType = mappingType;
            _band = targetLayerItem.Band;
            _layerItemList = layerItemList;
            TargetLayerItem = targetLayerItem;

            NewLineHelpLink.SetHelp(
                "上の [＋改行] ボタンで改行を追加するだけでは改行されません。\n" +
                "セルの文字制御を「折り返して全体を表示」にする必要があります。\n" +
                "（ラベルのテンプレート生成ではデフォルト設定）");

            ChildRefHelpLink.SetHelp(
                "計算式を使うとリンクでたどれるすべての項目が参照出来ます。\n" +
                "項目階層を変更すると基準となる階層を変更出来ます。(変更可能な場合)");

            ControlUtility.SetupEditComboEditor(ConcatMultiValuesSeparatorComboEditor);
            ConcatMultiValuesSeparatorComboEditor.CustomValueEnteredAction = CustomValueEnteredActions.Allow;
            ConcatMultiValuesSeparatorComboEditor.SelectedValuePath = "Value";
            ConcatMultiValuesSeparatorComboEditor.AllowFiltering = false;
            ConcatMultiValuesSeparatorComboEditor.OpenDropDownOnTyping = false;

            // The first item, ", ", is the default separator.
            var comboItems = GetComboItems(", ", "、", "/", NewLineDisplayItem);
            ConcatMultiValuesSeparatorComboEditor.ItemsSource = comboItems;
            ConcatMultiValuesSeparatorComboEditor.SelectedItem = comboItems.First();

            // Setup fills the panel before UpdateItemControls, so Delete and Clear start enabled
            // only when parts were loaded.
            UpdateLayerText();
            Setup(customItemInfo);
            UpdateItemControls();

            // Without a layer list there is nothing to choose from, so the layer stays fixed.
            if (layerItemList == null)
            {
                LayerButton.IsEnabled = false;
            }
            else
            {
                LayerButton.Click += LayerButtonClick;
            }
            // Handlers are attached after Setup, so the IsChecked changes Setup makes do not
            // trigger updates yet.
            ItemConcatRadioButton.Checked += (a, b) => UpdateFromItemConcat();
            ItemAddButton.Click += ItemAddButtonClick;
            ItemSpaceButton.Click += (a, b) => AddTextItem(" ");
            ItemNewLineButton.Click += (a, b) => AddTextItem("\n");
            ItemStringButton.Click += ItemStringButtonClick;
            ItemDeleteButton.Click += ItemDeleteButtonClick;
            ItemClearButton.Click += ItemClearButtonClick;
            ConcatMultiValuesCheckBox.Checked += (a, b) => UpdateFromItemConcat();
            ConcatMultiValuesCheckBox.Unchecked += (a, b) => UpdateFromItemConcat();
            // The inner text box exists only once the editor has loaded; its TextChanged also
            // catches separators typed by hand.
            ConcatMultiValuesSeparatorComboEditor.Loaded += (a, b) =>
            {
                // テキスト変更をコード側で取得する
                var textBox = ConcatMultiValuesSeparatorComboEditor.GetInnerTextBox();
                textBox.TextChanged += (c, d) => UpdateFromItemConcat();
            };
            // Passes the current info's formula, so an info built from parts or a null info leaves
            // the formula result as the code below derives it.
            CalculationFormulaRadioButton.Checked += (a, b) => UpdateFromFormula(CustomItemInfo?.CalculationFormula);
            CalculationFormulaDetailButton.Click += CalculationFormulaDetailButtonClick;
            OkButton.Click += OkButtonClick;
        }

        /// <summary>
        /// Walks up the Parent chain, inserting each name at the front so the path reads from the
        /// root; a table "T" with group "A" holding group "B" gives "T/A/B".
        /// </summary>
        private void UpdateLayerText()
        {
            var items = new List<string>();
            var layerItem = TargetLayerItem;
            while (layerItem != null)
            {
                items.Insert(0, layerItem.DisplayName);
                layerItem = layerItem.Parent;
            }
            LayerTextBox.Text = string.Join("/", items);
        }

        private void Setup(CustomItemInfo customItemInfo)
        {
            // With no info, the dialog starts with no mode checked and an empty panel.
            if (customItemInfo == null)
            {
                return;
            }
            var concatInfo = customItemInfo.ConcatInfo;
            if (concatInfo != null)
            {
                SetItemConcatContent(concatInfo.ItemParts);

                ConcatMultiValuesCheckBox.IsChecked = concatInfo.ConcatenateMultiValues;
                var separatorText = concatInfo.SeparatorString == "\n" ? NewLineDisplayItem : concatInfo.SeparatorString;
                ConcatMultiValuesSeparatorComboEditor.SelectedValue = separatorText;
                // On load, writes separatorText into the inner text box when the editor text
                // differs from it, such as for a separator not among the combo items, and then
                // builds CustomItemInfo from the restored parts.
                ConcatMultiValuesSeparatorComboEditor.Loaded += (a, b) =>
                {
                    if (ConcatMultiValuesSeparatorComboEditor.GetText() != separatorText)
                    {
                        ConcatMultiValuesSeparatorComboEditor.GetInnerTextBox().Text = separatorText;
                    }
                    UpdateFromItemConcat();
                };
            }
            else
            {
                UpdateFromFormula(customItemInfo.CalculationFormula);
            }
        }

        private static ComboEditorTextItem[] GetComboItems(params string[] texts)
        {
            return texts.Select(text => new ComboEditorTextItem(text)).ToArray();
        }

        /// <summary>
        /// Copies each part into a new CustomItemPart, so the panel does not edit the instances of
        /// the array passed in.
        /// </summary>
        private void SetItemConcatContent(CustomItemPart[] itemParts)
        {
            ItemConcatContentPanel.Children.Clear();

            if (itemParts == null)
            {
                return;
            }
            foreach (var itemPart in itemParts)
            {
                var item = new CustomItemPart
                {
                    Field = itemPart.Field,
                    Text = itemPart.Text
                };
                ItemConcatContentPanel.Children.Add(new CustomItemPartControl(item));
            }
        }

        private void LayerButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new LayerSelectWindow(_uiGlobal, _layerItemList, TargetLayerItem)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var result = dialog.ShowDialog();
            if (result == true)
            {
                TargetLayerItem = dialog.ActiveItem;
                // Parts refer to fields of the old band, so they are dropped; the empty panel
                // makes CustomItemInfo null before any Db access, and false keeps the current mode
                // selected. An existing formula result is cleared this way too.
                if (_band != TargetLayerItem.Band)
                {
                    ItemConcatContentPanel.Children.Clear();
                    UpdateFromItemConcat(false);
                    _band = TargetLayerItem.Band;
                }
                UpdateLayerText();
            }
        }

        private void ItemAddButtonClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();

            // Field names are read under the access lock, and the menu opens after it is released;
            // each leaf keeps its own field for AddFieldItem.
            using (Db.BeginAccessLock())
            {
                foreach (var field in _band.GetFields())
                {
                    var menuItem = MenuMaker.Leaf(field.Name, () => AddFieldItem(field));
                    menu.Items.Add(menuItem);
                }
            }
            menu.IsOpen = true;
        }

        private void AddFieldItem(IField field)
        {
            var item = new CustomItemPart
            {
                Field = field
            };
            ItemConcatContentPanel.Children.Add(new CustomItemPartControl(item));

            UpdateFromItemConcat();
        }

        private void AddTextItem(string text)
        {
            var item = new CustomItemPart
            {
                Text = text
            };
            ItemConcatContentPanel.Children.Add(new CustomItemPartControl(item));

            UpdateFromItemConcat();
        }

        private void ItemStringButtonClick(object sender, RoutedEventArgs e)
        {
            var window = new CustomTextInputWindow(_uiGlobal)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            window.ShowDialog();

            // CustomText is set only when OK was pressed with text, so closing the window any
            // other way adds nothing.
            var customText = window.CustomText;
            if (string.IsNullOrEmpty(customText))
            {
                return;
            }
            AddTextItem(customText);
        }

        private void ItemDeleteButtonClick(object sender, RoutedEventArgs e)
        {
            var count = ItemConcatContentPanel.Children.Count;
            if (count < 1)
            {
                return;
            }
            // Removes only the last part.
            ItemConcatContentPanel.Children.RemoveAt(count - 1);
            UpdateFromItemConcat();
        }

        private void ItemClearButtonClick(object sender, RoutedEventArgs e)
        {
            ItemConcatContentPanel.Children.Clear();
            UpdateFromItemConcat();
        }

        private CustomItemInfo GetCustomItemInfoFromItemConcat()
        {
            // Only CustomItemPartControl children count; with none the result is null, which
            // blocks OK.
            var array = ItemConcatContentPanel.Children.OfType<CustomItemPartControl>()
                .Select(c => c.CustomItemPart).ToArray();
            if (array.Length == 0)
            {
                return null;
            }

            var concatInfo = new CustomItemPartsConcatInfo
            {
                ItemParts = array,
                ConcatenateMultiValues = ConcatMultiValuesCheckBox.IsChecked ?? false,
                SeparatorString = GetSeparatorString()
            };

            using (Db.BeginAccessLock())
            {
                var customItemInfo = new CustomItemInfo(_band);
                customItemInfo.SetConcatInfo(concatInfo);
                return customItemInfo;
            }
        }

        private string GetSeparatorString()
        {
            var separatorString = ConcatMultiValuesSeparatorComboEditor.GetText();
            return separatorString == NewLineDisplayItem ? "\n" : separatorString;
        }

        private CustomItemInfo GetCustomItemInfoFromFormula(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return null;
            }

            using (Db.BeginAccessLock())
            {
                var customItemInfo = new CustomItemInfo(_band);
                customItemInfo.SetCalculationFormula(formula);
                return customItemInfo;
            }
        }

        /// <summary>
        /// Passing false, as the layer change does, updates the result without switching to concat
        /// mode.
        /// </summary>
        private void UpdateFromItemConcat(bool updateRadioButton = true)
        {
            _updateBlock.Run(() =>
            {
                if (updateRadioButton)
                {
                    ItemConcatRadioButton.IsChecked = true;
                }
                
                var customItemInfo = GetCustomItemInfoFromItemConcat();
                SetCustomItemInfo(customItemInfo);

                UpdateItemControls();
            });
        }

        /// <summary>
        /// Delete and Clear are enabled only while at least one part is in the panel.
        /// </summary>
        private void UpdateItemControls()
        {
            var enabled = ItemConcatContentPanel.Children.OfType<CustomItemPartControl>().Any();
            ItemDeleteButton.IsEnabled = enabled;
            ItemClearButton.IsEnabled = enabled;
        }

        private void UpdateFromFormula(string formula)
        {
            // When this changes the radio button, its Checked handler first runs an update with
            // the previous info's formula; the lines below then overwrite that with the given
            // formula, so the given one wins.
            CalculationFormulaRadioButton.IsChecked = true;
            var customItemInfo = GetCustomItemInfoFromFormula(formula);
            SetCustomItemInfo(customItemInfo);
        }

        private void CalculationFormulaDetailButtonClick(object sender, RoutedEventArgs e)
        {
            var formulaSetting = GetFormulaSetting();
            var option = new FormulaInputOption
            {
                TemplateMappingType = _mappingType
            };
            var window = new FormulaInputWindow(_uiGlobal, formulaSetting, option)
            {
                Owner = this
            };
            window.ShowDialog();
            if (!window.IsOk)
            {
                return;
            }

            // A missing expression result gives a null formula, which makes CustomItemInfo null.
            var newFormula = formulaSetting.ExpressionResult?.GetExpression(ExpressionFormat.Save);
            UpdateFromFormula(newFormula);
        }

        private void SetCustomItemInfo(CustomItemInfo customItemInfo)
        {
            CustomItemInfo = customItemInfo;

            // Shows DisplayFormula in both modes, so a parts-based item also appears as a formula.
            CalculationFormulaTextBox.Text = customItemInfo == null ? "" : customItemInfo.DisplayFormula;
        }

        private FormulaSetting GetFormulaSetting()
        {
            // Starts the formula dialog from the current info's formula, null when there is none,
            // with references resolved from the band's table.
            using (Db.BeginAccessLock())
            {
                var formula = CustomItemInfo?.CalculationFormula;
                return new FormulaSetting(ExpressionType.CustomText, formula, _band, null,
                    new RefTableDictionary(_band.GetTable()));
            }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (CustomItemInfo == null)
            {
                var message = GetEmptyErrorMessage();
                _uiGlobal.ShowMessage(message, Title, MessageBoxButton.OK);
                return;
            }
            DialogResult = true;
            Close();
        }

        private string GetEmptyErrorMessage()
        {
            // The message follows the checked mode; the last one covers the case where neither
            // mode is checked.
            if (ItemConcatRadioButton.IsChecked ?? false)
            {
                return "項目を指定してください。";
            }
            if (CalculationFormulaRadioButton.IsChecked ?? false)
            {
                return "計算式を指定してください。";
            }
            return "項目か計算式を指定してください。";
        }
    }
}
