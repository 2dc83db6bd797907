using System.IO;
using System.Linq;
using Brirarel.Tests.DataStructure;
using DataStructure;
using DataStructure.Serialization;
using Xunit;

namespace Brirarel.Tests.DbJobs
{
    /// <summary>A history entry (committed transaction bytes) replayed onto the older state, as DbHistoryModelManager.GetDbDetail does.</summary>
    public class DbHistoryReplayTests
    {
        [Fact]
        public void HistoryEntryReplaysToTheRecordedChange()
        {
            using var t = new TestDb();
            var table = t.AddTable("顧客", ("名前", DataType.ShortText, null), ("年齢", DataType.Number, null));
            t.Reopen();
            // The state before the change, as the history's older snapshot.
            var before = Path.Combine(t.Dir, "before");
            CopyDir(Path.Combine(t.Dir, "db"), Path.Combine(before, "db"));

            ITransaction committed = null;
            IRootRecord added = null;
            t.Edit(edit =>
            {
                committed = edit;
                added = table.CreateRecord();
                edit.AddingRecord(table.Id, added);
                added.AddValueAuto(table.FindRootField("名前"), "山田");
                added.AddValueAuto(table.FindRootField("年齢"), 41d);
            });
            byte[] bytes;
            using (var stream = new MemoryStream())
            using (var writer = DbStream.GetCommittedTransactionWriter(stream))
            {
                committed.WriteContent(writer);
                writer.Close();
                bytes = stream.ToArray();
            }

            using var old = TestDb.OpenAt(before);
            // DbHistoryModelManager.GetDbDetail hands these bytes to the older database; TransactionDeserializeHelper
            // then builds its WPF detail item from the deserialized record, which Mono can't load, so the record is taken here.
            object[] replayed = null;
            old.Db.DeserializeTransactionBytes(bytes, new TransactionSerializerReadActions { ShouldSkipTransactionProcess = false }, new TransactionDeserializedActions
            {
                ActionRecord = (kind, replayedTable, record) =>
                {
                    if (kind == TransactionSerializer.Kind.AssignedAddingRecord && record.Id == added.Id)
                        replayed = new[] { "名前", "年齢" }.Select(name => record.GetCell(replayedTable.FindRootField(name).Id)).ToArray();
                },
            });

            Assert.Equal(new object[] { "山田", 41d }, replayed);
            // The older state itself is left unchanged.
            Assert.Empty(old.Column(table, "名前"));
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
