/*
 * Lists every other table that has a link field pointing at a given table, one button per linking
 * field. Call Setup first, because Db and Main both read from the stored UiGlobal. UpdateBody
 * walks each table's band tree recursively to find the fields whose link target is the shown
 * table. It rebuilds the panel only when the schema age has moved past the caller's last age.
 * Clicking a button opens that field's definition in the referring table.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Ribbon;
using Main.Data;
using DataStructure;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.FieldDefinition
{
	// テーブルが参照されているが現れるテーブルの一覧を表示する
	public partial class RefTablePane : UserControl
	{
		private UiGlobal _uiGlobal;
		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		private DataStructure.IDatabase Db => _uiGlobal.Db;

		public RefTablePane()
		{
			InitializeComponent();
			ControlUtility.SetupGroupBox(MainGroupBox);
			RefTableHelpLink.SetHelp(
				"このテーブルにリンクしたリンク元のテーブルです。\n" +
				"カード形式で開くと開いたレコードとリンクしているリンク元レコードの一覧が表示されます。\n" +
				"例えば、顧客毎に予約の管理などが出来るようになります。");

			HowToAddHelpLink.SetHelp(
				"関連づけたいテーブルのテーブル定義を開き、" +
				"データ型がダイレクトリンクかキーリンクのフィールドを追加して下さい。\n" +
				"そして、リンク対象としてこのテーブルを指定して下さい。");
		}

		public void Setup(UiGlobal uiGlobal)
		{
			_uiGlobal = uiGlobal;
		}

		public void UpdateBody(DataStructure.ITable table, long lastAge)
		{
			// The rebuild is skipped unless the schema has changed since lastAge; for example,
			// lastAge 5 with a current age of 5 leaves the existing buttons in place.
			if (!(lastAge < Db.GetAllSchemaAge()))
				return;

			var children = BodyStackPanel.Children;
			children.Clear();

			foreach (var refTable in Db.GetTablesBySort())
			{
				// The shown table itself is skipped, so its own self links are never listed here.
				if (refTable == table)
					continue;

				var list = new List<DataStructure.IField>();
				GetLinkField(refTable.GetRootBand(), table.Id, list);

				// Field names are added only when one table links through two or more fields; a
				// table with two link fields gets two buttons, "name(field1)" and "name(field2)",
				// so they can be told apart.
				bool showFieldName = list.Count > 1;
				foreach (var field in list)
					AddButton(children, refTable, field, showFieldName);
			}
		}

		private void AddButton(UIElementCollection children, DataStructure.ITable table, DataStructure.IField field, bool showFieldName)
		{
			// Concatenating null adds nothing, so a table with a single link field shows just its
			// name.
			string name = table.Name + (showFieldName ? "(" + field.Name + ")" : null);

			var buttonTool = new ButtonTool {
				Content = name,
			};
			buttonTool.Click += (a, b) => {
				Main.TableManager.OpenFieldDefinition(table.Id, field.Id);
			};
			children.Add(buttonTool);
		}

		/// <summary>
		/// Searches depth first: the band's own fields come before those of each child band, and
		/// list accumulates matches across the recursive calls.
		/// </summary>
		private static void GetLinkField(DataStructure.IBand band, DataStructure.TableId tableId, List<DataStructure.IField> list)
		{
			foreach (var field in band.GetFields())
			{
				if (!field.IsLink())
					continue;

				if (field.LinkInfo.LinkTableId == tableId)
					list.Add(field);
			}

			foreach (var child in band.GetChildren())
				GetLinkField(child, tableId, list);
		}
	}
}
