using System.Collections.Generic;
using System.Linq;
using DataStructure.History;
using DataStructure.Serialization;
using Main.DbHistory;
using WebApiCommon.Db;
using Xunit;

namespace Brirarel.Tests.DbJobs
{
    /// <summary>The change history: older entries beyond the shown count are merged into one (DbHistoryModelManager.ComposeHistories).</summary>
    public class DbHistoryTests
    {
        /// <summary>
        /// Builds one history entry whose items all concern table Id 1.
        /// </summary>
        private static DbHistoryContent Entry(long dbAge, params (TransactionSerializer.Kind Kind, int[] Records)[] items)
        {
            return new DbHistoryContent
            {
                DbAge = dbAge,
                Detail = new DbHistoryDetailContent
                {
                    Items = items.Select(i => new DbHistoryDetailItemContent
                    {
                        Kind = i.Kind,
                        T = new DbHistoryDetailItemContent.TableContent { Id = 1, Records = i.Records },
                    }).ToArray(),
                },
            };
        }

        [Fact]
        public void MergedEntriesKeepTheLastChangeOfEachRecord()
        {
            var composer = new DbHistoryComposer();
            var omitted = new List<DbHistoryDetailItemContent.TableContent>();
            // The same omitted list is passed to every Compose call.
            composer.Compose(Entry(1, (TransactionSerializer.Kind.AddingRecord, new[] { 3 })), omitted);
            composer.Compose(Entry(2, (TransactionSerializer.Kind.UpdatingRecord, new[] { 3 }), (TransactionSerializer.Kind.AddingRecord, new[] { 4 })), omitted);
            composer.Compose(Entry(3, (TransactionSerializer.Kind.DeletingRecords, new[] { 4 })), omitted);

            var result = composer.GetResult();

            // Record 3 ends updated at age 2; record 4, added then deleted, leaves nothing.
            Assert.Equal(3, result.DbAge);
            var item = Assert.Single(result.Detail.Items);
            Assert.Equal(TransactionSerializer.Kind.UpdatingRecord, item.Kind);
            Assert.Equal(new[] { 3 }, item.T.Records);
            // RAges keeps the age of the record's last change (2), not the merged age (3).
            Assert.Equal(new[] { 2L }, item.T.RAges);
        }

        [Fact]
        public void MergedSettingChangeKeepsItsDetail()
        {
            var composer = new DbHistoryComposer();
            var sub = new DbSettingSubContent { Edit = DbSettingEditType.Update, SubName = "顧客" };
            composer.Compose(new DbHistoryContent
            {
                SettingAge = 1,
                Detail = new DbHistoryDetailContent
                {
                    Items = new[] { new DbHistoryDetailItemContent { S = new DbHistoryDetailItemContent.DbSettingContent { Name = "table-layout.setting", Sub = sub } } },
                },
            }, new List<DbHistoryDetailItemContent.TableContent>());

            var item = Assert.Single(composer.GetResult().Detail.Items);
            Assert.Equal("table-layout.setting", item.S.Name);
            // An Update edit is rendered as its prefix followed by the sub name.
            Assert.Equal("更新：顧客", item.S.Sub?.GetString());
        }
    }
}
