/*
 * Code-behind for a dialog where the user picks the label position extraction starts from and its
 * orientation, with a live LabelArgsDrawer diagram. The constructor takes the paper size and label
 * layout from the template's output sheet. It seeds the radio buttons and combo from the given
 * args, or from N and position 0, then hooks control changes and canvas resizing to redraw.
 * GetLabelArgs reads the controls back, and OK closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Output.Starting
{
	/// <summary>
	/// ラベル用の出力オプションウィンドウ。
	/// 必要な入力はラベルの抽出位置・向き。
	/// </summary>
	public partial class LabelOutputOptionWindow
	{
		private readonly UiGlobal _uiGlobal;
		private readonly LabelArgsDrawer _drawer;

		public LabelOutputOptionWindow(UiGlobal uiGlobal, OutputTemplateData.Template template,
			CellDataExtractor.LabelArgs labelArgs)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;

			var mappingData = template.MappingData;
			// The output worksheet's page setup supplies the paper size that sets the diagram's
			// aspect ratio.
			var sheet = template.Workbook!.Worksheets[mappingData.OutputSheetIndex];
			_drawer = new LabelArgsDrawer(FigureCanvas, sheet.PageSetup.PaperWidth,
				sheet.PageSetup.PaperHeight, mappingData.LabelSetting!);

			// 向きの初期値
			SetOrientation(labelArgs?.Orientation ?? CellDataExtractor.ExtractingOrientation.N);

			// 抽出開始位置のコンボの初期値
			ControlUtility.SetupSelectComboEditor(StartPositionComboEditor);
			// One item per label with zero-based values shown 1-based, for example 0 as "1番目"; a
			// missing label setting gives a single item.
			StartPositionComboEditor.ItemsSource =
				GetPositionComboItems(mappingData.LabelSetting?.Count ?? 1);
			StartPositionComboEditor.SelectedValue = labelArgs?.LabelStartPosition ?? 0;

			// 変化したら再描画
			OrientationNRadioButton.Checked += (_, _) => UpdateFigure();
			OrientationZRadioButton.Checked += (_, _) => UpdateFigure();
			StartPositionComboEditor.SelectionChanged += (_, _) => UpdateFigure();
			// The canvas has no size while the constructor runs, so the first visible drawing
			// comes from this resize event.
			FigureCanvas.SizeChanged += (_, _) => UpdateFigure();

			OkButton.Click += OkButtonClick;
		}

		/// <summary>
		/// ラベルの抽出位置を表す図を再描画する。
		/// </summary>
		private void UpdateFigure() => _drawer.Draw(GetLabelArgs());

		/// <summary>
		/// 開始位置のコンボの項目を取得する。
		/// </summary>
		private static IEnumerable<ComboEditorItem<int>> GetPositionComboItems(int count) =>
			Enumerable.Range(0, count)
				.Select(i => new ComboEditorItem<int>(i, $"{i + 1}番目"));

		/// <summary>
		/// 向きの指定を行う。
		/// </summary>
		private void SetOrientation(CellDataExtractor.ExtractingOrientation orientation)
		{
			switch (orientation) {
				case CellDataExtractor.ExtractingOrientation.N:
					OrientationZRadioButton.IsChecked = false;
					OrientationNRadioButton.IsChecked = true;
					break;
				case CellDataExtractor.ExtractingOrientation.Z:
					OrientationNRadioButton.IsChecked = false;
					OrientationZRadioButton.IsChecked = true;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(orientation), orientation, null);
			}
		}

		/// <summary>
		/// 入力された向きを返す。
		/// </summary>
		private CellDataExtractor.ExtractingOrientation GetOrientation()
		{
			// A null or false Z state both read as N.
			if (OrientationZRadioButton.IsChecked == true) {
				return CellDataExtractor.ExtractingOrientation.Z;
			}
			return CellDataExtractor.ExtractingOrientation.N;
		}

		/// <summary>
		/// ラベルの指定を取得する。
		/// </summary>
		public CellDataExtractor.LabelArgs GetLabelArgs()
		{
			return new CellDataExtractor.LabelArgs {
				LabelStartPosition = StartPositionComboEditor.SelectedValue as int? ?? 0,
				Orientation = GetOrientation()
			};
		}

		private void OkButtonClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}
	}
}
