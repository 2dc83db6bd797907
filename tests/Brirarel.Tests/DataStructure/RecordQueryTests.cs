using System.ComponentModel;
using System.Linq;
using DataStructure;
using DataStructure.Aggregate;
using DataStructure.Filter;
using DataStructure.Sorting;
using Xunit;

namespace Brirarel.Tests.DataStructure
{
    /// <summary>Filtering, sorting and aggregating records, as the record list, output and aggregate panes do.</summary>
    public class RecordQueryTests
    {
        private static ITable Customers(TestDb t)
        {
            // Four customers in this order, with amounts 1200, 80, 500 and 1500; every expected
            // list and total below depends on these rows.
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("区分", DataType.ShortText, null), ("金額", DataType.Number, null));
            t.AddRecords(table, new[] { "名前", "区分", "金額" },
                new object[] { "山田", "会員", 1200d }, new object[] { "山本", "一般", 80d },
                new object[] { "佐藤", "会員", 500d }, new object[] { "田中", "一般", 1500d });
            return t.Db.FindTable("顧客");
        }

        /// <summary>
        /// Reads 名前 in the order of the given ids, so each assertion also checks the order the
        /// records come in.
        /// </summary>
        private static string[] Names(ITable table, System.Collections.Generic.IEnumerable<RecordId> ids)
        {
            var field = table.FindRootField("名前");
            return ids.Select(id => (string)table.GetRecord(id).GetCell(field.Id)).ToArray();
        }

        [Fact]
        public void FilterCombinesConditionsOfAGroupAndValuesOfOneCondition()
        {
            using var t = new TestDb();
            var table = Customers(t);
            var name = table.FindRootField("名前").Id;
            var amount = table.FindRootField("金額").Id;

            using (t.Db.BeginAccessLock())
            {
                // All conditions of a group must hold: a text and a number operator.
                var and = new FilterConditionGroup(table.GetRootBand(), new[]
                {
                    FilterCondition.CreateText(name, DataType.ShortText, FilterOperator.StartsWith, false, "山"),
                    FilterCondition.CreateNumber(amount, FilterOperator.GreaterEqual, false, 100),
                });
                // Any of the values of one Equals condition is enough.
                var or = FilterConditionGroup.CreateRootTextEquals(table.FindRootField("名前"), "佐藤", "田中");
                // The range 80 to 1200 keeps 山本 (80) and 山田 (1200), so both ends count as inside.
                // 佐藤 (500) is kept out only by NotEquals.
                var notAny = new FilterConditionGroup(table.GetRootBand(), new[]
                {
                    FilterCondition.CreateMultiText(name, FilterOperator.NotEquals, false, new[] { "佐藤", "田中" }),
                    FilterCondition.CreateNumberRange(amount, false, 80, 1200),
                });

                // 山田 and 山本 both start with 山, but only 山田 (1200) reaches 100; 山本 has 80.
                Assert.Equal(new[] { "山田" }, Names(table, table.FilterRecords(and)));
                Assert.Equal(new[] { "佐藤", "田中" }, Names(table, table.FilterRecords(or)));
                Assert.Equal(new[] { "山田", "山本" }, Names(table, table.FilterRecords(notAny)));
            }
        }

        [Fact]
        public void ConditionThatCannotApplyIsDroppedNotRejectingAll()
        {
            using var t = new TestDb();
            var table = Customers(t);
            var name = table.FindRootField("名前").Id;

            using (t.Db.BeginAccessLock())
            {
                // A number operator on a text field builds no test, so the group has no filter.
                var group = new FilterConditionGroup(table.GetRootBand(), new[]
                {
                    FilterCondition.CreateNumber(name, FilterOperator.GreaterThan, false, 1),
                });

                Assert.False(group.HasFilterCondition());
                // The second argument decides what a group with no filter gives: all 4 records
                // when true, none when false.
                Assert.Equal(4, table.FilterRecords(group, true).Count);
                Assert.Empty(table.FilterRecords(group, false));
            }
        }

        [Fact]
        public void SortsBySeveralFields()
        {
            using var t = new TestDb();
            var table = Customers(t);

            string[] sorted;
            using (t.Db.BeginAccessLock())
            {
                // As CellDataExtractor.SortRecords does.
                var records = table.GetRecords(table.GetAllRecordIdList()).Cast<IRecord>().ToArray();
                // 一般 sorts before 会員, and within each 区分 the larger 金額 comes first: 田中 1500, 山本
                // 80, 山田 1200, 佐藤 500.
                var sorter = new FieldSorter<IRecord>(table, new[]
                {
                    new SortingField { FieldId = table.FindRootField("区分").Id, Direction = ListSortDirection.Ascending },
                    new SortingField { FieldId = table.FindRootField("金額").Id, Direction = ListSortDirection.Descending },
                }, records.Length, false);
                // Every one of the records.Length slots given to the constructor is filled before
                // Sort.
                for (int i = 0; i < records.Length; i++) sorter.SetRecord(i, records[i], records[i]);
                sorted = Names(table, sorter.Sort().Select(r => ((IRootRecord)r).Id));
            }

            Assert.Equal(new[] { "田中", "山本", "山田", "佐藤" }, sorted);
        }

        [Fact]
        public void AggregatesAColumn()
        {
            using var t = new TestDb();
            var table = Customers(t);
            var manager = new AggregateManager();

            using (t.Db.BeginAccessLock())
            {
                // With no type given, the number field gets Sum and the text field gets Count, as
                // asserted below.
                var sum = manager.AddAggregateItem(table.FindRootField("金額"));
                var avg = manager.AddAggregateItem(table.FindRootField("金額"), AggregateType.Avg);
                var count = manager.AddAggregateItem(table.FindRootField("名前"));
                // Text has no sum: the item is not added.
                Assert.Null(manager.AddAggregateItem(table.FindRootField("名前"), AggregateType.Sum));

                manager.RunAggregate(table, table.GetRecords(table.GetAllRecordIdList()).ToList());

                Assert.Equal(AggregateType.Sum, sum.AggregateType);
                // 1200 + 80 + 500 + 1500 = 3280, and the average is 3280 / 4 = 820.
                Assert.Equal(3280d, sum.Result);
                Assert.Equal(820d, avg.Result);
                Assert.Equal(AggregateType.Count, count.AggregateType);
                // Compared as a double, so the check does not depend on the numeric type Count
                // puts in Result.
                Assert.Equal(4d, System.Convert.ToDouble(count.Result));
            }
        }
    }
}
