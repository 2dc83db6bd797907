/*
 * Holds the global settings, which are shared through the main container under one name. Open
 * shows a modal GlobalSettingWindow. When that window closes with OK, UpdateData sends the new
 * data along with the database ages read just beforehand. It retries on request and aborts if the
 * held data no longer matches what the window started from. Shared updates arriving from elsewhere
 * close any open window and replace the data. SetUiGlobal has to be called before Open, because
 * Open reads permissions through the UI global.
 */
using DataStructure;
using DataStructure.Permissions;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting;
using UiSupporting.UserControls;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

using Main.Data;
using Main.MainPanes.RecordList;

namespace Main.Settings
{
    public class GlobalSettingManager : IGlobalSetting, IImeOptionSetting
    {
        private const string ShareSettingName = "global.setting";

        private UiGlobal _uiGlobal;
        private readonly MainContainer _mainContainer;
        private GlobalSettingData _settingData;

        private GlobalSettingWindow _settingWindow;

        private IDatabase Db => _uiGlobal.Db;
        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        public bool UseImeAutoMode => _settingData.UseImeAutoMode;

        public GlobalSettingManager(MainContainer mainContainer, GlobalSettingData data)
        {
            _mainContainer = mainContainer;
            _settingData = data ?? new GlobalSettingData();

            // GetContent supplies the shared setting and UpdateShareSetting receives incoming
            // versions. Null data falls back to defaults.
            mainContainer.RegisterShareSettingsAction(ShareSettingName, GetContent, UpdateShareSetting);
        }

        public IGlobalSetting GetAllFieldVisibleSetting()
        {
            return new AllFieldVisibleSetting(this);
        }

        public void SetUiGlobal(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
        }

        public GlobalSettingData GetContent(SettingDataArgs args = null)
        {
            return _settingData.SerializingClone();
        }

        private void UpdateShareSetting(GlobalSettingData data)
        {
            // Closing the window raises Closed, and SettingWindowClosed clears the field. IsOk is
            // still false at that point, so nothing from the dialog is sent, the incoming data
            // wins, and the user is asked to retry.
            if(_settingWindow != null)
            {
                _settingWindow?.Close();
                _uiGlobal.BeginShowMessage("別のPCにより設定が更新されました。再度実行して下さい。");
            }

            SetSettingData(data, saveLog: true);
        }

        public void Open(UiGlobal uiGlobal, Window owner)
        {
            if (!DbPermissions.CanUseDbFunction(DbFunctionType.GlobalSetting))
            {
                _uiGlobal.ShowNotPermittedMessage("設定");
                return;
            }

            // A non-null window means an edit is already in progress, so only one dialog can be
            // open at a time.
            if (_settingWindow != null)
            {
                _uiGlobal.ShowMessage("更新中です。しばらくお待ち下さい。");
                return;
            }

            _settingWindow = new GlobalSettingWindow(uiGlobal, _settingData)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            _settingWindow.Closed += SettingWindowClosed;
            _settingWindow.ShowDialog();
        }

        private async void SettingWindowClosed(object sender, EventArgs e)
        {
            // The window is captured and the field cleared before the await. This lets Open run
            // again, and UpdateShareSetting no longer treats this window as open.
            var window = _settingWindow;
            _settingWindow.Closed -= SettingWindowClosed;
            _settingWindow = null;

            if (window.IsOk)
            {
                var settingData = window.GetSettingData();
                var result = await UpdateData(settingData, window.PrevSettingData);
                if(! string.IsNullOrEmpty(result))
                {
                    _uiGlobal.ShowMessage(result);
                }
            }
        }

        private async Task<string> UpdateData(GlobalSettingData data, GlobalSettingData prevSettingData)
        {
            while (true)
            {
                // The ages are re-read on every pass, so a retry is sent against the latest
                // database state.
                long loadDbSettingAge = Db.ShareSettingAge;
                long loadDbAge = Db.Age;

                // If _settingData has changed since the dialog opened, for example through
                // UpdateShareSetting, the edit is dropped rather than overwriting the newer data.
                if (! JsonUtility.SerializingCompare(prevSettingData, _settingData))
                {
                    return "別のユーザーによって更新されています。再度実行して下さい。";
                }

                using (var updateResult = await _mainContainer.SendShareSettingAsync(ShareSettingName, data, loadDbSettingAge, loadDbAge))
                {
                    // ShouldRetry loops back to re-read the ages and recheck. HasError returns its
                    // message. Success applies the data locally and falls through to return null.
                    if (updateResult.ShouldRetry)
                    {
                        continue;
                    }

                    if (updateResult.HasError)
                    {
                        return updateResult.GetErrorMessage();
                    }

                    SetSettingData(data, saveLog: true);
                }
                break;
            }
            return null;
        }

        internal void SetSettingData(GlobalSettingData data, bool saveLog)
        {
            // The flag is computed before the field is replaced. The restart notice is set only
            // when the UI global exists and at least one record list pane or card is open.
            bool imeModeChanged = _settingData.UseImeAutoMode != data.UseImeAutoMode;
            _settingData = data;

            if (saveLog)        // MainForm 起動時 (Db.ShareSetting 読み込み時) にはログ不要。
            {
                _mainContainer.SaveContent();
            }

            if(imeModeChanged && _uiGlobal != null)
            {
                int recordListCount = ((MainWindow)_uiGlobal.MainWindow).GetMainPanes<RecordListPane>().Length;
                int cardCount = _mainContainer.CardManager.GetCardCount();
                if(recordListCount + cardCount > 0)
                {
                    _mainContainer.SetStatusMessage("IME制御の設定が変更されました。設定を反映するには Brirarel を再起動してください。");
                }
            }
        }


        public Visibility GetDefaultVisibility(IField field)
        {
            // Only LongText fields are collapsed, and only while IsDefaultLongTextHidden is on.
            if (_settingData.IsDefaultLongTextHidden)
            {
                if (field.GetActualDataType() == DataType.LongText)
                {
                    return Visibility.Collapsed;
                }
            }
            return Visibility.Visible;
        }

        public string GetMapUrl(string text)
        {
            var encodedText = StringUtility.UrlEncode(text);

            switch (_settingData.MapType)
            {
                case MapType.Google:
                    return $"https://www.google.co.jp/maps?q={encodedText}";

                case MapType.Yahoo:
                    return $"https://map.yahoo.co.jp/mapsearch/search?p={encodedText}&ei=utf-8";

                case MapType.MapFan:
                    return $"https://mapfan.com/map/words/{encodedText}/spots";

                case MapType.Mapion:
                    return $"https://www.mapion.co.jp/s/q={encodedText}/";

                case MapType.Goo:
                    return $"https://map.goo.ne.jp/map/search/q/{encodedText}/";

                // Every occurrence of the keyword is replaced with the encoded text, so
                // "a/{Text}/b" becomes "a/", then the encoded text, then "/b". A URL without the
                // keyword is returned unchanged, and a null MapUrl yields an empty string.
                case MapType.Custom:
                    var customUrl = _settingData.MapUrl ?? "";
                    return customUrl.Replace(GlobalSettingData.MapUrlTextKeyword, encodedText);

                default:
                    // Any MapType value without a case throws ArgumentException.
                    throw new ArgumentException(nameof(MapType));
            }
        }

        [Conditional("DEBUG")]
        private void VerifyUiGlobal()
        {

        }
    }
}
