// Stand-in for the Infragistics WPF editors (a paid product that can't be had): plain WPF controls that hold a
// value and its text, with the members the program calls. No rendering, no theme.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Infragistics.Windows.Editors
{
    public interface ISupportsSelectableText
    {
        int SelectionStart { get; set; }
        int SelectionLength { get; set; }
        int TextLength { get; }
        void SelectAll();
    }

    public enum DayOfWeekHeaderFormat { Full, Abbreviated, SingleCharacter, TwoCharacters }

    public class ComboBoxDataItem
    {
        public ComboBoxDataItem() { }

        public ComboBoxDataItem(object value, string displayText)
        {
            Value = value;
            DisplayText = displayText;
        }

        public object Value { get; set; }
        public string DisplayText { get; set; }
        public object Image { get; set; }

        public override string ToString() => DisplayText;
    }

    /// <summary>The items of a combo editor: its own Items, or ItemsSource when set.</summary>
    public class ComboBoxItemsProvider : FrameworkElement
    {
        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ComboBoxItemsProvider));
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(ComboBoxItemsProvider));
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }

        public static readonly DependencyProperty ValuePathProperty = DependencyProperty.Register(nameof(ValuePath), typeof(string), typeof(ComboBoxItemsProvider));
        public string ValuePath { get => (string)GetValue(ValuePathProperty); set => SetValue(ValuePathProperty, value); }

        public IEnumerable ActualItems => ItemsSource ?? Items;
    }

    /// <summary>Binds an editor's value inside an EditTemplate (markup only: gives a TwoWay binding to Value of the templated editor).</summary>
    public class TemplateEditorValueBinding : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
            => new Binding("Value") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay }.ProvideValue(serviceProvider);
    }

    public abstract class ValueEditor : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueEditor)d).OnValueChanged(e.OldValue, e.NewValue)));
        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueEditor)d).OnTextChanged((string)e.NewValue)));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public static readonly DependencyProperty ValueToTextConverterProperty = DependencyProperty.Register(nameof(ValueToTextConverter), typeof(IValueConverter), typeof(ValueEditor));
        public IValueConverter ValueToTextConverter { get => (IValueConverter)GetValue(ValueToTextConverterProperty); set => SetValue(ValueToTextConverterProperty, value); }

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(ValueEditor));
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        public static readonly DependencyProperty ValueTypeProperty = DependencyProperty.Register(nameof(ValueType), typeof(Type), typeof(ValueEditor), new PropertyMetadata(typeof(object)));
        public Type ValueType { get => (Type)GetValue(ValueTypeProperty); set => SetValue(ValueTypeProperty, value); }

        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register(nameof(IsInEditMode), typeof(bool), typeof(ValueEditor));
        public bool IsInEditMode { get => (bool)GetValue(IsInEditModeProperty); private set => SetValue(IsInEditModeProperty, value); }

        public object Host { get; set; }

        public object OriginalValue { get; private set; }

        public virtual bool IsValueValid => Value == null || ValueType == null || ValueType == typeof(object) || ValueType.IsInstanceOfType(Value);

        private bool _syncing;

        /// <summary>
        /// Here this is a plain CLR event. Unlike the routed ValueChanged of the real editor, it
        /// does not bubble to parents and cannot be hooked with AddHandler.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged;
        public event EventHandler<Events.EditModeStartingEventArgs> EditModeStarting;
        public event EventHandler<RoutedEventArgs> EditModeStarted;
        public event EventHandler<RoutedEventArgs> EditModeEnded;

        public bool StartEditMode()
        {
            if (IsInEditMode)
                return true;
            var args = new Events.EditModeStartingEventArgs();
            EditModeStarting?.Invoke(this, args);
            if (args.Cancel)
                return false;
            OriginalValue = Value;
            IsInEditMode = true;
            EditModeStarted?.Invoke(this, new RoutedEventArgs());
            return true;
        }

        /// <summary>
        /// The force argument is ignored and no EditModeEnding event is raised, so nothing can stop
        /// edit mode from ending here. In the real editor, force keeps that event from cancelling
        /// the end.
        /// </summary>
        public void EndEditMode(bool acceptChanges, bool force)
        {
            if (!IsInEditMode)
                return;
            if (!acceptChanges)
                Value = OriginalValue;
            IsInEditMode = false;
            EditModeEnded?.Invoke(this, new RoutedEventArgs());
        }

        protected virtual void OnValueChanged(object oldValue, object newValue)
        {
            if (!_syncing)
            {
                _syncing = true;
                Text = ValueToText(newValue);
                _syncing = false;
            }
            ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(oldValue, newValue));
        }

        protected virtual void OnTextChanged(string text)
        {
            if (_syncing)
                return;
            _syncing = true;
            Value = TextToValue(text);
            _syncing = false;
        }

        protected virtual string ValueToText(object value)
            => ValueToTextConverter != null ? (string)ValueToTextConverter.Convert(value, typeof(string), null, null) : value?.ToString();

        protected virtual object TextToValue(string text)
        {
            if (ValueToTextConverter != null)
                return ValueToTextConverter.ConvertBack(text, ValueType ?? typeof(object), null, null);
            if (string.IsNullOrEmpty(text) || ValueType == null || ValueType == typeof(object) || ValueType == typeof(string))
                return string.IsNullOrEmpty(text) && ValueType != typeof(string) ? null : text;
            try
            {
                var type = Nullable.GetUnderlyingType(ValueType) ?? ValueType;
                return TypeDescriptor.GetConverter(type).ConvertFromString(text);
            }
            catch (Exception)
            {
                return text;
            }
        }
    }

    public abstract class TextEditorBase : ValueEditor, ISupportsSelectableText
    {
        public int TextLength => Text?.Length ?? 0;
        public static readonly DependencyProperty DisplayTextProperty = DependencyProperty.Register(nameof(DisplayText), typeof(string), typeof(TextEditorBase));
        public string DisplayText { get => (string)GetValue(DisplayTextProperty); protected set => SetValue(DisplayTextProperty, value); }

        public static readonly DependencyProperty ValueToDisplayTextConverterProperty = DependencyProperty.Register(nameof(ValueToDisplayTextConverter), typeof(IValueConverter), typeof(TextEditorBase));
        public IValueConverter ValueToDisplayTextConverter { get => (IValueConverter)GetValue(ValueToDisplayTextConverterProperty); set => SetValue(ValueToDisplayTextConverterProperty, value); }

        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register(nameof(TextAlignment), typeof(TextAlignment), typeof(TextEditorBase));
        public TextAlignment TextAlignment { get => (TextAlignment)GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }

        public static readonly DependencyProperty EditTemplateProperty = DependencyProperty.Register(nameof(EditTemplate), typeof(ControlTemplate), typeof(TextEditorBase));
        public ControlTemplate EditTemplate { get => (ControlTemplate)GetValue(EditTemplateProperty); set => SetValue(EditTemplateProperty, value); }

        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }

        /// <summary>
        /// This only stores the two numbers. No text on screen gets selected, as it would in the
        /// real editor.
        /// </summary>
        public void SelectAll()
        {
            SelectionStart = 0;
            SelectionLength = Text?.Length ?? 0;
        }

        protected override void OnValueChanged(object oldValue, object newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            DisplayText = ValueToDisplayTextConverter != null
                ? (string)ValueToDisplayTextConverter.Convert(newValue, typeof(string), null, null) : ValueToText(newValue);
        }
    }

    public class XamTextEditor : TextEditorBase { }

    public class XamCheckEditor : ValueEditor
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(XamCheckEditor));
        public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    }

    public class XamMaskedEditor : TextEditorBase
    {
        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register(nameof(Mask), typeof(string), typeof(XamMaskedEditor));
        public string Mask { get => (string)GetValue(MaskProperty); set => SetValue(MaskProperty, value); }
    }

    public class XamDateTimeEditor : XamMaskedEditor
    {
        public XamDateTimeEditor()
        {
            ValueType = typeof(DateTime);
        }

        public event EventHandler<RoutedEventArgs> DropDownOpened;
        public event EventHandler<RoutedEventArgs> DropDownClosed;

        public bool IsDropDownOpen { get; private set; }

        public void OpenDropDown()
        {
            IsDropDownOpen = true;
            DropDownOpened?.Invoke(this, new RoutedEventArgs());
        }

        public void CloseDropDown()
        {
            IsDropDownOpen = false;
            DropDownClosed?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class XamMonthCalendar : Control
    {
        public static readonly DependencyProperty DayOfWeekHeaderFormatProperty = DependencyProperty.Register(nameof(DayOfWeekHeaderFormat), typeof(DayOfWeekHeaderFormat), typeof(XamMonthCalendar));
        public DayOfWeekHeaderFormat DayOfWeekHeaderFormat { get => (DayOfWeekHeaderFormat)GetValue(DayOfWeekHeaderFormatProperty); set => SetValue(DayOfWeekHeaderFormatProperty, value); }
    }

    /// <summary>A text editor with a list of items: SelectedItem, SelectedIndex and Value follow each other.</summary>
    public class XamComboEditor : TextEditorBase
    {
        public static readonly DependencyProperty ItemsProviderProperty = DependencyProperty.Register(nameof(ItemsProvider), typeof(ComboBoxItemsProvider), typeof(XamComboEditor));
        public ComboBoxItemsProvider ItemsProvider { get => (ComboBoxItemsProvider)GetValue(ItemsProviderProperty); set => SetValue(ItemsProviderProperty, value); }

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(XamComboEditor));
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(XamComboEditor), new PropertyMetadata(true));
        public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(XamComboEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((XamComboEditor)d).OnSelectedItemChanged(e.OldValue, e.NewValue)));
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(XamComboEditor),
            new PropertyMetadata(false, (d, e) => ((XamComboEditor)d).OnIsDropDownOpenChanged((bool)e.NewValue)));
        public bool IsDropDownOpen { get => (bool)GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }

        public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged;
        public event EventHandler<RoutedEventArgs> DropDownOpened;
        public event EventHandler<RoutedEventArgs> DropDownClosed;

        private bool _selecting;

        public IList Items => (ItemsSource ?? ItemsProvider?.ActualItems)?.Cast<object>().ToList() ?? new System.Collections.Generic.List<object>();

        public int SelectedIndex
        {
            get => SelectedItem == null ? -1 : Items.IndexOf(SelectedItem);
            set
            {
                var items = Items;
                SelectedItem = value >= 0 && value < items.Count ? items[value] : null;
            }
        }

        private string ValuePath => ItemsProvider?.ValuePath;
        private string DisplayPath => ItemsProvider?.DisplayMemberPath;

        private static object Read(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path))
                return item;
            return item.GetType().GetProperty(path)?.GetValue(item, null);
        }

        private object ItemValue(object item) => item is ComboBoxDataItem d && string.IsNullOrEmpty(ValuePath) ? d.Value : Read(item, ValuePath);

        private string ItemText(object item) => item is ComboBoxDataItem d && string.IsNullOrEmpty(DisplayPath) ? d.DisplayText : Read(item, DisplayPath)?.ToString();

        private void OnSelectedItemChanged(object oldItem, object newItem)
        {
            if (!_selecting)
            {
                _selecting = true;
                Value = ItemValue(newItem);
                _selecting = false;
            }
            SelectedItemChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(oldItem, newItem));
        }

        protected override void OnValueChanged(object oldValue, object newValue)
        {
            if (!_selecting)
            {
                _selecting = true;
                SelectedItem = Items.Cast<object>().FirstOrDefault(item => Equals(ItemValue(item), newValue));
                _selecting = false;
            }
            base.OnValueChanged(oldValue, newValue);
        }

        protected override string ValueToText(object value)
        {
            var item = Items.Cast<object>().FirstOrDefault(i => Equals(ItemValue(i), value));
            return item != null ? ItemText(item) : base.ValueToText(value);
        }

        private void OnIsDropDownOpenChanged(bool isOpen)
        {
            if (isOpen)
                DropDownOpened?.Invoke(this, new RoutedEventArgs());
            else
                DropDownClosed?.Invoke(this, new RoutedEventArgs());
        }
    }
}

namespace Infragistics.Windows.Editors.Events
{
    public class EditModeStartingEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }
}
