/*
 * Shows a placeholder pane until the control first becomes visible, then passes the placeholder to
 * the factory once and shows what it returns. When the factory gives a different object, Target
 * and Content are swapped and TargetChanged is raised.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UiSupporting.UserControls
{

    public class LazyLoadingPane<T> : UserControl, ILazyLoadingPane
    {

        private readonly Func<T, T> _getRealPaneFunc;
        public T Target { get; private set; }
        public bool IsReal { get; private set; }

        public object GetTarget()
        {
            return Target;
        }

        public event EventHandler TargetChanged;

        public LazyLoadingPane(T initialPane, Func<T, T> getRealPaneFunc)
        {

            _getRealPaneFunc = getRealPaneFunc;
            Target = initialPane;
            Content = initialPane;

            IsVisibleChanged += PaneIsVisibleChanged;

        }

        private void PaneIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The new value is a boxed bool; only a change to visible triggers the swap.
            if (true.Equals(e.NewValue))
            {
                ChangeToReal();
            }
        }

        /// <summary>
        /// IsReal is set and the handler removed before the factory runs, so this happens once; if
        /// the factory returns the same object, nothing changes and no event is raised.
        /// </summary>
        protected void ChangeToReal()
        {

            if (IsReal)
            {
                return;
            }

            IsReal = true;
            IsVisibleChanged -= PaneIsVisibleChanged;

            var newPane = _getRealPaneFunc(Target);
            if (ReferenceEquals(newPane, Target))
            {
                return;
            }

            Target = newPane;
            Content = newPane;

            TargetChanged?.Invoke(this, EventArgs.Empty);

        }

    }

}
