using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using Main.MainPanes.RecordList;
using Main.Parts.Aggregate;
using Main.Parts.Filter;
using UiSupporting.DataGrid;

namespace Main.LayoutKeeping
{
    /// <summary>
    /// Record list layouts shared by the users of a database: per table a base (standard) layout
    /// and any number of named layouts.
    /// </summary>
    public class TableLayoutContent
    {
        public TableContent[] Tables { get; set; }

        public TableContent FindTableContent(TableId tableId)
        {
            return Tables?.FirstOrDefault(t => t.Table == tableId.Value);
        }

        public void AddTableContent(TableContent tableContent)
        {
            Tables = (Tables ?? new TableContent[0]).Concat(new[] { tableContent }).ToArray();
        }

        public LayoutContent FindNamedLayoutContent(TableId tableId, long layoutId)
        {
            return FindTableContent(tableId)?.FindNamedLayoutContent(layoutId);
        }

        /// <summary>
        /// Removes a named layout, or the base layout for its id; false when there is none.
        /// </summary>
        public bool Delete(TableId tableId, long layoutId)
        {
            var tableContent = FindTableContent(tableId);
            if (tableContent == null)
                return false;

            if (layoutId == LayoutContent.BaseLayoutId)
            {
                if (tableContent.BaseLayout == null)
                    return false;
                tableContent.BaseLayout = null;
                return true;
            }

            var layout = tableContent.FindNamedLayoutContent(layoutId);
            if (layout == null)
                return false;
            tableContent.NamedLayouts = tableContent.NamedLayouts.Where(l => l != layout).ToArray();
            return true;
        }

        /// <summary>
        /// Layouts of one table; Table is the table's id value.
        /// </summary>
        public class TableContent
        {
            public int Table { get; set; }
            public LayoutContent BaseLayout { get; set; }
            public LayoutContent[] NamedLayouts { get; set; }

            public LayoutContent FindNamedLayoutContent(long layoutId)
            {
                return NamedLayouts?.FirstOrDefault(l => l.Id == layoutId);
            }

            public LayoutContent FindNamedLayoutContent(string name)
            {
                return NamedLayouts?.FirstOrDefault(l => l.Name == name);
            }

            /// <summary>
            /// Named layouts in name order; empty when there are none.
            /// </summary>
            public IEnumerable<LayoutContent> GetOrderedNamedLayouts()
            {
                return (NamedLayouts ?? new LayoutContent[0]).OrderBy(l => l.Name, StringComparer.Ordinal);
            }

            /// <summary>
            /// Replaces the named layout with the same id, or adds it when the id is new.
            /// </summary>
            public void UpdateNamedLayoutContent(LayoutContent layoutContent)
            {
                var layouts = (NamedLayouts ?? new LayoutContent[0]).ToList();
                var index = layoutContent.IsSetId ? layouts.FindIndex(l => l.Id == layoutContent.Id) : -1;
                if (index < 0)
                    layouts.Add(layoutContent);
                else
                    layouts[index] = layoutContent;
                NamedLayouts = layouts.ToArray();
            }
        }

        /// <summary>
        /// One saved layout of a record list. A section left null is not part of the layout. Id is
        /// 0 until the layout is stored, and <see cref="BaseLayoutId"/> for the base layout.
        /// </summary>
        public class LayoutContent : TableLayoutBaseContent, IRecordListPaneContent
        {
            public const long BaseLayoutId = -1;

            public long Id { get; set; }
            public string Name { get; set; }
            public FilterContent Filter { get; set; }
            public AggregateContent Aggregate { get; set; }
            public bool? IsDefaultExpanded { get; set; }
            public RecordPosition Position { get; set; }

            public bool IsBaseLayout => Id == BaseLayoutId;
            public bool IsSetId => Id != 0;

            public void SetBaseLayout()
            {
                Id = BaseLayoutId;
                Name = null;
            }

            /// <summary>
            /// True when at least one section is saved; the record position alone does not count.
            /// </summary>
            public bool HasContent()
            {
                return Filter != null || Sort != null || FieldLayout != null || Aggregate != null || IsDefaultExpanded != null;
            }
        }
    }
}
