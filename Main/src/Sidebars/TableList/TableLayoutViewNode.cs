/*
 * Represents one saved layout of a table in the sidebar list; it stores the layout's id and name
 * from layout content and gets its table from the parent table node.
 */
using DataStructure;
using Main.LayoutKeeping;

namespace Main.Sidebars.TableList
{
	internal class TableLayoutViewNode : ITableListViewNode
	{
		public long TableLayoutId { get; private set; }

		public string Name { get; set; }

		public ITable GetTable()
		{
			return _parent.GetTable();
		}

		private readonly TableViewNode _parent;

		public TableLayoutViewNode(TableViewNode parent)
		{
			_parent = parent;
		}

		public void SetLayoutContent(TableLayoutContent.LayoutContent layoutContent)
		{
			TableLayoutId = layoutContent.Id;
			Name = layoutContent.Name;
		}
	}
}
