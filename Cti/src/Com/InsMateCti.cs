/*
 * Detects and runs one serial CTI model at 115200 baud, 8 data bits, no parity and one stop bit.
 * Detection and start share the same handshake: an "AT" that must get "OK", then "ATI4", whose
 * reply must contain the model name followed by "OK". Detection opens a temporary port and
 * disposes it. Start keeps the port as OpenedCom, sends two settings that must each be answered
 * with "OK", and then turns every "RING ANALOG" line it reads into a TelCalled event.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Cti.Com
{
    internal class InsMateCti : ComCti
    {
        /// <summary>
        /// Passed to every WaitFor call in this class.
        /// </summary>
        private const int Timeout = 500;
        /// <summary>
        /// For example, "RING ANALOG 0123456789 X TEL1" gives tel "0123456789" and tel_port "TEL1".
        /// </summary>
        private static readonly Regex CallRegex = new Regex(@"^RING ANALOG (?<tel>\w+)\W.*(?<tel_port>TEL\d+)$", RegexOptions.Compiled);

        protected override CtiType[] SupportedTypes => new CtiType[] { CtiType.InsMate };

        private ComAccess CreateComAccess(string portName)
        {
            // Copies the current Logout value; a later change to Logout does not reach a ComAccess
            // that was already created.
            return new ComAccess(portName, 115200, Parity.None, 8, StopBits.One) { Logout = Logout };
        }

        protected override DetectedResult CheckSupportInternal(PortInfo portInfo)
        {
            var description = portInfo.Description;
            var result = "INSメイトV30Slim";
            // Only the label changes with the port's description; the hardware probe below decides
            // whether a result is returned at all.
            if (description.EndsWith("USB"))
            {
                result += " (USB)";
            }
            else if (description.EndsWith("PnP"))
            {
                result += " (Serial)";
            }
            using (ComAccess com = CreateComAccess(portInfo.PortName))
            {
                com.Open();
                // Returning null inside using still disposes the temporary port.
                if (!CheckAT(com)) return null;
                if (!CheckInsMateV30Slim(com)) return null;
            }
            return new DetectedResult(CtiType.InsMate, result);
        }

        private bool CheckAT(ComAccess com)
        {
            // Sends "AT" up to twice before giving up.
            for (var j = 0; j < 2; j++)
            {
                com.Write("AT");
                if (com.WaitFor(IsOK, Timeout)) return true;
            }
            return false;
        }

        private bool CheckInsMateV30Slim(ComAccess com)
        {
            com.Write("ATI4");
            if (!com.WaitFor(str => str.Contains("INS MATE V30Slim"), Timeout)) return false;
            return com.WaitFor(IsOK, Timeout);
        }

        protected override CtiError StartInternal(ComInfo comInfo)
        {
            var portName = comInfo.PortName;
            var com = CreateComAccess(portName);
            com.Open();
            // Assigned before probing so that an error return, which calls Stop, closes this port.
            OpenedCom = com;

            if (!CheckAT(com)) return ErrorProcessInStartWithSetting(portName);
            if (!CheckInsMateV30Slim(com)) return ErrorProcessInStartWithSetting(portName);

            com.Write("AT$D12=0");
            // A rejected setting is reported as a connection failure, unlike a failed probe, which
            // is reported as a wrong device.
            if (!com.WaitFor(IsOK, Timeout)) return ErrorProcessInStartWithConnecting(portName);

            com.Write("AT$D13=1");
            if (!com.WaitFor(IsOK, Timeout)) return ErrorProcessInStartWithConnecting(portName);

            // Subscribed before BeginRead so that no line read after reading starts is missed.
            com.DataRead += (name, dataStr) =>
            {
                var matchCall = CallRegex.Match(dataStr);
                if (matchCall.Success)
                {
                    var tel = matchCall.Groups["tel"].Value;
                    var telPort = matchCall.Groups["tel_port"].Value;
                    // Lines that don't match the pattern are ignored without a log.
                    TelCalledInvoke(name, new TelInfo(CtiType, tel, telPort, null, GetComPort()));
                }
            };
            com.BeginRead();
            // Null tells Start that the device is running.
            return null;
        }

        /// <summary>
        /// Requires an exact "OK", so "OK " or "ok" does not count.
        /// </summary>
        private bool IsOK(string str) => str == "OK";
    }
}
