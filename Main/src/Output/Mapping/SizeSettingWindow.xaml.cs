/*
 * Dialog window that edits the four margin and padding values of a mapping group's RepetitionSize
 * and opens on the tab matching the group's repeat orientation. A null RepetitionSize loads as all
 * zeros. Clicking OK replaces RepetitionSize with a new object built from the inputs and closes
 * the window. Closing it any other way leaves RepetitionSize null.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using Infragistics.Controls.Editors;

namespace Main.Output.Mapping
{
    public partial class SizeSettingWindow
    {
        public RepetitionSize RepetitionSize { get; private set; }



        public SizeSettingWindow(MappingGroup mappingGroup)
        {
            InitializeComponent();

            SetupNumericInput(MarginBeginInput);
            SetupNumericInput(MarginEndInput);
            SetupNumericInput(PaddingBeginInput);
            SetupNumericInput(PaddingEndInput);

            // mappingGroup itself must be non-null; only its RepetitionSize may be null.
            SetRepetitionSize(mappingGroup.RepetitionSize);

            MainTabControl.SelectedIndex = GetIndex(mappingGroup.RepeatOrientation);

            OkButton.Click += OkButtonClick;
        }

        private static void SetupNumericInput(XamNumericInput input)
        {
            // Zero is allowed here, which matches the zero defaults used when loading and reading.
            input.Mask = "{number:0-999}";
            input.ValueType = typeof(int);
            input.SpinButtonDisplayMode = SpinButtonDisplayMode.Always;
        }

        /// <summary>
        /// The tab index follows the orientation: Vertical selects the first tab, Horizontal the
        /// second.
        /// </summary>
        private int GetIndex(RepeatOrientation repeatOrientation)
        {
            switch (repeatOrientation)
            {
                case RepeatOrientation.Vertical:
                    return 0;

                case RepeatOrientation.Horizontal:
                    return 1;

                default:
                    // Any other orientation value throws, so the constructor fails for it.
                    throw new ArgumentOutOfRangeException(nameof(repeatOrientation), repeatOrientation, null);
            }
        }

        private void SetRepetitionSize(RepetitionSize repetitionSize)
        {
            MarginBeginInput.Value = repetitionSize?.MarginBegin ?? 0;
            MarginEndInput.Value = repetitionSize?.MarginEnd ?? 0;
            PaddingBeginInput.Value = repetitionSize?.PaddingBegin ?? 0;
            PaddingEndInput.Value = repetitionSize?.PaddingEnd ?? 0;
        }



        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            this.RepetitionSize = new RepetitionSize()
            {
                MarginBegin = GetInt(MarginBeginInput),
                MarginEnd = GetInt(MarginEndInput),
                PaddingBegin = GetInt(PaddingBeginInput),
                PaddingEnd = GetInt(PaddingEndInput),
            };

            Close();
        }

        private static int GetInt(XamNumericInput input)
        {
            // Empty inputs read as 0, the same default used when loading.
            return input.Value as int? ?? 0;
        }
    }
}
