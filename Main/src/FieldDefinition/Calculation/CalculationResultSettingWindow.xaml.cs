/*
 * Backs a dialog that chooses how a calculated result is formatted. The choice is either
 * automatic, following the calculation's own format, or manual, using a direct format and, for
 * CustomNumber, a custom number format. For short text it also picks a function button. The
 * constructor fills both combos from the data type and the existing settings, and it wires the
 * handlers only after that. After OK, callers read GetCellValueFormatDirect and GetFunctionButton.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using DataStructure;
using Main.FieldDefinition.Number;
using UiSupporting.ComboEditor;
using DataFormat = DataStructure.DataFormat;

namespace Main.FieldDefinition.Calculation
{
    /// <summary>
    /// CalculationResultSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CalculationResultSettingWindow
    {
        /// <summary>
        /// This text is shown when the calculation format gives a null or empty description.
        /// </summary>
        public const string EmptyFormatDescription = "なし";

        /// <summary>
        /// Starts from the existing direct format and is replaced only when the custom format
        /// dialog is accepted. It is kept while other formats are selected but returned only for
        /// CustomNumber.
        /// </summary>
        private CustomNumberFormat _customNumberFormat;

        public CalculationResultSettingWindow(DataType actualDataType, ICellValueFormat cellValueFormatCalculation, ICellValueFormat cellValueFormatDirect, FunctionButtonType functionButton)
        {
            InitializeComponent();

            _customNumberFormat = cellValueFormatDirect?.CustomNumberFormat;

            // A non-null direct format means the field was set manually, so manual mode is
            // preselected.
            var isDirectSetting = cellValueFormatDirect != null;
            AutoRadioButton.IsChecked = !isDirectSetting;
            ManualRadioButton.IsChecked = isDirectSetting;

            var formatDescription = cellValueFormatCalculation?.GetFormatDescription(actualDataType);
            AutoDescriptionTextBlock.Text = !string.IsNullOrEmpty(formatDescription) ? formatDescription : EmptyFormatDescription;

            SetupCombo(FormatComboEditor);
            var formatItems = ComboEditorItem<DataFormat>.GetEnumItems(DataTypeDefines.GetSupportFormats(actualDataType));
            // The manual section is enabled only when some format other than None is
            // supported. Otherwise the format combo stays empty and the whole manual grid is
            // disabled.
            if(formatItems.Any(item => item.Value != DataFormat.None))
            {
                FormatComboEditor.ItemsSource = formatItems;
                // With no direct format, None is sought. If the sought format is not in the list,
                // the first item is used.
                var selectedFormat = cellValueFormatDirect?.DataFormat ?? DataFormat.None;
                var selectedFormatItem = formatItems.FirstOrDefault(item => item.Value == selectedFormat);
                FormatComboEditor.SelectedItem = selectedFormatItem ?? formatItems.First();
            }
            else
            {
                ManualGrid.IsEnabled = false;
            }

            SetupCombo(ButtonComboEditor);
            // The button combo is enabled only for ShortText. For other types it gets no items,
            // and GetFunctionButton then falls back to None.
            if(actualDataType == DataType.ShortText)
            {
                ButtonComboEditor.IsEnabled = true;
                var buttonItems = ComboEditorItem<FunctionButtonType>.GetEnumItems();
                var selectedButtonTypeItem = buttonItems.FirstOrDefault(item => item.Value == functionButton);
                ButtonComboEditor.ItemsSource = buttonItems;
                ButtonComboEditor.SelectedItem = selectedButtonTypeItem ?? buttonItems.First();
            }
            else
            {
                ButtonComboEditor.IsEnabled = false;
            }

            // Attaching this after the initial selection stops the setup itself from switching the
            // dialog to manual mode.
            FormatComboEditor.SelectionChanged += FormatComboEditorSelectionChanged;
            SettingButton.Click += SettingButtonClick;
            OkButton.Click += OkButtonClick;
            
            // This gives the setting button its starting state from the preselected format.
            UpdateSettingButton();
        }
        
        private void SetupCombo(Infragistics.Controls.Editors.XamComboEditor comboEditor)
        {
            // Binds to the Value and DisplayText members of ComboEditorItem.
            comboEditor.SelectedValuePath = "Value";
            comboEditor.DisplayMemberPath = "DisplayText";
        }
        
        private void FormatComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e)
        {
            // Any change of format is taken as a choice of manual setting.
            ManualRadioButton.IsChecked = true;
            UpdateSettingButton();
        }

        /// <summary>
        /// Only CustomNumber has further settings. Any DataFormat value not listed here throws.
        /// </summary>
        private void UpdateSettingButton()
        {
            // When the format list was left empty, SelectedValue is not a DataFormat and the
            // button stays disabled.
            if (FormatComboEditor.SelectedValue is DataFormat)
            {
                var selectedType = (DataFormat)FormatComboEditor.SelectedValue;
                switch (selectedType)
                {
                    case DataFormat.None:
                    case DataFormat.Date:
                    case DataFormat.DateTime:
                    case DataFormat.DateTimeSec:
                    case DataFormat.Tel:
                    case DataFormat.ZipCode:
                    case DataFormat.Hankaku:
                    case DataFormat.Zenkaku:
                        SettingButton.IsEnabled = false;
                        break;

                    case DataFormat.CustomNumber:
                        SettingButton.IsEnabled = true;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                SettingButton.IsEnabled = false;
            }
        }

        private void SettingButtonClick(object sender, RoutedEventArgs e)
        {
            if(!(FormatComboEditor.SelectedValue is DataFormat))
            {
                return ;
            }

            // Opening the settings also switches to manual mode, even when the chosen format has
            // nothing to set.
            ManualRadioButton.IsChecked = true;

            var selectedType = (DataFormat)FormatComboEditor.SelectedValue;
            switch(selectedType)
            {
                case DataFormat.None:
                case DataFormat.Date:
                case DataFormat.DateTime:
                case DataFormat.DateTimeSec:
                case DataFormat.Tel:
                case DataFormat.ZipCode:
                case DataFormat.Hankaku:
                case DataFormat.Zenkaku:
                    break;

                case DataFormat.CustomNumber:
                    OpenCustomNumberFormatSetting(); break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void OpenCustomNumberFormatSetting()
        {
            // The existing format is passed in, or a new one when none exists yet.
            var window = new CustomNumberFormatSettingWindow
            {
                Owner = this,
                CustomNumberFormat = _customNumberFormat ?? new CustomNumberFormat(),
            };
            // Cancelling keeps the previous custom format.
            if (!window.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            _customNumberFormat = window.CustomNumberFormat;
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult lets the caller's ShowDialog return true.
            DialogResult = true;
            Close();
        }

        public ICellValueFormat GetCellValueFormatDirect()
        {
            // Automatic mode returns null, meaning there is no direct format.
            if(ManualRadioButton.IsChecked != true)
            {
                return null;
            }
            var dataFormat = GetDataFormat();
            return new CellValueFormat
            {
                DataFormat = dataFormat,
                CustomNumberFormat = GetCustomNumberFormat(dataFormat),
            };
        }
        
        private DataFormat GetDataFormat()
        {
            if(FormatComboEditor.SelectedValue is DataFormat)
            {
                // Falls back to None when nothing is selected or the value is of another type.
                return (DataFormat)FormatComboEditor.SelectedValue;
            }
            return DataFormat.None;
        }

        /// <summary>
        /// The custom number format is returned only for CustomNumber, and it may still be null
        /// if it was never set.
        /// </summary>
        private CustomNumberFormat GetCustomNumberFormat(DataFormat dataFormat)
        {
            if(dataFormat != DataFormat.CustomNumber)
            {
                return null;
            }
            return _customNumberFormat;
        }

        public FunctionButtonType GetFunctionButton()
        {
            // Returns None when the combo is disabled and empty, or when nothing is selected.
            if(ButtonComboEditor.SelectedValue is FunctionButtonType)
            {
                return (FunctionButtonType)ButtonComboEditor.SelectedValue;
            }
            return FunctionButtonType.None;
        }
    }
}
