using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using DataStructure.Filter;
using Main.Parts.Filter;
using Xunit;

namespace Brirarel.Tests.FieldsAndFiles
{
    /// <summary>A filter made of the filter parts' contents, kept by FilterKeeper and applied to the records.</summary>
    public class FilterTests
    {
        /// <summary>
        /// 田中 has no 登録日, so every date condition leaves it out.
        /// </summary>
        private static ITable Customers(TestDb t)
        {
            // A date field always has one of the date formats.
            var table = t.AddTable("顧客", (_, fields) => fields[2].DataFormat = DataFormat.Date,
                ("名前", DataType.ShortText, null), ("金額", DataType.Number, null), ("登録日", DataType.DateTime, null));
            t.AddRecords(table, new[] { "名前", "金額", "登録日" },
                new object[] { "山田", 1200d, new System.DateTime(2024, 1, 15) }, new object[] { "山本", 80d, new System.DateTime(2024, 3, 1) },
                new object[] { "佐藤", 500d, new System.DateTime(2024, 1, 20) }, new object[] { "田中", 1500d, null });
            return t.Db.FindTable("顧客");
        }

        private static string[] Filter(ITable table, FilterContent content)
        {
            // The condition content holds raw ints; the param's IdCreator turns them back into
            // field ids.
            var param = new FilterContentParam(table.Db, content);
            var conditions = content.Root.Conditions
                .Select(condition => condition.CreateFilterCondition(condition.GetField(param.IdCreator), param))
                .Where(condition => condition != null)
                .ToArray();
            var name = table.FindRootField("名前").Id;
            // The names come back in record order, which is the order they were added.
            return table.FilterRecords(new FilterConditionGroup(table.GetRootBand(), conditions))
                .Select(id => (string)table.GetRecord(id).GetCell(name)).ToArray();
        }

        [Fact]
        public void KeptFilterSelectsTheRecordsOfItsConditions()
        {
            using var t = new TestDb();
            var table = Customers(t);
            var name = table.FindRootField("名前").Id;
            var amount = table.FindRootField("金額").Id;
            var content = FilterContent.CreateRoot(
                new ConditionContent { Table = table.Id.Value, Field = name.Value, Operator = FilterOperator.StartsWith, Text = "山" },
                new ConditionContent { Table = table.Id.Value, Field = amount.Value, Operator = FilterOperator.Range, Text = "100", TextSub = "1,500" });

            // Kept per table and restored from the kept content, as the record selection window does.
            var keeper = FilterKeeper.Create(null, t.Db);
            keeper.SetRecordSelectionFilter(table.Id, content);
            // The content is taken out of one keeper and restored into a new one, as happens on
            // the next start.
            var kept = FilterKeeper.Create(keeper.GetContent(), t.Db).GetRecordSelectionFilter(table.Id);

            using (t.Db.BeginAccessLock())
            {
                Assert.Equal(new[] { "山田" }, Filter(table, kept));
            }
        }

        [Fact]
        public void ConditionsWithoutAValueAreLeftOutAndDatesAndListsFilter()
        {
            using var t = new TestDb();
            var table = Customers(t);
            var name = table.FindRootField("名前").Id;
            var amount = table.FindRootField("金額").Id;
            var date = table.FindRootField("登録日").Id;
            var content = FilterContent.CreateRoot(
                // An empty text box and a number that can't be read filter nothing.
                new ConditionContent { Table = table.Id.Value, Field = name.Value, Operator = FilterOperator.Contains, Text = "" },
                new ConditionContent { Table = table.Id.Value, Field = amount.Value, Operator = FilterOperator.GreaterThan, Text = "多い" },
                new ConditionContent { Table = table.Id.Value, Field = date.Value, Operator = FilterOperator.Range,
                    DateTimeTicks = new System.DateTime(2024, 1, 1).Ticks, DateTimeTicksSub = new System.DateTime(2024, 1, 31).Ticks });

            using (t.Db.BeginAccessLock())
            {
                Assert.Equal(new[] { "山田", "佐藤" }, Filter(table, content));

                var list = FilterContent.CreateRoot(new ConditionContent
                {
                    Table = table.Id.Value, Field = name.Value, Operator = FilterOperator.NotEquals, ComboStrings = new[] { "山田", "田中" },
                });
                Assert.Equal(new[] { "山本", "佐藤" }, Filter(table, list));
            }
        }
    }
}
