/*
 * Presents a date-time field as a masked XamDateTimeInput, wrapped in a grid with calculation and
 * card-edit buttons when any are needed. The editor binds its value to a DateTimeValue data
 * context, and its text changes raise cell-changed notifications. AcceptChangesInternal tries to
 * correct invalid text, pushes the editor value into the binding source, checks for errors, and
 * stores the value. DiscardChangesInternal reloads the stored value into the editor. Both suppress
 * cell-changed notifications while they run.
 */
using DataStructure;
using Infragistics.Controls.Editors;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using UiSupporting;
using UiSupporting.BindingData;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.Card.Item
{
    internal class DateTimeCardItem : CardItem
    {
        private static readonly DependencyProperty BindingProperty = XamDateTimeInput.ValueProperty;

        private readonly DateTimeValue _dateTimeValue;
        private readonly XamDateTimeInput _dateTimeInput;

        private bool _isDropDownOpen;

        public override FrameworkElement Element { get; }
        public override Control EditorElement { get { return _dateTimeInput; } }

        public DateTimeCardItem(CardItemManager cardItemManager, IField field, FieldCardItemContent content)
            : base(cardItemManager, field, content)
        {
            _dateTimeValue = new DateTimeValue();

            _dateTimeInput = new XamDateTimeInput().Setup(
                Application.Current,
                false,
                true);

            _dateTimeInput.DataContext = _dateTimeValue;
            _dateTimeInput.InvalidValueBehavior = InvalidValueBehavior.RetainValue;
            _dateTimeInput.VerticalAlignment = VerticalAlignment.Top;

            _dateTimeInput.Mask = DataFormatDefines.GetMask(field.DataFormat);
            // Gives DateTimeValue a way to ask the editor whether its current text is valid.
            _dateTimeValue.IsValueValidFunc = () => _dateTimeInput.IsValueValid;

            ImeUtility.SetImeProperty(_dateTimeInput, field, cardItemManager.UiGlobal.GlobalSetting);

            var buttonList = new List<ButtonBase>();

            this.AddCalculationAutoInputButtonIfNeed(buttonList);

            this.AddCardEditButtonIfNeed(buttonList);

            // Element becomes the button grid only when a button was added; EditorElement is
            // always the bare editor.
            if (buttonList.Count > 0)
            {
                this.Element = CreateButtonGrid(_dateTimeInput, buttonList);
            }
            else
            {
                this.Element = _dateTimeInput;
            }

            this.UpdateControl();
        }

        protected override void UpdateControlInternal()
        {
            _dateTimeInput.IsReadOnly = this.IsReadOnly;
        }

        private void TextChanged(object sender, EventArgs e)
        {
            this.InvokeCellChanged(new RoutedEventArgs(), false, null);
        }

        private void DropDownOpened(object sender, EventArgs e)
        {
            _isDropDownOpen = true;
        }

        private void DropDownClosed(object sender, EventArgs e)
        {
            _isDropDownOpen = false;
        }

        protected override void BindInternal()
        {
            // Detaching first keeps repeated binds from stacking handlers. Setting the binding
            // while the handlers are detached means any text change it causes raises no cell
            // change.
            _dateTimeInput.TextChanged -= this.TextChanged;
            _dateTimeInput.DropDownOpened -= this.DropDownOpened;
            _dateTimeInput.DropDownClosed -= this.DropDownClosed;

            // A fresh binding starts with the drop-down treated as closed.
            _isDropDownOpen = false;

            _dateTimeInput.SetBinding(BindingProperty, this.GetBinding("Value"));

            _dateTimeInput.TextChanged += this.TextChanged;
            _dateTimeInput.DropDownOpened += this.DropDownOpened;
            _dateTimeInput.DropDownClosed += this.DropDownClosed;
        }
        
        protected override void AcceptChangesInternal()
        {
            // Nothing is committed while the calendar drop-down is open.
            if (_isDropDownOpen)
            {
                return;
            }

            using (this.SuppressCellChanged())
            {
                var input = _dateTimeInput;
                // Invalid text is replaced by the form from StringUtility.CorrectDateTime. If that
                // form is still invalid, the original text is put back, so the user's input is not
                // lost.
                if (!input.IsValueValid)
                {
                    var t = input.Text;
                    var c = StringUtility.CorrectDateTime(t);
                    if (c != null)
                    {
                        input.Text = c;
                        if (!input.IsValueValid)
                        {
                            input.Text = t;
                        }
                    }
                }

                this.UpdateSource(BindingProperty);

                // Errors are checked only after UpdateSource, so they reflect the value just
                // pushed from the editor.
                if (_dateTimeValue.HasErrors)
                {
                    this.ThrowException(_dateTimeInput);
                }

                this.SetValue(_dateTimeValue.Value);
            }
        }

        protected override void DiscardChangesInternal()
        {
            using (this.SuppressCellChanged())
            {
                _dateTimeValue.Value = this.GetValue();
                this.UpdateTarget(BindingProperty);
            }
        }

        public override void Activate()
        {
            base.Activate();
            // Selection is queued at Loaded priority, so it runs after pending layout work instead
            // of inside this call.
            this.EditorElement.Dispatcher.BeginInvoke((Action)(() => _dateTimeInput.SelectAll()), DispatcherPriority.Loaded);
        }
    }
}
