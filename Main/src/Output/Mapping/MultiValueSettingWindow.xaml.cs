/*
 * Dialog window that edits a MappingMultiValueInfo. The constructor loads the given info into
 * three numeric inputs and an orientation combo, using defaults when the info is null. The OK
 * handler builds a new info from the controls and closes the window. MultiValueInfo stays null
 * unless OK is clicked, so a caller can read it after the window closes to tell a confirmed edit
 * from one closed any other way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;
using Infragistics.Controls.Editors;
using UiSupporting.UiUtilities;

namespace Main.Output.Mapping
{
    public partial class MultiValueSettingWindow
    {
        private const RepeatOrientation DefaultRepeatOrientation = RepeatOrientation.Vertical;

        public MappingMultiValueInfo MultiValueInfo { get; private set; }



        public MultiValueSettingWindow(MappingMultiValueInfo multiValueInfo)
        {
            InitializeComponent();

            SetupNumericInput(StartPositionInput);
            SetupNumericInput(CountMaxInput);
            ControlUtility.SetupSelectComboEditor(RepeatOrientationComboEditor, null, null);
            RepeatOrientationComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(RepeatOrientation));
            SetupNumericInput(RepeatDistanceInput);

            // The start position is shown 1-based but stored 0-based: a StartIndex of 0 displays
            // as 1, and entering 3 later stores a StartIndex of 2.
            StartPositionInput.Value = (multiValueInfo?.StartIndex ?? 0) + 1;
            CountMaxInput.Value = multiValueInfo?.CountMax ?? 1;
            RepeatOrientationComboEditor.SelectedValue = multiValueInfo?.RepeatOrientation ?? DefaultRepeatOrientation;
            RepeatDistanceInput.Value = multiValueInfo?.RepeatDistance ?? 1;

            OkButton.Click += OkButtonClick;
        }

        private static void SetupNumericInput(XamNumericInput input)
        {
            // The mask limits every input in this window to 1–999, so a stored StartIndex can
            // range from 0 to 998.
            input.Mask = "{number:1-999}";
            input.ValueType = typeof(int);
            input.SpinButtonDisplayMode = SpinButtonDisplayMode.Always;
        }



        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Each click builds a fresh object rather than changing the one passed to the
            // constructor.
            MultiValueInfo = new MappingMultiValueInfo()
            {
                StartIndex = GetInt(StartPositionInput) - 1,
                RepeatOrientation = GetRepeatOrientation(RepeatOrientationComboEditor),
                CountMax = GetInt(CountMaxInput),
                RepeatDistance = GetInt(RepeatDistanceInput),
            };

            Close();
        }

        private static RepeatOrientation GetRepeatOrientation([NotNull] XamComboEditor comboEditor)
        {
            return comboEditor.SelectedValue as RepeatOrientation? ?? DefaultRepeatOrientation;
        }

        private static int GetInt([NotNull] XamNumericInput input)
        {
            // Falls back to 1 when the input holds no int, such as an empty editor.
            return input.Value as int? ?? 1;
        }
    }
}
