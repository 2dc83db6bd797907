/*
 * Holds conditional formatting in two parts: per-table lists of user rules, and a fixed set of
 * built-in common items split into a high list and a low list. Stored content becomes a Param
 * under the database access lock, with raw ids resolved to table, band and field ids. The
 * constructor then normalizes the common items so each built-in type appears once in a fixed
 * order, and it adds a default where one is missing. GetContent writes everything back to content,
 * and Duplicate round-trips through content to build a new set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using DataStructure;
using DataStructure.Util;
using UiSupporting.ConditionFormula;
using UtilitiesLib.Basic;

namespace UiSupporting.ConditionalFormatting
{
    public class ConditionalFormattingSet
    {
        /// <summary>
        /// Per-table rule lists are keyed by table id, and tables marked deleted at load time are
        /// absent.
        /// </summary>
        public ReadOnlyDictionary<TableId, ConditionalFormattingTableItemList> TableItemListDic { get; }
        /// <summary>
        /// The built-in item for deleted records sits in a list of its own, and the low list holds
        /// the other six.
        /// </summary>
        public ReadOnlyCollection<ConditionalFormattingCommonItem> CommonItemHighList { get; }
        public ReadOnlyCollection<ConditionalFormattingCommonItem> CommonItemLowList { get; }

        public ConditionalFormattingSet(Param param)
        {
            var high = new List<ConditionalFormattingCommonItem>();
            var low = new List<ConditionalFormattingCommonItem>();

            // 現在のデータをコピー
            // 足りないものに下記を追加
            AdjustCommonList(param.CommonItemList, high, low);

            // ReadOnlyDictionary wraps param's dictionary rather than copying it, so later changes
            // to that dictionary show through this property.
            this.TableItemListDic = new ReadOnlyDictionary<TableId, ConditionalFormattingTableItemList>(param.TableItemListDic);
            this.CommonItemHighList = new ReadOnlyCollection<ConditionalFormattingCommonItem>(high);
            this.CommonItemLowList = new ReadOnlyCollection<ConditionalFormattingCommonItem>(low);
        }

        public ConditionalFormattingSet(ConditionalFormattingSetContent content, IDatabase db)
            : this(GetParam(content, db))
        {
        }

        private static Param GetParam(ConditionalFormattingSetContent content, IDatabase db)
        {
            // The lock covers every table lookup and id resolution below, including the early
            // return for null content.
            using(db.BeginAccessLock())
            {
                var param = new Param();
                // A null content gives an empty Param, so the constructor fills in every built-in
                // item with its default.
                if(content == null) return param;

                var idCreator = new IdCreator(db);

                if(content.TableItemLists != null)
                {
                    foreach(var tList in content.TableItemLists)
                    {
                        var tableId = idCreator.GetTableId(tList.Table);
                        // Rules of deleted tables are dropped here and so are missing from the
                        // next GetContent. A table listed twice keeps its last list.
                        if(db.GetTable(tableId).IsDeleted) continue;

                        param.TableItemListDic[tableId] = ConditionalFormattingTableItemList.Create(tList.Items, tableId, idCreator);
                    }
                }

                if(content.CommonItems != null)
                {
                    param.CommonItemList.AddRange(content.CommonItems.Select(ConditionalFormattingCommonItem.Create));
                }

                return param;
            }
        }

        public ConditionalFormattingSetContent GetContent()
        {
            // --------- 個別 ---------

            var tableItemLists = TableItemListDic.Select(ConditionalFormattingTableItemList.GetContent).ToList();
            // Sorting by the stored int table id gives a fixed order whatever the dictionary order
            // is.
            tableItemLists.Sort((a, b) => a.Table - b.Table);

            // --------- 共通 ---------
            var commonItems = CommonItemHighList.Select( (item) => item.GetContent() ).ToList();
            // High items are written before low ones. The order does not matter on load, because
            // AdjustCommonList looks items up by type.
            commonItems.AddRange( CommonItemLowList.Select( (item) => item.GetContent() ));

            return new ConditionalFormattingSetContent()
            {
                TableItemLists = tableItemLists.ToArray(),
                CommonItems = commonItems.ToArray(),
            };
        }

        public ConditionalFormattingSet Duplicate(IDatabase db)
        {
            using(db.BeginAccessLock())
            {
                // Rebuilding from the content creates new item and format objects and resolves
                // every id again against db.
                var content = GetContent().SerializingClone();
                return new ConditionalFormattingSet(content, db);
            }
        }

        private static void AdjustCommonList(List<ConditionalFormattingCommonItem> orgList, List<ConditionalFormattingCommonItem> highList, List<ConditionalFormattingCommonItem> lowList)
        {
            // Each condition type may appear at most once in orgList, because ToDictionary throws
            // on a duplicate key. Types outside the seven built-ins are dropped.
            var orgDic = orgList.ToDictionary((item) => item.ConditionType);

            // --------------- 高位 ---------------

            highList.Clear();
            // Stored items are kept as they are, and a default is made for each missing one. The
            // result always has Deleted in the high list and six types in the low list, in this
            // order.
            mb(highList, DataConditionType.Deleted, DeletedBackground);

            // --------------- 低位 ---------------

            lowList.Clear();
            mb(lowList, DataConditionType.LinkError, ErrorBackground);
            mb(lowList, DataConditionType.CalculationError, ErrorBackground);
            ma(lowList, DataConditionType.CalculationAutoInputting, CalculationAutoInputtingForeground);
            ma(lowList, DataConditionType.AutoNumberMark, AutoNumberMarkForeground);
            // The Reference and NotAllowManualInput defaults start disabled, and the other
            // defaults are enabled.
            mb(lowList, DataConditionType.Reference, ReferenceBackground, false);
            mb(lowList, DataConditionType.NotAllowManualInput, NotAllowManualInputBackground, false);

            // ローカル関数
            void mb(List<ConditionalFormattingCommonItem> list, DataConditionType type, Color color, bool isEnabled = true)
            {
                // mb gives a missing type a background-color default; ma below does the same with
                // a foreground color.
                if (!orgDic.TryGetValue(type, out var item))
                {
                    item = GetCommonBackgroundItem(type, color, isEnabled);
                }
                list.Add(item);
            }
            // ローカル関数
            void ma(List<ConditionalFormattingCommonItem> list, DataConditionType type, Color color, bool isEnabled = true)
            {
                if (!orgDic.TryGetValue(type, out var item))
                {
                    item = GetCommonForegroundItem(type, color, isEnabled);
                }
                list.Add(item);
            }
        }

        private static readonly Color AutoNumberMarkForeground = Colors.BlueViolet;
        private static readonly Color CalculationAutoInputtingForeground = Colors.MediumBlue;
        private static readonly Color DeletedBackground = Colors.Silver;
        private static readonly Color ErrorBackground = Colors.Pink;
        private static readonly Color NotAllowManualInputBackground = UiDefs.ReadOnlyBackgroundColor;
        private static readonly Color ReferenceBackground = UiDefs.ReadOnlyBackgroundColor;

        private static ConditionalFormattingCommonItem GetCommonForegroundItem(DataConditionType type, Color color, bool isEnabled)
        {
            return new ConditionalFormattingCommonItem()
            {
                IsEnabled = isEnabled,
                ConditionType = type,
                Format = new CellFormat()
                {
                    Foreground = color,
                },
            };
        }

        private static ConditionalFormattingCommonItem GetCommonBackgroundItem(DataConditionType type, Color color, bool isEnabled)
        {
            return new ConditionalFormattingCommonItem()
            {
                IsEnabled = isEnabled,
                ConditionType = type,
                Format = new CellFormat()
                {
                    Background = color,
                },
            };
        }

        /// <summary>
        /// Mutable builder filled by GetParam or by a caller and then passed to the constructor,
        /// which keeps the dictionary and places the common items into its own lists.
        /// </summary>
        public class Param
        {
            public Dictionary<TableId, ConditionalFormattingTableItemList> TableItemListDic { get; } = new Dictionary<TableId, ConditionalFormattingTableItemList>();
            public List<ConditionalFormattingCommonItem> CommonItemList { get; } = new List<ConditionalFormattingCommonItem>();
        }
    }
}
