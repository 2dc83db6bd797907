/*
 * Bundles a table, the selected field ids and the container that owns the shared popup and makes
 * replacement values; the properties are set only by the constructor.
 */
using DataStructure;

namespace UiSupporting.DataGrid.FieldIdSelection
{
	public class FieldIdsValue
	{
		//
		// プロパティ群
		//
		public ITable Table { get; private set; }
		public FieldId[] FieldIds { get; private set; }
		public IFieldIdSelectionContainer Container { get; private set; }
		private IDatabase Db => Table.Db;

		//
		// コンストラクタ
		//
		public FieldIdsValue(ITable table, FieldId[] fieldIds, IFieldIdSelectionContainer container)
		{
			Table = table;
			FieldIds = fieldIds;
			Container = container;
		}
	}
}
