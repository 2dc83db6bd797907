/*
 * Modal dialog for editing GlobalSettingData. The constructor fills the controls from the given
 * data and keeps that object as PrevSettingData. The custom URL area is enabled only while the
 * custom map type is selected. OK checks the custom URL, sets IsOk and closes. The caller then
 * reads GetSettingData, which builds a new object from the controls.
 */
using Infragistics.Controls.Editors;
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.Settings
{
    /// <summary>
    /// GlobalSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class GlobalSettingWindow : Window
    {
        private readonly UiGlobal _uiGlobal;

        public GlobalSettingData PrevSettingData { get; }

        public bool IsOk { get; private set; }

        public GlobalSettingWindow(UiGlobal uiGlobal, GlobalSettingData settingData)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            // Kept unchanged so that the manager can compare it with its current data and detect a
            // concurrent change.
            PrevSettingData = settingData;

            UsageHelpLink.SetAction(uiGlobal.GetJumpWebPageAction("https://www.brirarel.example/_setting/"));
            MapCustomUrlHelpLink.SetHelp($"{ GlobalSettingData.MapUrlTextKeyword } を含めた地図の URL を指定して下さい。{ GlobalSettingData.MapUrlTextKeyword } がセルの内容に置き換えられます。\n例) https://www.google.co.jp/maps?q={ GlobalSettingData.MapUrlTextKeyword }" );

            this.MapTypeComboEditor.ItemsSource = ItemCreator.CreateItemsFromEnum(typeof(MapType));
            // The controls are filled before SelectionChanged is subscribed, so the handler does
            // not fire here. That is why UpdateControls is called explicitly afterwards.
            SetSettingData(settingData);

            this.MapTypeComboEditor.SelectionChanged += (a, b) => UpdateControls();
            this.OkButton.Click += OkButtonClick;
            UpdateControls();
        }

        private void UpdateControls()
        {
            this.MapCustomUrlGrid.IsEnabled = object.Equals(this.MapTypeComboEditor.SelectedValue, MapType.Custom);
        }

        private void SetSettingData(GlobalSettingData settingData)
        {
            this.DefaultLongTextHiddenCheckBox.IsChecked = settingData.IsDefaultLongTextHidden;

            this.ImeAutoOnRadioButton.IsChecked = settingData.UseImeAutoMode;
            // Both radio buttons are set explicitly so that exactly one reflects the stored value.
            this.ImeAutoOffRadioButton.IsChecked = !settingData.UseImeAutoMode;

            this.MapTypeComboEditor.SelectedValue = settingData.MapType;
            this.MapCustomUrlTextBox.Text = settingData.MapUrl;
        }

        public GlobalSettingData GetSettingData()
        {
            // The IME mode is taken from the "on" radio only, and an unset check box counts as
            // false. The URL text is kept even when the map type is not custom.
            return new GlobalSettingData
            {
                IsDefaultLongTextHidden = this.DefaultLongTextHiddenCheckBox.IsChecked.GetValueOrDefault(),
                UseImeAutoMode = this.ImeAutoOnRadioButton.IsChecked.GetValueOrDefault(),
                MapType = (MapType)this.MapTypeComboEditor.SelectedValue,
                MapUrl = this.MapCustomUrlTextBox.Text
            };
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            // Validation applies only to the custom type. Closing the window any other way leaves
            // IsOk false.
            if (object.Equals(this.MapTypeComboEditor.SelectedValue, MapType.Custom))
            {
                var customUrl = this.MapCustomUrlTextBox.Text;
                if (string.IsNullOrEmpty(customUrl))
                {
                    _uiGlobal.ShowMessage("カスタムURLを指定して下さい。", Title);
                    return;
                }

                if (!customUrl.Contains(GlobalSettingData.MapUrlTextKeyword))
                {
                    _uiGlobal.ShowMessage($"カスタムURLに { GlobalSettingData.MapUrlTextKeyword } が含まれていません。", Title);
                    return;
                }
            }

            IsOk = true;
            Close();
        }
    }
}
