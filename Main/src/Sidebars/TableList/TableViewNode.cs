/*
 * View model for one table node in the sidebar list. It tracks editing state (deleting, renaming,
 * EditInfo) and holds child layout nodes. The children are rebuilt from a TableContent, and
 * existing nodes are reused when their layout id is still present.
 */
using System.Collections.Generic;
using System.Linq;
using UiSupporting.Mvvm;
using DataStructure;

using static Main.LayoutKeeping.TableLayoutContent;

namespace Main.Sidebars.TableList
{
    class TableViewNode : AbstractViewModel, ITableListViewNode
    {
        private readonly ITable _table;
        private bool _isExpanded;

        internal UiSupporting.EditInfo EditInfo { get; }
        internal bool IsDeleting { get; set; }

        /// <summary>
        /// True while deleting, renaming, or while EditInfo holds any edit.
        /// </summary>
        internal bool IsEditing => IsDeleting || IsNameEditing || !EditInfo.IsNoEdit;

        public long TableLayoutId => -1;       // TableViewNode には TableLayoutContent がないため。

        private bool _isNameEditing;
        /// <summary>
        /// Turning renaming on snapshots the table's current name into the edit buffer. Turning it
        /// off leaves the buffer as it is.
        /// </summary>
        internal bool IsNameEditing
        {
            get => _isNameEditing;
            set
            {
                if (value)
                {
                    _editingName = GetTable().Name;
                }
                _isNameEditing = value;
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetValue(ref _isExpanded, value); }
        }

        private string _editingName;
        public string Name
        {
            // Shows the edit buffer while renaming and the live table name otherwise, so setting
            // Name outside renaming does not change what is displayed.
            get => IsNameEditing ? _editingName : GetTable().Name;
            set => SetValue(ref _editingName, value);
        }

        public List<TableLayoutViewNode> TableLayouts { get; } = new List<TableLayoutViewNode>();

        public TableViewNode(ITable table)
        {
            _table = table;
            EditInfo = new UiSupporting.EditInfo();
        }

        public ITable GetTable()
        {
            return _table;
        }

        public void ClearEditing()
        {
            IsDeleting = false;
            IsNameEditing = false;
            EditInfo.Clear();
        }


        public void UpdateChildren(TableContent tableContent)
        {
            // Layout ids among the existing children must be unique, or ToDictionary throws.
            // Reused nodes keep their state, and nodes for layouts that are gone are dropped.
            var map = TableLayouts.ToDictionary(l => l.TableLayoutId);

            TableLayouts.Clear();
            if (tableContent == null)       // Field に紐づく TableLayoutContent がない場合 (既に割り当て解除されている場合とか) を考慮。FIELD の削除時に UpdateChildren() で Field に紐づく TableLayoutNode も削除しておきたいのもう1つの理由。
            {
                return;
            }

            foreach (var layout in tableContent.GetOrderedNamedLayouts())
            {
                if(! map.TryGetValue(layout.Id, out var tableLayoutNode))
                {
                    tableLayoutNode = new TableLayoutViewNode(this);
                }

                tableLayoutNode.SetLayoutContent(layout);
                TableLayouts.Add(tableLayoutNode);
            }
        }
    }
}
