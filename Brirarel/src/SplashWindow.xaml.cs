/*
 * Runs in the splash child process and ends it with exit code 1 once the launching process has
 * exited or cannot be found. After loading, it reads pc_property.json from the program-data folder
 * under the shared mutex. It shows ProCanvas only when the file holds a hex LicenseCode whose
 * length is even and above two. A missing file, a failed match or an IO or access error leaves the
 * canvas hidden.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Brirarel
{
    public partial class SplashWindow : Window
    {
        public SplashWindow(int callerProcessId)
        {
            InitializeComponent();

            // Hidden by default, and only CheckPro can make it visible.
            ProCanvas.Visibility = Visibility.Hidden;

            CheckCallerProcess(callerProcessId);

            Loaded += WindowLoaded;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= WindowLoaded;
            // Queued on the dispatcher so the file check runs after the Loaded handler returns.
            Dispatcher.BeginInvoke(new Action(CheckPro));
        }

        private void CheckPro()
        {
            string programDataDir = AppInfo.GetProgramDataDir(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            string pcPropertyPath = Path.Combine(programDataDir, AppInfo.PcPropertyFileName);
            var mutex = new Mutex(false, AppInfo.ProgramDataMutexName);

            // Blocks until any other holder of the same named mutex releases it.
            mutex.WaitOne();
            try
            {
                if (!File.Exists(pcPropertyPath))
                {
                    return;
                }
                string pcPropertyJson = File.ReadAllText(pcPropertyPath);

                // Matches only the compact form with no whitespace around the colon.
                Match match = Regex.Match(pcPropertyJson, @"""LicenseCode"":""(?<code>[a-fA-F\d]+)""");
                if (!match.Success)
                {
                    return;
                }
                string code = match.Groups["code"].Value;
                // For example "ab12" (length 4) passes, while "abc" (odd) or "ab" (length 2) keeps
                // the canvas hidden.
                if (code.Length <= 2 || code.Length % 2 > 0)
                {
                    return;
                }
                ProCanvas.Visibility = Visibility.Visible;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            finally
            {
                // The finally also runs on the early returns, so every path out of the try
                // releases the mutex.
                mutex.ReleaseMutex();
            }
        }

        private static async void CheckCallerProcess(int callerProcessId)
        {
            try
            {
                // Throws ArgumentException when no process has this id, which falls through to the
                // exit below.
                Process callerProcess = Process.GetProcessById(callerProcessId);
                while (!callerProcess.HasExited)
                {
                    // Polls once per second until the launching process ends.
                    await Task.Delay(1000);
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            // Terminates the whole splash process, not just this window.
            Environment.Exit(1);
        }
    }
}
