/*
 * Shows placeholder text in an empty, unfocused TextBox or XamMaskedInput by swapping the
 * control's Background for a VisualBrush that draws the text. Setting PlaceHolderText records the
 * current background and hooks focus and text or value events. Each of those events funnels into
 * Update, which either restores the recorded background (focused or non-empty) or builds a fresh
 * placeholder brush. Placeholder brushes carry an attached flag so they are never recorded as the
 * background to restore.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Controls.Editors;

namespace UiSupporting.Behaviors
{
    public static class PlaceHolderBehavior
    {
        public static readonly DependencyProperty PlaceHolderTextProperty =
            DependencyProperty.RegisterAttached("PlaceHolderText", typeof(string), typeof(PlaceHolderBehavior),
                new PropertyMetadata(null, OnPlaceHolderChanged));

        /// <summary>
        /// Background to restore once the control has focus or text; captured only when
        /// PlaceHolderText is set or changed.
        /// </summary>
        private static readonly DependencyProperty PlaceHolderPreviousBackgroundProperty =
            DependencyProperty.RegisterAttached("PlaceHolderPreviousBackground", typeof(Brush),
                typeof(PlaceHolderBehavior));

        /// <summary>
        /// Set on the brushes built here, letting OnPlaceHolderChanged tell its own brush from a
        /// real background.
        /// </summary>
        private static readonly DependencyProperty IsPlaceHolderBrushProperty =
            DependencyProperty.RegisterAttached("IsPlaceHolderBrush", typeof(bool),
                typeof(PlaceHolderBehavior), new PropertyMetadata(false));

        private static void OnPlaceHolderChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // If a placeholder brush is already showing when the text changes again, the
            // background recorded earlier is kept instead of being overwritten by that brush.
            if (sender is Control prev) {
                var prevBackground = prev.Background;
                if (!true.Equals(prevBackground?.GetValue(IsPlaceHolderBrushProperty)))
                    prev.SetValue(PlaceHolderPreviousBackgroundProperty, prevBackground);
            }
            if (sender is TextBox textBox) {
                // Removing before adding keeps one subscription per event however many times the
                // placeholder text changes.
                textBox.GotKeyboardFocus -= GotKeyboardFocus;
                textBox.LostKeyboardFocus -= LostKeyboardFocus;
                textBox.TextChanged -= TextChanged;
                textBox.GotKeyboardFocus += GotKeyboardFocus;
                textBox.LostKeyboardFocus += LostKeyboardFocus;
                textBox.TextChanged += TextChanged;
                // Applies the placeholder immediately rather than waiting for the first event.
                Update(textBox);
            } else if (sender is XamMaskedInput input) {
                input.GotKeyboardFocus -= GotKeyboardFocus;
                input.LostKeyboardFocus -= LostKeyboardFocus;
                input.ValueChanged -= ValueChanged;
                input.GotKeyboardFocus += GotKeyboardFocus;
                input.LostKeyboardFocus += LostKeyboardFocus;
                input.ValueChanged += ValueChanged;
                Update(input);
            }
        }

        private static void GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Update(sender);
        }

        private static void LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Update(sender);
        }

        private static void TextChanged(object sender, TextChangedEventArgs e)
        {
            Update(sender);
        }

        private static void ValueChanged(object sender, EventArgs e)
        {
            Update(sender);
        }

        private static void Update(object sender)
        {
            if (sender is TextBox textBox) {
                UpdateTextBox(textBox);
            } else if (sender is XamMaskedInput input) {
                UpdateInput(input);
            }
        }

        private static void UpdateTextBox(TextBox textBox)
        {
            Brush prevBackground = textBox.GetValue(PlaceHolderPreviousBackgroundProperty) as Brush;
            // Focus anywhere inside the control or any text hides the placeholder; a null recorded
            // background sets Background to null.
            if (textBox.IsKeyboardFocusWithin || !string.IsNullOrEmpty(textBox.Text)) {
                textBox.Background = prevBackground;
                return;
            }
            string placeHolder = GetPlaceHolderText(textBox);
            textBox.Background = CreateVisualBrush(placeHolder, prevBackground);
        }

        private static void UpdateInput(XamMaskedInput input)
        {
            Brush prevBackground = input.GetValue(PlaceHolderPreviousBackgroundProperty) as Brush;
            if (input.IsKeyboardFocusWithin || !string.IsNullOrEmpty(input.Text)) {
                input.Background = prevBackground;
                return;
            }
            string placeHolder = GetPlaceHolderTextXam(input);
            input.Background = CreateVisualBrush(placeHolder, prevBackground);
        }

        /// <summary>
        /// With a background, the text block paints that background itself and its padding (5 left,
        /// 1000 top and bottom, 10000 right) extends it far past the text, so the colour fills the
        /// control around text sitting 5 units in from the left. Without one, the brush is
        /// transparent around the text and a 5-unit translation gives the same left offset.
        /// </summary>
        private static VisualBrush CreateVisualBrush(string placeHolder, Brush background)
        {
            var textBlock = new TextBlock {
                Text = placeHolder,
                Foreground = UiDefs.EmptyTextBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (background != null) {
                textBlock.Background = background;
                textBlock.Padding = new Thickness(5, 1000, 10000, 1000);
            }
            // Stretch None keeps the text at its natural size, aligned left and vertically centred
            // in the control.
            var brush = new VisualBrush(textBlock) {
                Stretch = Stretch.None,
                TileMode = TileMode.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Center
            };
            if (background == null) {
                brush.Transform = new TranslateTransform(5, 0);
            }
            brush.SetValue(IsPlaceHolderBrushProperty, true);
            return brush;
        }

        /// <summary>
        /// The Xam-suffixed setter and getter target XamMaskedInput; both pairs read and write the
        /// same attached property.
        /// </summary>
        public static void SetPlaceHolderText(this TextBox textBox, string placeHolder)
        {
            textBox.SetValue(PlaceHolderTextProperty, placeHolder);
        }
        public static void SetPlaceHolderTextXam(this XamMaskedInput input, string placeHolder)
        {
            input.SetValue(PlaceHolderTextProperty, placeHolder);
        }

        public static string GetPlaceHolderText(this TextBox textBox)
        {
            return textBox.GetValue(PlaceHolderTextProperty) as string;
        }

        public static string GetPlaceHolderTextXam(this XamMaskedInput input)
        {
            return input.GetValue(PlaceHolderTextProperty) as string;
        }
    }
}
