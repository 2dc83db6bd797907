using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using DataStructure.Calculation;
using Main.FieldDefinition;
using Main.FieldDefinition.Calculation;
using Xunit;

namespace Brirarel.Tests.FieldsAndFiles
{
    /// <summary>Changing a table's fields through the field definition view, as FieldDefinitionWindow does.</summary>
    public class FieldDefinitionTests
    {
        [Fact]
        public void FieldsAddedWithAFormulaAreCheckedAndCommitted()
        {
            using var t = new TestDb();
            var table = t.AddTable("商品", ("名前", DataType.ShortText, null), ("単価", DataType.Number, null));
            t.AddRecords(table, new[] { "名前", "単価" }, new object[] { "りんご", 120d });
            table = t.Db.FindTable("商品");

            DefViewSchema viewSchema;
            DefViewField amount;
            using (t.Db.BeginAccessLock())
            {
                // An existing table edits a copy of its schema.
                viewSchema = new DefViewSchema(table.Schema.Edit(), new RefTableDictionary(table));
                var fields = viewSchema.RootViewBand.FieldCollection;
                Assert.True(fields.Single(f => f.Name == "名前").IsCaption);

                // Rows added in the grid become new fields of the band.
                var count = (DefViewField)fields.AddNew();
                count.Name = "数量";
                count.DataType = DataType.Number;
                amount = (DefViewField)fields.AddNew();
                amount.Name = "金額";
                amount.DataType = DataType.Calculation;

                // A calculation needs its formula, and the formula must parse.
                Assert.Equal("設定を行って下さい：計算式", viewSchema.Check(null).Message);
                viewSchema.UpdateDataStructure(false);
                amount.CalculationFormula = new FormulaSetting(ExpressionType.CalculationDataType, "[単価]*", viewSchema.RootViewBand.Band, amount.Field, viewSchema.RefTableDictionary);
                Assert.False(amount.IsExpressionResultOk);
                Assert.Equal("設定が正しくありません：計算式", viewSchema.Check(null).Message);

                amount.CalculationFormula = new FormulaSetting(ExpressionType.CalculationDataType, "[単価]*[数量]", viewSchema.RootViewBand.Band, amount.Field, viewSchema.RefTableDictionary);
                Assert.Null(viewSchema.Check(null));
                // The field list describes the formula by field names, not by their ids.
                Assert.Contains("[単価]*[数量]", amount.Description);
                // Two fields of one level may not share a name.
                count.Name = "単価";
                Assert.Equal("フィールド名「単価」が重複しています。", viewSchema.Check(null).Message);
                count.Name = "数量";
            }

            t.Edit(transaction =>
            {
                viewSchema.UpdateDataStructure(true);
                transaction.UpdatingSchema(viewSchema.Schema);
            });
            t.Edit(transaction =>
            {
                var stored = t.Db.FindTable("商品");
                var record = stored.GetRecord(stored.GetAllRecordIdList()[0]).Edit();
                record.SetCell(stored.FindRootField("数量").Id, 3d);
                transaction.UpdatingRecord(stored.Id, record);
            });

            Assert.Equal(new[] { "名前", "単価", "数量", "金額" }, t.Db.FindTable("商品").GetRootFields().Select(f => f.Name));
            Assert.Equal(new object[] { 360d }, t.Column(table, "金額"));
        }
    }
}
