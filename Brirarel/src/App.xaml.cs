/*
 * Runs the same executable in one of two roles, chosen by command-line arguments. Started with
 * "/splash:<pid>", it only shows a SplashWindow that watches that process id. Otherwise, unless
 * "/resident" is given, it launches a copy of itself in the splash role with its own id. On
 * Startup it loads the "Main" assembly, creates Main.Starter by reflection and calls Start,
 * passing ExitSplashProcess as the callback that ends the splash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Brirarel
{
    public class App : Application, IApp
    {
        public IStarter Starter { get; set; }

        public bool IsSessionEnding { get; set; }

        /// <summary>
        /// The launching process id follows the colon, e.g. "/splash:4312".
        /// </summary>
        private const string OptionArgSplash = "/splash:";
        public const string OptionArgResident = "/resident";
        /// <summary>
        /// Set only in the normal, non-resident role, and cleared by ExitSplashProcess so the
        /// splash is handled at most once.
        /// </summary>
        private Process _splashProcess;

        public App()
        {
            int callerProcessId;
            if (IsSplash(out callerProcessId))
            {
                MainWindow = new SplashWindow(callerProcessId);
                MainWindow.Show();
                // Returning here skips the Startup subscription, so the splash process never loads
                // the Main assembly.
                return;
            }

            if (!IsResident())
            {
                string entryAssemblyPath = Assembly.GetEntryAssembly().Location;
                int myProcessId = Process.GetCurrentProcess().Id;
                _splashProcess = Process.Start(entryAssemblyPath, OptionArgSplash + myProcessId);
            }

            Startup += AppStartup;
        }

        private void AppStartup(object sender, StartupEventArgs e)
        {
            var mainAssembly = Assembly.Load("Main");
            var starterType = mainAssembly.GetType("Main.Starter");
            // The cast requires Main.Starter to implement IStarter, and CreateInstance requires a
            // public parameterless constructor.
            var starter = (IStarter)Activator.CreateInstance(starterType);
            starter.Start(this, ExitSplashProcess);
        }

        private void ExitSplashProcess()
        {
            Process process = _splashProcess;
            if (process != null)
            {
                _splashProcess = null;
                if (process.HasExited)
                {
                    // If the splash has already exited, this closes this process's own MainWindow,
                    // if one is set.
                    MainWindow?.Close();
                }
                else
                {
                    try
                    {
                        // The process can exit between the HasExited check and Kill, and the empty
                        // catch ignores the resulting exception.
                        process.Kill();
                    }
                    catch
                    {
                    }
                }
            }
      }

        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }

        private static bool IsSplash(out int callerProcessId)
        {
            callerProcessId = 0;
            string callerProcessIdArg = Environment.GetCommandLineArgs()
                .FirstOrDefault(arg => arg.StartsWith(OptionArgSplash));
            if (callerProcessIdArg == null)
            {
                return false;
            }

            // A non-numeric suffix such as "/splash:abc" fails TryParse, so the process runs in
            // the normal role.
            return int.TryParse(callerProcessIdArg.Substring(OptionArgSplash.Length), out callerProcessId);
        }

        private static bool IsResident()
        {
            return Environment.GetCommandLineArgs()
                .Any(arg => arg == OptionArgResident);
        }

        private static string GetArgStr(IEnumerable<string> args)
        {
            string[] argsArray = args.Select((arg, i) => $"{i}:{arg}").ToArray();
            return string.Join(", ", argsArray);
        }
    }
}
