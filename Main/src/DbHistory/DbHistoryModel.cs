/*
 * Wraps stored database history entries as ParentRecord objects, each holding one ChildRecord per
 * detail item, and filters them with predicates built from optional criteria. FilerSet turns its
 * non-empty criteria sets into delegates once SetupFilterFunc is called. Parents are then tested
 * by date, user, terminal and whether any child passes the child criteria, and each child can also
 * be tested for one record position. DetailParam picks one child and one record index and turns
 * them into a DetailDbTarget that locates a single changed value.
 */
using DataStructure.History;
using DataStructure.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using WebApiCommon.Db;
using WebApiCommon.License;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbHistory {
    public class DbHistoryModel {
        public interface ITargetType {
            TransactionSerializer.Kind Kind { get; }
            string SettingName { get; }
            bool IsSetting { get; }
        }
        public class DetailParam {
            public long DbAge { get; }
            public long SettingAge { get; }
            public ChildRecord Item { get; }
            public int RecordValueIndex { get; }
            public bool IsSetting => Item.IsSetting;
            public string SettingName => Item.SettingName;

            public DetailParam(long dbAge,long settingAge,ChildRecord item,int recordValueIndex = 0) {
                DbAge = dbAge;
                SettingAge = settingAge;
                Item = item;
                RecordValueIndex = recordValueIndex;
            }
            /// <summary>
            /// RecordValue is taken from RecordValues at RecordValueIndex, or is 0 when the child
            /// has no record array, as for non-record edits.
            /// </summary>
            public DetailDbTarget GetDbTarget() {
                var t = Item;
                return new DetailDbTarget {
                    DbAge = DbAge,
                    Kind = t.Kind,
                    TableValue = t.TableValue,
                    RecordValue = t.RecordValues?[RecordValueIndex] ?? 0,
                    ValueListValue = t.ValueListValue
                };
            }
        }
        public class DetailDbTarget {
            public long DbAge { get; set; }
            public TransactionSerializer.Kind Kind { get; set; }
            public int TableValue { get; set; }
            public int RecordValue { get; set; }
            public int ValueListValue { get; set; }
        }
        /// <summary>
        /// These two negative values can be placed in RecordSet to mean "changes with no record"
        /// and "changes with any record"; real record values are expected to be positive.
        /// </summary>
        public const int NonRecordValue = -1;
        public const int AnyRecordValue = -2;

        public class FilerSet {
            /// <summary>
            /// Passed as the index argument to mean "check the record list as a whole, not one
            /// position".
            /// </summary>
            private const int NotSpecifiedRecordIndex = -1;
            public DateTime? StartDateTime { get; set; }
            public DateTime? EndDateTime { get; set; }
            public HashSet<SpaceUserId> UserSet { get; set; }
            public HashSet<TerminalId> TerminalSet { get; set; }
            public HashSet<EditType> EditTypeSet { get; set; }
            public HashSet<int> TableSet { get; set; }
            public HashSet<int> RecordSet { get; set; }
            public HashSet<int> ValueListSet { get; set; }
            public HashSet<string> SettingSet { get; set; }
            public Func<ParentRecord,bool> ParentFilterFunc { get; private set; }
            public Func<ChildRecord,int,bool> ChildFilterFunc { get; private set; }
            /// <summary>
            /// The child predicate must be built first because GetChildFilterFunc fills childList,
            /// which the parent predicate captures. Built in the other order, parents would never
            /// be checked against child criteria. Both delegates stay null until this is called.
            /// Which tests are included is fixed at this point, but each test reads its set
            /// property when it runs.
            /// </summary>
            public void SetupFilterFunc() {
                var childList = new List<Func<ChildRecord,int,bool>>();
                ChildFilterFunc = GetChildFilterFunc(childList);
                ParentFilterFunc = GetParentFilterFunc(childList);
            }
            private Func<ParentRecord,bool> GetParentFilterFunc(List<Func<ChildRecord,int,bool>> childFilterList) {
                var list = new List<Func<ParentRecord,bool>>();
                // Both date bounds are inclusive.
                if(StartDateTime != null) {
                    list.Add(record => StartDateTime.Value <= record.DateTime);
                }
                if(EndDateTime != null) {
                    list.Add(record => record.DateTime <= EndDateTime.Value);
                }
                if(UserSet?.Count > 0) {
                    list.Add(record => UserSet.Contains(record.UserId));
                }
                if(TerminalSet?.Count > 0) {
                    list.Add(record => TerminalSet.Contains(record.TerminalId));
                }
                // With any child criterion present, a parent with no children fails, and otherwise
                // at least one child must pass every child test.
                if(childFilterList.Count > 0) {
                    list.Add(record => {
                        var children = record.Children;
                        if(children == null) {
                            return false;
                        }
                        return children.Any(c => {
                            return childFilterList.All(f => {
                                // NotSpecifiedRecordIndex でレコード番号の判定は行わずに
                                // 種別情報として レコード でフィルタリングされているかどうかのみ判定
                                return f(c,NotSpecifiedRecordIndex);
                            });
                        });
                    });
                }
                // No tests gives a predicate that accepts everything. One test is returned
                // unwrapped. More tests are combined with logical AND.
                switch(list.Count) {
                    case 0:
                        return record => true;
                    case 1:
                        return list[0];
                    default:
                        return record => list.All(l => l(record));
                }
            }
            private Func<ChildRecord,int,bool> GetChildFilterFunc(List<Func<ChildRecord,int,bool>> list) {
                if(EditTypeSet?.Count > 0) {
                    list.Add((child,index) => EditTypeSet.Contains(child.EditType));
                }
                if(TableSet?.Count > 0) {
                    // A child with no table has TableValue 0, so it fails whenever a table filter
                    // is set.
                    list.Add((child,index) => child.TableValue > 0 && TableSet.Contains(child.TableValue));
                }
                if(RecordSet?.Count > 0) {
                    var nonRecordResult = RecordSet.Contains(NonRecordValue);
                    var anyRecordResult = RecordSet.Contains(AnyRecordValue);
                    // Only the first table in TableSet is compared for record matching, and a
                    // HashSet has no defined order. When TableSet is null the value is -1.
                    var targetTable = TableSet?.FirstOrDefault() ?? NotSpecifiedRecordIndex;
                    // When both sentinels are present, every child passes, so no record test is
                    // added at all.
                    if(!nonRecordResult || !anyRecordResult) {
                        // Example with RecordSet {5, -1} and TableSet {3}: a child in table 3 with
                        // records [2, 5] passes with index -1, fails with index 0 and passes with
                        // index 1. A child with no records passes because -1 is present. A child
                        // in table 4 with records fails.
                        list.Add((child,index) => {
                            var rs = child.RecordValues;
                            if(rs?.Length > 0) {
                                if(anyRecordResult) {
                                    return true;
                                }
                                if(child.TableValue == targetTable) {
                                    // Index -1 comes from the parent filter and accepts the child
                                    // if any of its positive records is in the set.
                                    if(index == NotSpecifiedRecordIndex) {
                                        if(rs.Any(r => r > 0 && RecordSet.Contains(r))) {
                                            return true;
                                        }
                                    } else if(rs?.Length > index) {
                                        // 種別情報 で レコード でフィルタリングされた或いは
                                        // レコード番号 で有効である場合
                                        var r = rs[index];
                                        if(r > 0 && RecordSet.Contains(r)) {
                                            return true;
                                        }
                                    }
                                }
                            } else if(nonRecordResult) {
                                return true;
                            }
                            return false;
                        });
                    }
                }
                if(ValueListSet?.Count > 0) {
                    // A ValueListValue of 0 means no value list, and such a child fails this test.
                    list.Add((child,index) => child.ValueListValue > 0 && ValueListSet.Contains(child.ValueListValue));
                }
                if(SettingSet?.Count > 0) {
                    list.Add((child,index) => !string.IsNullOrEmpty(child.SettingName) && SettingSet.Contains(child.SettingName));
                }
                switch(list.Count) {
                    case 0:
                        return (record,index) => true;
                    case 1:
                        return list[0];
                    default:
                        return (record,index) => list.All(l => l(record,index));
                }
            }
        }
        public class ParentRecord {
            public long DbAge { get; }
            public long SettingAge { get; }
            public DateTime DateTime { get; }
            public SpaceUserId UserId { get; }
            public TerminalId TerminalId { get; }
            public EditType EditType { get; private set; }
            public ChildRecord[] Children { get; }
            public int DetailCount { get; }
            /// <summary>
            /// An entry with no detail items keeps Children null, EditType None and DetailCount 0.
            /// </summary>
            internal ParentRecord(DbHistoryContent content,DbHistoryModelManager manager) {
                DbAge = content.DbAge;
                SettingAge = content.SettingAge;
                DateTime = content.LocalTime;
                UserId = content.GetUserId();
                TerminalId = content.Terminal?.GetTerminalId() ?? TerminalId.Empty;
                var items = content.Detail?.Items;
                if(items == null || items.Length == 0) {
                    return;
                }
                var itemAges = content.Detail.ItemAges;
                var list = new List<ChildRecord>();
                for(int i = 0 ; i < items.Length ; i++) {
                    var item = items[i];
                    // A missing age array gives every child the entry's own DbAge. A missing age
                    // array is assumed to cover every item index when it is present.
                    var age = itemAges?[i] ?? DbAge;
                    list.Add(new ChildRecord(item,age));
                }
                Children = list.ToArray();
                // The parent's EditType is the bitwise OR of all child edit types, so one parent
                // can report several kinds of change at once.
                EditType = Children.Aggregate(EditType.None,(current,child) => current | child.EditType);
                // Each child counts once per record it touched, or once if it touched no records.
                DetailCount = Children.Sum(child => child.GetDetailCount());
            }
            /// <summary>
            /// Overrides the parent's edit type and every child's edit type with First, replacing
            /// the combined value computed in the constructor.
            /// </summary>
            public void SetFirst() {
                EditType = EditType.First;
                if(Children != null) {
                    foreach(var child in Children) {
                        child.EditType = EditType.First;
                    }
                }
            }
        }
        public class ChildRecord:ITargetType {
            public long DbAge { get; }
            public EditType EditType { get; internal set; }
            public TransactionSerializer.Kind Kind { get; }
            public int TableValue { get; }
            public int[] RecordValues { get; }
            public long[] RecordAges { get; }
            public int ValueListValue { get; }
            public string SettingName { get; }
            public DbSettingSubContent SettingSub { get; }
            public bool IsSetting => !string.IsNullOrEmpty(SettingName);
            public ChildRecord(DbHistoryDetailItemContent item,long dbAge) {
                DbAge = dbAge;
                EditType = item.GetEditType();
                Kind = item.Kind;
                // TableValue is 0 when the item has no table part. The filters treat 0 as "no
                // table".
                TableValue = item.T?.Id ?? 0;
                // Record values and their ages are kept only for record edits, and stay null
                // otherwise.
                if(item.IsRecordEdit()) {
                    RecordValues = item.T?.Records;
                    RecordAges = item.T?.RAges;
                }
                ValueListValue = item.V?.Id ?? 0;
                // A null or empty SettingName makes IsSetting false.
                SettingName = item.S?.Name;
                SettingSub = item.S?.Sub;
            }
            public int GetDetailCount() {
                // Null records give 1, an empty array gives Math.Max(1, 0) = 1, and records [4, 7,
                // 9] give 3.
                return Math.Max(1,RecordValues?.Length ?? 1);
            }
        }
    }
}
