using System.Windows;

namespace UiSupporting.UiUtilities {
    /// <summary>
    /// 表示が完了した時点でアクションを実行する
    /// </summary>
    public class ShownRunner {
        #region Fields

        private readonly FrameworkElement _element;
        private readonly System.Action _action;

        #endregion
        #region Properties

        /// <summary>
        /// Loaded alone is not enough; the element must also be visible.
        /// </summary>
        private bool IsShown => _element.IsLoaded && _element.IsVisible;

        #endregion
        #region Methods

        /// <summary>
        /// 表示が完了した時点でアクションを実行する
        /// </summary>
        /// <param name="element">要素。</param>
        /// <param name="action">完了時点で実行したいアクション。</param>
        public static void Start(FrameworkElement element, System.Action action) {
            var sr = new ShownRunner(element, action);
            sr.Run();
        }

        private ShownRunner(FrameworkElement element, System.Action action) {
            _element = element;
            _action = action;
        }

        private void Run() {
            if (IsShown) {
                _action();
            } else if (_element.IsLoaded) {
                _element.LayoutUpdated += LayoutUpdated;
            } else {
                _element.Loaded += Loaded;
            }
        }

        private void Loaded(object sender, RoutedEventArgs e) {
            _element.Loaded -= Loaded;
            if (IsShown) {
                _action();
            } else {
                // Still hidden after loading, so layout passes are watched until it becomes
                // visible.
                _element.LayoutUpdated += LayoutUpdated;
            }
        }

        private void LayoutUpdated(object sender, System.EventArgs e) {
            if (!IsShown) {
                return;
            }
            // Unsubscribes before running so the action runs only once.
            _element.LayoutUpdated -= LayoutUpdated;
            _action();
        }
        #endregion
    }
}
