using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using DataStructure.Filter;
using DataStructure.Util;
using JetBrains.Annotations;
using DataFormat = DataStructure.DataFormat;

namespace Main.Parts.Filter
{
    /// <summary>
    /// One condition of a condition group: the field name, the operator mark and the value
    /// editor (two editors for a range). Its content is a <see cref="ConditionContent"/>, which
    /// also turns it into the filter condition.
    /// </summary>
    public class ConditionPane : UserControl, IConditionPopupPane
    {
        private readonly SharedContext _sharedContext;
        private readonly IField _field;
        private readonly DataType _dataType;
        private readonly TextBlock _fieldTextBlock = new TextBlock { Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _operatorTextBlock = new TextBlock { Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBox _textBox = new TextBox { MinWidth = 80 };
        private readonly TextBlock _rangeTextBlock = new TextBlock { Text = "～", Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBox _subTextBox = new TextBox { MinWidth = 80 };
        private readonly FilterContentParam _param;

        private FilterOperator _operator = FilterOperator.Equals;
        private bool _acceptingNull;
        private string[] _comboStrings;
        private int[] _records;

        public event EventHandler ConditionUpdated;
        public event EventHandler Deleted;

        /// <summary>
        /// A positive condition (equals, contains, ...) as opposed to a negated one.
        /// </summary>
        public bool IsPositiveCondition => FilterUtility.IsPositive(_operator);

        /// <summary>
        /// The actual data type is read once here. Editor widths, whether the editors are enabled,
        /// and how GetContent stores values all depend on it.
        /// </summary>
        public ConditionPane([NotNull] SharedContext sharedContext, [NotNull] IField field)
        {
            _sharedContext = sharedContext;
            _field = field;
            _dataType = field.GetActualDataType();
            _param = new FilterContentParam(field.GetDatabase(), new FilterContent());

            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
            panel.Children.Add(_fieldTextBlock);
            panel.Children.Add(_operatorTextBlock);
            panel.Children.Add(_textBox);
            panel.Children.Add(_rangeTextBlock);
            panel.Children.Add(_subTextBox);
            Content = panel;

            if (_dataType == DataType.DateTime)
            {
                // Both editors get the same width so the two ends of a date range line up.
                _textBox.Width = _subTextBox.Width = GetDateTimeInputWidth(field.DataFormat);
            }
            // Link conditions keep the records they were given; they are not typed in.
            _textBox.IsEnabled = _subTextBox.IsEnabled = !_dataType.IsLink();

            // Each keystroke opens its own batch through NotifyChanged, so it raises
            // ConditionChanged at once unless an outer batch is already open.
            _textBox.TextChanged += (sender, e) => NotifyChanged();
            _subTextBox.TextChanged += (sender, e) => NotifyChanged();
            // Only hovering the main text box opens the popup. ShowPopup always anchors it there,
            // whatever element is passed.
            _textBox.MouseEnter += (sender, e) => ShowPopup(_textBox);

            // A remembered default is used only if this field's type supports it; otherwise
            // Equals. Passing notify false keeps building the pane from reporting a change.
            var defaultOperator = sharedContext.GetDefaultOperator(field);
            UpdateCondition(defaultOperator != null && FilterUtility.IsSupportedOperator(_dataType, defaultOperator.Value) ? defaultOperator.Value : FilterOperator.Equals, false);
        }

        /// <summary>
        /// Width of a date input for the format, wider with the time and seconds.
        /// </summary>
        public static double GetDateTimeInputWidth(DataFormat format)
        {
            switch (format)
            {
                case DataFormat.Date:
                    return 100;
                case DataFormat.DateTimeSec:
                    return 160;
                default:
                    return 140;
            }
        }

        /// <summary>
        /// A menu item for adding a condition on <paramref name="field"/> with <paramref name="op"/>.
        /// </summary>
        public static MenuItem CreateConditionMenu([NotNull] IField field, FilterOperator op)
        {
            // When the type has no entry for the operator, the header falls back to the enum name
            // and there is no tooltip.
            var info = ConditionInfo.Get(op, field.GetActualDataType());
            return new MenuItem
            {
                Header = info == null ? op.ToString() : $"{info.MarkMenu} {info.Keyword}",
                ToolTip = info?.Description,
            };
        }

        public void ShowPopup(DependencyObject mouseElement)
        {
            _sharedContext.OpenPopup(this, _textBox);
        }

        /// <summary>
        /// The operators of the field's type, for the popup's menu.
        /// </summary>
        public void AddConditionMenus([NotNull] ContextMenu contextMenu)
        {
            contextMenu.Items.Clear();
            FilterUtility.OperatorActionByDataType(_dataType, op =>
            {
                var item = CreateConditionMenu(_field, op);
                item.IsChecked = op == _operator;
                item.Click += (sender, e) =>
                {
                    // The operator change and the stored default share one batch, so a click
                    // raises a single ConditionChanged.
                    using (_sharedContext.BeginConditionChanging())
                    {
                        UpdateCondition(op, true);
                        _sharedContext.SetDefaultOperator(_field, op);
                    }
                };
                contextMenu.Items.Add(item);
            });
        }

        /// <summary>
        /// Changes the operator; a range shows the second editor.
        /// </summary>
        public void UpdateCondition(FilterOperator op, bool notify)
        {
            _operator = op;
            var info = ConditionInfo.Get(op, _dataType);
            _fieldTextBlock.Text = _field.Name;
            _operatorTextBlock.Text = info?.Mark ?? op.ToString();
            _operatorTextBlock.ToolTip = info?.Description;
            // The second editor is only hidden for other operators. Its text is kept and still
            // copied into TextSub by GetContent.
            var rangeVisibility = op == FilterOperator.Range ? Visibility.Visible : Visibility.Collapsed;
            _rangeTextBlock.Visibility = rangeVisibility;
            _subTextBox.Visibility = rangeVisibility;

            // ConditionUpdated fires even when notify is false; only the shared change
            // notification depends on it.
            ConditionUpdated?.Invoke(this, EventArgs.Empty);
            if (notify)
                _sharedContext.NotifyConditionChanged(this);
        }

        public void UpdateUi(long lastAge)
        {
            // The field may have been renamed.
            _fieldTextBlock.Text = _field.Name;
        }

        public void SetTextBox(string text)
        {
            // Dropping the combo list matters because CreateFilterCondition uses a non-empty
            // ComboStrings ahead of Text.
            _comboStrings = null;
            _textBox.Text = text;
        }

        /// <summary>
        /// Makes the condition match empty texts.
        /// </summary>
        public void SetEmptyTextComboItem()
        {
            // A one-item list holding an empty string makes CreateMultiText run even though Text
            // is empty. AcceptingNull stays set until SetContent replaces it.
            _comboStrings = new[] { "" };
            _acceptingNull = true;
            _textBox.Text = "";
            NotifyChanged();
        }

        public bool FocusElement()
        {
            // A disabled editor (link fields) is never asked to take focus.
            return _textBox.IsEnabled && _textBox.Focus();
        }

        [CanBeNull]
        public IInputElement SetKeyboardFocus()
        {
            return FocusElement() ? _textBox : null;
        }

        public void ClearEditingContents()
        {
            _comboStrings = null;
            _textBox.Clear();
            _subTextBox.Clear();
        }

        public void Delete()
        {
            // Deleted is raised before the change is reported. Outside a batch, the report only
            // records this pane as the sender.
            Deleted?.Invoke(this, EventArgs.Empty);
            _sharedContext.NotifyConditionChanged(this);
        }

        [CanBeNull]
        public FilterCondition CreateFilterCondition()
        {
            return GetContent().CreateFilterCondition(_field, _param);
        }

        [NotNull]
        public ConditionContent GetContent()
        {
            // A new content object is built on every call from the current editor state.
            var content = ConditionContent.Create(_field.GetTable().Id, _field.Id, _operator);
            content.AcceptingNull = _acceptingNull;
            content.ComboStrings = _comboStrings;
            content.Records = _records;
            // Dates are stored only as ticks and other types only as text, so the unused pair
            // keeps its defaults.
            if (_dataType == DataType.DateTime)
            {
                // Unparsable or empty text gives -1, which CreateFilterCondition treats as no
                // date.
                content.DateTimeTicks = GetTicks(_textBox.Text);
                content.DateTimeTicksSub = GetTicks(_subTextBox.Text);
            }
            else
            {
                content.Text = _textBox.Text;
                content.TextSub = _subTextBox.Text;
            }
            return content;
        }

        public void SetContent([NotNull] ConditionContent content, [NotNull] FilterContentParam param)
        {
            // Setting the texts fires TextChanged. While suppressed, those notifications are
            // dropped, so loading content reports no change.
            using (_sharedContext.SuppressConditionChanged())
            {
                _acceptingNull = content.AcceptingNull;
                _comboStrings = content.ComboStrings;
                _records = content.Records;
                UpdateCondition(content.Operator, false);
                if (_dataType == DataType.DateTime)
                {
                    // Ticks pass through the param, so a relative filter shows the date moved to
                    // today's offset.
                    _textBox.Text = GetText(content.GetDateTimeTicks(param));
                    _subTextBox.Text = GetText(content.GetDateTimeTicksSub(param));
                }
                else
                {
                    _textBox.Text = content.Text;
                    _subTextBox.Text = content.TextSub;
                }
            }
        }

        /// <summary>
        /// Ticks of the typed date, or -1 when none (the stored form of a blank date).
        /// </summary>
        private static long GetTicks(string text)
        {
            return DataUtility.Convert(text, out DateTime dateTime) ? dateTime.Ticks : -1L;
        }

        private string GetText(long ticks)
        {
            // Blank (-1) and unset (0) ticks both show as an empty box.
            if (ticks <= 0)
                return "";
            var dateTime = new DateTime(ticks);
            // Date fields show only the date. Every other format shows time to the second,
            // matching the widest parse.
            return _field.DataFormat == DataFormat.Date ? dateTime.ToString("yyyy/MM/dd") : dateTime.ToString("yyyy/MM/dd HH:mm:ss");
        }

        private void NotifyChanged()
        {
            using (_sharedContext.BeginConditionChanging())
            {
                _sharedContext.NotifyConditionChanged(this);
            }
        }
    }
}
