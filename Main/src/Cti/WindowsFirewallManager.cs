using System;
using System.ComponentModel;
using System.Diagnostics;
using UiSupporting;

namespace Main.Cti
{
    /// <summary>
    /// Lets the SIP lines reach this program: an inbound Windows Firewall rule for its executable,
    /// added with netsh (the user confirms the elevation).
    /// </summary>
    public class WindowsFirewallManager
    {
        private readonly UiGlobal _uiGlobal;

        private static string RuleName => MainInfo.AppName;

        private static string ProgramPath => Process.GetCurrentProcess().MainModule.FileName;

        public WindowsFirewallManager(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
        }

        /// <summary>
        /// With onlyIfNeeded an existing rule is kept and nothing is shown; otherwise the rule is
        /// made again and the result shown. False when the rule could not be made.
        /// </summary>
        public bool Register(bool onlyIfNeeded)
        {
            if (onlyIfNeeded && RunNetsh($"advfirewall firewall show rule name=\"{RuleName}\"", false))
            {
                return true;
            }

            var delete = $"netsh advfirewall firewall delete rule name=\"{RuleName}\" program=\"{ProgramPath}\"";
            var add = $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{ProgramPath}\" enable=yes";
            if (!RunCommand($"/c {delete} & {add}", true))
            {
                _uiGlobal.ShowMessage("ファイアウォールの設定に失敗しました。\nSIP接続を行うには、ファイアウォールで " + RuleName + " の受信を許可して下さい。");
                return false;
            }

            if (!onlyIfNeeded)
            {
                _uiGlobal.ShowMessage("ファイアウォールの設定を行いました。");
            }
            return true;
        }

        private static bool RunNetsh(string arguments, bool elevate)
        {
            return Run("netsh", arguments, elevate);
        }

        private static bool RunCommand(string arguments, bool elevate)
        {
            return Run("cmd", arguments, elevate);
        }

        /// <summary>
        /// False when the command fails, can't start or the user refuses the elevation.
        /// </summary>
        private static bool Run(string fileName, string arguments, bool elevate)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = elevate,
                Verb = elevate ? "runas" : "",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            try
            {
                using (var process = Process.Start(info))
                {
                    if (process == null) return false;
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
