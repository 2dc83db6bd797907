/*
 * Scrolls a XamDataGrid one line at a time, up or down, on a repeating timer while rows are being
 * dragged. A thread-pool loop in Run posts DoScroll to the grid's dispatcher once per interval,
 * and UpdateSetting turns the mouse distance into a direction and an interval. All three share
 * _lock: UpdateSetting and Stop pulse it to wake the waiting loop, and the loop keeps running
 * until Stop is called.
 */
using System;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using UtilitiesLib.Basic;

namespace UiSupporting.DataGrid.Sort
{
    /// <summary>
    /// ドラッグ中の時にレコード表示枠を自動スクロールするためのタスク。ドロップ終了時にStop()して捨てて下さい。
    /// </summary>
    class AutoScrollTask
    {
        public AutoScrollTask(XamDataGrid dataGrid, int mouseDistance)
        {
            _dataGrid = dataGrid;
            UpdateSetting(mouseDistance);
            System.Threading.Tasks.Task.Run(Run);
        }

        private readonly XamDataGrid _dataGrid;
        private bool _isDown;
        private int _intervalMs;
        /// <summary>
        /// Run sets this when it posts a DoScroll, and DoScroll clears it when done, so at most one
        /// scroll waits on the dispatcher even if the UI thread falls behind.
        /// </summary>
        private bool _isScrolling;
        private readonly object _lock = new object(); // ClickOnceの時、ロックオブジェクトが使いまわしされるから怖いので_thisにしない
        private bool _isAlive = true;

        public void UpdateMouseDistance(int mouseDistance)
        {
            UpdateSetting(mouseDistance);
        }

        public void Stop()
        {
            lock (_lock)
            {
                _isAlive = false;
                System.Threading.Monitor.PulseAll(_lock);
            }
        }

        private void Run()
        {
            lock (_lock)
            {
                while (_isAlive)
                {
                    var startTime = DateTime.Now;

                    if (!_isScrolling)
                    {
                        _isScrolling = true;
                        // 一定周期実行し続けたいので、非同期にする！
                        _dataGrid.Dispatcher.BeginInvoke((Action)DoScroll);
                    }

                    while (_isAlive)
                    {
                        // Time left in the current period, counted from its start, so a pulse that
                        // changes _intervalMs re-times the same period; Monitor.Wait releases
                        // _lock while it waits.
                        var ms = (int)(startTime.AddMilliseconds(_intervalMs) - DateTime.Now).TotalMilliseconds;
                        if (ms <= 0) break;

                        System.Threading.Monitor.Wait(_lock, ms);
                    }
                }
            }
        }

        private void UpdateSetting(int mouseDistance)
        {
            var isDown = mouseDistance > 0;

            // The sign gives the direction and the size gives the speed: a distance of 25 gives d
            // = 2.5 and 500 / 1.5^2.5 ≈ 181 ms, 50 or more caps d at 5 for 65 ms, and 0 gives 500
            // ms and scrolls up.
            var d = Math.Min(Math.Abs(mouseDistance) / 10.0, 5);
            var msec = (int)(500.0 / Math.Pow(1.5, d));

            if (_isDown == isDown && _intervalMs == msec) return;

            lock (_lock)
            {
                _isDown = isDown;
                _intervalMs = msec;
                System.Threading.Monitor.PulseAll(_lock);
            }
        }

        private void DoScroll()
        {
            lock (_lock)
            {
                if (!_isAlive) return;
            }
                
            if (_isDown)
            {
                _dataGrid.ScrollInfo.LineDown();
            }
            else
            {
                _dataGrid.ScrollInfo.LineUp();
            }

            lock (_lock)
            {
                _isScrolling = false;
            }
        }
    }
}
