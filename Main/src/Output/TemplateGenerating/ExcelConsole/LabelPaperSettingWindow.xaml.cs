using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Aspose.Cells;
using Main.Output.TemplateGenerating.LabelTemplate;
using UiSupporting;

namespace Main.Output.TemplateGenerating.ExcelConsole
{
	/// <summary>
	/// ラベル用紙の設定。用紙サイズ、余白、ラベルの個数・サイズ・間隔を入力し、用紙の図で確かめる。
	/// </summary>
	public partial class LabelPaperSettingWindow : Window
	{
		private readonly UiGlobal _uiGlobal;
		private readonly LabelPaperInfo _paperInfo;
		private readonly LabelPaperDrawer _drawer;
		/// <summary>
		/// True while the code itself fills controls, so the change handlers don't redraw or
		/// overwrite values halfway through.
		/// </summary>
		private bool _isUpdating;

		/// <summary>OK で閉じたときの用紙情報</summary>
		public LabelPaperInfo PaperInfo { get; private set; }

		public LabelPaperSettingWindow(UiGlobal uiGlobal, LabelPaperInfo paperInfo)
		{
			this.InitializeComponent();

			_uiGlobal = uiGlobal;
			_paperInfo = paperInfo;
			_drawer = new LabelPaperDrawer(PaperCanvas);

			// Custom first, then every size the definitions know.
			PaperSizeComboBox.ItemsSource = Enum.GetValues(typeof(PaperSizeType)).Cast<PaperSizeType>()
				.Select(PaperDefinitions.Get).Where(definition => definition != null).Distinct().ToArray();

			// This runs before the handlers below are attached. SetControls ends with
			// PaperSizeChanged to set the enabled state and the fixed sizes.
			SetControls(paperInfo?.PaperSetting);

			PaperSizeComboBox.SelectionChanged += (a, b) => this.PaperSizeChanged();
			RotatedCheckBox.Click += (a, b) => this.PaperSizeChanged();
			foreach (var textBox in new[] { PaperWidthTextBox, PaperHeightTextBox, MarginLeftTextBox, MarginTopTextBox, ColumnsTextBox, RowsTextBox,
				         LabelWidthTextBox, LabelHeightTextBox, SpacingWidthTextBox, SpacingHeightTextBox })
			{
				textBox.TextChanged += (a, b) => this.UpdateFigure();
			}
			OkButton.Click += (a, b) => this.Done();
			CancelButton.Click += (a, b) => this.Close();
			PaperCanvas.SizeChanged += (a, b) => this.UpdateFigure();
		}

		private void SetControls(LabelPaperSetting setting)
		{
			_isUpdating = true;
			var paperSize = setting?.PaperSize ?? PaperSizeType.PaperA4;
			// A stored size that has no definition is shown as custom.
			PaperSizeComboBox.SelectedItem = PaperDefinitions.Get(paperSize) ?? PaperDefinitions.Get(PaperSizeType.PaperCustom);
			RotatedCheckBox.IsChecked = setting?.IsRotated ?? false;
			SetText(PaperWidthTextBox, setting?.Width);
			SetText(PaperHeightTextBox, setting?.Height);
			// Margins and spacing show 0 when there is no setting, while sizes and counts stay
			// empty.
			SetText(MarginLeftTextBox, setting?.MarginLeft ?? 0);
			SetText(MarginTopTextBox, setting?.MarginTop ?? 0);
			SetText(ColumnsTextBox, setting?.LabelMatrix.Columns);
			SetText(RowsTextBox, setting?.LabelMatrix.Rows);
			SetText(LabelWidthTextBox, setting?.LabelSize.Width);
			SetText(LabelHeightTextBox, setting?.LabelSize.Height);
			SetText(SpacingWidthTextBox, setting?.LabelSpacing.Width ?? 0);
			SetText(SpacingHeightTextBox, setting?.LabelSpacing.Height ?? 0);
			_isUpdating = false;
			this.PaperSizeChanged();
		}

		private static void SetText(TextBox textBox, double? value)
		{
			textBox.Text = value?.ToString(CultureInfo.CurrentCulture) ?? "";
		}

		private static double GetValue(TextBox textBox)
		{
			// Empty or unreadable text counts as 0, and Validate then reports it where it matters.
			return double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : 0;
		}

		/// <summary>
		/// A standard paper fixes the width and height (swapped when rotated); only a custom paper
		/// takes them from the text boxes.
		/// </summary>
		private void PaperSizeChanged()
		{
			if (_isUpdating) return;
			var definition = PaperSizeComboBox.SelectedItem as PaperDefinition;
			bool isCustom = definition == null || definition.PaperSize == PaperSizeType.PaperCustom;
			PaperWidthTextBox.IsEnabled = isCustom;
			PaperHeightTextBox.IsEnabled = isCustom;
			RotatedCheckBox.IsEnabled = !isCustom;
			if (!isCustom)
			{
				bool isRotated = RotatedCheckBox.IsChecked == true;
				_isUpdating = true;
				SetText(PaperWidthTextBox, isRotated ? definition.Height : definition.Width);
				SetText(PaperHeightTextBox, isRotated ? definition.Width : definition.Height);
				_isUpdating = false;
			}
			this.UpdateFigure();
		}

		private LabelPaperSetting GetSetting()
		{
			var definition = PaperSizeComboBox.SelectedItem as PaperDefinition;
			var paperSize = definition?.PaperSize ?? PaperSizeType.PaperCustom;
			return new LabelPaperSetting
			{
				PaperSize = paperSize,
				IsRotated = paperSize != PaperSizeType.PaperCustom && RotatedCheckBox.IsChecked == true,
				Width = GetValue(PaperWidthTextBox),
				Height = GetValue(PaperHeightTextBox),
				MarginLeft = GetValue(MarginLeftTextBox),
				MarginTop = GetValue(MarginTopTextBox),
				LabelMatrix = new ElementMatrix { Columns = (int)GetValue(ColumnsTextBox), Rows = (int)GetValue(RowsTextBox) },
				LabelSize = new Size(Math.Max(0, GetValue(LabelWidthTextBox)), Math.Max(0, GetValue(LabelHeightTextBox))),
				LabelSpacing = new Size(Math.Max(0, GetValue(SpacingWidthTextBox)), Math.Max(0, GetValue(SpacingHeightTextBox))),
			};
		}

		private void UpdateFigure()
		{
			if (_isUpdating) return;
			var setting = GetSetting();
			try
			{
				setting.Validate();
				ErrorTextBlock.Text = "";
			}
			catch (InvalidOperationException ex)
			{
				ErrorTextBlock.Text = ex.Message;
			}
			// The figure is drawn even when the setting is invalid, and the message shows beside
			// it.
			_drawer.Draw(setting);
		}

		private void Done()
		{
			var setting = GetSetting();
			try
			{
				setting.Validate();
			}
			catch (InvalidOperationException ex)
			{
				_uiGlobal.ShowMessage(ex.Message, Title);
				return;
			}

			// An unchanged paper keeps its maker and product; a changed one is the user's own paper.
			PaperInfo = _paperInfo?.PaperSetting != null && _paperInfo.PaperSetting.ContentEquals(setting)
				? _paperInfo
				: new LabelPaperInfo { PaperSetting = setting };
			// Setting DialogResult closes the window. Cancel closes without it, which leaves
			// PaperInfo null.
			this.DialogResult = true;
		}
	}
}
