/*
 * Draws a scaled preview of a label sheet on a WPF canvas: one rectangle for the paper and one per
 * label in the grid of columns and rows. Setup fits the paper into the canvas minus a 10-pixel
 * margin on each side, keeping its aspect ratio and centring it along the spare direction.
 * AddRectangle then uses the resulting factor and origin to turn setting coordinates into canvas
 * positions, so Draw must call Setup before adding any rectangle.
 */
using Aspose.Cells.GridDesktop;
using Aspose.Cells.GridDesktop.Data;
using Infragistics.Controls.Editors;
using Media = System.Windows.Media;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Application = System.Windows.Application;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    // 用紙を描く
    internal class LabelPaperDrawer
    {
        private readonly Canvas _canvas;
        private double _baseX;
        private double _baseY;
        /// <summary>
        /// Canvas pixels per setting unit, while _baseX and _baseY are the canvas position of the
        /// paper's top-left corner; all three are valid only after Setup returns true.
        /// </summary>
        private double _factor;

        private static readonly Thickness Margin = new Thickness(10);

        private static readonly Property PaperProperty = new Property
        {
            Stroke = Brushes.DimGray,
            StrokeThickness = 3,
            Fill = Brushes.White,
        };

        private static readonly Property LabelProperty = new Property
        {
            Stroke = Main.Output.Mapping.LabelSettingWindow.LabelBorderBrush,
            StrokeThickness = 1,
            Fill = Main.Output.Mapping.LabelSettingWindow.LabelBackBrush,
        };

        private class Property
        {
            public Brush Stroke { get; set; }
            public double StrokeThickness { get; set; }
            public Brush Fill { get; set; }
        }

        public LabelPaperDrawer(Canvas canvas)
        {
            _canvas = canvas;
        }

        public void Draw(LabelPaperSetting setting)
        {
            // Clearing first means a failed setup leaves an empty canvas rather than a stale
            // drawing.
            Clear();

            if (!Setup(setting))
            {
                return;
            }

            // 用紙を描く
            AddPaper(0, 0, setting.Width, setting.Height);

            int columns = setting.LabelMatrix.Columns;
            int rows = setting.LabelMatrix.Rows;
            double width = setting.LabelSize.Width;
            double height = setting.LabelSize.Height;
            // Pitch is label size plus spacing: a width of 50 with spacing 5 gives 55, so column 2
            // starts at MarginLeft + 110.
            double pitchX = width + setting.LabelSpacing.Width;
            double pitchY = height + setting.LabelSpacing.Height;

            // The paper is already drawn at this point, so an empty label layout still shows the
            // blank sheet.
            if (columns <= 0 || rows <= 0 || width <= 0 || height <= 0)
            {
                // ラベルのサイズがないときは何もしない
                return;
            }

            // ラベルを描く
            for (int rowIx = 0; rowIx < rows; rowIx++)
            {
                for (int columnIx = 0; columnIx < columns; columnIx++)
                {
                    AddLabel(setting.MarginLeft + pitchX * columnIx, setting.MarginTop + pitchY * rowIx, width, height);
                }
            }
        }

        // 用紙を追加
        private void AddPaper(double x, double y, double width, double height)
        {
            AddRectangle(x, y, width, height, PaperProperty);
        }

        // ラベルを追加
        private void AddLabel(double x, double y, double width, double height)
        {
            AddRectangle(x, y, width, height, LabelProperty);
        }

        // 長方形を追加
        private void AddRectangle(double x, double y, double width, double height, Property property)
        {
            var r = new Rectangle
            {
                Width = width * _factor,
                Height = height * _factor,
                Stroke = property.Stroke,
                StrokeThickness = property.StrokeThickness,
                Fill = property.Fill,
            };
            // Only position and size are scaled; stroke thickness stays in canvas pixels.
            r.SetValue(Canvas.LeftProperty, _baseX + x * _factor);
            r.SetValue(Canvas.TopProperty, _baseY + y * _factor);
            _canvas.Children.Add(r);
        }

        // 倍率と基点の計算
        private bool Setup(LabelPaperSetting setting)
        {
            double width = _canvas.ActualWidth - Margin.Left - Margin.Right;
            double height = _canvas.ActualHeight - Margin.Top - Margin.Bottom;

            // A canvas not yet laid out has zero ActualWidth or ActualHeight, so nothing is drawn.
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            if (setting.Width <= 0 || setting.Height <= 0)
            {
                return false;
            }

            double areaRatio = width / height;
            double paperRatio = setting.Width / setting.Height;

            // For example, a 420x320 canvas leaves 400x300 (ratio 1.33) and a 210x297 paper has
            // ratio 0.71, so height decides: the factor is 300/297 ≈ 1.01, the paper is about 212
            // wide, and _baseX ≈ 10 + (400 - 212)/2 = 104.
            if (areaRatio > paperRatio)
            {
                // 高さを基準に倍率を決める
                _factor = height / setting.Height;

                _baseX = Margin.Left + (width - setting.Width * _factor) / 2;
                _baseY = Margin.Top;
            }
            else
            {
                // 幅を基準に倍率を決める
                _factor = width / setting.Width;

                _baseX = Margin.Left;
                _baseY = Margin.Top + (height - setting.Height* _factor) / 2;
            }

            return true;
        }

        // 描画クリア
        private void Clear()
        {
            _canvas.Children.Clear();
        }
    }
}
