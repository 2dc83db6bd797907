/*
 * A modal dialog that edits one margin of a card layout node, either as four sides or as two
 * values (vertical and horizontal), or marks it as inherited from the ancestor. The constructor
 * decides which input group is visible, fills the inputs, and links each input's keyboard focus to
 * highlights in a FigureGridManager figure. Pressing OK stores the result in ResultMargin, where
 * null means inherit, and closes the dialog with DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using Infragistics.Controls.Editors;
using Main.Card.Item;
using UiSupporting.UiUtilities;

namespace Main.Card.ItemLayout.Properties
{
    /// <summary>
    /// MarginSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MarginSettingWindow
    {
        /// <summary>
        /// All six inputs are set up and enabled together, including those in the hidden group.
        /// </summary>
        private readonly XamNumericInput[] _allInputs;
        private readonly CardElementMargin _parentMargin;
        private readonly bool _is2Elements;
        private readonly FigureGridManager _figureGridManager;

        public CardElementMargin ResultMargin { get; private set; }

        public MarginSettingWindow(CardElementMargin margin, CardElementMargin parentMargin,
            bool isGroup, bool is2Elements, bool isEdge, NodeType nodeType)
        {
            InitializeComponent();

            _allInputs = new[] { LeftInput, TopInput, RightInput, BottomInput, HorizontalInput, VerticalInput };
            _parentMargin = parentMargin;
            _is2Elements = is2Elements;
            _figureGridManager = new FigureGridManager(FigureGrid, isGroup, nodeType);

            // c is true only for an item or group gap on a node of the matching type, the one case
            // where the note about several values is shown.
            var c = is2Elements == false && isEdge == false;

            SetupInput(_allInputs);

            var label1 = isGroup ? "グループ" : "項目";
            var label2 = isEdge ? "の端" : "間";
            HeadTextBlock.Text = label1 + label2 + "の余白を設定します。";

            // Without an ancestor margin there is nothing to inherit from, so the checkbox cannot
            // be changed.
            if (parentMargin == null)
            {
                InheritanceCheckBox.IsEnabled = false;
            }
            // Checked means the node has no own margin and inherits.
            InheritanceCheckBox.IsChecked = margin == null;

            if (is2Elements)
            {
                Element4Grid.Visibility = Visibility.Collapsed;
            }
            else
            {
                Element2Grid.Visibility = Visibility.Collapsed;
            }

            if (c)
            {
                DescriptionTextBlock.Text = label1 + "が複数ある場合、一番大きい値が実際の余白になります。";
            }
            else
            {
                DescriptionTextBlock.Visibility = Visibility.Collapsed;
            }

            // Shows the own margin, else the ancestor margin, else zeros; the inputs are editable
            // only when there is an own margin.
            UpdateControls(margin ?? parentMargin ?? new CardElementMargin());
            SetEnabled(margin != null);

            // Edge sides highlight the outer strips at index 0 or 6 across the whole figure. Gap
            // sides highlight the inner strips at index 2 or 4 across the cells only.
            if (isEdge)
            {
                Setup(LeftInput, () => Current(0, 0, 1, 7));
                Setup(TopInput, () => Current(0, 0, 7, 1));
                Setup(RightInput, () => Current(6, 0, 1, 7));
                Setup(BottomInput, () => Current(0, 6, 7, 1));
            }
            else
            {
                Setup(LeftInput, () => Current(2, 1, 1, 5));
                Setup(TopInput, () => Current(1, 2, 5, 1));
                Setup(RightInput, () => Current(4, 1, 1, 5));
                Setup(BottomInput, () => Current(1, 4, 5, 1));
            }

            // The vertical value highlights both inner column strips and the horizontal value both
            // inner row strips, which uses both highlight borders.
            Setup(VerticalInput, () =>
            {
                Current(2, 1, 1, 5);
                Current(4, 1, 1, 5);
            });

            Setup(HorizontalInput, () =>
            {
                Current(1, 2, 5, 1);
                Current(1, 4, 5, 1);
            });

            // The handlers are attached after the initial IsChecked assignment, so that assignment
            // runs neither of them.
            InheritanceCheckBox.Checked += InheritanceCheckBoxChecked;
            InheritanceCheckBox.Unchecked += InheritanceCheckBoxUnchecked;

            OkButton.Click += OkButtonClick;
        }

        /// <summary>
        /// Highlights on focus and clears on focus loss, so only the focused input's strips are
        /// marked.
        /// </summary>
        private void Setup(FrameworkElement element, Action action)
        {
            element.GotKeyboardFocus += (sender, e) => action();
            element.LostKeyboardFocus += (sender, e) => ClearCurrent();
        }

        private void Current(int col, int row, int colSpan = 1, int rowSpan = 1)
        {
            _figureGridManager.Current(col, row, colSpan, rowSpan);
        }

        private void ClearCurrent()
        {
            _figureGridManager.ClearCurrent();
        }

        private static void SetupInput(XamNumericInput[] inputs)
        {
            foreach (var c in inputs)
            {
                ControlUtility.SetupNumericInput(c, "{number:0-999}");
            }
        }

        /// <summary>
        /// Checking shows the ancestor values again and locks the inputs, which overwrites any
        /// values typed before.
        /// </summary>
        private void InheritanceCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            UpdateControls(_parentMargin);
            SetEnabled(false);
        }

        /// <summary>
        /// Unchecking keeps the displayed values as a starting point for editing.
        /// </summary>
        private void InheritanceCheckBoxUnchecked(object sender, RoutedEventArgs e)
        {
            SetEnabled(true);
        }

        /// <summary>
        /// In two-part mode only Left and Top are read: vertical comes from Left and horizontal
        /// from Top.
        /// </summary>
        private void UpdateControls(CardElementMargin margin)
        {
            if (_is2Elements)
            {
                VerticalInput.Value = margin.Left;
                HorizontalInput.Value = margin.Top;
            }
            else
            {
                LeftInput.Value = margin.Left;
                TopInput.Value = margin.Top;
                RightInput.Value = margin.Right;
                BottomInput.Value = margin.Bottom;
            }

        }

        private void SetEnabled(bool b)
        {
            foreach (var i in _allInputs)
            {
                i.IsEnabled = b;
            }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            ResultMargin = GetMargin();

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A checked box gives null. In two-part mode, vertical 8 and horizontal 4 give Left 8, Top
        /// 4, Right 8, Bottom 4.
        /// </summary>
        private CardElementMargin GetMargin()
        {
            if (InheritanceCheckBox.IsChecked.GetValueOrDefault())
            {
                return null;
            }

            var margin = new CardElementMargin();
            if (_is2Elements)
            {
                margin.Left = margin.Right = GetInt(VerticalInput);
                margin.Top = margin.Bottom = GetInt(HorizontalInput);
            }
            else
            {
                margin.Left = GetInt(LeftInput);
                margin.Top = GetInt(TopInput);
                margin.Right = GetInt(RightInput);
                margin.Bottom = GetInt(BottomInput);
            }
            return margin;
        }

        /// <summary>
        /// A value that is not an int, such as null, counts as 0, and negative values are raised to
        /// 0.
        /// </summary>
        private static int GetInt(XamNumericInput input)
        {
            var v = input.Value;
            if (v is int)
            {
                var value = (int)v;
                return Math.Max(value, 0);
            }
            return 0;
        }
    }
}
