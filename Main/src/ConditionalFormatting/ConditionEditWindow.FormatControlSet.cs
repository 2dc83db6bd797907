/*
 * Binds a group of WPF controls to a CellFormat value: a preview text block, font, bold and italic
 * check boxes, and foreground and background check boxes with colour pickers. SetFormat pushes a
 * format into the controls, and GetFormat reads one back, leaving each part null when its check
 * box is off. StartEvents wires the controls so that every change redraws the preview, and picking
 * a colour or a font style ticks the check box it belongs to. Each picker's palette is replaced
 * with a fixed colour list once the picker has loaded.
 */
using DataStructure;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Menus;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Helpers;
using Infragistics.Collections;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.ConditionalFormatting;
using UiSupporting.ConditionFormula;
using UiSupporting.UiUtilities;
using System.Windows;
using System.Windows.Controls;
using UiSupporting.Mvvm;
using System.Windows.Media;

namespace Main.ConditionalFormatting {
	internal class FormatControlSet {
		/// <summary>
		/// Ten fixed swatches that SetPalette writes, in this order, into the first slots of each
		/// colour picker's palette.
		/// </summary>
		private static readonly System.Windows.Media.Color[] PaletteColors = new[] {
			Color.FromRgb(0, 0, 0),
			Color.FromRgb(255, 255, 255),
			Color.FromRgb(135, 206, 255),
			Color.FromRgb(206, 255, 135),
			Colors.Yellow,
			Colors.Lime,
			Colors.Cyan,
			Colors.Blue,
			Colors.Magenta,
			Colors.Red,
		};

		private TextBlock FormatTexBlock { get; }
		private CheckBox FormatFontCheckBox { get; }
		private CheckBox FormatFontBoldCheckBox { get; }
		private CheckBox FormatFontItalicCheckBox { get; }
		private CheckBox FormatForegroundCheckBox { get; }
		private XamColorPicker FormatForegroundColorPicker { get; }
		private CheckBox FormatBackgroundCheckBox { get; }
		private XamColorPicker FormatBackgroundColorPicker { get; }

		public FormatControlSet(
			TextBlock formatTexBlock,
			CheckBox formatFontCheckBox, CheckBox formatFontBoldCheckBox, CheckBox formatFontItalicCheckBox,
			CheckBox formatForegroundCheckBox, XamColorPicker formatForegroundColorPicker,
			CheckBox formatBackgroundCheckBox, XamColorPicker formatBackgroundColorPicker) {
			FormatTexBlock = formatTexBlock;
			FormatFontCheckBox = formatFontCheckBox;
			FormatFontBoldCheckBox = formatFontBoldCheckBox;
			FormatFontItalicCheckBox = formatFontItalicCheckBox;
			FormatForegroundCheckBox = formatForegroundCheckBox;
			FormatForegroundColorPicker = formatForegroundColorPicker;
			FormatBackgroundCheckBox = formatBackgroundCheckBox;
			FormatBackgroundColorPicker = formatBackgroundColorPicker;

			// These handlers stay attached, so the palette is rewritten each time a picker raises
			// Loaded again.
			FormatForegroundColorPicker.Loaded += (_, _) => { SetPalette(FormatForegroundColorPicker); };
			FormatBackgroundColorPicker.Loaded += (_, _) => { SetPalette(FormatBackgroundColorPicker); };
		}
		/// <summary>
		/// Overwrites the picker's current palette slot by slot: slot i gets PaletteColors[i], and
		/// any slot past the tenth becomes black, so a palette of 12 patches ends with two black
		/// ones. A palette shorter than ten takes only its first Count colours. Recent colours are
		/// hidden afterwards.
		/// </summary>
		private static void SetPalette(XamColorPicker colorPicker) {
			ColorPatchCollection paletteColors = colorPicker.CurrentPalette.Colors;
			Color[] colors = PaletteColors;
			for (int i = 0; i < paletteColors.Count; i++) {
				if (i < colors.Length) {
					paletteColors[i] = new ColorPatch(colors[i]);
				} else {
					paletteColors[i] = new ColorPatch(Color.FromRgb(0, 0, 0));
				}
			}
			colorPicker.ShowRecentColorsPalette = false;
		}
		/// <summary>
		/// Call this only after the first SetFormat: otherwise the SelectedColor assignments there
		/// would raise SelectedColorChanged and tick the colour boxes of a format that has no
		/// colour. Ticking bold or italic also ticks the font box, but clearing them leaves the
		/// font box as it is.
		/// </summary>
		public void StartEvents() {
			FormatFontCheckBox.Checked += (_, _) => { UpdateFormat(); };
			FormatFontCheckBox.Unchecked += (_, _) => { UpdateFormat(); };
			FormatFontBoldCheckBox.Checked += (_, _) => { CheckCheckBox(FormatFontCheckBox); };
			FormatFontBoldCheckBox.Unchecked += (_, _) => { UpdateFormat(); };
			FormatFontItalicCheckBox.Checked += (_, _) => { CheckCheckBox(FormatFontCheckBox); };
			FormatFontItalicCheckBox.Unchecked += (_, _) => { UpdateFormat(); };
			FormatForegroundCheckBox.Checked += (_, _) => { UpdateFormat(); };
			FormatForegroundCheckBox.Unchecked += (_, _) => { UpdateFormat(); };
			FormatForegroundColorPicker.SelectedColorChanged += (_, _) => { CheckCheckBox(FormatForegroundCheckBox); };
			FormatBackgroundCheckBox.Checked += (_, _) => { UpdateFormat(); };
			FormatBackgroundCheckBox.Unchecked += (_, _) => { UpdateFormat(); };
			FormatBackgroundColorPicker.SelectedColorChanged += (_, _) => { CheckCheckBox(FormatBackgroundCheckBox); };
		}

		/// <summary>
		/// Rebuilds the format from the current control states and redraws the preview from it.
		/// </summary>
		private void UpdateFormat() {
			CellFormat	format	= GetFormat();
			UpdateSetFormatAppearance(format);
		}
		private void UpdateSetFormatAppearance(CellFormat? format) {
			FormatTexBlock.Text			= CellFormat.GetDisplayText(format);
			SetFormatAppearance(FormatTexBlock, format);
		}
		/// <summary>
		/// A null format, or one without a font, gives normal weight and style, and missing brushes
		/// fall back to CellFormat's default brushes.
		/// </summary>
		private static void SetFormatAppearance(TextBlock textBlock, CellFormat? format) {
			textBlock.FontWeight		= (format?.Font?.IsBold == true) ? FontWeights.Bold : FontWeights.Normal;
			textBlock.FontStyle			= (format?.Font?.IsItalic == true) ? FontStyles.Italic : FontStyles.Normal;
			textBlock.Foreground		= format?.GetForegroundBrush()	?? CellFormat.DefaultForegroundBrush;
			textBlock.Background		= format?.GetBackgroundBrush()	?? CellFormat.DefaultBackgroundBrush;
		}
		/// <summary>
		/// An unset colour still puts the default colour into its picker, so ticking that colour
		/// box later starts from the default rather than from the previous colour.
		/// </summary>
		public void SetFormat(CellFormat? format) {
			UpdateSetFormatAppearance(format);

			FormatFontCheckBox.IsChecked			= format?.Font != null;
			FormatFontBoldCheckBox.IsChecked		= format?.Font?.IsBold == true;
			FormatFontItalicCheckBox.IsChecked		= format?.Font?.IsItalic == true;
			FormatForegroundCheckBox.IsChecked		= format?.Foreground != null;
			FormatForegroundColorPicker.SelectedColor = format?.Foreground	?? CellFormat.DefaultForeground;
			FormatBackgroundCheckBox.IsChecked		= format?.Background != null;
			FormatBackgroundColorPicker.SelectedColor = format?.Background	?? CellFormat.DefaultBackground;
		}
		/// <summary>
		/// Always returns a new CellFormat, even when every box is off; in that case Font,
		/// Foreground and Background are all null, and the window rejects the result through
		/// HasFormat. Bold and italic are read only when the font box is ticked.
		/// </summary>
		public CellFormat? GetFormat() {
			CellFormat	format	=
				new CellFormat {
					Font =
						(FormatFontCheckBox.IsChecked != true) ? null : new FontFormat {
							IsBold		= FormatFontBoldCheckBox.IsChecked == true,
							IsItalic	= FormatFontItalicCheckBox.IsChecked == true
						},
					Foreground =
						(FormatForegroundCheckBox.IsChecked != true) ? null :
						FormatForegroundColorPicker.SelectedColor,
					Background =
						(FormatBackgroundCheckBox.IsChecked != true) ? null :
						FormatBackgroundColorPicker.SelectedColor
				};
			return format;
		}
		/// <summary>
		/// Setting IsChecked raises Checked only when the box was off, and that handler already
		/// runs UpdateFormat. The explicit call covers a box that was already ticked, for example
		/// when a second colour is picked.
		/// </summary>
		private void CheckCheckBox(CheckBox checkBox) {
			checkBox.IsChecked = true;
			UpdateFormat();
		}
	}
}
