/*
 * Lets the user edit page margins in millimetres. The given pixel Thickness is converted once into
 * four millimetre properties bound to the dialog, and GetRealMargin converts them back to pixels
 * when read.
 */
using System.Windows;
using UtilitiesLib.Basic;

namespace Main.Print {
    /// <summary>
    /// PageMarginWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PageMarginWindow : Window {
        private readonly MarginData _data;

        public PageMarginWindow(Thickness realMargin) {
            InitializeComponent();
            DataContext = _data = new MarginData(realMargin);
            // OK closes with DialogResult true without checking the entered values.
            OkButton.Click += (a, b) => {
                DialogResult = true;
                Close();
            };
        }



        public Thickness GetRealMargin() {
            return _data.GetThickness();
        }



        #region クラス-MarginData

        private class MarginData {
            public double Top { get; set; }
            public double Left { get; set; }
            public double Right { get; set; }
            public double Bottom { get; set; }



            public MarginData(Thickness realMargin) {
                Top = realMargin.Top.PxToMillimeter();
                Left = realMargin.Left.PxToMillimeter();
                Right = realMargin.Right.PxToMillimeter();
                Bottom = realMargin.Bottom.PxToMillimeter();
            }


            public Thickness GetThickness() {
                // Thickness takes left, top, right, bottom in that order, which differs from the
                // order of the properties above.
                return new Thickness(Left.MillimeterToPx(), Top.MillimeterToPx(), Right.MillimeterToPx(), Bottom.MillimeterToPx());
            }

        }

        #endregion
    }
}
