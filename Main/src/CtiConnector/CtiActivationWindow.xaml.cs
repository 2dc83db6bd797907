/*
 * Dialog that sends an activation code to the activation web API and passes the returned info to
 * the activation manager. The OK handler checks for a code and verifies write access. It then
 * posts the code together with the saved activations and reports network or server errors. Only a
 * successful response sets DialogResult to true, and the window stays disabled while the request
 * runs.
 */
using System;
using System.Windows;
using Main.Net;
using UtilitiesLib;
using UiSupporting;
using Main.Data;
using WebApiCommon.CtiActivation;
using UtilitiesLib.Basic;

namespace Main.CtiConnector
{
    /// <summary>
    /// CtiActivationWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CtiActivationWindow : Window
    {
        private readonly UiGlobal _uiGlobal;
        private readonly CtiActivationManager _activationManager;

        public CtiActivationWindow(UiGlobal uiGlobal, CtiActivationManager activationManager)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            _activationManager = activationManager;

            OkButton.Click += OkButtonClick;
            CancelButton.Click += CancelButtonClick;
            Loaded += WindowLoaded;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooked after the first run, so the code box gets focus only on the initial load.
            Loaded -= WindowLoaded;
            CodeTextBox.Focus();
        }

        private async void OkButtonClick(object sender, RoutedEventArgs e)
        {
            string code = CodeTextBox.Text;

            if (String.IsNullOrEmpty(code))
            {
                _uiGlobal.ShowMessage("アクティベーションコードを入力して下さい。");
                return;
            }

            using (UiLock())
            {
                if (!_activationManager.AccessCheck())
                {
                    _uiGlobal.ShowMessage("アクセス権がありません。管理者アカウントで実行して下さい。");
                    return;
                }

                // Saved activations are sent as AllInfos; this is null when nothing has been
                // saved.
                var content = _activationManager.Load();
                NetHelper net = new NetHelper();
                var url = new Uri(AppData.AppSetting.GetCtiActivationApiUrl() + "Activate");
                var request = new CtiConnectorRequest
                {
                    Code = code,
                    AllInfos = content.Infos,
                };

                var res = await net.ApiPostAsync<CtiConnectorResponse, CtiConnectorRequest>(url, request);
                // A null result is treated as a communication failure, separately from a response
                // that carries an error.
                if (res == null)
                {
                    _uiGlobal.ShowMessage("通信エラーです。しばらくしてから操作をやり直して下さい。");
                    return;
                }

                if (res.HasError)
                {
                    _uiGlobal.ShowMessage(res.Error);
                    return;
                }

                var info = res.ActivationInfo;
                _activationManager.SetInfo(info);
                DialogResult = true;
                
                if (info.IsDevelopingMode)
                {    
                    _uiGlobal.ShowMessage($"開発モードで実行します。{info.DevelopingHours}時間実行できます。");
                }
            }

            // Reached only on success. The early returns inside the using block leave the dialog
            // open and re-enabled, so the user can retry.
            Close();
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Disables the whole window and returns a disposer that re-enables it, so the using block
        /// restores input on early return or exception.
        /// </summary>
        private IDisposable UiLock()
        {
            IsEnabled = false;
            return new Disposer(() => IsEnabled = true);
        }
    }
}
