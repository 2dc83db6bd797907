/*
 * Builds a tree of GroupArray nodes from each item group's Position segments, and collects the
 * group infos and card items in input order. Grid building, clearing, partition lines and column
 * widths are all passed on to RootArray, which stays null when no groups are given. Groups can be
 * looked up by a point in a panel or by a card element.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UtilitiesLib.Collections;

namespace Main.Card.Item.Layouter
{
    internal class GroupTable
    {
        internal const bool DumpGridColumn = false;

        /// <summary>
        /// 配置アイテムグループ一覧から、配置テーブルを作成。
        /// </summary>
        public static GroupTable Create(IList<CardItemGroup> itemGroupList)
        {
            // A null list gives no table at all instead of an empty one.
            if (itemGroupList == null)
            {
                return null;
            }

            return new GroupTable(itemGroupList);
        }

        /// <summary>トップレベル配置テーブル</summary>
        public GroupArray RootArray { get; }

        public List<ItemGroupInfo> GroupInfoList { get; } = new List<ItemGroupInfo>();

        public List<ICardItem> CardItemList { get; } = new List<ICardItem>();

        /// <summary>
        /// True only when every group has a positive LogicalColumnCount; an empty list gives true.
        /// </summary>
        public bool IsLogicalColumnCountSet => GroupInfoList.All(i => i.LogicalColumnCount > 0);


        private GroupTable(IList<CardItemGroup> groups)
        {
            // RootArray is created by the first group's MakeArray call and handed back into each
            // later call, so all groups share one tree. Margins are computed only after every
            // group has been placed.
            foreach (var group in groups)
            {
                var groupInfo = new ItemGroupInfo(group);
                GroupInfoList.Add(groupInfo);
                RootArray = MakeArray(groupInfo, RootArray);
                CardItemList.AddRange(group.Children);
            }

            // Margin の設定の調整など。
            RootArray?.CalculateMargin();
        }

        /// <summary>
        /// アイテムグループ1組について、配置テーブルを作成。
        /// </summary>
        private static GroupArray MakeArray(ItemGroupInfo groupInfo, GroupArray rootArray)
        {
            var position = groupInfo.ItemGroup.CardItemGroupProperty.Position;
            GroupArray parentArray = rootArray;
            ArrayOrItemGroup prevArrayOrItemGroup = null;
            // Each segment selects slot Index in the current array. A missing array is created
            // with that segment's orientation and linked into the previous slot's Array. For
            // segments (H,0),(V,1): the root H array gets slot 0, a new V array goes into slot 0's
            // Array, and the group is stored in that V array's slot 1.
            foreach (var segment in position.Segments)
            {
                if (parentArray == null)
                {
                    parentArray = new GroupArray(segment.Orientation);
                    if (rootArray == null)
                    {
                        rootArray = parentArray;
                    }
                    if (prevArrayOrItemGroup != null)
                    {
                        prevArrayOrItemGroup.Array = parentArray;
                    }
                }
                else if (parentArray.Orientation != segment.Orientation)
                {
                    // An existing array cannot hold segments of another orientation.
                    throw Error("Orientation 不統一");
                }

                prevArrayOrItemGroup = parentArray.ItemList[segment.Index];
                if (prevArrayOrItemGroup == null)
                {
                    parentArray.ItemList[segment.Index] = prevArrayOrItemGroup = new ArrayOrItemGroup();
                }
                parentArray = prevArrayOrItemGroup.Array;
            }

            // A Position without segments, or one whose final slot already holds a group, is
            // rejected with an ArgumentException.
            if (prevArrayOrItemGroup == null)
            {
                throw Error("position に有効なデータがない。");
            }
            else if (prevArrayOrItemGroup.ItemGroupInfo != null)
            {
                throw Error("先客あり：" + prevArrayOrItemGroup.ItemGroupInfo.ItemGroup.Title);
            }
            prevArrayOrItemGroup.ItemGroupInfo = groupInfo;
            return rootArray;
        }

        public Thickness SetGridChildren(Grid rootGrid, CardItemManager cardItemManager)
        {
            // Lays the arrays into rootGrid first, then returns the group-edge margin found
            // through FindProperty as a Thickness.
            RootArray?.SetGridChildren(rootGrid);
            return CardElementExtensions.FindProperty<CardElementMargin, IGroupEdgeMarginProperty>(
                null, cardItemManager, true, prop => prop.GroupEdgeMargin).GetMargin();
        }

        public void ClearGridChildren()
        {
            RootArray?.ClearGridChildren();
        }

        public ItemGroupInfo FindItemGroupInfo(Panel panel, Point point)
        {
            // Translates the point from panel into each group's element and returns the first
            // group, in list order, whose bounds contain it; the bounds are half-open, and the
            // result is null when no group matches.
            foreach (var item in GroupInfoList)
            {
                var group = item.ItemGroup.Element;
                var pointInCardItemGroup = panel.TranslatePoint(point, group);
                if (pointInCardItemGroup.X >= 0 &&
                    pointInCardItemGroup.X < group.ActualWidth &&
                    pointInCardItemGroup.Y >= 0 &&
                    pointInCardItemGroup.Y < group.ActualHeight)
                {
                    return item;
                }
            }
            return null;
        }

        public ItemGroupInfo FindItemGroupInfo(ICardElement cardElement)
        {
            CardItemGroup itemGroup;
            // A group is used as is, a card item gives its Group, null gives null, and any other
            // element type throws ArgumentException. The group is then matched by reference.
            switch (cardElement)
            {
            case CardItemGroup group: itemGroup = group; break;
            case ICardItem cardItem:  itemGroup = cardItem.Group; break;
            case null:                return null;
            default:                  throw new ArgumentException("未対応の型：" + cardElement.GetType().Name);
            }
            return GroupInfoList.FirstOrDefault(groupInfo => groupInfo.ItemGroup == itemGroup);
        }

        public void GetGroupPartitionLines(List<GroupPartitionLine> list, UIElement basePanel)
        {
            RootArray?.GetGroupPartitionLines(list, basePanel);
        }

        public void SetColumnWidth()
        {
            RootArray?.SetAndGetColumnWidth(0);
        }

        private static Exception Error(string msg)
        {
            // Returns the exception instead of throwing it, so callers write throw Error(...).
            return new ArgumentException(msg);
        }

        [Conditional("DEBUG")]
        public void DumpGridColumns()
        {
        }





    }
}
