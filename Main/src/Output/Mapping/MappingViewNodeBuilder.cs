/*
 * Builds the tree of mapping view nodes for a table by merging the table's current structure with
 * saved mapping elements. Saved elements are first indexed by PartKey. The fields, custom items
 * and child bands of the root band are then walked recursively, and each child band becomes a
 * group node whose children come from that band. Reference-table links add further group nodes at
 * the top level. A field or group that has saved elements yields one assigned node per saved
 * element, numbered by BranchNo, while one without saved elements yields a single fresh node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.Util;
using JetBrains.Annotations;
using UtilitiesLib.Basic;

namespace Main.Output.Mapping
{
    internal class MappingViewNodeBuilder
    {
        /// <summary>
        /// Index of elements by PartKey; several saved elements may share a key and are kept in
        /// their original order.
        /// </summary>
        private class ElementDictionary : Dictionary<string, List<IMappingElement>>
        {
            public IMappingElement[] Elements { get; }

            public ElementDictionary([CanBeNull] IMappingElement[] elements)
            {
                // The raw array is kept so that custom items, which are scanned separately, can
                // still be found; a null array gives an empty index.
                Elements = elements;
                if (elements == null)
                    return;

                foreach (var element in elements)
                {
                    var partKey = element.PartKey;
                    if (!TryGetValue(partKey, out var list))
                        this[partKey] = list = new List<IMappingElement>();

                    list.Add(element);
                }
            }
        }

        public IDatabase Db { get; }
        public ITable Table { get; }
        /// <summary>
        /// Callback handed to every created node and invoked when the node's assignment changes
        /// with notify on.
        /// </summary>
        public Action<MappingViewNode, bool> UpdateAssign { get; }
        public MappingType MappingType { get; }

        public MappingViewNodeBuilder(ITable table, Action<MappingViewNode, bool> updateAssignAction, MappingType mappingType)
        {
            Db = table.Db;
            Table = table;
            UpdateAssign = updateAssignAction;
            MappingType = mappingType;
        }

        public MappingViewNodeList GetViewNodeList(MappingData mappingData)
        {
            var orgElementDic = new ElementDictionary(mappingData.Elements);
            var viewNodelist = new MappingViewNodeList();

            // The whole tree, including reference-table lookups, is read while holding the
            // database access lock.
            using (Db.BeginAccessLock())
            {
                GetItems(viewNodelist, orgElementDic, Table.GetRootBand(), 0);
                // Reference-table groups are added only at the top level, after the root band's
                // nodes.
                GetRefTableItems(viewNodelist, orgElementDic, Table, 0);
            }

            return viewNodelist;
        }

        private void GetItems(IList<MappingViewNode> viewNodelist, ElementDictionary orgElementDic, IBand band, int layer)
        {
            // Layer 0 is the root band; deeper layers change the multi-value orientation.
            var isChild = layer > 0;

            // フィールド
            foreach (var ft in band.GetFields())
            {
                // A fresh item is built for every field so that its PartKey can be matched against
                // saved elements.
                var item = new MappingItem
                {
                    ValueInfo = new MappingFieldValueInfo
                    {
                        Field = ft,
                        MultiValueInfo = GetMultiValueInfo(ft, isChild),
                    },
                };

                var key = item.PartKey;
                orgElementDic.TryGetValue(key, out var orgItems);
                // With no saved element, a single unassigned node is built from the fresh item.
                if (orgItems == null)
                {
                    var viewNode = new MappingViewNode(item, UpdateAssign);
                    viewNodelist.Add(viewNode);
                }
                else
                {
                    // Each saved copy gets its own node with BranchNo 1, 2, and so on, and is
                    // marked assigned; notify false keeps UpdateAssign from firing while the tree
                    // is being built.
                    for (int i = 0; i < orgItems.Count; i++)
                    {
                        var viewNode = new MappingViewNode((MappingItem)orgItems[i], UpdateAssign)
                        {
                            BranchNo = i + 1,
                        };
                        viewNode.AssignItem(true, notify: false);

                        viewNodelist.Add(viewNode);
                    }
                }
            }

            // カスタム項目
            GetCustomItems(viewNodelist, orgElementDic.Elements);

            // 子バンド（リレーション）
            foreach (var childBand in band.GetChildren())
            {
                // Each child band becomes a ChildRecords group with repetition defaults, which is
                // then matched to saved groups by PartKey.
                var newGroup = NewMappingGroup(MappingGroupType.ChildRecords);
                newGroup.Band = childBand;

                var key = newGroup.PartKey;
                orgElementDic.TryGetValue(key, out var orgGroups);

                GetGroupViewNodes(viewNodelist, orgGroups, newGroup, childBand, layer);
            }
        }

        private void GetCustomItems(IList<MappingViewNode> viewNodelist, IMappingElement[] elements)
        {
            if (elements == null)
                return;

            foreach (var item in elements.OfType<MappingItem>())
            {
                // Custom-valued items come only from saved elements, since no field produces them,
                // and they are always shown as assigned.
                if (item.ValueInfo.ValueType == MappingValueType.Custom)
                {
                    var viewNode = new MappingViewNode(item, UpdateAssign);
                    viewNode.AssignItem(true, notify: false);
                    viewNodelist.Add(viewNode);
                }
            }
        }

        private static MappingMultiValueInfo GetMultiValueInfo(IField field, bool isChild)
        {
            // Multi-value fields get a maximum of 3 values, repeating vertically at the root and
            // horizontally in child layers; single-value fields get null.
            if (field.IsMultiValue)
            {
                return new MappingMultiValueInfo
                {
                    CountMax = 3,
                    RepeatOrientation = isChild ? RepeatOrientation.Horizontal : RepeatOrientation.Vertical,
                };
            }
            else
            {
                return null;
            }
        }

        private void GetRefTableItems(IList<MappingViewNode> viewNodelist, ElementDictionary orgElementDic, ITable table, int layer)
        {
            var db = table.Db;

            // Each linked table and each linking field id produce one RefTable group, whose
            // children come from the referenced table's root band.
            foreach (var pair in table.GetLinkRefDictionary())
            {
                var refTableId = pair.Key;
                var fieldDic = pair.Value;

                var refTable = db.GetTable(refTableId);
                var refBand = refTable.GetRootBand();

                foreach (var fieldId in fieldDic.Keys)
                {
                    var refField = refTable.GetField(fieldId);
                    var group = NewMappingGroup(MappingGroupType.RefTable);
                    group.RefTableInfo = new RefTableInfo(refTable, refField, table);

                    var key = group.PartKey;
                    orgElementDic.TryGetValue(key, out var orgGroups);

                    GetGroupViewNodes(viewNodelist, orgGroups, group, refBand, layer);
                }
            }
        }

        private MappingGroup NewMappingGroup(MappingGroupType groupType)
        {
            var repetitionMethod = GetRepetitionMethod();

            // Form and any unlisted type insert rows with no maximum. Label uses a fixed layout
            // with a maximum of 1, which MappingValidator requires for fixed layout; this also
            // keeps labels clear of its ban on inserting rows.
            return new MappingGroup()
            {
                GroupType = groupType,
                RepetitionMethod = repetitionMethod,
                RepetitionMax = GetRepetitionMax(),
                RepetitionSize = new RepetitionSize(),
            };
        }

        private RepetitionMethod GetRepetitionMethod()
        {
            switch (MappingType)
            {
                case MappingType.Form:
                    return RepetitionMethod.InsertRows;
                case MappingType.Label:
                    return RepetitionMethod.LayoutFixed;
                default:
                    return RepetitionMethod.InsertRows;
            }
        }

        private int? GetRepetitionMax()
        {
            switch (MappingType)
            {
                case MappingType.Form:
                    return null;
                case MappingType.Label:
                    return 1;
                default:
                    return null;
            }
        }

        private void GetGroupViewNodes(IList<MappingViewNode> viewNodelist, List<IMappingElement> orgGroupList, MappingGroup newGroup, IBand band, int layer)
        {
            // Without saved groups, the fresh group gets a single node with the default BranchNo.
            if (orgGroupList == null)
            {
                var viewNode = GetGroupViewNode(null, newGroup, band, layer);
                viewNodelist.Add(viewNode);
                return;
            }

            for (int i = 0; i < orgGroupList.Count; i++)
            {
                // A saved element that is not a MappingGroup becomes null here, so
                // GetGroupViewNode falls back to the fresh group for that branch.
                var newGroup2 = orgGroupList[i] as MappingGroup;
                var viewNode = GetGroupViewNode(newGroup2, newGroup, band, layer);
                viewNode.BranchNo = i + 1;
                viewNodelist.Add(viewNode);
            }
        }

        private MappingViewNode GetGroupViewNode(MappingGroup orgGroup, MappingGroup newGroup, IBand band, int layer)
        {
            // Children are matched against the saved group's own elements; with no saved group the
            // index is empty and every child is fresh.
            var orgElementDic = new ElementDictionary(orgGroup?.Elements);
            var viewNodelist = new MappingViewNodeList();
            // Recursion goes one layer deeper, so multi-value fields inside a group repeat
            // horizontally.
            GetItems(viewNodelist, orgElementDic, band, layer + 1);

            var viewNode = new MappingViewNode(orgGroup ?? newGroup, viewNodelist, UpdateAssign);
            // Parent links are set after construction; GetFullKey and the orientation checks walk
            // them upward.
            foreach (var child in viewNodelist)
                child.ParentNode = viewNode;
            return viewNode;
        }
    }
}
