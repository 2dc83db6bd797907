/*
 * Edits a PageFactor in a dialog. The constructor copies the given factor into a FactorData that
 * becomes the data context. The OK handler validates it and closes with DialogResult true, and the
 * caller then reads the edited value back through GetFactor. The user chooses either a percentage
 * scale or fit-to-one-page-width, and the choice is held as two boolean flags.
 */
using System;
using System.Windows;
using UiSupporting;
using UtilitiesLib.Basic;


namespace Main.Print {
    /// <summary>
    /// Interaction logic for PageFactorWindow.xaml
    /// </summary>
    public partial class PageFactorWindow : Window {
        private readonly FactorData _data;

        #region コンストラクタ

        public PageFactorWindow(UiGlobal uiGlobal, PageFactor factor) {
            InitializeComponent();
            DataContext = _data = new FactorData(factor);
            // Typing in the percentage box selects the percentage option, so editing the number
            // also switches the mode.
            PercentNumericInput.TextChanged += (a, b) => FactorRadioButton.IsChecked = true;
            OkButton.Click += (a, b) => {
                // An empty box is rejected with a message before IsValid runs, whereas an IsValid
                // failure keeps the dialog open without any message.
                if (string.IsNullOrEmpty(PercentNumericInput.Text)) {
                    uiGlobal.ShowMessage("拡大率を入力して下さい。", "拡大率設定", MessageBoxButton.OK);
                    return;
                }
                if (!_data.IsValid()) {
                    return;
                }
                DialogResult = true;
                Close();
            };
        }

        #endregion



        #region パブリックメソッド

        /// <summary>
        /// Meant to be read after the dialog closes with DialogResult true; it builds a new
        /// PageFactor from the bound values current at the time of the call.
        /// </summary>
        public PageFactor GetFactor() {
            return _data.GetFactor();
        }

        #endregion



        #region クラス-FactorData

        /// <summary>
        /// 倍率データ
        /// </summary>
        private class FactorData {
            private const double FactorPercentDefault = 100d;
            private const double FactorPercentMax = 100d;

            #region コンストラクタ

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="factor">ページ倍率</param>
            public FactorData(PageFactor factor) {
                // The percentage starts at 100 so the box has a value even in fit-to-width mode. A
                // Factor of 1.5 is shown as 150 because it is multiplied by 100. Any factor type
                // other than these two throws ArgumentOutOfRangeException.
                FactorPercent = FactorPercentDefault;
                switch (factor.FactorType) {
                    case PageFactor.Type.Factor:
                        FactorPercent = factor.Factor * FactorPercentMax;
                        TypeFactor = true;
                        return;
                    case PageFactor.Type.WidthOnePage:
                        TypeWidthOnePage = true;
                        return;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            #endregion



            #region パブリックメソッド

            /// <summary>
            /// ページ倍率取得メソッド
            /// </summary>
            /// <returns></returns>
            public PageFactor GetFactor() {
                // The percentage is turned back into a fraction, e.g. 150 becomes 1.5. The factor
                // flag is checked first, so it wins if both flags are set.
                if (TypeFactor) {
                    return new PageFactor(FactorPercent / FactorPercentMax);
                }
                if (TypeWidthOnePage) {
                    return new PageFactor(PageFactor.Type.WidthOnePage);
                }
                return new PageFactor(FactorPercentDefault);
            }

            /// <summary>
            /// データ妥当性チェックメソッド
            /// </summary>
            /// <returns>データが正しい時は真</returns>
            public bool IsValid() {
                // A factor needs a percentage strictly above zero, so 0 or a negative value fails.
                // With neither flag set the data is invalid.
                if (TypeFactor) {
                    if (FactorPercent > 0) {
                        return true;
                    }
                } else if (TypeWidthOnePage) {
                    return true;
                }

                return false;
            }

            #endregion



            #region パブリックプロパティ

            /// <summary>ページ倍率 単位%</summary>
            public double FactorPercent { get; set; }

            /// <summary>ページ倍率 真、倍率</summary>
            public bool TypeFactor { get; set; }

            /// <summary>ページ倍率 真、1ページに幅を合わせる 偽、倍率を使う</summary>
            public bool TypeWidthOnePage { get; set; }

            #endregion
        }

        #endregion
    }
}
