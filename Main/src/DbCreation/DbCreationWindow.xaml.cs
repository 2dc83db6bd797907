/*
 * Runs the dialog that collects the settings for a new database. It fills a DbCreationData with
 * defaults and the first unused database name, and binds that object to the window. It warns when
 * the base folder lies under OneDrive or Dropbox, lets a demo preset overwrite the data, and on OK
 * checks the name and folder and asks before overwriting an existing file. After the window
 * closes, callers read IsOk and Data.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using UiSupporting;
using System.IO;
using UiSupporting.UiUtilities;
using System.Windows.Controls;
using Binding = System.Windows.Data.Binding;
using UtilitiesLib.Basic;

namespace Main.DbCreation
{
	/// <summary>
	/// DbCreationWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class DbCreationWindow : Window
	{
		readonly UiGlobal _uiGlobal;

		/// <summary>
		/// This stays false unless OkButtonClick passes every check, so Cancel or closing the
		/// window any other way reports false.
		/// </summary>
		public bool IsOk { get; private set; }
		public DbCreationData Data => _data;
		readonly DbCreationData _data;

		public DbCreationWindow(UiGlobal uiGlobal, string defaultFolder)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			// The same object is both the binding source and the returned Data, so edits made
			// through bindings end up in what callers read.
			DataContext = _data = CreateData(defaultFolder);

			HelpTextBlock.Visibility = Visibility.Collapsed;
			SaveCallHistoryHelpLink.SetHelp("着信履歴テーブルを作成し、着信履歴を保存します。\n" +
				"同じ電話番号で過去何回着信があったか、また、最後の着信からどのくらい\n期間が経っているかがポップアップに表示出来るようになります。");
			ImeAutoModeHelpLink.SetHelp("テーブル定義でIME制御「自動」を選択したときの動作を決定します。\n" +
				"オンの場合はフィールドの定義内容に応じてIMEを自動制御します。\nオフの場合はIMEの自動制御を行いません。");
			ShopHelpLink.SetHelp("複数の拠点で顧客情報を共有する時、拠点を切り分けたい場合や、\n" +
				"CTIシステムで複数の電話番号を切り分けたい場合に利用して下さい。");

			// The folder check runs here and again after a folder is picked in the dialog. It only
			// shows a warning and never blocks input.
			BaseFolderTextBox.LostFocus += (a, b) => CheckBaseFolder(_data.BaseFolder);
			FolderButton.Click += FolderButtonClick;
			DemoSettingButton.Click += DemoSettingButtonClick;
			OkButton.Click += OkButtonClick;
			CancelButton.Click += (a, b) => Close();
			Loaded += WindowLoaded;
		}

		void WindowLoaded(object sender, RoutedEventArgs e)
		{
			// The handler unsubscribes itself so this setup runs only once.
			Loaded -= WindowLoaded;

			MainGrid.TraverseElement<CheckBox>(ControlUtility.SetupCheckBox);
			// This is queued on the dispatcher, so the selection and keyboard focus are applied
			// after the Loaded handler has returned.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				DbNameTextBox.SelectAll();
				Keyboard.Focus(DbNameTextBox);
			}));
		}

		/// <summary>
		/// Every option is on except ShopTable. DbName is the first name that has no .ffdb file in
		/// the folder.
		/// </summary>
		internal static DbCreationData CreateData(string folder) => new DbCreationData
		{
			DbName = GetDbName(folder),
			BaseFolder = folder,
			UseCti = true,
			SaveCallHistory = true,
			UseImeAutoMode = true,
			UseDefinedTables = true,
			ReservationTable = true,
			ReservationCourse = true,
			ReservationPlace = true,
			OrderTable = true,
			OrderCommodityStock = true,
			OrderDriver = true,
			ProjectTable = true,
			InquiryTable = true,
			ShopTable = false
		};

		static string GetDbName(string folder)
		{
			// There is no upper bound, and the loop ends at the first name with no file. If
			// 顧客データ.ffdb and 顧客データ2.ffdb exist, it returns 顧客データ3.
			for (int i = 1; ; i++)
			{
				var name = i > 1 ? "顧客データ" + i : "顧客データ";
				if (!File.Exists(Path.Combine(folder, name + ".ffdb"))) return name;
			}
		}

		void FolderButtonClick(object sender, RoutedEventArgs e)
		{
			var folderDialog = new System.Windows.Forms.FolderBrowserDialog
			{
				Description = "データベースを保存するフォルダを指定してください。",
				SelectedPath = _data.BaseFolder,
				ShowNewFolderButton = true
			};
			if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				_data.BaseFolder = folderDialog.SelectedPath;
				CheckBaseFolder(_data.BaseFolder);
			}
		}

		void CheckBaseFolder(string baseFolder) => CheckBaseFolder(_uiGlobal, baseFolder, Title);

		internal static void CheckBaseFolder(UiGlobal uiGlobal, string baseFolder, string errorTitle)
		{
			// A null or empty folder is skipped without any message.
			if (string.IsNullOrEmpty(baseFolder)) return;

			// OneDrive is tested first, so a folder matching both services gets only the OneDrive
			// message.
			if (IsOneDriveFolder(baseFolder)) uiGlobal.ShowMessage(
				"OneDrive には保存しないで下さい。データベースが壊れる原因となります。 ",
				errorTitle);
			else if (IsDropboxFolder(baseFolder)) uiGlobal.ShowMessage(
				"Dropbox には保存しないで下さい。データベースが壊れる原因となります。 ",
				errorTitle);
						
		}

		static bool IsOneDriveFolder(string folder)
		{
			var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
			var oneDriveConsumer = Environment.GetEnvironmentVariable("OneDriveConsumer");

			// Either environment variable may be unset. PathStartsWith ignores null prefixes.
			return PathStartsWith(folder, oneDrive, oneDriveConsumer);
		}

		static bool IsDropboxFolder(string folder)
		{
			var path = GetDropboxInfoPath();
			if (path == null) return false;

			// The null-conditional access turns a missing personal or business section into a null
			// prefix, which never matches.
			var info = JsonUtility.LoadObject<DropboxInfoContent>(path, false);
			return PathStartsWith(folder, info?.personal?.path, info?.business?.path);
		}

		static string GetDropboxInfoPath()
		{
			// LocalAppData is searched before AppData, and the first info.json found wins.
			var localAppData = Environment.GetEnvironmentVariable("LocalAppData");
			if (localAppData != null)
			{
				var path = Path.Combine(localAppData, @"Dropbox\info.json");
				if (File.Exists(path)) return path;
			}

			var appData = Environment.GetEnvironmentVariable("AppData");
			if (appData != null)
			{
				var path = Path.Combine(appData, @"Dropbox\info.json");
				if (File.Exists(path)) return path;
			}

			return null;
		}

		static bool PathStartsWith(string folder, params string[] prefixParts)
		{
			// Both sides are uppercased, so the match ignores case. It is a plain prefix test, so
			// C:\A\OneDrive2 also matches the prefix C:\A\OneDrive.
			var folderUc = folder.ToUpper();
			return prefixParts.Any(prefix => prefix != null && folderUc.StartsWith(prefix.ToUpper()));
		}

		void DemoSettingButtonClick(object sender, RoutedEventArgs e) => new DemoTypeSelectorWindow(DemoSelected)
		{
			Owner = this,
			WindowStartupLocation = WindowStartupLocation.CenterOwner
		}.ShowDialog();

		void DemoSelected(DemoDataSelector.Demo demo)
		{
			DemoData.SetupData(_data, demo.DemoType, demo.IsMultiShop);
			// SetupData changes the fields directly, so this notification is what refreshes the
			// bound controls.
			_data.NotifyPropertyChanged();
		}

		void OkButtonClick(object sender, RoutedEventArgs e)
		{
			// The name is checked before the folder. The first failure shows its message and
			// leaves the dialog open.
			if (!CheckName(_data.DbName, Main.Data.AppData.InvalidFileNameChars, "名前")) return;

			if (!CheckName(_data.BaseFolder, Path.GetInvalidPathChars(), "フォルダ")) return;

			var path = _data.DbSettingPath;
			// An existing settings file is overwritten only on Yes. Any other answer returns and
			// keeps the dialog open with IsOk still false.
			if (File.Exists(path) && _uiGlobal.ShowMessage(@"ファイルは既に存在します。上書きしますか？" + "\n" + @"パス：" + path, null,
				MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

			IsOk = true;
			Close();
		}

		/// <summary>
		/// An empty value or one holding any of the invalid characters is refused with a message.
		/// </summary>
		bool CheckName(string value, char[] invalidChars, string label)
		{
			if (string.IsNullOrEmpty(value)) {
				_uiGlobal.ShowMessage(label + "を入力して下さい。");
				return false;
			}
			if (value.IndexOfAny(invalidChars) >= 0) {
				_uiGlobal.ShowMessage(label + "に使用できない文字が含まれています。");
				return false;
			}
			return true;
		}
	}
}
