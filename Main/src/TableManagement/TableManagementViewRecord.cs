/*
 * Turns one table into a list row. Name and FieldNames carry DisplayName attributes, and
 * FieldNames lists only the root fields the permissions let the user see.
 */
using System.ComponentModel;
using System.Linq;
using DataStructure;
using DataStructure.Permissions;

namespace Main.TableManagement
{
	internal class TableManagementViewRecord
	{
		private readonly ITable _table;
		private readonly DbPermissionsHolder _dbPermissions;

		internal TableId Id => _table.Id;
		internal ITable Table => _table;

		public TableManagementViewRecord(ITable table, DbPermissionsHolder dbPermissions)
		{
			_table = table;
			_dbPermissions = dbPermissions;
		}

		[DisplayName("　名前　")]
		public string Name => _table.Name;

		[DisplayName("　フィールド　")]
		public string FieldNames
		{
			get
			{
				// Holds the database access lock while reading, and rebuilds the string on every
				// get. For example, fields A, B and C with B hidden give "A, C".
				using (_table.Db.BeginAccessLock())
					return string.Join(", ", _table.GetRootFields().Where(field => _dbPermissions.IsFieldVisible(Id, field.Id)).Select(field => field.Name));
			}
		}
	}
}
