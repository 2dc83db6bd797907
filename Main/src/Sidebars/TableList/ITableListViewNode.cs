/*
 * Table list sidebar node exposing a table layout id and its table.
 */
using DataStructure;

namespace Main.Sidebars.TableList
{
	public interface ITableListViewNode
	{
		long TableLayoutId { get; }

		ITable GetTable();
	}
}
