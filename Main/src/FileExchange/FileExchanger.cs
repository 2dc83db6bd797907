/*
 * Drives importing CSV/TSV files into tables and exporting tables from a record list pane,
 * checking table count and permissions before any window opens. Import first reuses any open
 * import window; otherwise it asks for a file and opens the settings window. The settings and
 * confirm windows are a pair held in two fields: showing one hides the other, and closing one
 * closes the other and clears its field. Export opens a modal window owned by the pane's window.
 * As an edit manager it never has data to commit and passes a lost edit lock on to the confirm
 * window.
 */
using Main.Data;
using Main.FileExchange.Export;
using Main.FileExchange.Import;
using Main.MainPanes.RecordList;
using Main.TableManagement;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using UiSupporting;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using DataStructure.Permissions;

namespace Main.FileExchange
{
	public class FileExchanger : IUiEditManager
	{
		Main.Data.MainContainer		  Main				=> _uiGlobal.Container<MainContainer>();
		DataStructure.IDatabase          Db				=> _uiGlobal.Db;
		DataStructure.Permissions.DbPermissionsHolder              DbPermissions         => _uiGlobal.DbPermissions;
		TableManager TableManager		=> Main.TableManager;
		readonly UiGlobal          _uiGlobal;
		ImportSettingWindow        _importSetting;
		ImportConfirmWindow        _importConfirm;


		public FileExchanger( UiGlobal uiGlobal )
		{
			_uiGlobal = uiGlobal;
		}


		public void Import( RecordListPane recordListPane )
		{
			// With no tables at all, the user is sent straight to table creation instead of the
			// import dialogs.
			if ( GetTableCount() == 0 )
			{
				_uiGlobal.ShowMessage( "インポート先のテーブルがありません。\nまず、テーブルを作成して下さい。" );
				TableManager.NewTable( _uiGlobal.GetWindow() );
				return;
			}

			// When a pane with a table is given, only that table's permission is checked;
			// otherwise import is allowed if at least one visible table permits it.
			var table = recordListPane?.Table;
			if ( table != null )
			{
				if ( !DbPermissions.CanUseTableFunction( TableFunctionType.Import, table.Id ) )
				{
					_uiGlobal.ShowNotPermittedMessage( table.Name + "テーブルのインポート" );
					return;
				}
			}
			else
			{
				if ( !CanUseImport() )
				{ 
					_uiGlobal.ShowNotPermittedMessage( "インポート" );
					return;
				}
			}

			// An open import session is brought to the front instead of starting a second one, and
			// no new file is asked for.
			var win = GetImportWindow();
			if ( win != null )
			{
				win.ActivateWindow();
				return;
			}

			var path = GetImportFilePath();
			if ( string.IsNullOrEmpty(path) )
				return;
			
			ShowImportSetting( path, recordListPane );
		}
		
		bool CanUseImport()
		{
			// Table ids are read while holding the database access lock.
			using ( Db.BeginAccessLock() )
				return Db.TableIds.Any( id => DbPermissions.IsTableVisible(id) && DbPermissions.CanUseTableFunction(TableFunctionType.Import, id) );
		}

		int GetTableCount()
		{
			using ( Db.BeginAccessLock() )
				return Db.TableIds.Length;
		}

		public void ShowImportSetting( string path = null, RecordListPane recordListPane = null )
		{
			var controlledTable = recordListPane?.Table;

			// The path and table are only applied when the window is created; a reused window
			// keeps its earlier values.
			if ( _importSetting == null )
			{
				_importSetting = new ImportSettingWindow( _uiGlobal, this, path, controlledTable, recordListPane );
				_importSetting.Closed += ImportSettingClosed;
				_importSetting.Show();
			}
			else
				_importSetting.ActivateWindow();

			// Hiding the confirm window keeps only one of the pair visible.
			_importConfirm?.Hide();
		}

		public void ShowImportConfirm( ImportSettingModel setting, RecordListPane recordListPane = null )
		{
			if ( _importConfirm == null )
			{
				_importConfirm = new ImportConfirmWindow(_uiGlobal, this);

				// The confirm window takes the settings window's position only when that window is
				// visible, so it appears in the same place.
				if ( _importSetting != null && _importSetting.IsVisible )
				{
					_importConfirm.WindowStartupLocation = WindowStartupLocation.Manual;
					_importConfirm.Left = _importSetting.Left;
					_importConfirm.Top = _importSetting.Top;
				}

				var zoom = recordListPane?.Zoom;
				if ( zoom != null )
					_importConfirm.SetZoom( zoom.Value );
				
				_importConfirm.Closed += ImportConfirmClosed;
				_importConfirm.Show();
			}
			else
				_importConfirm.ActivateWindow();

			_importSetting?.Hide();

			// Import runs on every call, including when an existing confirm window is reused.
			_importConfirm.Import( setting );
		}

		/// <summary>
		/// Visible windows win, the confirm window before the settings window; hidden ones are
		/// returned only as a fallback.
		/// </summary>
		Window GetImportWindow()
		{
			if ( _importConfirm != null && _importConfirm.IsVisible )
				return _importConfirm;

			if ( _importSetting != null && _importSetting.IsVisible )
				return _importSetting;
			
			if ( _importConfirm != null )
				return _importConfirm;
			
			if ( _importSetting != null )
				return _importSetting;

			return null;
		}

		/// <summary>
		/// The field is cleared before closing the partner, so when the partner's handler calls
		/// Close on this field it finds null and the chain ends.
		/// </summary>
		void ImportSettingClosed( object sender, EventArgs e )
		{
			_importSetting.Closed -= ImportSettingClosed;
			_importSetting = null;
			_importConfirm?.Close();
		}

		void ImportConfirmClosed( object sender, EventArgs e )
		{
			_importConfirm.Closed -= ImportConfirmClosed;
			_importConfirm = null;
			_importSetting?.Close();
		}

		public static string GetImportFilePath()
		{
			var dlg = new OpenFileDialog
			{
				Title = "インポートするファイルの選択" ,
				Filter = "CSV,TSVファイル (*.txt;*.csv;*.tab;*.tsv)|*.txt;*.csv;*.tab;*.tsv|すべてのファイル (*.*)|*.*"
			};

			// ShowDialog returns a nullable bool; both false and null count as cancel and give
			// null.
			if ( dlg.ShowDialog() != true )
				return null;

			return dlg.FileName;
		}
		
		public void Export( RecordListPane recordListPane )
		{
			if ( recordListPane == null )
			{
				_uiGlobal.ShowMessage( "エクスポート対象のテーブルを開いて下さい。" );
				return;
			}

			var table = recordListPane.Table;
			if ( !DbPermissions.CanUseTableFunction( TableFunctionType.Export, table.Id ) )
			{
				_uiGlobal.ShowNotPermittedMessage( table.Name + "テーブルのエクスポート" );
				return;
			}

			var win   = new ExportWindow(_uiGlobal, recordListPane);
			win.Owner = recordListPane.FindWindow();
			win.ShowDialog();
		}

		/// <summary>
		/// Nothing is held for commit, so commit always reports success.
		/// </summary>
		public bool HasDataToCommit()
		{
			return false;
		}

		public Task<EditingResult> CommitDataAsync()
		{
			return Task.FromResult( EditingResult.Success() );
		}

		public void LostEditLock()
		{
			_importConfirm?.LostEditLock();
		}

		public void CloseAll()
		{
			_importSetting?.Close();
			_importConfirm?.Close();
		}
	}
}
