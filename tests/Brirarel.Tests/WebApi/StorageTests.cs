using System;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using WebApiCommon.Azure.AtomicTable;
using WebApiCommon.Azure.Storage;
using Xunit;

namespace Brirarel.Tests.WebApi
{
    /// <summary>
    /// Needs Azurite on 127.0.0.1 (.ci/azurite.sh start).
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// The Azurite development account, with blob on port 10000 and table on port 10002.
        /// </summary>
        private const string DevelopmentStorage =
            "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
            "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
            "BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;";

        private const string ServiceBus = "Endpoint=sb://atomic-tests.local/;SharedAccessKeyName=k;SharedAccessKey=v";

        public class Counter
        {
            public int Count { get; set; }
        }

        private class CounterTable : AbstractAtomicTable
        {
            public CounterTable(string tableName) : base(tableName, 1, 1)
            {
            }

            /// <summary>
            /// Errors are not written anywhere, so failures show only through results and asserts.
            /// </summary>
            protected override void ErrorLog(Exception e, bool isAbnormal)
            {
            }

            /// <summary>
            /// Keys are stored with a one-character prefix, and Substring(1) strips it again ("7" ↔
            /// "c7"). The two lambdas must stay inverse.
            /// </summary>
            public TableEntityStore<string, Counter> CreateCounterStore() => CreateStore<string, Counter>("c", k => "c" + k, k => k.Substring(1));
        }

        private static CloudBlobContainer NewContainer()
        {
            // Each test gets its own container, "c" plus 32 lowercase hex digits, which fits
            // Azure's lowercase container naming.
            var container = CloudStorageAccount.Parse(DevelopmentStorage).CreateCloudBlobClient()
                .GetContainerReference("c" + Guid.NewGuid().ToString("N"));
            container.CreateIfNotExists();
            return container;
        }

        [Fact]
        public async Task ObjectIsCreatedOnceAndUploadedOnlyOverItsOwnETag()
        {
            var blob = NewContainer().GetBlockBlobReference("counter");
            // Updating a missing blob creates it with Count 1, so a later create returns false.
            Assert.True(await blob.UpdateObjectAsync<Counter>(c => { c.Count++; return true; }));
            Assert.False(await blob.CreateObjectAsync(new Counter()));

            // This second reference holds the ETag of Count 1. Once blob moves to Count 2, its
            // upload is refused and Count stays 2.
            var stale = blob.Container.GetBlockBlobReference("counter");
            await stale.DownloadObjectAsync<Counter>();
            Assert.True(await blob.UpdateObjectAsync<Counter>(c => { c.Count++; return true; }));
            Assert.False(await stale.UploadObjectAsync(new Counter { Count = 100 }));
            Assert.Equal(2, (await blob.DownloadObjectAsync<Counter>()).Count);
        }

        [Fact]
        public async Task LeaseLockKeepsOthersOutUntilReleased()
        {
            var blob = NewContainer().GetBlockBlobReference("lock");
            using (var held = await LeaseLock.LockAsync(blob))
            {
                Assert.NotNull(held);
                // While the lease is held, a new lease gives null rather than throwing. 15 seconds
                // is the shortest lease Azure allows.
                Assert.Null(await blob.NewLeaseAsync(15));
            }
            var lease = await blob.NewLeaseAsync(15);
            Assert.NotNull(lease);
            await blob.SafeReleaseLeaseAsync(lease);
        }

        [Fact]
        public async Task ReadSasReadsAndIsForbiddenToWrite()
        {
            var container = NewContainer();
            await container.GetBlockBlobReference("a").UploadTextAsync("hello");
            // The SAS expires in five minutes and is expected to allow reads but answer writes
            // with 403.
            var viaSas = new CloudBlobContainer(new Uri(container.GetSasUri(DateTime.UtcNow.AddMinutes(5))));

            Assert.Equal("hello", await viaSas.GetBlockBlobReference("a").DownloadTextAsync());
            var e = await Assert.ThrowsAsync<StorageException>(() => viaSas.GetBlockBlobReference("b").UploadTextAsync("x"));
            Assert.True(e.IsForbidden());
        }

        [Fact]
        public async Task BatchIsAllOrNothingAndReachesTheOtherServerByTopic()
        {
            // Azure table names must be alphanumeric and start with a letter, so the hyphens are
            // dropped with "N".
            var tableName = "t" + Guid.NewGuid().ToString("N");
            // Two instances on one table stand in for two servers: a writes and b reads.
            var a = new CounterTable(tableName);
            a.SetEndpoint(DevelopmentStorage, ServiceBus);
            var b = new CounterTable(tableName);
            b.SetEndpoint(DevelopmentStorage, ServiceBus);
            var storeA = a.CreateCounterStore();
            var storeB = b.CreateCounterStore();

            await a.ProcessTable(context =>
            {
                context.AddEntity(storeA.NewEntityPack("1", new Counter { Count = 1 }));
                context.AddEntity(storeA.NewEntityPack("2", new Counter { Count = 2 }));
                return Task.FromResult(true);
            }, () => { });
            Assert.Equal(1, (await storeB.GetEntity("1")).Count);

            await a.ProcessTable(async context =>
            {
                foreach (var key in new[] { "1", "2" })
                {
                    var pack = await storeA.GetEntityPack(key);
                    pack.SetEntity(new Counter { Count = pack.Entity.Count * 10 });
                    context.UpdateEntity(pack);
                }
                return true;
            }, () => { });
            // storeB may still hold Count 1 until the change reaches it by topic. Polling waits up
            // to 100 × 50 ms = 5 s.
            for (var i = 0; i < 100 && (await storeB.GetEntity("1")).Count != 10; i++)
            {
                await Task.Delay(50);
            }
            Assert.Equal(10, (await storeB.GetEntity("1")).Count);
            Assert.Equal(20, (await storeB.GetEntity("2")).Count);

            var busy = false;
            await a.ProcessTable(async context =>
            {
                var pack = await storeA.GetEntityPack("2");
                pack.SetEntity(new Counter { Count = 99 });
                context.UpdateEntity(pack);
                // Adding "1" again, when it already exists, is expected to fail the whole batch
                // and run the second callback. The 99 for "2" is then not kept.
                context.AddEntity(storeA.NewEntityPack("1", new Counter()));
                return true;
            }, () => busy = true);
            // Clearing the cache makes the next read come from storage, so 20 shows what is
            // actually stored.
            storeB.ClearCache();
            Assert.True(busy);
            Assert.Equal(20, (await storeB.GetEntity("2")).Count);
            a.Close();
            b.Close();
        }
    }
}
