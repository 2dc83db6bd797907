/*
 * Shows a popup beside a grid cell's editor with a zoom button and a calculation toggle, whose
 * handlers the caller supplies on each show through Actions. Show records the target cell and the
 * actions, opens the popup through PopupHelper, and collapses any button whose action is null. The
 * click handlers forward to the stored actions, and the calculation handler passes the toggle's
 * checked state and the button itself. IsShown tells callers whether the popup is open for a given
 * cell, and Hide closes it and forgets the cell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Ribbon;

namespace UiSupporting.UserControls
{
    /// <summary>
    /// EditFunctionButtonPopup.xaml の相互作用ロジック
    /// </summary>
    public partial class EditFunctionButtonPopup : UserControl
    {
        /// <summary>
        /// Created once in the constructor from this control and MainPopup, and used for opening,
        /// closing, open checks and zoom.
        /// </summary>
        private readonly PopupHelper _helper;
        /// <summary>
        /// Compared by reference in IsShown and cleared by Hide.
        /// </summary>
        private Cell                _targetCell;

        /// <summary>
        /// Null until the first Show, which is why both click handlers use null-conditional calls.
        /// </summary>
        private Actions _actions;
        
        public class Actions
        {
            /// <summary>
            /// 計算式アクション
            /// </summary>
            public Action              ZipAction { get; set; }

            /// <summary>
            /// 計算アクション
            /// </summary>
            public Action<bool, ToggleButton>      CalculationAction { get; set; }
            
            /// <summary>
            /// 有効なアクションがあるか
            /// </summary>
            public bool HasAction => ZipAction != null || CalculationAction != null;
        }

        /// <summary>
        /// 計算モードか
        /// </summary>
        public bool IsCalculationMode
        {
            // An indeterminate (null) checked state reads as false.
            get => CalculationButton.IsChecked.GetValueOrDefault();
            set => CalculationButton.IsChecked = value;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EditFunctionButtonPopup()
        {
            InitializeComponent();

            _helper = new PopupHelper(this, MainPopup);
            
            ZipButton.Click         += ZipButtonClick;
            CalculationButton.Click += CalculationButtonClick;
        }

        /// <summary>
        /// ズームボタン押下イベント
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        /// <param name="e">イベント引数</param>
        private void ZipButtonClick(object sender, RoutedEventArgs e)
        {
            _actions?.ZipAction?.Invoke();
        }

        /// <summary>
        /// 計算ボタン押下イベント
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        /// <param name="e">イベント引数</param>
        private void CalculationButtonClick(object sender, RoutedEventArgs e)
        {
            // WPF toggles a ToggleButton before raising Click, so the state passed here is the new
            // one.
            _actions?.CalculationAction?.Invoke(IsCalculationMode, CalculationButton);
        }

        /// <summary>
        /// 指定セルで表示されているか
        /// </summary>
        /// <param name="cell">セル</param>
        /// <returns>指定セルで表示されているならtrue</returns>
        public bool IsShown(Cell cell)
        {
            return _helper.IsOpen() && cell == _targetCell;
        }

        /// <summary>
        /// ポップアップを表示する
        /// </summary>
        /// <param name="cell">ポップアップ表示セル</param>
        /// <param name="uiElement">EditorOwnerで指定されているエディタ</param>
        /// <param name="actions">イベント処理</param>
        public void Show(Cell cell, ValueEditor uiElement, Actions actions)
        {
            _targetCell   = cell;
            
            _helper.Show(uiElement);

            _actions = actions;

            // The actions argument must be non-null here. For example, an Actions with only
            // CalculationAction set hides ZipButton and shows CalculationBorder.
            ZipButton.Visibility         = actions.ZipAction         == null ? Visibility.Collapsed : Visibility.Visible;
            CalculationBorder.Visibility = actions.CalculationAction == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// ポップアップをとじる
        /// </summary>
        public void Hide()
        {
            _helper.Hide();
            // Clearing the cell keeps a later IsShown call from matching a stale cell.
            _targetCell   = null;
        }
        
        /// <summary>
        /// ズーム率
        /// </summary>
        /// <param name="zoom">ズーム値</param>
        public void SetZoom(int zoom)
        {
            _helper.SetZoom(zoom);
        }
    }
}
