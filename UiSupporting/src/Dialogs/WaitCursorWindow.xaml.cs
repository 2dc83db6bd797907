using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;

// こんな不便なクラス公開しなくていが、検査用アプリから使うのに必要で。

namespace UiSupporting.Dialogs
{
	/// <summary>
	/// WaitCursorWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class WaitCursorWindow : Window
	{
		public WaitCursorWindow(Window parentWindow)
		{
			InitializeComponent();

			Owner = parentWindow;
			WindowStartupLocation = WindowStartupLocation.Manual;
			// Covers the parent window exactly, so clicks anywhere on it hit this window and show
			// the wait cursor.
			Width = parentWindow.ActualWidth;
			Height = parentWindow.ActualHeight;
			Left = parentWindow.Left;
			Top = parentWindow.Top;
			WindowState = parentWindow.WindowState;
			
			if (WindowState == WindowState.Normal)
			{
				ShowActivated = false;
			}
            ShowInTaskbar = false;

            Cursor = Cursors.Wait;

            // Alpha of about 1 out of 255 keeps the window practically invisible while still
            // taking mouse input, which a fully transparent background would not.
            Background = new SolidColorBrush(Color.FromArgb((byte)(0.005 * 0xff), 0, 0, 0));

            // Hands focus back to the parent whenever this overlay is activated.
            Activated += (a, b) =>
            {
				parentWindow.Activate();
            };
        }

        public T Open<T>(Task<T> task)
		{
			T result = default(T);
			// The task is awaited only after Loaded, so Close never runs before the modal loop
			// starts; if the task throws, Close still runs and the exception is rethrown to the caller.
			Loaded += async (a, b) =>
			{
				try
				{
					result = await task;
				}
				catch
				{
				}
				Close();
			};

			ShowDialog();
			// ロード後、Closeされるので、自動的にダイアログを抜けて、useが続行される。

			if (task.IsFaulted || task.IsCanceled)
			{
				task.GetAwaiter().GetResult();
			}
			return result;
		}

		public void Open(Task task)
		{
			Loaded += async (a, b) =>
			{
				try
				{
					await task;
				}
				catch
				{
				}
				Close();
			};

			ShowDialog();
			// ロード後、Closeされるので、自動的にダイアログを抜けて、useが続行される。

			if (task.IsFaulted || task.IsCanceled)
			{
				task.GetAwaiter().GetResult();
			}
		}
    }
}
