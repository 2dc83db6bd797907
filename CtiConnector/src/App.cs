using System;
using System.Reflection;
using System.Windows;

namespace CtiConnector
{
    /// <summary>
    /// Entry of the CTI connector: loads assembly Main, as Brirarel.App does, and hands the
    /// application to Main.CtiConnector.CtiStarter.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            Startup += AppStartup;
        }

        private void AppStartup(object sender, StartupEventArgs e)
        {
            var mainAssembly = Assembly.Load("Main");
            var starterType = mainAssembly.GetType("Main.CtiConnector.CtiStarter");
            var starter = Activator.CreateInstance(starterType);
            // The connector has no splash process, so the started action does nothing.
            Action startedAction = () => { };
            starterType.GetMethod("Start").Invoke(starter, new object[] { this, startedAction });
        }

        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }
    }
}
