using System;
using System.IO;
using System.Linq;
using Main.Data;
using UtilitiesLib.Threading;
using Xunit;

namespace Brirarel.Tests.MainStart
{
    /// <summary>
    /// The recent-database list of the start pane and the deletion of a listed database.
    /// </summary>
    public class RecentFileManagerTests : IDisposable
    {
        /// <summary>
        /// The folder and the manager are static and set up once, so every test in this class
        /// shares them.
        /// </summary>
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "brirarel-recent-" + Guid.NewGuid().ToString("N"));
        private static readonly RecentFileManager Manager;

        static RecentFileManagerTests()
        {
            Directory.CreateDirectory(Dir);
            Manager = RecentFileManager.GetInstance(Dir, new MutexHelper("Brirarel.Tests.RecentFile-mutex"), null);
        }

        /// <summary>
        /// Dispose runs after each test and empties the shared list, so the next test starts with
        /// no entries; the files on disk stay.
        /// </summary>
        public void Dispose()
        {
            foreach (var data in Manager.GetList())
                Manager.Remove(data.Path);
        }

        [Fact]
        public void NewestFirstOnceEachAndRemovalIsAnnounced()
        {
            var a = Path.Combine(Dir, "a.ffdb");
            var b = Path.Combine(Dir, "b.ffdb");
            Manager.Add(a);
            Manager.Add(b);
            // Adding a again moves it to the front instead of listing it twice.
            Manager.Add(a);

            Assert.Equal(new[] {a, b}, Manager.GetList().Select(d => d.Path));
            // DbName is the file name without its extension.
            Assert.Equal("b", Manager.GetFileNames(b).DbName);

            string removed = null;
            EventHandler<RecentFileManager.DataEventArgs> handler = (sender, e) => removed = e.Data.Path;
            Manager.DataRemoved += handler;
            Manager.Remove(b);
            // The handler is removed again because the manager outlives this test.
            Manager.DataRemoved -= handler;

            Assert.Equal(b, removed);
            Assert.Equal(new[] {a}, Manager.GetList().Select(d => d.Path));
        }

        [Fact]
        public void DatabaseInUseIsNotDeleted()
        {
            var path = Path.Combine(Dir, "c.ffdb");
            var folder = Path.Combine(Dir, "c_files");
            File.WriteAllText(path, "");
            Directory.CreateDirectory(folder);

            string error = null;
            EventHandler<RecentFileManager.ErrorEventArgs> handler = (sender, e) => error = e.Message;
            Manager.ErrorOccurred += handler;
            // While this lock holds the database, Delete returns false and reports through
            // ErrorOccurred instead of throwing.
            using (var dataFileLock = new DataFileLock(path, true, true, false))
            {
                Assert.True(dataFileLock.IsSuccess);
                Assert.False(Manager.Delete(path, false, false));
            }
            Manager.ErrorOccurred -= handler;
            Assert.NotNull(error);
            Assert.True(File.Exists(path));

            // Once the lock is released, Delete removes both the .ffdb file and its "_files"
            // folder.
            Assert.True(Manager.Delete(path, false, false));
            Assert.False(File.Exists(path));
            Assert.False(Directory.Exists(folder));
        }
    }
}
