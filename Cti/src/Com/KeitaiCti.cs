/*
 * Runs a mobile phone on a serial port as a caller-ID source. Detection and start both open the
 * port at 115200 baud and send AT until the phone answers OK, trying twice. They then turn on
 * caller-ID reporting with AT+CLIP=1. Start keeps the port open and raises TelCalled with the
 * number parsed from each +CLIP line, while detection closes the port when its checks end.
 */
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Cti.Com
{
    /// <summary>
    /// 携帯から着信
    /// </summary>
    class KeitaiCti : ComCti
    {
        /// <summary>
        /// Captures the quoted number after "+CLIP:" and drops one leading plus; the closing quote
        /// must follow only word characters, and empty quotes give an empty number.
        /// </summary>
        static readonly Regex CallRegex = new Regex(@"^\+CLIP:\s?\""\+?(?<tel>\w*)\""",
            RegexOptions.Compiled);

        /// <summary>
        /// サポートしているCTI種類
        /// </summary>
        protected override CtiType[] SupportedTypes => new[] { CtiType.Keitai };

        private ComAccess CreateComAccess(string portName)
        {
            return new ComAccess(portName, 115200, Parity.None, 8, StopBits.One)
            {
                Logout = Logout
            };
        }

        /// <summary>
        /// 対応状況チェック
        /// </summary>
        /// <param name="portInfo">COMポート情報</param>
        /// <returns>検出結果またはnull</returns>
        protected override DetectedResult CheckSupportInternal(PortInfo portInfo)
        {
            // The port is disposed on every return, so detection does not leave it open.
            using (var com = CreateComAccess(portInfo.PortName))
            {
                com.Open();

                bool ret = CheckAT(com);

                if (!ret)
                    return null;

                ret = CheckCtiStart(com);

                if (!ret)
                    return null;

                return new DetectedResult(CtiType.Keitai, "携帯電話");
            }
        }
        bool CheckAT(ComAccess com)
        {
            // Up to two AT probes, each waiting 500 ms for an exact "OK" line.
            for (int i = 0; i < 2; i++)
            {
                com.Write("AT");

                var ret = com.WaitFor(IsOK, 500);

                if (ret)
                    return true;
            }

            return false;
        }
        bool CheckCtiStart(ComAccess com)
        {
            com.Write("AT+CLIP=1");

            return com.WaitFor(IsOK, 500);
        }

        /// <summary>
        /// CTI開始
        /// </summary>
        /// <param name="comInfo">COMポート情報</param>
        /// <returns>エラー情報またはnull</returns>
        protected override CtiError StartInternal(ComInfo comInfo)
        {
            string portName = comInfo.PortName;

            var com = CreateComAccess(portName);

            com.Open();

            // Stored before the handshake, so the open port is recorded even when a check fails.
            OpenedCom = com;

            bool ret = CheckAT(com);

            if (!ret)
                return ErrorProcessInStartWithSetting(portName);

            ret = CheckCtiStart(com);

            if (!ret)
                return ErrorProcessInStartWithSetting(portName);

            com.DataRead += (name, dataStr) =>
            {
                var match = CallRegex.Match(dataStr);

                if (!match.Success)
                    return;

                var tel = match.Groups["tel"].Value;

                TelCalledInvoke(name, new TelInfo(CtiType, tel, portName: GetComPort()));
            };

            // The handler is attached before reading starts; lines that do not match the regex are
            // ignored.
            com.BeginRead();

            return null;
        }

        bool IsOK(string str)
        {
            return str == "OK";
        }
    }
}
