using System;
using System.Linq;
using Cti.Com;
using CommonData;
using UtilitiesLib.Format;

namespace Cti
{
    /// <summary>
    /// 着信1件の情報 (発信者番号、着信先番号、回線/ポート、番号が通知されない理由)
    /// </summary>
    public class TelInfo
    {
        /// <summary>
        /// Display-name prefixes (upper case) that mark a public telephone when the SIP caller is
        /// anonymous.
        /// </summary>
        public static readonly string[] CoinBoxCallPrefixes = {"COIN", "PAYPHONE"};

        /// <summary>
        /// Number Display gives a letter instead of a number when none is offered: P (withheld),
        /// C (public telephone), O (not offered), S (conflicts with another service).
        /// </summary>
        public TelInfo(CtiType ctiType, string telNo, string telPort = null, string telNoTo = null, string portName = null)
            : this(ctiType, telNo, ParseTelPort(telPort), telNoTo, portName)
        {
        }

        public TelInfo(CtiType ctiType, string telNo, TelPort telPort, string telNoTo, string comPort)
        {
            CtiType = ctiType;
            TelNo = telNo;
            TelPort = telPort;
            TelNoTo = telNoTo;
            ComPort = comPort;
            CallType = GetCallType(telNo);
        }

        /// <summary>
        /// CTIタイプ
        /// </summary>
        public CtiType CtiType { get; }

        /// <summary>
        /// 発信者の電話番号 (非通知などでは理由の文字)
        /// </summary>
        public string TelNo { get; }

        /// <summary>
        /// 着信先の電話番号
        /// </summary>
        public string TelNoTo { get; }

        /// <summary>
        /// 着信した回線
        /// </summary>
        public TelPort TelPort { get; }

        /// <summary>
        /// 着信したCOMポート
        /// </summary>
        public string ComPort { get; }

        /// <summary>
        /// 着信の種類
        /// </summary>
        public CallType CallType { get; }

        /// <summary>
        /// 電話番号が通知された着信なら、true
        /// </summary>
        public bool IsNormalCall => CallType == CallType.Normal;

        /// <summary>
        /// CTI機器の表示名
        /// </summary>
        public string CtiName => NameAttribute.GetName(CtiType);

        /// <summary>
        /// "TEL1", "TEL2" or both joined by a slash; null when no line is known.
        /// </summary>
        public string GetTelPortString()
        {
            if (TelPort == TelPort.None)
            {
                return null;
            }

            var names = new[] {TelPort.Tel1, TelPort.Tel2}
                .Where(port => (TelPort & port) != 0)
                .Select(port => port.ToString().ToUpper());
            return string.Join("/", names);
        }

        /// <summary>
        /// The number split by the splitter for a normal call, otherwise the reason the number is
        /// missing.
        /// </summary>
        public string GetTelNoString(ITelNoSplitter telNoSplitter)
        {
            switch (CallType)
            {
                case CallType.Normal:
                    return telNoSplitter?.Split(TelNo) ?? TelNo;
                case CallType.PrivateCall:
                    return "非通知";
                case CallType.CoinBox:
                    return "公衆電話";
                case CallType.OfferIncapable:
                    return "表示圏外";
                case CallType.ServiceConflict:
                    return "通知不可 (サービス競合)";
                default:
                    return "不明";
            }
        }

        private static TelPort ParseTelPort(string telPort)
        {
            // InsMate reports the line as "TEL1" or "TEL2".
            if (string.IsNullOrEmpty(telPort))
            {
                return TelPort.None;
            }

            return Enum.TryParse(telPort, true, out TelPort result) ? result : TelPort.None;
        }

        private static CallType GetCallType(string telNo)
        {
            // A null or empty number is a withheld one (the simulator and a phone without +CLIP
            // number send it so).
            if (string.IsNullOrEmpty(telNo))
            {
                return CallType.PrivateCall;
            }

            if (telNo.All(char.IsDigit))
            {
                return CallType.Normal;
            }

            var upper = telNo.ToUpper();
            if (upper == "P" || upper == "ANONYMOUS")
            {
                return CallType.PrivateCall;
            }

            if (upper == "C" || CoinBoxCallPrefixes.Any(prefix => upper.StartsWith(prefix)))
            {
                return CallType.CoinBox;
            }

            if (upper == "O" || upper == "UNAVAILABLE")
            {
                return CallType.OfferIncapable;
            }

            if (upper == "S" || upper.StartsWith("INTERACTION WITH OTHER SERVICE"))
            {
                return CallType.ServiceConflict;
            }

            return CallType.Unknown;
        }
    }
}
