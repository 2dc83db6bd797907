// Stand-in for the Infragistics WPF input controls (a paid product that can't be had): combo editor, masked,
// numeric and date inputs and colour picker as plain WPF controls with the members the program calls.
// No rendering, no theme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Controls.Editors")]
[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Controls.Editors.Primitives")]

namespace Infragistics.Controls.Editors
{
    public enum CustomValueEnteredActions { Ignore, Add, Allow, RaiseEventOnly }
    public enum DayOfWeekHeaderFormat { Full, Abbreviated, OneCharacter, TwoCharacters }
    public enum DropDownButtonDisplayMode { Always, MouseOver, Focused, Never }
    public enum InvalidValueBehavior { DisplayErrorMessage, RetainValue, RevertValue }
    public enum SpinButtonDisplayMode { Never, Always, MouseOver, Focused }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList RemovedItems { get; }
        public IList AddedItems { get; }
    }

    public class SelectedColorChangedEventArgs : EventArgs
    {
        public SelectedColorChangedEventArgs(Color? oldColor, Color? newColor)
        {
            PreviousColor = oldColor;
            NewColor = newColor;
        }

        public Color? PreviousColor { get; }
        public Color? NewColor { get; }
    }

    public class ValidationErrorEventArgs : EventArgs
    {
        public ValidationErrorEventArgs(string errorMessage) { ErrorMessage = errorMessage; }

        public string ErrorMessage { get; set; }
        public bool Handled { get; private set; }

        public void SetHandled() => Handled = true;
    }

    public abstract class CalendarBase : Control
    {
        public static readonly DependencyProperty DayOfWeekHeaderFormatProperty = DependencyProperty.Register(nameof(DayOfWeekHeaderFormat), typeof(DayOfWeekHeaderFormat), typeof(CalendarBase));
        public DayOfWeekHeaderFormat DayOfWeekHeaderFormat { get => (DayOfWeekHeaderFormat)GetValue(DayOfWeekHeaderFormatProperty); set => SetValue(DayOfWeekHeaderFormatProperty, value); }
    }

    public class XamCalendar : CalendarBase { }

    public class ColorPatch
    {
        public ColorPatch(Color color) { Color = color; }

        public Color Color { get; }
    }

    public class ColorPatchCollection : ObservableCollection<ColorPatch> { }

    public class ColorPalette
    {
        public ColorPalette(IEnumerable<Color> colors)
        {
            foreach (var color in colors)
                Colors.Add(new ColorPatch(color));
        }

        public ColorPatchCollection Colors { get; } = new ColorPatchCollection();
    }

    public class XamColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor), typeof(Color?), typeof(XamColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((XamColorPicker)d).SelectedColorChanged?.Invoke(d, new SelectedColorChangedEventArgs((Color?)e.OldValue, (Color?)e.NewValue))));
        public Color? SelectedColor { get => (Color?)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

        public event EventHandler<SelectedColorChangedEventArgs> SelectedColorChanged;

        public bool ShowRecentColorsPalette { get; set; } = true;

        /// <summary>A palette of 10 shades x 10 colours, the colours of the standard WPF brushes.</summary>
        public ColorPalette CurrentPalette { get; } = new ColorPalette(typeof(Colors).GetProperties().Select(p => (Color)p.GetValue(null, null)).Take(100));
    }

    /// <summary>An input holding a value and its text; Value and Text follow each other through ValueType.</summary>
    public abstract class ValueInput : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(ValueInput),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueInput)d).OnValueChanged(e.OldValue, e.NewValue)));
        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(ValueInput),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueInput)d).OnTextChanged((string)e.NewValue)));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public static readonly DependencyProperty ValueTypeProperty = DependencyProperty.Register(nameof(ValueType), typeof(Type), typeof(ValueInput), new PropertyMetadata(typeof(string)));
        public Type ValueType { get => (Type)GetValue(ValueTypeProperty); set => SetValue(ValueTypeProperty, value); }

        public string ValueTypeName { get => ValueType?.FullName; set => ValueType = Type.GetType(value.Contains(".") ? value : "System." + value); }

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(ValueInput));
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        public bool IsValueValid { get; private set; } = true;

        public event EventHandler<EventArgs> ValueChanged;
        public event EventHandler<EventArgs> TextChanged;
        public event EventHandler<ValidationErrorEventArgs> ValidationError;

        private bool _syncing;

        protected virtual void OnValueChanged(object oldValue, object newValue)
        {
            if (!_syncing)
            {
                _syncing = true;
                Text = ValueToText(newValue);
                IsValueValid = true;
                _syncing = false;
            }
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnTextChanged(string text)
        {
            if (!_syncing)
            {
                _syncing = true;
                if (TryParse(text, out var value))
                {
                    IsValueValid = true;
                    Value = value;
                }
                else
                {
                    IsValueValid = false;
                    ValidationError?.Invoke(this, new ValidationErrorEventArgs("Invalid value: " + text));
                }
                _syncing = false;
            }
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual string ValueToText(object value) => Convert.ToString(value, CultureInfo.CurrentCulture);

        protected virtual bool TryParse(string text, out object value)
        {
            value = null;
            if (string.IsNullOrEmpty(text))
                return true;
            var type = Nullable.GetUnderlyingType(ValueType ?? typeof(string)) ?? ValueType ?? typeof(string);
            try
            {
                value = type == typeof(string) ? text : TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.CurrentCulture, text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The Mask is not enforced in this stub: any text that ValueType can parse is taken. The
    /// Infragistics control only lets text that fits the mask be entered.
    /// </summary>
    public class XamMaskedInput : ValueInput
    {
        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register(nameof(Mask), typeof(string), typeof(XamMaskedInput));
        public string Mask { get => (string)GetValue(MaskProperty); set => SetValue(MaskProperty, value); }

        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }

        public void SelectAll()
        {
            SelectionStart = 0;
            SelectionLength = Text?.Length ?? 0;
        }
    }

    public class XamNumericInput : XamMaskedInput
    {
        public XamNumericInput() { ValueType = typeof(double); }

        public SpinButtonDisplayMode SpinButtonDisplayMode { get; set; }
    }

    public class XamDateTimeInput : XamMaskedInput
    {
        public XamDateTimeInput() { ValueType = typeof(DateTime); }

        public DateTime? DateValue => Value as DateTime?;
        public DropDownButtonDisplayMode DropDownButtonDisplayMode { get; set; }
        public InvalidValueBehavior InvalidValueBehavior { get; set; }

        public event EventHandler<EventArgs> DropDownOpened;
        public event EventHandler<EventArgs> DropDownClosed;

        public bool IsDropDownOpen { get; private set; }

        /// <summary>
        /// No calendar drops down in this stub. Opening and closing only set the flag and raise the
        /// events.
        /// </summary>
        public void OpenDropDown()
        {
            IsDropDownOpen = true;
            DropDownOpened?.Invoke(this, EventArgs.Empty);
        }

        public void CloseDropDown()
        {
            IsDropDownOpen = false;
            DropDownClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only whether a Mask is set counts here: without one the value shows as a short date,
        /// with one as general date and time. The mask's own pattern is not applied, as
        /// Infragistics applies it.
        /// </summary>
        protected override string ValueToText(object value)
            => value is DateTime date ? date.ToString(string.IsNullOrEmpty(Mask) ? "d" : "G", CultureInfo.CurrentCulture) : base.ValueToText(value);
    }

    public class ComboEditorItemControl : ContentControl { }

    public abstract class ComboEditorItemBase<TControl> where TControl : FrameworkElement
    {
        protected ComboEditorItemBase(object data) { Data = data; }

        public object Data { get; }
        public bool IsSelected { get; set; }
    }

    public class ComboEditorItem : ComboEditorItemBase<ComboEditorItemControl>
    {
        public ComboEditorItem(object data) : base(data) { }
    }

    /// <summary>A selector over ItemsSource: SelectedItem, SelectedIndex, SelectedValue and SelectedItems follow each other.</summary>
    public abstract class ComboEditorBase<TItem, TControl> : Control where TControl : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ComboEditorBase<TItem, TControl>),
            new PropertyMetadata(null, (d, e) => ((ComboEditorBase<TItem, TControl>)d).OnItemsSourceChanged()));
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(ComboEditorBase<TItem, TControl>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ComboEditorBase<TItem, TControl>)d).OnSelectedItemChanged(e.OldValue, e.NewValue)));
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(nameof(SelectedValue), typeof(object), typeof(ComboEditorBase<TItem, TControl>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ComboEditorBase<TItem, TControl>)d).OnSelectedValueChanged(e.NewValue)));
        public object SelectedValue { get => GetValue(SelectedValueProperty); set => SetValue(SelectedValueProperty, value); }

        public static readonly DependencyProperty SelectedValuePathProperty = DependencyProperty.Register(nameof(SelectedValuePath), typeof(string), typeof(ComboEditorBase<TItem, TControl>));
        public string SelectedValuePath { get => (string)GetValue(SelectedValuePathProperty); set => SetValue(SelectedValuePathProperty, value); }

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(ComboEditorBase<TItem, TControl>));
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(ComboEditorBase<TItem, TControl>));
        public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }

        /// <summary>
        /// Setting this opens no popup in this stub; it only raises the opening, opened and closed
        /// events.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(ComboEditorBase<TItem, TControl>),
            new PropertyMetadata(false, (d, e) => ((ComboEditorBase<TItem, TControl>)d).OnIsDropDownOpenChanged((bool)e.NewValue)));
        public bool IsDropDownOpen { get => (bool)GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(ComboEditorBase<TItem, TControl>),
            new PropertyMetadata(null, (d, e) => ((ComboEditorBase<TItem, TControl>)d).TextChanged?.Invoke(d, EventArgs.Empty)));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        /// <summary>
        /// These options are only stored. No filtering, auto-complete, check boxes or custom-value
        /// handling happens, unlike in the Infragistics combo editor.
        /// </summary>
        public bool AllowFiltering { get; set; }
        public bool AllowMultipleSelection { get; set; }
        public bool AutoComplete { get; set; }
        public Visibility CheckBoxVisibility { get; set; } = Visibility.Collapsed;
        public CustomValueEnteredActions CustomValueEnteredAction { get; set; }
        public object EmptyText { get; set; }
        public bool OpenDropDownOnTyping { get; set; }

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public IList SelectedValues => SelectedItems.Select(ReadValue).ToList();

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<CancelEventArgs> DropDownOpening;
        public event EventHandler<EventArgs> DropDownOpened;
        public event EventHandler<EventArgs> DropDownClosed;
        public event EventHandler<EventArgs> TextChanged;

        private bool _syncing;

        /// <summary>
        /// This gives a new list of the data objects on every call, where Infragistics gives
        /// ComboEditorItem wrappers, so changes made to this list never reach the control.
        /// </summary>
        public IList<object> Items => ItemsSource?.Cast<object>().ToList() ?? new List<object>();

        public int SelectedIndex
        {
            get => SelectedItem == null ? -1 : Items.IndexOf(SelectedItem);
            set
            {
                var items = Items;
                SelectedItem = value >= 0 && value < items.Count ? items[value] : null;
            }
        }

        private object ReadValue(object item)
            => item == null || string.IsNullOrEmpty(SelectedValuePath) ? item : item.GetType().GetProperty(SelectedValuePath)?.GetValue(item, null);

        private string ReadText(object item)
            => item == null ? null : string.IsNullOrEmpty(DisplayMemberPath) ? item.ToString() : item.GetType().GetProperty(DisplayMemberPath)?.GetValue(item, null)?.ToString();

        private void OnItemsSourceChanged()
        {
            if (SelectedItem != null && !Items.Contains(SelectedItem))
                SelectedItem = null;
            else if (SelectedItem == null && SelectedValue != null)
                OnSelectedValueChanged(SelectedValue);
        }

        private void OnSelectedItemChanged(object oldItem, object newItem)
        {
            if (!_syncing)
            {
                _syncing = true;
                SelectedValue = ReadValue(newItem);
                _syncing = false;
            }
            if (!AllowMultipleSelection || newItem == null)
            {
                SelectedItems.Clear();
                if (newItem != null)
                    SelectedItems.Add(newItem);
            }
            else if (!SelectedItems.Contains(newItem))
                SelectedItems.Add(newItem);
            Text = ReadText(newItem);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(oldItem == null ? new object[0] : new[] { oldItem }, newItem == null ? new object[0] : new[] { newItem }));
        }

        private void OnSelectedValueChanged(object value)
        {
            if (_syncing)
                return;
            _syncing = true;
            SelectedItem = Items.FirstOrDefault(item => Equals(ReadValue(item), value));
            _syncing = false;
        }

        private void OnIsDropDownOpenChanged(bool isOpen)
        {
            if (isOpen)
            {
                var args = new CancelEventArgs();
                DropDownOpening?.Invoke(this, args);
                if (args.Cancel)
                {
                    IsDropDownOpen = false;
                    return;
                }
                DropDownOpened?.Invoke(this, EventArgs.Empty);
            }
            else
                DropDownClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class XamComboEditor : ComboEditorBase<ComboEditorItem, ComboEditorItemControl> { }
}

namespace Infragistics.Controls.Editors.Primitives
{
    public class SpecializedTextBox : TextBox { }
}
