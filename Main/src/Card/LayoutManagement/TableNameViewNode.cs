using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using DataStructure;
using UtilitiesLib.Collections;

namespace Main.Card.LayoutManagement
{
    /// <summary>
    /// A table in the layout management window's table tree, shown by its name.
    /// </summary>
    internal class TableNameViewNode
    {
        public TableId TableId { get; }
        public string Name { get; }

        public TableNameViewNode(ITable table)
        {
            TableId = table.Id;
            Name = table.Name;
        }
    }

    /// <summary>
    /// The tables of the layout management window's tree; rebuilt from the current tables and
    /// announced to the tree with <see cref="InvokeCollectionChanged"/>.
    /// </summary>
    internal class TableNameViewNodeList : AbstractList<TableNameViewNode>, INotifyCollectionChanged
    {
        private List<TableNameViewNode> _list = new List<TableNameViewNode>();

        public event NotifyCollectionChangedEventHandler CollectionChanged = (a, b) => { };

        public void UpdateNodes(IEnumerable<ITable> tables)
        {
            _list = tables.Select(table => new TableNameViewNode(table)).ToList();
        }

        public void InvokeCollectionChanged()
        {
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override int ListGetCount() => _list.Count;
        protected override TableNameViewNode ListGetItem(int index) => _list[index];
        protected override IEnumerator<TableNameViewNode> ListGetEnumerator() => _list.GetEnumerator();
    }
}
