using System;
using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using DataStructure.Calculation;
using DataStructure.Util;
using UiSupporting.ConditionFormula;
using Xunit;

namespace Brirarel.Tests.UiSupporting
{
    /// <summary>
    /// Condition formulas (conditional formatting, output grouping) evaluated against the records of
    /// a database, as ConditionBundle builds them from their saved content.
    /// </summary>
    public class ConditionFormulaTests
    {
        /// <summary>
        /// Three records in a fixed order: the first name holds a double quote, the third has no
        /// name and falls at midnight. The expected arrays below follow this order.
        /// </summary>
        private static ITable Items(TestDb t, DataFormat dateFormat = DataFormat.DateTime)
        {
            // fields[2] is 日付, the third field listed, so dateFormat only works while the field
            // order stays as written.
            var table = t.AddTable("商品", (_, fields) => fields[2].DataFormat = dateFormat,
                ("名前", DataType.ShortText, null), ("金額", DataType.Number, null), ("日付", DataType.DateTime, null));
            t.AddRecords(table, new[] { "名前", "金額", "日付" },
                new object[] { "xa\"by", 500d, new DateTime(2024, 5, 1, 10, 0, 0) },
                new object[] { "abc", 1000d, new DateTime(2024, 4, 30, 23, 0, 0) },
                new object[] { null, 2000d, new DateTime(2024, 5, 2) });
            return t.Db.FindTable("商品");
        }

        /// <summary>Builds the bundle from its saved form, as the program loads it, and evaluates it per record.</summary>
        private static bool?[] Match(TestDb t, ITable table, string fieldName, SimpleConditionCompareType type, object value)
        {
            var field = table.FindRootField(fieldName);
            var content = new SimpleConditionContent { Field = field.Id.Value, CompareType = type };
            // The value is stored by the field's actual data type. A Calculation type is refused.
            content.SetValue(value, field.GetActualDataType());
            return Match(t, table, new ConditionBundleContent { SimpleCondition = content });
        }

        private static bool?[] Match(TestDb t, ITable table, ConditionBundleContent content)
        {
            // The bundle is rebuilt from its saved content. Evaluation runs under the access lock,
            // in GetAllRecordIdList order.
            var bundle = ConditionBundle.Create(content, table.Id, new IdCreator(t.Db), table.GetRootBand());
            using (t.Db.BeginAccessLock())
            {
                return table.GetAllRecordIdList().Select(id => bundle.IsConditionMatch(table.GetRecord(id))).ToArray();
            }
        }

        [Fact]
        public void SavedNumberConditionMatchesRecords()
        {
            using var t = new TestDb();
            var table = Items(t);

            // 500 < 1000 fails, while 1000 and 2000 pass, so GreaterEqual includes the boundary
            // record.
            Assert.Equal(new bool?[] { false, true, true }, Match(t, table, "金額", SimpleConditionCompareType.GreaterEqual, 1000d));
            Assert.Equal(new bool?[] { true, false, false }, Match(t, table, "金額", SimpleConditionCompareType.LessThan, 1000d));
        }

        [Fact]
        public void TextConditionsEscapeQuotesAndEmptyValueMeansBlank()
        {
            using var t = new TestDb();
            var table = Items(t);

            // Only "xa\"by" contains a"b. Matching it shows the quote in the value does not break
            // the built formula.
            Assert.Equal(new bool?[] { true, false, false }, Match(t, table, "名前", SimpleConditionCompareType.Contains, "a\"b"));
            Assert.Equal(new bool?[] { false, true, false }, Match(t, table, "名前", SimpleConditionCompareType.StartsWith, "ab"));
            // A null value means blank. Only the record with no name matches Equals, and NotEquals
            // matches the other two.
            Assert.Equal(new bool?[] { false, false, true }, Match(t, table, "名前", SimpleConditionCompareType.Equals, null));
            Assert.Equal(new bool?[] { true, true, false }, Match(t, table, "名前", SimpleConditionCompareType.NotEquals, null));
        }

        [Fact]
        public void SimpleConditionIsShownInWords()
        {
            using var t = new TestDb();
            var table = Items(t);
            var band = table.GetRootBand();
            string Text(SimpleConditionCompareType type, object value) =>
                new ConditionBundle(t.Db, null, new SimpleCondition { FieldId = table.FindRootField("名前").Id, CompareType = type, Value = value }, band)
                    .GetDisplayText(band);

            Assert.Equal("名前が「ab」で始まる", Text(SimpleConditionCompareType.StartsWith, "ab"));
            Assert.Equal("名前が空白と一致", Text(SimpleConditionCompareType.Equals, null));
            // No formula can be made for an empty value with other comparisons, so nothing is shown.
            Assert.Null(Text(SimpleConditionCompareType.Contains, null));
        }

        [Fact]
        public void DateOnlyFieldComparesByDay()
        {
            using var t = new TestDb();
            var table = Items(t, DataFormat.Date);

            // 2024-05-01 10:00 counts as the day 2024-05-01, so it is not later than that day.
            Assert.Equal(new bool?[] { false, false, true }, Match(t, table, "日付", SimpleConditionCompareType.LaterThan, new DateTime(2024, 5, 1)));
            // 2024-05-01 10:00 counts as the same day and matches, while 2024-04-30 23:00 does
            // not.
            Assert.Equal(new bool?[] { true, false, true }, Match(t, table, "日付", SimpleConditionCompareType.LaterEqual, new DateTime(2024, 5, 1)));
        }

        [Fact]
        public void FreeFormulaMatchesOnlyWhenItGivesBooleans()
        {
            using var t = new TestDb();
            var table = Items(t);
            var amount = CalculationUtility.GetFieldItem(CalculationUtility.GetFieldSaveText(table.FindRootField("金額")));

            // Only the third record, 2000, exceeds 1500.
            Assert.Equal(new bool?[] { false, false, true }, Match(t, table, new ConditionBundleContent { Formula = amount + " > 1500" }));
            // A formula that gives a number rather than a boolean yields null for every record,
            // not false.
            Assert.Equal(new bool?[] { null, null, null }, Match(t, table, new ConditionBundleContent { Formula = amount + " * 2" }));
        }

        [Fact]
        public void SavedValuesComeBackAsTheFieldType()
        {
            using var t = new TestDb();
            var table = Items(t);
            var date = new DateTime(2024, 5, 1, 10, 30, 0);

            var content = new SimpleConditionContent();
            content.SetValue(date, DataType.DateTime);
            Assert.Equal(date, content.GetValue(new IdCreator(t.Db), table.Id, table.FindRootField("日付").Id));

            content.SetValue(true, DataType.Bool);
            // A Bool value is kept as a long, with true stored as 1.
            Assert.Equal(1L, content.ValueLong);
            Assert.Throws<ArgumentOutOfRangeException>(() => content.SetValue(1d, DataType.Calculation));
        }
    }
}
