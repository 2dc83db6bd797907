/*
 * Stores CTI activation results as Base64-wrapped JSON in the program data folder and applies them
 * to the running app. SetInfo takes a freshly obtained activation, saves it unless it is in
 * developing mode, and then applies it. Saving appends the entry to the stored list and overwrites
 * the limit date. Activate reloads the saved content and applies its last entry if the limit date
 * has not passed. Applying an activation sets the CTI manager's notify sender, retitles the app,
 * switches the connector window mode and rejects unsupported connection types.
 */
using Main.Data;
using System;
using System.Diagnostics;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using WebApiCommon.CtiActivation;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using UiSupporting;

namespace Main.CtiConnector
{
    public class CtiActivationManager
    {
        private readonly UiGlobal _uiGlobal;
        private readonly CtiConnectorWindow _ctiConnectorWindow;
        /// <summary>
        /// Resolved from the UI global container on each access rather than cached.
        /// </summary>
        private MainContainer Main 
        { 
            get 
            { 
                return _uiGlobal.Container<MainContainer>(); 
            }
        }
        private Cti.CtiManager CtiManager { get { return Main.CtiManager; } }

        public CtiActivationManager(UiGlobal uiGlobal, CtiConnectorWindow ctiConnectorWindow)
        {
            _uiGlobal = uiGlobal;
            _ctiConnectorWindow = ctiConnectorWindow;
        }

        private static string GetDataPath()
        {
            var path = Path.Combine(AppData.ProgramDataDir, "c.json");
            return path;
        }

        /// <summary>
        /// Probes write access to the program data folder by saving a throwaway file and then
        /// deleting it. It returns whether the save succeeded, and the finally block removes the
        /// file even if saving throws.
        /// </summary>
        public bool AccessCheck()
        {
            var path = Path.Combine(AppData.ProgramDataDir, "_test_.json");

            try
            {
                return UtilitiesLib.Basic.JsonUtility.SaveObject("test", path);
            }
            finally
            {
                FileUtility.SafeDeleteFile(path);
            }
        }

        public void SetInfo(CtiActivationInfo info)
        {
            int limitDateSerial = 0;
            // A developing-mode activation is not written to disk by this call and is applied with
            // a limit serial of 0.
            if (!info.IsDevelopingMode)
            {
                limitDateSerial = SaveInfo(info);
            }

            Activated(info, limitDateSerial);
        }

        public bool Activate()
        {
            Content content = Load();

            // Only the most recently appended entry is used. A null Infos array or an empty list
            // gives null, and activation fails.
            var info = content.Infos?.LastOrDefault();
            if (info == null)
            {
                return false;
            }
            
            // A LimitDate of 0 means no limit. Otherwise the serial is turned into a date and the
            // activation is rejected once today is later than it; the limit day itself still
            // passes.
            if (content.LimitDate > 0 && TimeUtility.ParseDateSerial(content.LimitDate) < DateTime.Today)
            {
                return false;
            }

            Activated(info, content.LimitDate);
            return true;
        }

        private void Activated(CtiActivationInfo info, int limitDateSerial)
        {
            var res = info.ResellerInfo;

            CtiManager.CustomNotifySender = new ObriBex.Internal.CtiSystemCore.SenderInfo
            {
                IsDevelopingMode = info.IsDevelopingMode,
                ResellerKey = res.ResellerKey
            };

            UpdateAppName(res.AppName, info.IsTrial, info.IsDevelopingMode);
            _ctiConnectorWindow.SwitchMode(info, limitDateSerial);

            // Only Lib and Development return normally. None and any other value throw after the
            // title and window mode have already been changed.
            switch (res.ConnectionType)
            {
                case CtiConnectionType.Lib:
                case CtiConnectionType.Development:
                    return;

                case CtiConnectionType.None:
                    throw new ArgumentException("タイプ指定なし");

                default:
                    _uiGlobal.ShowMessage(
                        _uiGlobal.AppName + " のバージョンが古いと思われます。");
                    throw new ArgumentOutOfRangeException(
                        nameof(res.ConnectionType),
                        $"未対応：{res.ConnectionType}");
            }
        }

        private void UpdateAppName(string appName, bool isTrial, bool isDevelopingMode)
        {
            var sb = new StringBuilder();

            if (isTrial)
            {
                sb.Append("[試用中]");
            }

            if (isDevelopingMode)
            {
                sb.Append("[開発モード]");
            }

            // With appName "X" and both flags set, the title becomes "X [試用中][開発モード]". With
            // neither flag the appended null adds nothing, so the title is just "X".
            _uiGlobal.AppName = appName + (sb.Length > 0 ? $" {sb}" : null);
            _ctiConnectorWindow.UpdateTitle();
        }

        private int SaveInfo(CtiActivationInfo info)
        {
            CtiStarter.SaveTitle(info.ResellerInfo.AppName);

            var content = Load();
            // The limit is computed from today's date and replaces any earlier stored limit. The
            // returned serial is what SetInfo passes on to the window.
            var limitDate = info.GetLimitDateSerial(DateTime.Today);

            // A fresh Content has null Infos, so the list starts empty; each activation is
            // appended rather than replacing earlier ones.
            var list = content.Infos?.ToList() ?? new System.Collections.Generic.List<CtiActivationInfo>();
            list.Add(info);
            content.Infos = list.ToArray();
            content.LimitDate = limitDate;
            Save(content);
            return limitDate;
        }

        /// <summary>
        /// Reads the wrapper, Base64-decodes its Data string and deserializes the bytes as Content.
        /// A null wrapper, null Data or null deserialization result each give an empty Content.
        /// Malformed Base64 throws FormatException from Convert.FromBase64String.
        /// </summary>
        public Content Load()
        {
            string path = GetDataPath();
            var obj = UtilitiesLib.Basic.JsonUtility.LoadObject<StringContent>(path);
            var raw = obj?.Data;
            if (raw == null)
            {
                return new Content();
            }

            var buf = Convert.FromBase64String(raw);
            return UtilitiesLib.Basic.JsonUtility.Deserialize<Content>(buf) ?? new Content();
        }

        /// <summary>
        /// Mirrors Load: it serializes Content to bytes, Base64-encodes them into the wrapper and
        /// saves the wrapper as JSON.
        /// </summary>
        private void Save(Content content)
        {
            var path = GetDataPath();
            var buf = UtilitiesLib.Basic.JsonUtility.Serialize(content);
            var obj = new StringContent { Data = Convert.ToBase64String(buf) };

            try
            {
                // Any existing file is deleted before writing. IO and access exceptions are
                // swallowed here, so they fall through to the error log and user message just like
                // a false save result.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                if (UtilitiesLib.Basic.JsonUtility.SaveObject(obj, path))
                {
                    return;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            var msg = "cannot save content: " + path;
            App.WriteErrorLog(msg);
            _uiGlobal.ShowMessage("アクティベーションが完了できませんでした。");
        }
    
        [Conditional("DEBUG")]
        private static void DebugSave(Content content, string path)
        {
            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var debugPath = Path.Combine(dir, name + ".debug.json");
            JsonUtility.SaveObject(content, debugPath);
        }

        /// <summary>
        /// JSON wrapper whose Data holds the Base64 text of a serialized Content.
        /// </summary>
        public class StringContent
        {
            public string Data { get; set; }
        }

        public class Content
        {
            public CtiActivationInfo[] Infos { get; set; }

            /// <summary>
            /// 最後に上限日（0：上限なし）
            /// </summary>
            public int LimitDate { get; set; }
        }
    }
}
