/*
 * Reads and writes block blobs as UTF-8 text, raw bytes or JSON objects under optimistic
 * concurrency. Creation uses an if-not-exists condition, and updates use If-Match on the cached
 * ETag or a lease ID. A 409 or 412 answer is reported as false instead of an exception. The
 * read-modify-write helpers download the object, let a callback change it, then write it back
 * conditionally, retrying up to ten times on conflicts. The lease helpers make sure the blob
 * exists, acquire a lease, and release it while swallowing storage errors; LeaseLock builds on
 * them.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using UtilitiesLib.Basic;

namespace WebApiCommon.Azure.Storage
{
    // 排他制御付きのダウンロード、アップロードを行うための拡張メソッド群。

    public static class CloudBlockBlobExtensions
    {
        /// <summary>
        /// Returns false when the blob already exists, because the if-not-exists condition fails
        /// with 409 or 412. An existing blob is never overwritten.
        /// </summary>
        public static async Task<bool> CreateTextAsync(this CloudBlockBlob blockBlob, string text)
        {
            try
            {
                await blockBlob.UploadTextAsync(text, Encoding.UTF8,
                    AccessCondition.GenerateIfNotExistsCondition(), null, null);
            }
            catch (StorageException e) when (e.IsConflict())
            {
                // 楽観的排他エラー
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throws ArgumentException for a null object or when JsonUtility.NetSerialize returns
        /// null. Otherwise behaves like CreateTextAsync, returning false if the blob already
        /// exists.
        /// </summary>
        public static async Task<bool> CreateObjectAsync<T>(this CloudBlockBlob blockBlob, T obj) where T : class
        {
            if (obj == null)
            {
                throw new ArgumentException("obj が null。");
            }

            byte[] bytes = JsonUtility.NetSerialize(obj, true);
            if (bytes == null)
            {
                throw new ArgumentException("obj がシリアライズ出来ない。");
            }

            try
            {
                await blockBlob.UploadFromByteArrayAsync(bytes, 0, bytes.Length,
                    AccessCondition.GenerateIfNotExistsCondition(), null, null);
            }
            catch (StorageException e) when (e.IsConflict())
            {
                // 楽観的排他エラー、通常すでに存在するエラーや、リース中？エラー
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the blob does not exist (404), while an existing empty blob yields a
        /// zero-length array, so callers can tell the two apart. Other storage errors propagate.
        /// </summary>
        public static async Task<byte[]> DownloadBytesAsync(this CloudBlockBlob blockBlob)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    await blockBlob.DownloadToStreamAsync(stream);
                    // ToArray still returns the buffered bytes after a MemoryStream is closed.
                    stream.Close();
                    return stream.ToArray();
                }
            }
            catch (StorageException e) when (e.IsNotFound()) // 404
            {
                return null;
            }
        }

        public static byte[] DownloadBytes(this CloudBlockBlob blockBlob)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    blockBlob.DownloadToStream(stream);
                    stream.Close();
                    return stream.ToArray();
                }
            }
            catch (StorageException e) when (e.IsNotFound()) // 404
            {
                return null;
            }
        }

        // リースが取られていないと、409 Conflict (a lease ID was specified, but the lease for the blob has expired.) になる。これは、デアクティブ化された BLOB に、アクティブなリースを新しく作成しようとしたときに発生します。
        public static async Task<bool> UploadBytesAsync(this CloudBlockBlob blockBlob, byte[] bytes, string lease)
        {
            // The upload only succeeds while this lease is active on the blob. A lease the service
            // rejects with 409 or 412 comes back as false.
            if (lease == null)
            {
                throw new ArgumentException("リースが null。");
            }

            try
            {
                var accessCondition = AccessCondition.GenerateLeaseCondition(lease);
                await blockBlob.UploadFromByteArrayAsync(bytes, 0, bytes.Length, accessCondition, null, null);
            }
            catch (StorageException e) when (e.IsConflict())
            {
                // 409 Conflict / 412 PreconditionFailed
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes only blob.Metadata, guarded by If-Match on the ETag held in Properties. It
        /// returns false if the blob changed since those properties were read, so the ETag must
        /// come from an earlier download or attribute fetch.
        /// </summary>
        public static async Task<bool> UploadMetadataAsync(this CloudBlockBlob blockBlob)
        {
            string eTag = blockBlob.Properties.ETag;

            if (string.IsNullOrEmpty(eTag))
            {
                // if-match 無いと、つまり eTag が空ならサーバーは受けてくれない。confict 409 なら After が付くので、何かの後に eTag が変化したのが原因？
                // コードが変だから、変えても、エラーぽ。
                throw new ArgumentException("BLOB の ETag が空。");
            }

            try
            {
                await blockBlob.SetMetadataAsync(AccessCondition.GenerateIfMatchCondition(eTag), null, null);
            }
            catch (StorageException e) when (e.IsConflict())
            {
                // 楽観的排他エラー
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing blob yields null rather than an exception, which the update loops use to
        /// choose between create and upload.
        /// </summary>
        public static async Task<T> DownloadObjectAsync<T>(this CloudBlockBlob blockBlob) where T : class
        {
            // ここで並列化しても、aspnet は待たせる操作なので、new T() が戻らないとみなされて、明示的に非同期指定しないと待ってくれず、結局並列化しても、どっかで待って非同期化したら、結局は色々なメソッドで多重に非同期化しないと意味が無い。非同期化の時点で、すでに遅くなる。
            byte[] bytes = await blockBlob.DownloadBytesAsync();
            return bytes == null ? null : JsonUtility.NetDeserialize<T>(bytes, true);
        }

        public static T DownloadObject<T>(this CloudBlockBlob blockBlob) where T : class
        {
            // ここで並列化しても、aspnet は待たせる操作なので、new T() が戻らないとみなされて、明示的に非同期指定しないと待ってくれず、結局並列化しても、どっかで待って非同期化したら、結局は色々なメソッドで多重に非同期化しないと意味が無い。非同期化の時点で、すでに遅くなる。
            byte[] bytes = blockBlob.DownloadBytes();
            return bytes == null ? null : JsonUtility.NetDeserialize<T>(bytes, true);
        }

        /// <summary>
        /// With forced set, the object overwrites the blob unconditionally and any storage error
        /// propagates. Otherwise the write is conditional on the cached ETag, and a concurrent
        /// change since the last read returns false.
        /// </summary>
        public static async Task<bool> UploadObjectAsync<T>(this CloudBlockBlob blockBlob, T obj, bool forced = false) where T : class
        {
            if (obj == null)
            {
                throw new ArgumentException("obj が null。");
            }

            byte[] bytes = JsonUtility.NetSerialize(obj, true);
            if (bytes == null)
            {
                throw new ArgumentException("obj がシリアライズ出来ない。");
            }

            if (forced)
            {
                await blockBlob.UploadFromByteArrayAsync(bytes, 0, bytes.Length);
            }
            else
            {
                // Within the update loops this is the ETag left by the download at the top of the
                // attempt, so the write is pinned to the version the callback modified.
                string eTag = blockBlob.Properties.ETag;

                if (string.IsNullOrEmpty(eTag))
                {
                    // if-match 無いと、つまり eTag が空ならサーバーは受けてくれない。confict 409 なら After が付くので、何かの後に eTag が変化したのが原因？
                    // コードが変だから、変えても、エラーぽ。
                    throw new ArgumentException("BLOB の ETag が空。");
                }

                try
                {
                    await blockBlob.UploadFromByteArrayAsync(bytes, 0, bytes.Length,
                        AccessCondition.GenerateIfMatchCondition(eTag), null, null);
                }
                catch (StorageException e) when (e.IsConflict())
                {
                    // 楽観的排他エラー
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adapts a synchronous callback to the async overload by wrapping its result in a
        /// completed task.
        /// </summary>
        public static async Task<bool> UpdateObjectAsync<T>(this CloudBlockBlob blockBlob, Func<T, bool> func, int retryDelayMs = 20) where T : class, new()
        {
            return await UpdateObjectAsync<T>(blockBlob, arg => Task.FromResult(func(arg)), retryDelayMs);
        }

        /// <summary>
        /// Optimistic read-modify-write: each attempt downloads the object, or starts from new T()
        /// if the blob is missing, runs func, and writes back with CreateObjectAsync or an
        /// ETag-guarded UploadObjectAsync. If func returns false, the method returns false and
        /// nothing is written. A conflicting write makes the loop retry from a fresh download, so
        /// func can run several times and should be repeatable. After ten failed attempts it
        /// returns false.
        /// </summary>
        public static async Task<bool> UpdateObjectAsync<T>(this CloudBlockBlob blockBlob, Func<T, Task<bool>> func, int retryDelayMs = 20) where T : class, new()
        {
            for (int i = 0; i < 10; i++)
            {
                // The first two attempts run back to back; from the third on the delay doubles.
                // With the default 20 ms the waits are 20, 40, 80 up to 2560 ms, about 5.1 s over
                // eight retries.
                if (i > 1)
                {
                    await Task.Delay(retryDelayMs);
                    retryDelayMs *= 2;
                }

                bool exists = true;
                var obj = await blockBlob.DownloadObjectAsync<T>();
                if (obj == null)
                {
                    exists = false;
                    obj = new T();
                }
                if (!await func(obj))
                {
                    return false;
                }
                // The write follows existence: an existing blob is uploaded against its ETag. A
                // create fails if another writer made the blob after our download, which sends the
                // loop round to read that blob.
                if (exists)
                {
                    if (await blockBlob.UploadObjectAsync(obj)) // 楽が命、内容の変更検査は行わない。
                    {
                        return true;
                    }
                }
                else if (await blockBlob.CreateObjectAsync(obj)) // ダウンロード中に create された場合もリトライする。
                {
                    return true;
                }
            }
            return false;
        }

        public static async Task<bool> UpdateObjectHeadAsync<TContent, THead>(this CloudBlockBlob blockBlob, Func<TContent, THead, bool> func, int retryDelayMs = 20)
            where TContent : class, new() where THead : class, new()
        {
            return await UpdateObjectHeadAsyncAsync<TContent, THead>(blockBlob, (content, head) => Task.FromResult(func(content, head)), retryDelayMs);
        }

        /// <summary>
        /// Same retry loop as UpdateObjectAsync, but the callback also gets the typed header from
        /// the blob's metadata, or a new THead when none of that type is present. The possibly
        /// changed header is written into the metadata before the content write.
        /// </summary>
        public static async Task<bool> UpdateObjectHeadAsyncAsync<TContent, THead>(this CloudBlockBlob blockBlob, Func<TContent, THead, Task<bool>> func, int retryDelayMs = 20)
            where TContent : class, new() where THead : class, new()
        {
            for (int i = 0; i < 10; i++)
            {
                if (i > 1)
                {
                    await Task.Delay(retryDelayMs);
                    retryDelayMs *= 2;
                }

                bool exists = true;
                var obj = await blockBlob.DownloadObjectAsync<TContent>();
                if (obj == null)
                {
                    exists = false;
                    obj = new TContent();
                }

                // Reads the metadata the download just loaded into this blob object, so header and
                // content come from the same version.
                var head = blockBlob.GetHeadMeta<THead>() ?? new THead();

                if (!await func(obj, head))
                {
                    return false;
                }

                // Set on the local Metadata before the write so the create or upload request
                // carries the header along with the content.
                blockBlob.SetHeadMeta(head);
                if (exists)
                {
                    if (await blockBlob.UploadObjectAsync(obj)) // 楽が命、内容の変更検査は行わない。
                    {
                        return true;
                    }
                }
                else if (await blockBlob.CreateObjectAsync(obj)) // ダウンロード中に create された場合もリトライする。
                {
                    return true;
                }
            }
            return false;
        }

        // リースが取られていないと、409 Conflict (a lease ID was specified, but the lease for the blob has expired.) になる。これは、デアクティブ化された BLOB に、アクティブなリースを新しく作成しようとしたときに発生します。
        public static async Task<string> NewLeaseAsync(this CloudBlockBlob blockBlob, double leaseSec = 60)
        {
            // A lease can only be taken on an existing blob, so the container and a placeholder
            // blob are created when absent. Any storage error here, such as the blob already
            // existing or being leased, is ignored.
            try
            {
                await blockBlob.Container.CreateIfNotExistsAsync();
                await blockBlob.UploadTextAsync("new", null, AccessCondition.GenerateIfNotExistsCondition(), null, null); // ブロック BLOB をリースするのに、そもそも BLOB が存在しない場合は、作る。
            }
            catch (StorageException)
            {
                // 存在していた場合   while=The specified resource may not be written to: a lease ID was specified, but the lease is in a "Breaking" status. Ensure the correct lease ID was provided or try again later.
            }

            try
            {
                // Azure accepts lease durations of 15 to 60 seconds or infinite, so leaseSec must
                // stay in that range. Another holder's active lease shows up as 409 and yields
                // null.
                return await blockBlob.AcquireLeaseAsync(TimeSpan.FromSeconds(leaseSec), null);
            }
            catch (StorageException e) when (e.IsConflict())
            {
                // 楽観的排他エラー
                return null;
            }
        }

        // リースが取られていないと、409 Conflict (a lease ID was specified, but the lease for the blob has expired.) になる。これは、デアクティブ化された BLOB に、アクティブなリースを新しく作成しようとしたときに発生します。
        public static async Task SafeReleaseLeaseAsync(this CloudBlockBlob blockBlob, string lease)
        {
            // A null lease, as returned by a failed NewLeaseAsync, makes release a no-op, so
            // callers can release unconditionally.
            if (lease == null)
            {
                return;
            }

            // Errors from releasing, such as an already expired or broken lease, are swallowed; a
            // finite lease lapses by itself after its duration.
            try
            {
                var accessCondition = AccessCondition.GenerateLeaseCondition(lease);
                await blockBlob.ReleaseLeaseAsync(accessCondition);
            }
            catch (StorageException)
            {
            }
        }

        /// <summary>
        /// Blocking twin of SafeReleaseLeaseAsync, used from the synchronous release action in
        /// LeaseLock.
        /// </summary>
        public static void SafeReleaseLease(this CloudBlockBlob blockBlob, string lease)
        {
            if (lease == null)
            {
                return;
            }

            try
            {
                var accessCondition = AccessCondition.GenerateLeaseCondition(lease);
                blockBlob.ReleaseLease(accessCondition);
            }
            catch (StorageException)
            {
            }
        }

    }
}
