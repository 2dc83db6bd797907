using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using UtilitiesLib.Basic;
using UtilitiesLib.Collections;

namespace Main.Sidebars.TableList
{
    /// <summary>
    /// The table nodes the sidebar shows: the current tables, narrowed by the search text, with the expansion
    /// state kept across rebuilds and in the saved layout.
    /// </summary>
    class TableViewNodeList : AbstractList<TableViewNode>, INotifyCollectionChanged
    {
        /// <summary>
        /// _allNodes is the unfiltered set; _list is the filtered view that the count, indexer and
        /// enumerator serve.
        /// </summary>
        private readonly List<TableViewNode> _allNodes = new List<TableViewNode>();
        private List<TableViewNode> _list = new List<TableViewNode>();
        private Dictionary<int, bool> _savedExpansions = new Dictionary<int, bool>();
        private string _filter;

        /// <summary>
        /// The empty handler lets CollectionChanged be invoked without a null check.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged = (a, b) => { };

        public TableListSidebarContent.TableNodeContent[] GetContent()
        {
            return _allNodes.Select(node => new TableListSidebarContent.TableNodeContent
            {
                Table = node.GetTable().Id.Value,
                IsExpanded = node.IsExpanded,
            }).ToArray();
        }

        /// <summary>
        /// The saved expansion state, applied to the nodes now and to those that come later.
        /// </summary>
        public void SetContent(TableListSidebarContent.TableNodeContent[] contents)
        {
            // A null array clears the saved state and null entries are skipped. For duplicate
            // tables the first entry wins.
            _savedExpansions = (contents ?? new TableListSidebarContent.TableNodeContent[0])
                .Where(content => content != null)
                .GroupBy(content => content.Table)
                .ToDictionary(group => group.Key, group => group.First().IsExpanded);
            // Nodes whose table has no saved entry keep their current expansion.
            foreach (var node in _allNodes)
                ApplySavedExpansion(node);
        }

        public void SetFilter(string filter)
        {
            _filter = filter;
            UpdateList();
        }

        public void UpdateNodes(IEnumerable<TableViewNode> nodes)
        {
            var newNodes = nodes.ToList();
            // Nodes already present keep the expansion the user set; only newcomers take the saved
            // state.
            foreach (var node in newNodes.Where(node => !_allNodes.Contains(node)))
                ApplySavedExpansion(node);

            _allNodes.Clear();
            _allNodes.AddRange(newNodes);
            // Neither this nor SetFilter raises CollectionChanged; callers must call
            // InvokeCollectionChanged afterwards.
            UpdateList();
        }

        public void InvokeCollectionChanged()
        {
            CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void UpdateList()
        {
            if (string.IsNullOrEmpty(_filter))
            {
                // A copy, so later changes to _allNodes do not leak into the shown list.
                _list = _allNodes.ToList();
                return;
            }

            var searcher = new TextSearcher(_filter, true);
            // Matches against Name, which during a rename is the edited text rather than the table
            // name.
            _list = _allNodes.Where(node => searcher.IsMatch(node.Name)).ToList();
        }

        private void ApplySavedExpansion(TableViewNode node)
        {
            if (_savedExpansions.TryGetValue(node.GetTable().Id.Value, out var isExpanded))
                node.IsExpanded = isExpanded;
        }

        protected override int ListGetCount() => _list.Count;
        protected override TableViewNode ListGetItem(int index) => _list[index];
        protected override IEnumerator<TableViewNode> ListGetEnumerator() => _list.GetEnumerator();
    }
}
