using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using UiSupporting;
using UiSupporting.Dialogs;

namespace Main.Output.Mapping
{
	/// <summary>
	/// Excel テンプレートの編集。今のテンプレートを項目の位置 (コメント) 付きで保存し、Excel で編集した
	/// ファイルを読み込んでテンプレートと項目の位置を置き換える。
	/// </summary>
	public partial class TemplateEditWindow : Window
	{
		private const string ExcelFileFilter = "Excel ファイル (*.xlsx;*.xlsm)|*.xlsx;*.xlsm";

		private readonly UiGlobal _uiGlobal;
		private readonly string _templateName;
		private readonly MappingViewNodeList _viewNodeList;
		private readonly WorkbookData _workbookData;
		private string _defaultPath;

		/// <summary>保存・読み込みで最後に使ったパス (次の編集の既定)</summary>
		public string DefaultPath
		{
			get => _defaultPath;
			set => _defaultPath = value;
		}

		/// <summary>読み込んだテンプレート。読み込まずに閉じたら null。</summary>
		public WorkbookData RegisteringWorkbookData { get; private set; }

		/// <summary>読み込んだファイルの項目の位置で、マッピング表示を更新したか。</summary>
		public bool ShouldUpdateControls { get; private set; }

		public TemplateEditWindow(UiGlobal uiGlobal, string templateName, MappingViewNodeList viewNodeList, WorkbookData workbookData)
		{
			this.InitializeComponent();

			_uiGlobal = uiGlobal;
			_templateName = templateName;
			_viewNodeList = viewNodeList;
			_workbookData = workbookData;

			SaveButton.Click += (a, b) => this.SaveTemplate();
			LoadButton.Click += (a, b) => this.LoadTemplate();
			CloseButton.Click += (a, b) => this.Close();
		}

		/// <summary>
		/// Saves the template with every checked item's position written as a cell comment.
		/// </summary>
		private void SaveTemplate()
		{
			var ext = WorkbookData.GetFileExt(_workbookData.ContainsMacro);
			var helper = SaveFileDialogHelper.GetFilterDialog(_uiGlobal, "Excel テンプレートの保存先", ExcelFileFilter, ext);
			helper.Dialog.FileName = UtilitiesLib.IO.FileUtility.GetSafeFileName(_templateName) + "." + ext;
			if (!string.IsNullOrEmpty(_defaultPath)) helper.Dialog.InitialDirectory = Path.GetDirectoryName(_defaultPath);
			if (helper.Dialog.ShowDialog(this) != true) return;

			var path = helper.FileName;
			try
			{
				var workbook = new MappingLocationSetter(_workbookData.Workbook).SetLocation(_viewNodeList);
				workbook.Save(path, WorkbookData.GetSaveFormat(path));
				_defaultPath = path;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				_uiGlobal.ShowMessage($"保存できませんでした。\n{ex.Message}", Title);
			}
		}

		/// <summary>
		/// Reads the edited file: its comments give the items their positions and are removed.
		/// </summary>
		private void LoadTemplate()
		{
			var path = GetExcelTemplatePath(_defaultPath, Title);
			if (string.IsNullOrEmpty(path)) return;

			var message = OutputManager.CheckExcelTemplateFile(path);
			if (message != null)
			{
				_uiGlobal.ShowMessage(message, Title);
				return;
			}

			try
			{
				var setter = new MappingLocationSetter(WorkbookManipulator.ReadWorkbook(path));
				// Without any position comment the items keep their positions (the nodes are left
				// as they are); the comments are stripped either way.
				ShouldUpdateControls = setter.HasMappingLocation();
				var (workbook, _) = setter.GetLocation(ShouldUpdateControls ? _viewNodeList : null);
				RegisteringWorkbookData = new WorkbookData(workbook, path);
				_defaultPath = path;
				this.Close();
			}
			catch (Exception ex)
			{
				App.WriteErrorLog("template edit Excel error", ex);
				_uiGlobal.ShowMessage("Excel ファイルの読み込みに失敗しました。", Title);
			}
		}

		/// <summary>
		/// Asks for an Excel template file; null when cancelled.
		/// </summary>
		public static string GetExcelTemplatePath(string defaultPath, string title)
		{
			var dialog = new OpenFileDialog
			{
				Title = title,
				Filter = ExcelFileFilter,
			};
			if (!string.IsNullOrEmpty(defaultPath))
			{
				dialog.InitialDirectory = Path.GetDirectoryName(defaultPath);
				dialog.FileName = Path.GetFileName(defaultPath);
			}
			return dialog.ShowDialog() == true ? dialog.FileName : null;
		}
	}
}
