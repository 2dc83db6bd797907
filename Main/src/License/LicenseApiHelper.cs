using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DataStructure.Net;
using Main.Data;
using Main.Data.Sub;
using Main.Net;
using UiSupporting;
using WebApiCommon;
using WebApiCommon.License;
using WebApiCommon.License.Admin;

namespace Main.License
{
    /// <summary>
    /// Client of the licence API ("{LicenseApiUrl}{command}") for this PC: one request at a time, and every
    /// terminal answer is kept in pc_property.json (licence code, names, options).
    /// </summary>
    public class LicenseApiHelper
    {
        private readonly UiGlobal _uiGlobal;
        private bool _isRunning;

        public event EventHandler RunningChanged;

        public string OwnerName { get; private set; }
        public string TerminalName { get; private set; }
        public OptionResult[] ValidOptionResults { get; private set; }

        public LicenseApiHelper(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
            SetPcProperty(AppData.GetPcProperty());
        }

        public bool IsRunning(bool showMessage = false)
        {
            if (_isRunning && showMessage)
            {
                _uiGlobal.ShowMessage("通信中です。しばらくお待ち下さい。", MainInfo.AppName, MessageBoxButton.OK, null);
            }
            return _isRunning;
        }

        /// <summary>
        /// Sends a terminal command for this PC. Null after an error (already shown to the user).
        /// </summary>
        public async Task<TerminalResponse> ApiPostAsync(string command, TerminalRequest request)
        {
            using (BeginRunning())
            {
                var netHelper = new NetHelper();
                var terminal = await netHelper.GetSecureTerminalAsync();
                if (!terminal.IsSuccess)
                {
                    _uiGlobal.ShowMessage(terminal.ErrorMessage, MainInfo.AppName, MessageBoxButton.OK, null);
                    return null;
                }

                SetTerminal(request, terminal.SecureTerminal.GetTerminalId());
                var response = await netHelper.ApiPostAsync<TerminalResponse, TerminalRequest>(GetUri(command), request);
                if (!_uiGlobal.ProcessResponse(response, MainInfo.AppName))
                {
                    return null;
                }

                var pcProperty = CreatePcProperty(response);
                AppData.UpdatePcProperty(saved =>
                {
                    pcProperty.CopyTo(saved);
                    return true;
                });
                SetPcProperty(pcProperty);
                return response;
            }
        }

        /// <summary>
        /// Sends an administrator command for this PC. Null after an error (already shown to the user).
        /// </summary>
        public async Task<LicenseAdminResponse> ApiPostAsync(string command, LicenseAdminRequest request)
        {
            using (BeginRunning())
            {
                var netHelper = new NetHelper();
                var terminal = await netHelper.GetSecureTerminalAsync();
                if (!terminal.IsSuccess)
                {
                    _uiGlobal.ShowMessage(terminal.ErrorMessage, MainInfo.AppName, MessageBoxButton.OK, null);
                    return null;
                }

                request.Terminal = terminal.SecureTerminal.Terminal;
                var response = await netHelper.ApiPostAsync<LicenseAdminResponse, LicenseAdminRequest>(GetUri(command), request);
                return _uiGlobal.ProcessResponse(response, MainInfo.AppName) ? response : null;
            }
        }

        /// <summary>
        /// Asks the licence server what it holds for this terminal (at start). Null when it can't be reached or
        /// answers with an error.
        /// </summary>
        public static PcProperty ReceivePcProperty(TerminalId terminalId)
        {
            var request = new TerminalRequest();
            SetTerminal(request, terminalId);
            var response = new NetHelper().HttpPost<TerminalResponse, TerminalRequest>(GetUri(LicenseCommand.TerminalInfo), Prepare(request));
            if (response == null || response.HasError)
            {
                return null;
            }
            return CreatePcProperty(response);
        }

        /// <summary>
        /// The licence code is kept only for a licence the server gives this terminal.
        /// </summary>
        internal static PcProperty CreatePcProperty(TerminalResponse response)
        {
            var licenseId = response.LicenseId;
            var hasLicense = !licenseId.IsEmpty && !response.TerminalId.IsEmpty;
            return new PcProperty
            {
                LicenseCode = hasLicense ? new LData {Terminal = response.TerminalId, License = licenseId}.GetCode() : null,
                TerminalName = response.TerminalName,
                OwnerName = response.OwnerName,
                Options = hasLicense ? response.Options?.Where(option => option != null && option.License == licenseId).ToArray() : null,
            };
        }

        private void SetPcProperty(PcProperty pcProperty)
        {
            OwnerName = pcProperty.OwnerName;
            TerminalName = pcProperty.TerminalName;
            ValidOptionResults = pcProperty.Options?.Where(option => option.IsValidNow()).ToArray();
        }

        private static void SetTerminal(TerminalRequest request, TerminalId terminalId)
        {
            request.Requester = terminalId;
            request.Dps = AppData.GetDps();
            request.PcId = AppData.PcId?.Code;
        }

        private static TRequest Prepare<TRequest>(TRequest request) where TRequest : WebApiRequest
        {
            request.Ver = AppData.ProductVersion?.ToString();
            return request;
        }

        private static Uri GetUri(string command) => new Uri(AppData.AppSetting.GetLicenseApiUrl() + command);

        private IDisposable BeginRunning()
        {
            SetRunning(true);
            return new UtilitiesLib.Disposer(() => SetRunning(false));
        }

        private void SetRunning(bool isRunning)
        {
            _isRunning = isRunning;
            RunningChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
