using System.IO;
using System.Linq;
using Brirarel.Tests.DataStructure;
using CommonData;
using DataStructure;
using DataStructure.Util;
using Xunit;

namespace Brirarel.Tests.DbJobs
{
    /// <summary>Packing a database into a .ffpd file and unpacking it elsewhere, as PackingRunner does.</summary>
    public class DbPackingTests
    {
        [Fact]
        public void PackThenUnpackGivesTheSameRecords()
        {
            using var source = new TestDb();
            var table = source.AddTable("顧客", ("名前", DataType.ShortText, null), ("年齢", DataType.Number, null));
            source.AddRecords(table, new[] { "名前", "年齢" }, new object[] { "a", 20d }, new object[] { "b", 31d });
            var packFile = Path.Combine(source.Dir, "x.ffpd");
            var tempDir = Path.Combine(source.Dir, "temp");
            // The temp folder is created before Pack runs.
            Directory.CreateDirectory(tempDir);

            // As PackingRunner.PackDb, with the summary filled from the copied database's folder.
            source.Db.Pack(new PackArgs
            {
                AppVer = new VersionInfo(1, 0, 0),
                DbName = "顧客DB",
                TempBaseDir = tempDir,
                DbDirSubName = "db",
                GetSummaryAsyncFunc = (dbBasePath, summary) =>
                {
                    // Tables is taken from the source database.
                    summary.Tables = source.Db.TableIds.Length;
                    return System.Threading.Tasks.Task.CompletedTask;
                },
                PackFilePath = packFile,
            }).Wait();

            // As PackingRunner.Unpack.
            var helper = new PackingHelper();
            Assert.Equal("顧客DB", helper.GetSummary(packFile).DbName);
            var restoreDir = Path.Combine(source.Dir, "restored");
            // Pack used DbDirSubName "db", which is the folder OpenAt opens under restoreDir.
            helper.Unpack(packFile, restoreDir);

            using var restored = TestDb.OpenAt(restoreDir);
            // Column finds 顧客 by name, so the source's table object works here. Records come back
            // in the order they were added.
            Assert.Equal(new object[] { "a", "b" }, restored.Column(table, "名前"));
            Assert.Equal(new object[] { 20d, 31d }, restored.Column(table, "年齢"));
        }
    }
}
