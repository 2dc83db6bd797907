/*
 * Lets the user pick the output folder, the kind of file name, whether to recreate the folder, and
 * what to open after output. It also previews the file name that the first target record would
 * get. Folder and recreate-folder controls bind to the shared OutputOptionData through
 * DataContext. The after-output radio buttons are synced by hand: their Checked handlers write
 * Operation, and the data's PropertyChanged pushes Operation back into them. The preview is
 * recomputed when the file-name combo changes or when UpdateControlsAsync is called, and it reads
 * the output type, template and records from the parent window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using DataStructure;
using DataStructure.Calculation;
using Infragistics.Controls.Editors;
using JetBrains.Annotations;
using UiSupporting;
using UiSupporting.Behaviors;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Output.Starting
{
	public partial class FileOptionPane : IOptionPane
	{
		private readonly OutputOptionData _optionData;
		private readonly OutputStartingWindow _parentWindow;

		public FileOptionPane(OutputOptionData optionData, OutputStartingWindow parentWindow)
		{
			this.InitializeComponent();

			_optionData = optionData;
			_parentWindow = parentWindow;
			
			PlaceHolderBehavior.SetPlaceHolderText(this.FolderTextBox, optionData.DefaultFolderName);
			// This binding names no source, so it resolves against DataContext, which is assigned
			// further down; a Folder set by FolderButtonClick then shows in the box.
			this.FolderTextBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, nameof(OutputOptionData.Folder) );
			RemakeFolderHelpLink.SetHelp("出力を実行する前にフォルダを再作成します。\n以前の出力ファイルがすべて削除されます。");

			ControlUtility.SetupSelectComboEditor( this.FileComboEditor, "FileNameType" );
			ComboEditorItem<OutputFileNameType>[] fileNameItems = ComboEditorItem<OutputFileNameType>.GetEnumItems();
			FileComboEditor.SelectionChanged += FileComboEditorSelectionChanged;
			this.FileComboEditor.ItemsSource = fileNameItems;  // 呼び出し後にSelectionChangedを設定するとSelectionChangedは通知されない

			ControlUtility.SetupCheckBox( this.RemakeFolderCheckBox );
			RemakeFolderCheckBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, nameof(OutputOptionData.RemakeFolder));

			// The buttons are set from the stored Operation before their Checked handlers are
			// attached, so this initial state is not written back into the option data.
			SetOperationAfterOutput( optionData.Operation );
			
			this.DataContext = optionData;
			SetupOperationRadioButton( this.FolderOpenRadioButton );
			SetupOperationRadioButton( this.FileOpenRadioButton );
			SetupOperationRadioButton( this.NothingRadioButton );
			
			optionData.PropertyChanged += OptionDataPropertyChanged;
			FolderButton.Click += FolderButtonClick;
			CustomNameButton.Click += CustomNameButtonClick;
			FileNameTextBox.MouseEnter += FileNameTextBoxMouseEnter;
		}
		
		private void SetupOperationRadioButton(System.Windows.Controls.RadioButton radioButton)
		{
			ControlUtility.SetupCheckBox( radioButton );
			radioButton.Checked += (s, e) => { _optionData.Operation = GetOperationAfterOutput(); };
		}


		private OutputFileNameType? GetFileNameType()
		{
			var item = FileComboEditor.SelectedItem as ComboEditorItem<OutputFileNameType>;
			return item?.Value;
		}

		[CanBeNull]
		private IRootRecord GetFirstRecord()
		{
			// A null record list and an empty list both give null, which leaves the preview empty.
			var records = _parentWindow.GetTargetRecords( false );
			return records?.FirstOrDefault();
		}

		private async Task<string> GetRealFileNameAsync(OutputFileNameType? fileNameType)
		{
			if ( ! fileNameType.HasValue ) return "";

			var outputType = _parentWindow.GetSelectedOutputType();
			var templateData = _parentWindow.GetSelectedTemplateData();
			var record = this.GetFirstRecord();
			
			// Each missing piece yields an empty string rather than an error: no file-name kind,
			// an output type that writes no file, no selected template, or no target record.
			if ( ! OutputStartingWindow.IsFileOutput( outputType ) || templateData == null || record == null ) return "";

			// カスタムファイル名が設定されていない場合は出力できない
			if ( fileNameType.Value == OutputFileNameType.Custom && string.IsNullOrEmpty( templateData.CustomFileNameFormula ) ) return "";

			var outputManager = _parentWindow.OutputManager;
			// The template data is loaded before the database lock is taken, and the lock covers
			// only the name calculation.
			await templateData.LoadTemplateData(null, outputManager);

			using (_parentWindow.Db.BeginAccessLock())
			{
				// The preview treats the first record as record 1 of N, where N is the current
				// target count (0 when the window returns null), so a formula using these values
				// shows the first output file's name.
				var calculationInfo = new CalculationContextInfo
				{
					TemplateName = templateData.Name,
					OutputRecordNo = 1,
					OutputRecordCount = _parentWindow.GetTargetRecords( false )?.Count ?? 0,
				};
				return RecordOutputRunner.GetFileName( fileNameType.Value, outputType, templateData, record, calculationInfo );
			}
		}

		private async void FileComboEditorSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// With nothing selected, GetValueOrDefault gives the enum's default value, and that
			// value decides whether the button is enabled.
			var fileNameType = GetFileNameType().GetValueOrDefault();
			CustomNameButton.IsEnabled = fileNameType == OutputFileNameType.Custom || fileNameType == OutputFileNameType.TemplateName;

			await this.UpdateRealFileNameAsync();
		}

		private async Task UpdateRealFileNameAsync()
		{
			var fileNameType = GetFileNameType();
			var fileName = await GetRealFileNameAsync( fileNameType );
			FileNameTextBox.Text = fileName;
		}

		private void FileNameTextBoxMouseEnter(object sender, MouseEventArgs e)
		{
			var fileName = FileNameTextBox.Text;
			// The tooltip is set only when the text does not fit; otherwise it is cleared so an
			// old tooltip does not linger.
			FileNameTextBox.ToolTip = ControlUtility.IsTextTooLong(FileNameTextBox, fileName) ? fileName : null;
		}

		private void OptionDataPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(OutputOptionData.Operation))
			{
				// Keeps the radio buttons in step when Operation is changed elsewhere, including
				// by the buttons' own Checked handler.
				this.SetOperationAfterOutput( _optionData.Operation );
			}
		}

		private OperationAfterOutput GetOperationAfterOutput()
		{
			if ( this.FolderOpenRadioButton.IsChecked == true ) return OperationAfterOutput.OpenFolder;
			if ( this.FileOpenRadioButton.IsChecked == true   ) return OperationAfterOutput.OpenFile;
			return OperationAfterOutput.Nothing;
		}

		private void SetOperationAfterOutput(OperationAfterOutput operation)
		{
			this.FolderOpenRadioButton.IsChecked = operation == OperationAfterOutput.OpenFolder;
			this.FileOpenRadioButton.IsChecked   = operation == OperationAfterOutput.OpenFile;
			this.NothingRadioButton.IsChecked    = operation == OperationAfterOutput.Nothing;
		}

		private void FolderButtonClick(object sender, RoutedEventArgs e)
		{
			var folder = _optionData.FolderReal;
			// Only the default folder is created in advance, and only if it is missing, so the
			// dialog can open on it; a failure here is swallowed and the dialog opens anyway.
			if (folder == _optionData.DefaultFolder && ! System.IO.Directory.Exists(folder) )
			{
				try
				{
					System.IO.Directory.CreateDirectory(folder);
				}
				catch { }
			}

			var folderBrowser = new System.Windows.Forms.FolderBrowserDialog
					            {
						            Description = "出力結果を保存するフォルダを指定してください。",
						            SelectedPath = folder,
						            ShowNewFolderButton = true,
					            };
			
			if ( folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK )
			{
				// Cancelling leaves Folder unchanged; on OK the bound text box picks up the new
				// path.
				_optionData.Folder = folderBrowser.SelectedPath;
			}
		}

		private async void CustomNameButtonClick(object sender, RoutedEventArgs e)
		{
			var uiGlobal = _parentWindow.UiGlobal;
			var templateData = _parentWindow.GetSelectedTemplateData();
			if ( templateData == null )
			{
				uiGlobal.ShowMessage( "出力テンプレートを選択して下さい。", "名前変更" );
				return;
			}
			
			await _parentWindow.OutputManager.RenameTemplate( uiGlobal, _parentWindow, templateData );
		}

		public void Validate()
		{
			// Only the Custom kind is checked, and it needs both a selected template and a
			// non-empty CustomFileNameFormula; each failure throws InvalidOperationException with
			// a message meant for the user.
			if (_optionData.FileNameType == OutputFileNameType.Custom)
			{
				var templateData = _parentWindow.GetSelectedTemplateData();
				if ( templateData == null )
				{
					throw new InvalidOperationException( "出力テンプレートを選択して下さい。" );
				}
				if ( string.IsNullOrEmpty( templateData.CustomFileNameFormula ) )
				{
					throw new InvalidOperationException( "[...] ボタンからカスタムファイル名を指定して下さい。" );
				}
			}
		}

		public async Task UpdateControlsAsync()
		{
			await UpdateRealFileNameAsync();
		}

		/// <summary>
		/// Forwards the interface's Visibility to the element's own, so the owner can show or hide
		/// the pane through IOptionPane.
		/// </summary>
		Visibility IOptionPane.Visibility
		{
			get => this.Visibility;
			set => this.Visibility = value;
		}
	}

}
