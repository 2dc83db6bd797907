/*
 * Edits a text field on a card. A plain TextBox is used when the field has no value list, and an
 * editable XamComboEditor when it has one; the combo's inner text box is located only after the
 * combo has loaded. A TextValue object sits between the editor and the item value. Accepting
 * changes moves editor text into it and then into the item, and discarding changes moves the item
 * value back out. A keyboard focus session enables text-change handling and display-string mode,
 * and the zip-code button or typing can fill a linked address item. Layout overrides fix or
 * release the editor's line count and height, and optional function, zip and edit buttons or a
 * long-text corner grip wrap the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DataStructure;
using Infragistics.Controls.Editors;
using XamComboEditor = Infragistics.Controls.Editors.XamComboEditor;
using Infragistics.Controls.Editors.Primitives;
using Infragistics.Windows;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Ribbon;
using UiSupporting.BindingData;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;

namespace Main.Card.Item
{
    class TextCardItem : CardItem
    {
        /// <summary>
        /// This is true for LongText fields; the text box is then set up for multiple wrapped lines
        /// in the constructor.
        /// </summary>
        private readonly bool _isLongText;
        private readonly TextValue _textValue;
        private readonly TextBox _textBox;
        /// <summary>
        /// This is set only when the field has a value list, in which case _textBox stays null;
        /// exactly one of the two is created.
        /// </summary>
        private readonly XamComboEditor _comboEditor;
        /// <summary>
        /// Stays null until SetupInnerTextBox finds the combo's inner text box after loading, so
        /// the combo paths below return early or defer work while it is null.
        /// </summary>
        private SpecializedTextBox _innerTextBox;
        private readonly Control _editorElement;
        private readonly ButtonTool _zipAddressButton; // 郵便番号変換ボタン用
        /// <summary>
        /// Created only for long text with no buttons; UpdateControlInternalReal shows it only
        /// while the item's height is expandable.
        /// </summary>
        private readonly FrameworkElement _cornerGrip;
        /// <summary>
        /// Work deferred by BindInternal until the inner text box exists; SetupInnerTextBox runs it
        /// once and then clears it.
        /// </summary>
        private Action _loadedAction;

        /// <summary>
        /// True from GotKeyboardFocus until focus leaves Element. TextChanged is ignored outside
        /// that span, and a second GotKeyboardFocus within the span does nothing.
        /// </summary>
        private bool _isEventEnabled;
        /// <summary>
        /// Set at focus time only when the address item is editable and empty; while it is set,
        /// each processed text change reruns the address lookup.
        /// </summary>
        private TextCardItem _zipAddressCardItem;  // 郵便番号を持ったカードアイテム（まだ住所が入っていない）

        /// <summary>
        /// NaN means no restored height. SetLayoutContent sets it from a positive stored MinHeight;
        /// SetMinHeightInternal applies it, and PreSetHeightInternal or a non-expandable item
        /// resets it to NaN.
        /// </summary>
        private double _initialMinHeight = double.NaN;

        /// <summary>
        /// The property used both for the binding and for UpdateSource and UpdateTarget, so the
        /// three always refer to the same property.
        /// </summary>
        private static readonly DependencyProperty TextBindingProperty = TextBox.TextProperty;

        /// <summary>
        /// Element is the whole visual placed on the card: the editor alone, the editor with
        /// buttons, or the editor with the corner grip.
        /// </summary>
        public override FrameworkElement Element { get; }
        /// <summary>
        /// （エディット入力時の）入力要素。
        /// </summary>
        public override Control EditorElement => _editorElement;
        /// <summary>
        /// 選択するテキストボックス。
        /// </summary>
        private TextBox TargetTextBox => _textBox ?? _innerTextBox;


        public TextCardItem(CardItemManager cardItemManager, IField field, FieldCardItemContent content, IList<FieldId> rootVisibleFieldIds)
                : base(cardItemManager, field, content)
        {
            #region テキスト入力要素の作成。

            _isLongText = field.GetActualDataType() == DataType.LongText;
            _textValue = new TextValue();
            // The display and normalisation functions are installed before any editor binds to the
            // TextValue.
            SetFunc(_textValue, field);

            // ★際倍率が500%のときに縦スクロールバーが出てしまう問題への対処。
            // スクロールバーはスクロール可能になるときに表示してほしいが、スクロール可能性の判定が正しくない。逆に37.2行などの中途半端な値を計算させて、
            // ３７行分表示できる程度になっても「スクロールバー非表示」とならない。XamComboEditor を使用したときに発生する。
            // これに対処するため、半端な値が計算されないように MaxLines 属性を 1 にしたり、明に値前値を指定する。


            ////////////////////////////////////////////////////////////
            // テキストボックスの用意。
            IList<ComboBoxDataItem> valueList = ValueListItemsManager.GetItemList(field);

            // A field without a value list gets a plain TextBox; otherwise it gets a combo editor
            // backed by the list.
            if(valueList == null)
                _editorElement = _textBox = new TextBox();
            else
            {
                // Typed values outside the list are accepted and added as custom values.
                // Filtering, autocomplete and opening on typing are off, and items show
                // DisplayText while Value is their selected value.
                _comboEditor = new XamComboEditor {IsEditable = true, AllowFiltering = false, AutoComplete = false, CustomValueEnteredAction = CustomValueEnteredActions.Add, OpenDropDownOnTyping = false, SelectedValuePath = "Value", DisplayMemberPath = "DisplayText"};
                _editorElement = _comboEditor;

                _comboEditor.ItemsSource = valueList;
                // Loading, gaining focus and becoming visible all call SetupInnerTextBox. Because
                // it returns once the inner box is found, or while the combo is unloaded, extra
                // calls have no effect.
                _comboEditor.Loaded += (a, b) => SetupInnerTextBox();
                _comboEditor.GotKeyboardFocus += (a, b) => SetupInnerTextBox();
                _comboEditor.IsVisibleChanged += (a, b) =>
                {
                    if((bool)b.NewValue)
                        SetupInnerTextBox();
                };
                _comboEditor.DropDownOpened += (a, b) =>
                {
                    // For read-only items the drop-down is closed as soon as it opens, so no list
                    // value can be picked.
                    if(IsReadOnly)
                        _comboEditor.IsDropDownOpen = false;
                };
            }

            // The TextValue is the data context, and the "Text" binding created in BindInternal
            // resolves against it.
            _editorElement.DataContext = _textValue;
            _editorElement.VerticalAlignment = VerticalAlignment.Top;

            if(_isLongText)
            {
                // Long text fills the available height, accepts Enter as a new line, wraps, and
                // shows a vertical scroll bar only when the text overflows.
                _textBox.VerticalAlignment = VerticalAlignment.Stretch;
                _textBox.AcceptsReturn = true;
                _textBox.TextWrapping = TextWrapping.Wrap;
                _textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

                CardLayoutController.DebugSetting(_textBox);
            }
            else
            {
                // 入力文字数に関係なく、１行高さに固定しておく。
                _textBox?.SetValue(TextBox.MaxLinesProperty, 1);
            }

            ImeUtility.SetImeProperty(_editorElement, field, cardItemManager.UiGlobal.GlobalSetting);

            // Each button is created with buttons.Count + 1 as its column, so the first button
            // added gets 1, the second 2, and so on in insertion order.
            var buttons = new List<ButtonBase>();

            // ファンクションボタンの追加。
            if(GetFunctionButton(field, buttons.Count + 1) is { } functionButton)
            {
                buttons.Add(functionButton);
            }

            if(GetZipAddressField() is { } zipAddressField)
            {
                // 郵便番号変換ボタンの追加。

                if(rootVisibleFieldIds.Any(id => id == zipAddressField.Id))
                {
                    // 郵便番号変換のソースを持つとき。

                    _zipAddressButton = CreateButton("ZipMarkIconStyle", "郵便番号から住所を入力", ZipButtonClicked, buttons.Count + 1);
                    buttons.Add(_zipAddressButton);
                }
            }

            AddCalculationAutoInputButtonIfNeed(buttons);
            AddCardEditButtonIfNeed(buttons);

            ////////////////////////////////////////////////////////////
            if(buttons.Count > 0)
            {
                // ボタン追加。
                Element = CreateButtonGrid(_editorElement, buttons);
            }
            else if(_isLongText)
            {
                _cornerGrip = LongTextCornerGrip.Create(UiGlobal);

                Element = CreateLongTextElement(_editorElement, _cornerGrip);
            }
            else
            {
                Element = _editorElement;
            }

            #endregion

            // This runs after the zip button and the corner grip exist, so their visibility is set
            // on the first pass.
            UpdateControl(); // ReadOnly プロパティを反映。

            // The focus handlers are attached to the input control only, while LostKeyboardFocus
            // checks focus against the whole Element.
            _editorElement.GotKeyboardFocus += GotKeyboardFocus;
            _editorElement.LostKeyboardFocus += LostKeyboardFocus;
        }

        /// <summary>
        /// Both children go into the single cell of the grid, so the grip is drawn over the editor.
        /// </summary>
        private static FrameworkElement CreateLongTextElement(Control editor, FrameworkElement cornerGrip)
            => new Grid
            {
                Children =
                {
                    editor,
                    cornerGrip,
                }
            };

        private void SetupInnerTextBox()
        {
            // ※XamComboEditor 上で Enter キーを押すと「改行」をしてしまう問題に対する対処。
            // 内部テキストボックスへの入力として KeyUp, TextInput, KeyDownなどを処理して改行コードなら判定して消すなど考えたが、
            // キーイベントの順番や IME が変換したときの状態が保存されていないなどの問題に阻まれた。

            // Loaded を受けるのは一回だけ。
            if(_innerTextBox != null
                    || !_comboEditor.IsLoaded)
                return;

            // The lookup can return null; a later load, focus or visibility event then retries.
            _innerTextBox = ControlUtility.GetInnerTextBox(_comboEditor);

            if(_innerTextBox == null)
                return;

            // Read-only state and IME settings are applied again, because until now only the combo
            // itself had received them.
            UpdateControlInternalReal();
            ImeUtility.SetImeProperty(_innerTextBox, Field, UiGlobal.GlobalSetting);

            if(_loadedAction != null)
            {
                // This completes a binding that was requested before the inner box existed.
                _loadedAction();
                _loadedAction = null;
            }
        }

        protected override void UpdateControlInternal()
        {
            UpdateControlInternalReal();
        }

        /// <summary>
        /// This is called from the override and from SetupInnerTextBox, so the inner text box gets
        /// the current read-only state whenever it appears.
        /// </summary>
        private void UpdateControlInternalReal()
        {
            if(_textBox != null)
                _textBox.IsReadOnly = IsReadOnly;

            if(_innerTextBox != null)
            {
                _innerTextBox.IsReadOnly = IsReadOnly;

                // A read-only inner box gets the app's read-only brush; otherwise the local value
                // is cleared so the style's background applies again.
                if(IsReadOnly)
                    _innerTextBox.Background = App.GetReadOnlyBackgroundBrush();
                else
                    _innerTextBox.ClearValue(Control.BackgroundProperty);
            }

            if(_zipAddressButton != null)
            {
                IField field = GetZipAddressField();
                // The zip button is shown only while an address field exists and that field is not
                // read-only.
                bool visible = field != null && GetReadOnly(field) == false;
                _zipAddressButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            if(_cornerGrip != null)
            {
                _cornerGrip.Visibility = IsHeightExpandable() ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private ButtonTool GetFunctionButton(IField field, int column)
        {
            // Every non-None type produces a button with the same RunFunction handler and a
            // distinct icon style. An unlisted type throws ArgumentOutOfRangeException.
            var functionName = FunctionButtonPopup.GetFunctionName(field.FunctionButton);

            switch(field.FunctionButton)
            {
                default:
                    throw new ArgumentOutOfRangeException();

                case FunctionButtonType.None:
                    return null;

                case FunctionButtonType.Map:
                    return CreateButton("MapIconStyle", functionName, RunFunction, column);

                case FunctionButtonType.Browser:
                    return CreateButton("BrowserIconStyle", functionName, RunFunction, column);

                case FunctionButtonType.App:
                    return CreateButton("WindowIconStyle", functionName, RunFunction, column);

                case FunctionButtonType.Mailer:
                    return CreateButton("MailIconStyle", functionName, RunFunction, column);
            }
        }

        private void RunFunction()
        {
            // A non-string item value reaches the function as null.
            var text = GetValue() as string;
            FunctionButtonPopup.RunFunction(Field.FunctionButton, text, UiGlobal);
        }

        private static void SetFunc(TextValue textValue, IField field)
        {
            textValue.ToDisplayStringFunc = field.GetDisplayShortTextFunc();
            textValue.ToDbStringFunc = field.GetNormalizeShortTextFunc();
        }

        protected override void SetMinHeightInternal(int locatedRowSpan)
        {
            // 縮小を許可する。
            // データが不足していたら、ターゲットに行を縮小させる。
            Element.VerticalAlignment = VerticalAlignment.Top;
            Element.ClearValue(FrameworkElement.HeightProperty);

            // Clearing first removes any earlier local line settings, including the single-line
            // cap set in the constructor, before the new count is assigned.
            _textBox.ClearValue(TextBox.MinLinesProperty);
            _textBox.ClearValue(TextBox.MaxLinesProperty);

            // The editor is fixed at exactly lineCount lines. For example, with no EditorLineCount
            // and a located row span of 3, MinLines and MaxLines both become 3.
            int lineCount = CardItemProperty.EditorLineCount ?? locatedRowSpan;
            _textBox.MinLines = lineCount;
            _textBox.MaxLines = lineCount;

            if(!IsHeightExpandable())
            {
                _initialMinHeight = double.NaN;
                return;
            }

            // A restored height pins the element to that exact height by setting MinHeight and
            // MaxHeight to the same value.
            if(!double.IsNaN(_initialMinHeight))
                Element.MinHeight = Element.MaxHeight = _initialMinHeight;
        }

        protected override void PreSetHeightInternal()
        {
            // This undoes the fixed sizing from SetMinHeightInternal: it stretches the element and
            // lifts the limits on the inner scroll host and on line count.
            Element.VerticalAlignment = VerticalAlignment.Stretch;

            // テキストボックス内部のスクロールビューアーの Min/MaxHeight 属性を戻す。
            FrameworkElement element = Infragistics.Windows.Utilities.GetDescendantFromName(_textBox, "PART_ContentHost");
            element?.ClearValue(FrameworkElement.MinHeightProperty);
            element?.ClearValue(FrameworkElement.MaxHeightProperty);

            _textBox.ClearValue(TextBox.MaxLinesProperty);
            _textBox.MaxLines = int.MaxValue;

            // A restored height is applied only once; after the first height pass it is cleared
            // and set back to NaN.
            if(!double.IsNaN(_initialMinHeight))
            {
                Element.ClearValue(FrameworkElement.MinHeightProperty);
                Element.ClearValue(FrameworkElement.MaxHeightProperty);
                _initialMinHeight = double.NaN;
            }
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set programmatically outside a focus session does not raise a cell change.
            if(!_isEventEnabled)
                return;

            // 入力内容は TextBox.Text に設定済みのタイミング。
            InvokeCellChanged(e, false, ProcessCellChange);
        }

        private string GetText()
        {
            // A combo whose inner box has not been found yet yields null, and callers must handle
            // that.
            if(_textBox != null)
                return _textBox.Text;

            if(_comboEditor != null)
            {
                if(_innerTextBox == null)
                    return null;

                return _innerTextBox.Text;
            }

            return null;
        }

        /// <summary>
        /// This is the callback the zip lookup uses to write an address into this item. Suppression
        /// keeps the programmatic update from counting as a user edit.
        /// </summary>
        private void SetText(string text)
        {
            using(SuppressCellChanged())
            {
                // テキストボックスにフォーカスがあってもデータ側から更新がありえるとき。
                _textValue.Text = text;
                UpdateTargetDepended();
            }
        }

        protected override void BindInternal()
        {
            if(_textBox != null)
            {
                // 入力変更の検知。
                _textBox.TextChanged -= TextChanged;   // 再描画だけで２回走ることがあり、二重掛け防止
                _textBox.SetBinding(TextBindingProperty, GetBinding("Text"));
                _textBox.TextChanged += TextChanged;
            }
            else if(_comboEditor != null)
            {
                // 入力変更の検知。
                Action act =
                        () =>
                        {
                            _innerTextBox.TextChanged -= TextChanged;   // 再描画だけで２回走ることがあり、二重掛け防止
                            _innerTextBox.TextChanged += TextChanged;

                            DiscardChanges(true);
                        };

                // If the inner box is already known, the hook runs now; otherwise
                // SetupInnerTextBox runs it when the box is found.
                if(_innerTextBox != null)
                    act();
                else
                    // Loadedイベントで動かしてもらう。
                    _loadedAction = act;
            }
        }

        /// <summary>
        /// Copies the editor's text into the TextValue: through the binding for a TextBox, or by
        /// direct assignment from the inner combo box.
        /// </summary>
        private void UpdateSourceDepended()
        {
            if(_textBox != null)
            {
                UpdateSource(TextBindingProperty);
            }
            else if(_comboEditor != null)
            {
                if(_innerTextBox == null)
                    return;

                _textValue.Text = _innerTextBox.Text;
            }
        }

        /// <summary>
        /// Copies the TextValue's text into the editor, the reverse of UpdateSourceDepended; before
        /// the combo loads, this does nothing.
        /// </summary>
        private void UpdateTargetDepended()
        {
            if(_textBox != null)
            {
                UpdateTarget(TextBindingProperty);
            }
            else if(_comboEditor != null)
            {
                if(_innerTextBox == null)
                    return; // Loaded イベント後じゃないと動かない。

                _innerTextBox.Text = _textValue.Text;
            }
        }

        protected override void AcceptChangesInternal()
        {
            using(SuppressCellChanged())
            {
                // The editor text is committed first, so a validation error throws before SetValue
                // and the item value stays unchanged.
                UpdateSourceDepended();
                if(_textValue.HasErrors)
                    ThrowException(_editorElement);

                SetValue(_textValue.Value);
            }
        }

        protected override void DiscardChangesInternal()
        {
            using(SuppressCellChanged())
            {
                // The TextValue is reloaded from the item value and pushed to the editor, which
                // drops any uncommitted text.
                _textValue.Value = GetValue();

                // 郵便番号が変更された可能性を考慮して再代入。
                UpdateTargetDepended();
            }
        }

        private void GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // フォーカス＝選択状態、とする。
            if(_isEventEnabled)
                return;

            using(SuppressCellChanged())
            {
                // 編集開始時（に相当するタイミング）

                _textValue.ThroughDisplayString = true;
                UpdateTargetDepended();

                // 郵便番号→住所検索用。

                _zipAddressCardItem = null;
                TextCardItem zipCardItem = GetZipAddressCardItem();

                // Automatic lookup is armed only when the address item exists, is editable and is
                // currently empty, so a typed zip code never overwrites an address already
                // entered.
                if(zipCardItem != null
                        && !zipCardItem.IsReadOnly
                        && string.IsNullOrEmpty(zipCardItem.GetText()))
                {
                    // ・住所を持つカードアイテムについては、編集中は文字フィルタ表示としておく。
                    // ・住所を持つカードアイテムが見つかって、編集可能で、住所が未入力なら、
                    // 本カードアイテムで郵便番号が変更されたタイミングで、住所再検索する。
                    _zipAddressCardItem = zipCardItem;
                }
            }

            _isEventEnabled = true;
        }

        private void LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // If focus has only moved inside Element, for example to the inner box or a button,
            // the session does not end.
            if(Element.IsKeyboardFocusWithin)
                // 内部項目でのフォーカス取得のために、GotKeyboardFocus と後先が逆転することがある。
                return;

            _isEventEnabled = false;

            // XamMultiColumnCombo で文字列入力後→Tab入力のときに文字が正しく更新されていないので、ここで無理やり更新して対処する。
            Action a = () =>
            {
                using(SuppressCellChanged())
                {
                    UpdateSourceDepended();
                    _textValue.ThroughDisplayString = false;
                    UpdateTargetDepended();
                }
            };
            // BeginInvoke runs the step after the current focus change has finished.
            Element.Dispatcher.BeginInvoke(a);

            // Clearing this stops later text changes from triggering address lookups after editing
            // ends.
            _zipAddressCardItem = null;
        }

        private void ProcessCellChange()
        {
            // Runs after each handled text change and repeats the lookup while the linked address
            // item is armed.
            if(_zipAddressCardItem != null)
                WriteZipAddress(_zipAddressCardItem);
        }

        private void ZipButtonClicked()
        {
            // The button forces a cell change first and then looks up the address on every click,
            // whether or not the address is already filled.
            using(SuppressCellChanged())
            {
                InvokeCellChanged(null, true, null);

                TextCardItem zipAddressCardItem = GetZipAddressCardItem();
                WriteZipAddress(zipAddressCardItem);
            }
        }

        private void WriteZipAddress(TextCardItem zipAddressCardItem)
        {
            if(zipAddressCardItem == null)
                return;

            // A missing text becomes an empty string. The result is delivered through the address
            // item's SetText.
            string zip = GetText();
            UiGlobal.LookupAndSetZipAddress(Field.ZipCodeDetail, zip ?? "", _editorElement, zipAddressCardItem.SetText);
        }

        /// <summary>
        /// 表示住所カードアイテムを取得する。
        /// </summary>
        /// <returns>表示住所カードアイテム。住所対象外のときは null</returns>
        private TextCardItem GetZipAddressCardItem()
        {
            IField field = GetZipAddressField();

            if(field != null)
                return CardItemManager.GetCardItem(field.Id) as TextCardItem;

            return null;
        }

        /// <summary>
        /// 自動変換先（住所）フィールドを取得する。
        /// </summary>
        /// <returns>自動変換先フィールド。対象外のときは null</returns>
        private IField GetZipAddressField()
        {
            // The field lookup runs under the database access lock. The result is null when this
            // field converts to no address field.
            using(Db.BeginAccessLock())
            {
                IField zipField = Field.GetZipConvertingAddressField();

                if(zipField != null)
                    return zipField;
            }

            return null;
        }

        public override string GetDumpInfo()
        {
            // Only long text reports line and height details; every other item uses the base dump.
            if(!_isLongText)
                return base.GetDumpInfo();

            return string.Format("LineCount={0}, Lines(min={1}, max={2}), Height({3}, min={4}, max={5})",
                _textBox.LineCount,
                _textBox.MinLines,
                _textBox.MaxLines,
                _textBox.Height,
                _textBox.MinHeight,
                _textBox.MaxHeight);
        }

        public override CardItemLayoutContent GetLayoutContent()
        {
            // 幅の統一などで、データを記録しない。
            if(!IsHeightExpandable() || CardItemManager.IsSwitchingRootRecordContent)
                return null;

            return new CardItemLayoutContent
            {
                MinHeight = Element.Height,
            };
        }

        public override void SetLayoutContent(CardItemLayoutContent content)
        {
            // Zero or negative stored heights are ignored, so the previous restored height, if
            // any, stays.
            if(content.MinHeight > 0d)
                _initialMinHeight = content.MinHeight;
        }

        public override ItemInfo GetEditorInfo(DragEventArgs args)
        {
            ItemInfo result = base.GetEditorInfo(args);

            // 項目は一つのみ選択可能。
            if(result != null)
                if(Equals(_textBox, result.Element))
                    if(_isLongText)
                        result.SubRect = LongTextEditManager.GetCaretRect(_textBox, args);

            return result;
        }

        public override void Activate()
        {
            base.Activate();

            // Selecting all at Loaded priority runs the selection after pending selection work;
            // the existing comment explains why.
            EditorElement.Dispatcher.BeginInvoke(
                    new Action(() => TargetTextBox?.SelectAll()),
                    // 新規レコードを表示したとき、セルの選択処理が走っていたら邪魔をされてしまうので、
                    // それを回避するため、Loaded の優先順位で動かす。
                    DispatcherPriority.Loaded);
        }

        public override void SetDataAndActive(object data, FrameworkElement editor)
        {
            // Long text dropped onto its own text box goes through LongTextEditManager; text that
            // is not long always uses the base behaviour.
            if(_isLongText)
            {
                if(Equals(_textBox, editor))
                {
                    LongTextEditManager.FocusAndSetData(_textBox, data);
                    return;
                }
            }
            else
                base.SetDataAndActive(data, editor);
        }

        public override LineInfo GetLineInfo()
        {
            // The line height is valid only in the top-aligned state that SetMinHeightInternal
            // sets, where the box shows exactly MinLines lines.
            if(Element.VerticalAlignment != VerticalAlignment.Top)
                throw new NotSupportedException("サポートしない呼び出し。");

            var scrollContentPresenter = Infragistics.Windows.Utilities.GetDescendantFromName(_textBox, "PART_ScrollContentPresenter");
            double scrollHeight = scrollContentPresenter.ActualHeight;

            int lineCount = _textBox.MinLines;

            // For example, a scroll presenter 60 high with MinLines 3 gives LineHeight 20. An
            // element 68 high then gives Padding 8.
            return new LineInfo
            {
                LineHeight = scrollHeight / lineCount,
                Padding = Element.ActualHeight - scrollHeight
            };
        }
    }
}
