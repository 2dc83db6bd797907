/*
 * Checks the add-table permission first and then runs a chain of windows on a
 * WindowTransitionStack whose callbacks come from this class. Once the name window moves forward,
 * NextAction creates a table from the database, gives it the entered name and opens a
 * field-definition window. The TableManager tracks that window until it closes, and each commit
 * goes to the optional callback. Field-definition and confirm windows end the chain.
 */
using System;
using DataStructure;
using Main.FieldDefinition;
using UiSupporting.UiUtilities;

namespace Main.TableManagement
{
	internal class TableCreationManager
	{
		private readonly UiSupporting.UiGlobal _uiGlobal;
		private readonly TableManager _tableManager;
		private readonly Action<long, ITable> _tableAddedAction;

		private IDatabase Db => _uiGlobal.Db;
		private DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

		public TableCreationManager(UiSupporting.UiGlobal uiGlobal, TableManager tableManager, Action<long, ITable> tableAddedAction = null)
		{
			_uiGlobal = uiGlobal;
			_tableManager = tableManager;
			_tableAddedAction = tableAddedAction;
		}

		public void Start(System.Windows.Window ownerWindow)
		{
			// Nothing is created and no window opens when the permission is refused.
			if (!DbPermissions.CanAddTable())
			{
				_uiGlobal.ShowNotPermittedMessage("テーブル追加");
				return;
			}

			var stack = new WindowTransitionStack(ownerWindow)
			{
				NextActionFunc = NextAction,
				IsLastWindowFunc = IsLastWindow,
			};
			var window = new TableCreationStartWindow(_uiGlobal, stack);
			stack.SetWindowIcon(window.Icon);
			stack.OpenWindow(window);
		}

		/// <summary>
		/// Ends the chain at the field-definition window for the manual path or at the confirm
		/// window for the import path.
		/// </summary>
		private static bool IsLastWindow(System.Windows.Window window)
		{
			return window is FieldDefinitionWindow || window is FileExchange.TableMaking.TableConfirmWindow;
		}

		/// <summary>
		/// Returns false only after opening the next window itself from a TableNameWindow, and
		/// returns true for any other source window.
		/// </summary>
		private bool NextAction(WindowTransitionStack stack, System.Windows.Window sourceWindow)
		{
			if (sourceWindow is TableNameWindow tableNameWindow)
			{
				// The table object exists only from this point, after the name step has produced a
				// name.
				var table = Db.CreateTable();
				table.Name = tableNameWindow.TableName;

				var window = new FieldDefinitionWindow(_uiGlobal, table, null, stack);
				// Committed forwards the new age and the table only when a callback was supplied.
				if (_tableAddedAction != null)
					window.Committed += (sender, e) => { _tableAddedAction(e.NewAge, e.Table); };
				// Registered before opening and removed on Closed, so the manager tracks the
				// window for its whole life.
				window.Closed += (a, b) => { _tableManager.FieldDefinitionWindowRemoved(window); };

				_tableManager.FieldDefinitionWindowAdded(window);

				stack.OpenWindow(window);
				return false;
			}

			return true;
		}
	}
}
