/*
 * A modal window that runs work while it shows progress: either ProgressFunc, which reports
 * through SetValue, or Action, which shows an indeterminate bar. The work starts on Loaded, on a
 * thread-pool task or through the dispatcher. Exit marshals to the UI thread, stores Result, runs
 * FinalAction and closes the window; Closing is cancelled until then. OpenWithTask wraps this so
 * the caller gets the result from ShowDialog and any failure rethrown.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Windows;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace UiSupporting.Dialogs {
	/// <summary>
	/// WaitingDialog.xaml の相互作用ロジック
	/// </summary>
	public partial class WaitingDialog : Window, IProgress {
		/// <summary>
		/// The Closing handler cancels every close until Exit sets this, so the window stays open
		/// while the work runs.
		/// </summary>
		private bool _isExit = false;
		private readonly object _progressLock = new object();
		/// <summary>
		/// SetValue can run on a worker thread; the lock guards these two fields so that only one
		/// dispatcher update is pending at a time.
		/// </summary>
		private double _nextProgressValue;
		private bool _progressSetting;

		/// <summary>外部からセットする処理</summary>
		public Func<IProgress, object> ProgressFunc {get;set;}

		/// <summary>外部からセットする処理(プログレスバー無し)</summary>
		public Action Action {get;set;}

		/// <summary>Taskで処理するかどうか</summary>
		public bool RunWithTask {get;set;}

		/// <summary>動作オプション</summary>
		public Option DialogOption {get;set;}

		/// <summary>処理の結果</summary>
		public object Result {get; private set;}

		/// <summary>Action内でキャンセルボタンが押されたかどうか</summary>
		public bool IsCanceled {get; private set;}

		/// <summary>キャンセルボタンの表示を取得または設定するプロパティ</summary>
		public bool CanCancel {
			get => CancelGrid.Visibility == Visibility.Visible;
			set => CancelGrid.Visibility = (value ? Visibility.Visible : Visibility.Collapsed);
		}

		/// <summary>コンストラクタ</summary>
		public WaitingDialog() {
			this.InitializeComponent();

			CanCancel = false;

			// キャンセルボタン押下時
			CancelButton.Click += (a, b) => {
				IsCanceled = true;
				// Cancel only sets the flag and disables the window; the running work must check
				// IsCanceled itself and call Exit.
				MainGrid.IsEnabled = false;
			};

			Loaded += WindowLoaded;

			// 強制的に閉じられるのを防止する
			Closing += (sender, args) => {
				if (!_isExit) {
					args.Cancel = true;
				}
			};
		}

		/// <summary>他のスレッドで処理するときに使うメソッド</summary>
		public static T OpenWithTask<T>(Func<System.Threading.Tasks.Task<T>> func,
				Window owner = null, Option option = null) {
			// An OperationCanceledException from the task ends the dialog with default(T) and
			// IsCanceled set. Any other exception closes the dialog and is rethrown to the caller.
			Exception error = null;
			// The lambda catches every exception itself and always calls Exit, so the window
			// always closes.
			T value = OpenInternal<T>(async dialog => {
				try {
					T result = await func.Invoke();
					dialog.Exit(result);
				} catch (OperationCanceledException) {
					dialog.IsCanceled = true;
					dialog.Exit(default(T));
				} catch (Exception ex) {
					error = ex;
					// There is no result for FinalAction, so it is not run.
					dialog.DialogOption = null;
					dialog.Exit(default(T));
				}
			}, owner, option);
			// ShowDialog returns only after Exit has closed the window, so error is already set if
			// func failed.
			if (error != null) {
				// ExceptionDispatchInfo rethrows with the original stack trace kept.
				ExceptionDispatchInfo.Capture(error).Throw();
			}
			return value;
		}

		/// <summary>他のスレッドで処理するときに使うメソッド</summary>
		public static T OpenWithTask<T>(Func<T> func,
				Window owner = null, Option option = null) {
			// If func throws, the dialog is closed and the exception is rethrown to the caller.
			Exception error = null;
			T value = OpenInternal<T>(dialog => {
				try {
					T result = func.Invoke();
					dialog.Exit(result);
				} catch (Exception ex) {
					error = ex;
					// There is no result for FinalAction, so it is not run.
					dialog.DialogOption = null;
					dialog.Exit(default(T));
				}
			}, owner, option);
			if (error != null) {
				ExceptionDispatchInfo.Capture(error).Throw();
			}
			return value;
		}

		private static T OpenInternal<T>(Action<WaitingDialog> action,
				Window owner, Option option) {
			var dialog = new WaitingDialog {
				RunWithTask = true,
				DialogOption = option,
			};
			if (owner != null) {
				dialog.Owner = owner;
			}
			if (!string.IsNullOrEmpty(option?.Message)) {
				dialog.MsgTextBlock.Text = option.Message;
			}
			dialog.Action = () => action.Invoke(dialog);
			dialog.ShowDialog();
			// Result holds the object passed to Exit, which is default(T) after a failure or
			// cancel.
			return (T)dialog.Result;
		}

		/// <summary>画面の表示が終わった時</summary>
		/// <param name="sender">イベント発生元</param>
		/// <param name="e">イベント引数</param>
		private void WindowLoaded(object sender, RoutedEventArgs e) {
			// Unsubscribing ensures the work starts only once.
			Loaded -= WindowLoaded;
			ControlUtility.DisableControlBox(this);	// 閉じるボタンを無効化

			Action action;
			if (ProgressFunc != null) {
				// プログレスバー有り
				ProgressBar.Minimum = 0;
				ProgressBar.Maximum = 1;
				ProgressBar.Value = 0;
				action = () => {
					// 外部からセットした処理を呼ぶ
					var result = ProgressFunc.Invoke(this);
					Exit(result);
				};
			} else if(Action != null) {
				// プログレスバー無し
				ProgressBar.IsIndeterminate = true;
				action = Action;
			} else {
				// With neither delegate set, nothing runs, and the window can only be closed by an
				// outside call to Exit.
				return;
			}

			// True runs the work on the thread pool so the window keeps responding; false queues
			// it on the UI thread.
			if (RunWithTask) {
				System.Threading.Tasks.Task.Run(action);
			} else {
				Dispatcher.BeginInvoke(action);
			}
		}

		/// <summary>ダイアログを終了する</summary>
		public void Exit(object result) {
			// Exit may be called from any thread, so the work is queued to the dispatcher;
			// FinalAction runs on the UI thread before the window closes.
			Action finalAction = () => {
				Result = result;
				DialogOption?.FinalAction?.Invoke(result);
				_isExit = true;
				Close();
			};
			Dispatcher.BeginInvoke(finalAction);
		}

		/// <summary>プログレスバーの値をセットする</summary>
		/// <param name="value">値(0~1)</param>
		public void SetValue(double value) {
			lock (_progressLock) {
				// 現在の表示値より小さければ無視
				if (value <= _nextProgressValue) {
					return;
				}
				_nextProgressValue = value;

				// 表示更新中ならスキップ
				if (_progressSetting) {
					return;
				}
				_progressSetting = true;
			}
			Dispatcher.BeginInvoke(new Action(SetProgress));
		}

		/// <summary>プログレスバーの値をセットする</summary>
		private void SetProgress() {
			lock (_progressLock) {
				// Clearing the flag first lets a later SetValue queue a new update for any value
				// that arrives after this one.
				_progressSetting = false;
			}
			ProgressBar.Value = _nextProgressValue;
		}

		/// <summary>動作オプション</summary>
		public class Option {
			/// <summary>表示文字列</summary>
			public string Message { get; set; }

			/// <summary>終了時に実行</summary>
			public Action<object> FinalAction { get; set; }
		}
	}
}
