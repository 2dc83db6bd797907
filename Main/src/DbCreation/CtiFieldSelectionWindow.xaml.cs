/*
 * Modal dialog that lets the user pick, for one table, the field that CTI searches by telephone
 * number and the fields to display. Both candidate lists come from the table's root fields, read
 * under the database's access lock. OK stores a CtiCustomCreationSetting in CtiCustom and closes
 * the dialog. Cancel closes it with CtiCustom left null.
 */
using System.Linq;
using System.Windows;
using DataStructure;
using Main.Cti;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.DbCreation
{
	/// <summary>
	/// CtiFieldSelectionWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class CtiFieldSelectionWindow : Window
	{
		public CtiFieldSelectionWindow( UiGlobal uiGlobal, ITable table )
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_table = table;

			SearchFieldComboEditor.SetupSelectComboEditor();
			var items = GetSearchFieldComboItems( _table );
			SearchFieldComboEditor.ItemsSource = items;

			ErrorHelpLink.SetHelp( "短いテキスト型で書式が「電話番号」のフィールドが必要です。\n" +
								   "テーブル内容確認画面にてフィールドの定義を変更するか、\n" +
								   "電話番号のデータがある表を入力して下さい。" );

			MultiNumberHelpLink.SetHelp( "一人につき複数の電話番号を検索対象にするには2種類の方法があります。\n" +
										 "方法1：電話番号のフィールドの定義で「複数値」をオンにする。(デモデータ参照)\n" +
									     "方法2：書式が「電話番号」のフィールドを複数追加してデータベースを作成。\n" +
									     "　　　その後、[CTI]-[CTI設定]メニュー →「着信ポップアップ」タブ →\n" +
									     "　　　検索テーブルの「設定」ボタンから検索対象を複数指定する。");

			// The first candidate is preselected; with no candidates, the error panel stays
			// visible and the search combo stays empty.
			if ( items.Length != 0 )
			{
				SearchFieldComboEditor.SelectedItem = items.First();
				ErrorPanel.Visibility = Visibility.Hidden;
			}
			else
			{
				MultiNumberHelpLink.Visibility = Visibility.Hidden;			// 方法2は使用できないので
			}

			DisplayFieldsComboEditor.SetupSelectComboEditor();
			DisplayFieldsComboEditor.CheckBoxVisibility = Visibility.Visible;
			DisplayFieldsComboEditor.AllowMultipleSelection = true;
			DisplayFieldsComboEditor.ItemsSource = GetDisplayFieldComboItems( _table );

			OkButton.Click += OkButtonClick;
			CancelButton.Click += ( _, _ ) => Close();
		}

		private readonly UiGlobal _uiGlobal;
		private readonly ITable _table;
		public CtiCustomCreationSetting? CtiCustom { get; private set; }

		private static ComboEditorItem<FieldId>[] GetSearchFieldComboItems( ITable table )
		{
			// ToArray runs while the lock is held, so all fields are read before the lock is
			// released at the end of the method.
			using var _ = table.Db.BeginAccessLock();

			return table!.GetRootFields()
						 .Where( CtiUtility.CanBeTelSearch )
						 .Select( f => new ComboEditorItem<FieldId>( f.Id, f.Name ) )
						 .ToArray();
		}

		private static ComboEditorItem<FieldId>[] GetDisplayFieldComboItems( ITable table )
		{
			using var _ = table.Db.BeginAccessLock();
			return table.GetRootFields().Select( f => new ComboEditorItem<FieldId>( f.Id, f.Name ) ).ToArray();
		}

		private void OkButtonClick( object? sender, RoutedEventArgs e )
		{
			// A missing selection, or one that is not a FieldId, becomes FieldId.Empty.
			var searchFieldId = ( SearchFieldComboEditor.SelectedValue as FieldId? ) ?? FieldId.Empty;
			if ( searchFieldId.IsEmpty )
			{
				// 検索フィールドの指定がない時は着信ポップアップで使用出来ない
				var message = $"検索フィールドの指定がないと「{_table.Name}」テーブルの情報を着信ポップアップに表示出来ません。処理を続行しますか？";
				// Any answer other than OK returns and leaves the dialog open with CtiCustom
				// unchanged.
				if ( _uiGlobal.ShowMessage( message, Title, MessageBoxButton.OKCancel ) != MessageBoxResult.OK ) return;
			}

			CtiCustom = new CtiCustomCreationSetting
			{
				SearchTable = _table,
				SearchFieldId = searchFieldId,
				DisplayFieldIds = GetFieldIds( DisplayFieldsComboEditor.SelectedValues?.Cast<object>().ToArray() )
			};

			Close();
		}

		private static FieldId[]? GetFieldIds( object[]? selectedValues )
		{
			// No selection yields null rather than an empty array.
			if ( selectedValues is null || selectedValues.Length == 0 ) return null;
			return selectedValues.Select( value => (FieldId) value ).ToArray();
		}
	}
}
