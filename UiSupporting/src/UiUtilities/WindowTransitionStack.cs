/*
 * Shows a chain of modal windows one at a time. Opening the next window hides the one below it and
 * centres the new one over it. Closing the top window either brings the previous one back, after
 * Back, or closes every remaining window in turn. The stack holds the open windows with the
 * current one on top. WindowClosed pops it and uses _isBack to decide whether to reveal or close
 * the next one. When the stack empties, WaitForClosed is released and ClosedAction runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Threading;

namespace UiSupporting.UiUtilities {
    public class WindowTransitionStack {
        private readonly Stack<Window> _windowStack = new Stack<Window>();
        private readonly object _lock = new object();

        /// <summary>
        /// Set by Back just before it closes the top window, and cleared by the next WindowClosed.
        /// Without it, closing the top window cascades and closes the whole chain.
        /// </summary>
        private bool _isBack;
        private bool _isAllClosed;

        private ImageSource _windowIcon;

        public Window ParentWindow { get; }

        /// <summary>
        /// 遷移スタック終了後の動作を登録する
        /// </summary>
        public Action<WindowTransitionStack> ClosedAction { get; set; }

        /// <summary>
        /// 次の画面を開く動作を登録する
        /// </summary>
        /// <remarks>
        /// [(これから開く(遷移)画面の遷移スタック, これから開く(遷移)画面で、前後の画面を移動する時に基準となる画面(=ボタンが押された時の画面)), true=続行／false=中断]
        /// </remarks>
        public Func<WindowTransitionStack, Window, bool> NextActionFunc { get; set; }

        /// <summary>
        /// 最終遷移画面かどうか知る動作
        /// </summary>
        /// <remarks>
        /// [現在表示している遷移画面, 最終遷移画面かどうか]
        /// </remarks>
        public Func<Window, bool> IsLastWindowFunc { get; set; }

        public bool CanBack => _windowStack.Count > 0;

        public WindowTransitionStack(Window parentWindow) {
            ParentWindow = parentWindow;
        }

        public bool IsLastWindow(Window window) {
            return IsLastWindowFunc?.Invoke(window) ?? false;
        }


        public void SetWindowIcon(ImageSource icon) {
            _windowIcon  = icon?.Clone();
        }

        public void OpenWindow(Window window) {
            // For a Stack, FirstOrDefault returns the window pushed last, which is the one on
            // screen now.
            var parentWindow = _windowStack.FirstOrDefault();
            if (parentWindow != null) {
                // 表示させる窓の位置を、閉じさせる窓の位置から求める
                // (表示させる窓(window)のLocationプロパティが、ロード前にはSize=0,0に依存して
                //  みょうな値になってしまうので、それにつられて移動してしまう状況の回避)

                // 移動開始位置を Manual に変更
                window.WindowStartupLocation = WindowStartupLocation.Manual;

                var left = parentWindow.Left;
                var top = parentWindow.Top;

                // 元になる窓の中心位置を求める
                var centerX = left + parentWindow.ActualWidth / 2.0;
                var centerY = top + parentWindow.ActualHeight / 2.0;

                // とりあえず同じ位置で作る
                window.Left = left;
                window.Top = top;

                // 表示前にコマンド窓の表示場所をもとに再配置する
                window.Loaded += (a, b) => {
                    // Centred on the previous window, but never left of or above its corner. For
                    // example, a previous window at left 100 with width 400 (centre 300) and a new
                    // window 600 wide gives max(100, 0) = 100.
                    window.Left = Math.Max(left, centerX - window.ActualWidth / 2.0);
                    window.Top = Math.Max(top, centerY - window.ActualHeight / 2.0);

                    // 画面の外に行かないようにチェック
                    ControlUtility.AdjustWindowSizeLocation(window, false, true, true);      // 左上は優先
                };

                // いったん隠す
                parentWindow.Hide();
            }

            if (_windowIcon != null) {
                window.Icon = _windowIcon;
            }

            window.Owner = ParentWindow;
            window.Closed += WindowClosed;
            _windowStack.Push(window);
            // ShowDialog blocks until this window closes, so opening the next window from inside
            // it nests another ShowDialog call.
            window.ShowDialog();
        }

        private void WindowClosed(object sender, EventArgs e) {
            _windowStack.Pop();
            var nextWindow = _windowStack.FirstOrDefault();
            if (_isBack) {
                _isBack = false;
                if (nextWindow != null) {
                    nextWindow.Visibility = Visibility.Visible;
                    nextWindow.Activate();
                    return;
                }
            }
            if (nextWindow == null) {
                lock (_lock) {
                    _isAllClosed = true;
                    // Wakes WaitForClosed, which waits on the same monitor on a thread-pool thread
                    // until this flag is set.
                    Monitor.PulseAll(_lock);
                }
                ClosedAction?.Invoke(this);
            } else {
                nextWindow.Close();
            }
        }

        public async Task WaitForClosed() {
            await Task.Run(() => {
                lock (_lock) {
                    while (!_isAllClosed) {
                        Monitor.Wait(_lock);
                    }
                }
            });
        }

        public void Back() {
            var window = _windowStack.FirstOrDefault();
            if (window == null) {
                return;
            }
            _isBack = true;
            window.Close();
        }

        /// <summary>
        /// With no NextActionFunc set, the transition is allowed.
        /// </summary>
        public bool RunNextAction(Window sourceWindow) {
            return NextActionFunc == null || NextActionFunc(this, sourceWindow);
        }
    }
}
