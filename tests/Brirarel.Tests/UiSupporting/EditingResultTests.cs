using Brirarel.Tests.DataStructure;
using DataStructure;
using DataStructure.Config;
using UiSupporting;
using UiSupporting.BindingData;
using Xunit;

namespace Brirarel.Tests.UiSupporting
{
    /// <summary>
    /// The results the record editors report when a lock is refused or a commit is checked.
    /// </summary>
    public class EditingResultTests
    {
        [Fact]
        public void CheckTransactionPointsAtTheFieldOfADuplicateValue()
        {
            using var t = new TestDb();
            // Marking the only field unique makes a second "a" a violation.
            var table = t.AddTable("顧客", (_, fields) => fields[0].IsUniq = true, ("名前", DataType.ShortText, null));
            t.AddRecords(table, new[] { "名前" }, new object[] { "a" });

            var transaction = t.Begin();
            EditingResult result;
            using (t.Db.BeginAccessLock())
            {
                var record = table.CreateRecord();
                transaction.AddingRecord(table.Id, record);
                record.AddValueAuto(table.FindRootField("名前"), "a");
                // The check runs inside the access lock, after the duplicate value is set on the
                // added record.
                result = EditingResult.CheckTransaction(transaction);
            }

            Assert.True(result.IsError);
            // A duplicate is reported against the field, with no restriction error.
            Assert.Equal("名前", result.GetField().Name);
            Assert.Null(result.RestrictionError);
        }

        [Fact]
        public void RefusedLockOnAForeignPcIsARestriction()
        {
            var restriction = Restriction.GetStandard();
            // After OwnerChanged, the lock is expected to be refused (null), and the result
            // carries the CanUpdateData restriction.
            restriction.OwnerChanged();
            using var t = new TestDb(restriction);

            Assert.Null(t.Db.EditLockAsync());
            var result = EditingResult.ClientContentionOrRestriction(t.Db);

            Assert.True(result.IsError && result.IsLockFailed);
            Assert.Equal(Restriction.Type.CanUpdateData, result.RestrictionError.RestrictionType);
            // For a restriction, the result's message is the restriction's own message.
            Assert.Equal(result.RestrictionError.Message, result.GetMessage());
        }

        [Fact]
        public void NumberSetFromTheRecordClearsAnEarlierTypingError()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("金額", DataType.Number, null));
            var value = new NumberValue(table.FindRootField("金額")) { IsInEditing = true };

            value.Text = "abc";
            Assert.True(value.HasErrors);
            // Setting Value is expected to clear the error left by the unparsable text "abc".
            value.Value = 100.0;

            Assert.False(value.HasErrors);
        }
    }
}
