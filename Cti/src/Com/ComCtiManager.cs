/*
 * Single shared manager that lists serial ports, adds device descriptions from WMI, probes each
 * port to find which CTI device it hosts, and builds ComCti instances for a chosen type.
 * Descriptions come from Win32_PnPEntity first and then Win32_POTSModem, so a port matched by both
 * ends with the modem's type and description. Detection writes its outcome into each PortInfo's
 * DetectedResult, and the manager copies its Logout sink into every CTI it probes or creates, so
 * all log output reaches one place. Callers normally list ports, then detect devices or assign a
 * type with SetCtiDevices, then call CreateCti.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using UtilitiesLib.Basic;

namespace Cti.Com
{
    /// <summary>
    /// COM CTIを扱う操作を行う
    /// </summary>
    public class ComCtiManager
    {
        /// <summary>
        /// ログを出力
        /// </summary>
        public Action<string> Logout { get; set; }

        /// <summary>
        /// Private so that GetInstance's static object is the only instance, which means Logout is
        /// shared by every caller.
        /// </summary>
        private ComCtiManager()
        {
            Logout = null;
        }

        /// <summary>
        /// Captures "COMn" from a parenthesised suffix, for example "USB Serial Device (COM3)"
        /// gives "COM3".
        /// </summary>
        private static readonly Regex PortCaptionRegex = new Regex(@"\((?<com>COM\d+)\)", RegexOptions.Compiled);
        private static readonly ComCtiManager Manager = new ComCtiManager();

        /// <summary>
        /// 唯一のオブジェクトを返す
        /// </summary>
        /// <returns>唯一のオブジェクト</returns>
        public static ComCtiManager GetInstance() => Manager;

        /// <summary>
        /// ポート情報を取得する
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <param name="fillDescription">ポートの説明を追加する場合はtrue</param>
        /// <returns>ポート情報</returns>
        public PortInfo GetPort(string portName, bool fillDescription = true)
        {
            var port = new PortInfo(portName);
            if (fillDescription)
            {
                // A one-entry dictionary lets the single port reuse the same WMI fill helpers as
                // the full list.
                Dictionary<int, PortInfo> portDic = new Dictionary<int, PortInfo> { { port.PortNo, port } };
                SetFromPnPEntity(portDic);
                // Runs after the PnP pass, so a modem entry for the same port overwrites both
                // PortType and Description.
                SetFromPOTSModem(portDic);
            }
            return port;
        }

        /// <summary>
        /// 接続されているポート情報を取得
        /// </summary>
        /// <param name="fillDescription">ポートの説明を追加する場合はtrue</param>
        /// <returns>ポート情報</returns>
        public PortInfo[] GetPorts(bool fillDescription = true)
        {
            // Port names come back in the operating system's order and are sorted numerically
            // below.
            var names = System.IO.Ports.SerialPort.GetPortNames();
            var ports = new PortInfo[names.Length];
            for (var i = 0; i < ports.Length; i++)
            {
                ports[i] = new PortInfo(names[i]);
            }
            // Sorting by PortNo places COM10 after COM9 instead of after COM1, as a string sort
            // would.
            Array.Sort(ports, PortNoComparer);

            if (fillDescription)
            {
                // ToDictionary throws ArgumentException if two names map to the same PortNo.
                var portDic = ports.ToDictionary(port => port.PortNo);
                SetFromPnPEntity(portDic);
                SetFromPOTSModem(portDic);
            }
            return ports;
        }

        /// <summary>
        /// Subtraction gives ascending PortNo order; for example, COM3 against COM10 gives -7.
        /// </summary>
        public static int PortNoComparer(PortInfo info1, PortInfo info2) => info1.PortNo - info2.PortNo;

        private static void SetFromPnPEntity(Dictionary<int, PortInfo> portDic)
        {
            // Queries every PnP device on the machine. Devices that are not listed ports drop out,
            // either because their caption has no "(COMn)" or because their number is not in the
            // dictionary.
            using (var pnpEntities = new ManagementClass("Win32_PnPEntity"))
            {
                using (var instances = pnpEntities.GetInstances())
                {
                    foreach (ManagementObject mo in instances)
                    {
                        var caption = mo.GetPropertyValue("Caption");
                        // Devices without a Caption are skipped.
                        if (caption == null) continue;

                        var portNo = ParsePortNo(caption.ToString());
                        var portInfo = GetPortInfo(portDic, portNo);
                        if (portInfo == null) continue;

                        portInfo.PortType = PortType.PnPEntity;
                        SetDescription(portInfo, mo.GetPropertyValue("Description"));
                    }
                }
            }
        }

        private static int ParsePortNo(string caption)
        {
            if (string.IsNullOrEmpty(caption))
            {
                // A return of 0 means the caption has no port; GetPortInfo treats 0 as no match.
                return 0;
            }
            var matches = PortCaptionRegex.Matches(caption);
            // Uses the last match, so "X (COM1) (COM4)" resolves through
            // PortInfo.GetPortNo("COM4").
            return (matches.Count <= 0) ? 0 : PortInfo.GetPortNo(matches[matches.Count - 1].Groups["com"].Value);
        }

        private static void SetFromPOTSModem(Dictionary<int, PortInfo> portDic)
        {
            using (ManagementClass pots = new ManagementClass("Win32_POTSModem"))
            {
                using (ManagementObjectCollection instances = pots.GetInstances())
                {
                    foreach (ManagementObject mo in instances)
                    {
                        var attachedTo = mo.GetPropertyValue("AttachedTo");
                        if (attachedTo == null) continue;

                        // AttachedTo is handed straight to PortInfo.GetPortNo, without the caption
                        // regex.
                        var portNo = PortInfo.GetPortNo(attachedTo.ToString());
                        var portInfo = GetPortInfo(portDic, portNo);
                        if (portInfo == null) continue;

                        portInfo.PortType = PortType.POTSModem;
                        SetDescription(portInfo, mo.GetPropertyValue("Description"));
                    }
                }
            }
        }

        /// <summary>
        /// ポート番号からポート情報を取得する
        /// </summary>
        /// <param name="portDic">ポート情報一覧</param>
        /// <param name="portNo">ポート番号</param>
        /// <returns>ポート情報</returns>
        private static PortInfo GetPortInfo(IDictionary<int, PortInfo> portDic, int portNo)
        {
            // Zero or negative numbers, such as the 0 that ParsePortNo returns when nothing
            // matches, mean no port.
            if (portNo <= 0)
            {
                return null;
            }
            // TryGetValue leaves result null when the number is not in the dictionary, and the
            // callers then skip that entry.
            portDic.TryGetValue(portNo, out PortInfo result);
            return result;
        }

        /// <summary>
        /// ポート情報に説明をセットする
        /// </summary>
        /// <param name="portInfo">ポート情報</param>
        /// <param name="description">説明</param>
        private static void SetDescription(PortInfo portInfo, object description)
        {
            // A null WMI description is stored as an empty string, so InsMateCti's EndsWith checks
            // never receive null from this path.
            portInfo.Description = (description == null) ? "" : description.ToString();
        }

        /// <summary>
        /// 指定したデバイスを設定する
        /// </summary>
        /// <param name="ports">ポート情報</param>
        /// <param name="device">デバイス</param>
        public void SetCtiDevices(PortInfo[] ports, CtiType device)
        {
            foreach (var port in ports)
            {
                // Assigns the given type to every port without probing any hardware, with "直接指定"
                // as the reason.
                port.DetectedResult = new DetectedResult(device, "直接指定");
            }
        }

        /// <summary>
        /// 対応しているデバイスを検出する
        /// </summary>
        /// <param name="ports">ポート一覧</param>
        /// <param name="verbose">全て確認する場合はtrue</param>
        /// <returns>検出した数</returns>
        public int DetectCtis(PortInfo[] ports, bool verbose = false) => ports.Count(portInfo => DetectCti(portInfo, verbose));

        /// <summary>
        /// 対応しているデバイスを検出する
        /// </summary>
        /// <param name="ports">ポート情報一覧</param>
        /// <param name="progress">進捗情報</param>
        /// <param name="startValue">開始値</param>
        /// <param name="endValue">終了値</param>
        /// <returns>検出した数</returns>
        public int DetectCtis(PortInfo[] ports, IProgress progress, double startValue, double endValue)
        {
            // With no ports the progress bar jumps straight to endValue and the count is 0.
            if (ports.Length == 0)
            {
                progress.SetValue(endValue);
                return 0;
            }

            int result = 0;
            // Spreads the range evenly across ports. For example, start 0, end 100 and 4 ports
            // give 25 each, so progress reads 0, 25, 50 and 75 before each probe and 100 at the
            // end.
            double portInterval = (endValue - startValue) / ports.Length;
            for (var i = 0; i < ports.Length; i++)
            {
                progress.SetValue(startValue + portInterval * i);
                // Cancellation returns 0 even if some ports were already found. Results already
                // written into those PortInfo objects stay in place.
                if (progress.IsCanceled)
                {
                    return 0;
                }

                var portInfo = ports[i];
                // Runs in non-verbose mode, so each port stops at the first device that answers.
                if (DetectCti(portInfo))
                {
                    result++;
                }
            }
            progress.SetValue(endValue);
            return result;
        }

        /// <summary>
        /// 対応しているデバイスを検出する
        /// </summary>
        /// <param name="portInfo">ポートの情報</param>
        /// <param name="verbose">全て確認する場合はtrue</param>
        /// <returns>発見したらtrue</returns>
        public bool DetectCti(PortInfo portInfo, bool verbose = false)
        {
            // Cleared first, so a result from an earlier detection can't be mistaken for a new
            // hit.
            portInfo.DetectedResult = null;
            // Probes run in the order InsMate, Aloha, Keitai. In verbose mode all three run and
            // each later hit overwrites DetectedResult, so the last device that answers wins.
            if (DetectCtiInternal(portInfo, new InsMateCti()) && !verbose) return true;
            if (DetectCtiInternal(portInfo, new AlohaCti()) && !verbose) return true;
            if (DetectCtiInternal(portInfo, new KeitaiCti()) && !verbose) return true;
            // Nothing answered, so the port is marked None with "非対応" and counts as not found.
            if (portInfo.DetectedResult == null)
            {
                portInfo.DetectedResult = new DetectedResult(CtiType.None, "非対応");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 対応しているデバイスを検出するための確認処理を行う
        /// </summary>
        /// <param name="portInfo">ポート情報</param>
        /// <param name="cti">対象のCTI</param>
        /// <returns>発見したらtrue</returns>
        private bool DetectCtiInternal(PortInfo portInfo, IComCti cti)
        {
            LogLine("Detecting... {0}:{1}", portInfo.PortName, cti.GetType().Name);
            // Routes the probe's own log lines to the manager's sink.
            cti.Logout = Logout;
            // Null covers both "not this device" and the I/O errors CheckSupport caught, so
            // neither one counts as detected.
            var detectedResult = cti.CheckSupport(portInfo);
            if (detectedResult != null)
            {
                LogLine("Detected({0}:{1}) => {2}, \"{3}\"", portInfo.PortName, cti.GetType().Name, detectedResult.CtiType, detectedResult.Result);
                portInfo.DetectedResult = detectedResult;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 指定したデバイスの実体を取得する
        /// </summary>
        /// <param name="ctiType">デバイス</param>
        /// <returns>実体</returns>
        public IComCti CreateCti(CtiType ctiType)
        {
            // Null for CtiType.None or any type the switch does not list; callers must check
            // before use.
            var cti = CreateCtiInternal(ctiType);
            if (cti != null)
            {
                // The CtiType setter keeps the value only if this subclass lists it among its
                // supported types.
                cti.CtiType = ctiType;
                cti.Logout = Logout;
            }
            return cti;
        }

        /// <summary>
        /// 指定したデバイスに該当するインスタンスを作成する
        /// </summary>
        /// <param name="ctiType">CTIのデバイス</param>
        /// <returns>インスタンス</returns>
        private ComCti CreateCtiInternal(CtiType ctiType)
        {
            // The three Aloha variants share one class and differ only by the CtiType assigned
            // afterwards in CreateCti.
            switch (ctiType)
            {
                case CtiType.None: return null;
                case CtiType.AlohaND3: return new AlohaCti();
                case CtiType.AlohaND4: return new AlohaCti();
                case CtiType.AlohaND5: return new AlohaCti();
                case CtiType.Keitai: return new KeitaiCti();
                case CtiType.InsMate: return new InsMateCti();
                default: return null;
            }
        }

        /// <summary>
        /// ログを出力する
        /// </summary>
        /// <param name="format">出力形式</param>
        /// <param name="args">引数</param>
        private void LogLine(string format, params object[] args)
        {
            if (Logout == null) return;
            // The "[ComCtiManager]" prefix sets manager lines apart from device lines, which
            // ComCti.LogLine writes without a prefix.
            Logout(string.Format("[ComCtiManager] " + format + "\r\n", args));
        }
    }
}
