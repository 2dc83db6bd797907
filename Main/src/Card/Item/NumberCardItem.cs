/*
 * Edits a numeric field using either a right-aligned TextBox or, when the field has a value list,
 * an editable XamComboEditor that also accepts values that are not in the list. A NumberValue
 * instance serves as the data context and holds the text, the parsed value, the error state and
 * the editing flag; its display format comes from the field. The combo's inner text box exists
 * only after the combo has loaded, so binding and read-only styling for that path are deferred to
 * ComboEditorLoaded through _loadedAction. Gaining and losing keyboard focus toggles
 * NumberValue.IsInEditing and copies the text in both directions, and typed changes are reported
 * as cell changes only while the editor has focus.
 */
using DataStructure;
using System;
using System.Collections.Generic;
using Infragistics.Controls.Editors;
using XamComboEditor = Infragistics.Controls.Editors.XamComboEditor;
using Infragistics.Controls.Editors.Primitives;
using Infragistics.Windows.Editors;
using UiSupporting;
using UiSupporting.BindingData;
using JetBrains.Annotations;
using UiSupporting.UiUtilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Main.Card.Item
{
    internal class NumberCardItem : CardItem
    {
        /// <summary>
        /// Target property for the plain TextBox binding; BindInternal and both update helpers must
        /// use the same property.
        /// </summary>
        private static readonly DependencyProperty TextBindingProperty = TextBox.TextProperty;

        private readonly NumberValue _numberValue;

        private readonly TextBox _textBox;

        private readonly XamComboEditor _comboEditor;
        /// <summary>
        /// Text box found inside the combo's template; null until the combo has loaded, or if none
        /// is found.
        /// </summary>
        [CanBeNull] private SpecializedTextBox _innerTextBox;

        private readonly Control _editorElement;

        /// <summary>
        /// Binding work queued by BindInternal when the combo has not loaded yet; ComboEditorLoaded
        /// runs it once and then clears it.
        /// </summary>
        [CanBeNull] private Action _loadedAction;

        /// <summary>
        /// True while the editor has keyboard focus; it gates TextChanged and stops
        /// GotKeyboardFocus from running again when focus moves inside the control.
        /// </summary>
        private bool _isEventEnabled;

        public override FrameworkElement Element { get; }

        public override Control EditorElement => _editorElement;

        /// <summary>
        /// Whichever text box actually receives typing; null for a combo that has not loaded.
        /// </summary>
        [CanBeNull] private TextBox TargetTextBox => _textBox ?? _innerTextBox;

        public NumberCardItem(CardItemManager cardItemManager, DataStructure.IField field, FieldCardItemContent content)
            : base(cardItemManager, field, content)
        {
            _numberValue = new NumberValue(field);
            SetFunc(_numberValue, field);

            var items = ValueListItemsManager.GetItemList(field);
            // A null item list means the field has no value list, so a plain text box is used.
            if (items == null)
            {
                var textBox = new TextBox { TextAlignment = TextAlignment.Right };
                _editorElement = _textBox = textBox;
            }
            else
            {
                var comboEditor = new XamComboEditor
                {
                    IsEditable = true,
                    AllowFiltering = false,
                    AutoComplete = false,
                    CustomValueEnteredAction = CustomValueEnteredActions.Allow,
                    OpenDropDownOnTyping = false,
                    SelectedValuePath = nameof(ComboBoxDataItem.Value),
                    DisplayMemberPath = nameof(ComboBoxDataItem.DisplayText),
                    HorizontalContentAlignment = HorizontalAlignment.Right
                };
                _editorElement = _comboEditor = comboEditor;
                _comboEditor.ItemsSource = items;
                _comboEditor.Loaded += ComboEditorLoaded;
                // Read-only is otherwise applied only to the inner text box, so the dropdown is
                // closed here to block picking an item from the list.
                _comboEditor.DropDownOpened += (a, b) =>
                {
                    if (IsReadOnly) _comboEditor.IsDropDownOpen = false;
                };
            }

            _editorElement.DataContext = _numberValue;
            _editorElement.VerticalAlignment = VerticalAlignment.Top;
            ImeUtility.SetImeProperty(_editorElement, field, cardItemManager.UiGlobal.GlobalSetting);

            var buttonList = new List<ButtonBase>();
            AddCalculationAutoInputButtonIfNeed(buttonList);
            AddCardEditButtonIfNeed(buttonList);

            if (buttonList.Count > 0)
                Element = CreateButtonGrid(_editorElement, buttonList);
            else
                Element = _editorElement;

            // For the combo, the inner text box is still null at this point, so the read-only
            // state is applied again in ComboEditorLoaded.
            UpdateControl();

            _editorElement.GotKeyboardFocus += GotKeyboardFocus;
            _editorElement.LostKeyboardFocus += LostKeyboardFocus;
        }

        /// <summary>
        /// Locates and right-aligns the inner text box, applies the current read-only state to it,
        /// and then runs any pending binding action exactly once.
        /// </summary>
        private void ComboEditorLoaded(object sender, RoutedEventArgs e)
        {
            _innerTextBox = ControlUtility.GetInnerTextBox(_comboEditor);
            if (_innerTextBox != null) _innerTextBox.TextAlignment = TextAlignment.Right;

            UpdateControlInternalReal();

            if (_loadedAction != null)
            {
                _loadedAction();
                _loadedAction = null;
            }
        }

        private static void SetFunc(NumberValue numberValue, DataStructure.IField field)
        {
            numberValue.ToDisplayStringFunc = field.GetDisplayNumberFunc();
        }

        protected override void UpdateControlInternal()
        {
            UpdateControlInternalReal();
        }

        private void UpdateControlInternalReal()
        {
            if (_textBox != null) _textBox.IsReadOnly = IsReadOnly;

            if (_innerTextBox != null)
            {
                _innerTextBox.IsReadOnly = IsReadOnly;
                // A read-only combo gets the application's read-only brush; clearing the local
                // value when editable returns the background to its styled default.
                if (IsReadOnly)
                    _innerTextBox.Background = App.GetReadOnlyBackgroundBrush();
                else
                    _innerTextBox.ClearValue(Control.BackgroundProperty);
            }
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isEventEnabled) return;

            InvokeCellChanged(e);
        }

        /// <summary>
        /// For the text box, the handler is detached before SetBinding so that the binding's
        /// initial text push is not reported, then reattached; removing it first also prevents a
        /// double subscription on rebinding. The combo has no binding: the handler is wired to the
        /// inner box, and DiscardChanges(true) copies the field value in, deferred until load if
        /// necessary.
        /// </summary>
        protected override void BindInternal()
        {
            if (_textBox != null)
            {
                _textBox.TextChanged -= TextChanged;
                _textBox.SetBinding(TextBindingProperty, GetBinding(nameof(NumberValue.Text)));
                _textBox.TextChanged += TextChanged;
            }
            else if (_comboEditor != null)
            {
                Action a = () =>
                {
                    _innerTextBox!.TextChanged -= TextChanged;
                    _innerTextBox.TextChanged += TextChanged;

                    DiscardChanges(true);
                };

                if (_innerTextBox != null)
                    a();
                else
                    _loadedAction = a;
            }
        }

        /// <summary>
        /// Copies the editor's text into NumberValue; the combo path does nothing until its inner
        /// box exists.
        /// </summary>
        private void UpdateSourceDepended()
        {
            if (_textBox != null)
                UpdateSource(TextBindingProperty);
            else if (_comboEditor != null)
            {
                if (_innerTextBox == null) return;

                _numberValue.Text = _innerTextBox.Text;
            }
        }

        private void UpdateTargetDepended()
        {
            if (_textBox != null)
                UpdateTarget(TextBindingProperty);
            else if (_comboEditor != null)
            {
                if (_innerTextBox == null) return;

                _innerTextBox.Text = _numberValue.Text;
            }
        }

        protected override void AcceptChangesInternal()
        {
            using (SuppressCellChanged())
            {
                UpdateSourceDepended();

                // HasErrors reflects NumberValue's parse of the text just copied in, so an invalid
                // entry throws before SetValue is reached.
                if (_numberValue.HasErrors) ThrowException(_editorElement);

                SetValue(_numberValue.Value);
            }
        }

        protected override void DiscardChangesInternal()
        {
            using (SuppressCellChanged())
            {
                _numberValue.Value = GetValue();
                UpdateTargetDepended();
            }
        }

        /// <summary>
        /// Runs only on the first focus event of a focus period; IsInEditing is set before the text
        /// is pushed so the box shows the text NumberValue produces while editing.
        /// </summary>
        private void GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_isEventEnabled) return;

            using (SuppressCellChanged())
            {
                _numberValue.IsInEditing = true;
                UpdateTargetDepended();
            }

            _isEventEnabled = true;
        }

        private void LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Ignored while focus stays within Element, for example when moving between the combo
            // and its inner box or onto a button.
            if (Element.IsKeyboardFocusWithin) return;

            _isEventEnabled = false;

            // Deferred through the dispatcher: it pulls the typed text into NumberValue, leaves
            // editing mode, and then writes the resulting text back to the box.
            Action action = () =>
            {
                using (SuppressCellChanged())
                {
                    UpdateSourceDepended();
                    _numberValue.IsInEditing = false;
                    UpdateTargetDepended();
                }
            };

            Element.Dispatcher.BeginInvoke(action);
        }

        public override void Activate()
        {
            base.Activate();

            EditorElement.Dispatcher.BeginInvoke(() =>
            {
                // Selects all of the text once loading work has run; it does nothing if the
                // combo's inner box is still missing.
                TargetTextBox?.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
