/*
 * Shows a progress control bound to the report and starts printing once the window has loaded. It
 * closes itself when printing ends and refuses other close requests until then.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Infragistics.Windows.Reporting;

namespace Main.Print
{
    /// <summary>
    /// 印刷進捗ウィンドウ
    /// </summary>
    public partial class PrintProgressWindow
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="report">レポート</param>
        public PrintProgressWindow(Report report)
        {
            InitializeComponent();
            ProgressControl.Report = report;

            var printed = false;
            Action action = () =>
            {
                report.Print(false, true);
                printed = true;
                Close();
            };

            // Queued at Loaded priority so the window is shown before the print call runs on the
            // dispatcher.
            Loaded += (_, __) => { Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded); };
            Closing += (sender, args) =>
            {
                // Closing is cancelled until the action has set printed, so the user cannot close
                // the window mid-print; the action's own Close call comes after that flag is set.
                if (!printed)
                {
                    args.Cancel = true;
                }
            };
        }
    }
}
