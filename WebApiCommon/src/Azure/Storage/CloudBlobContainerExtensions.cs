/*
 * Adds container helpers: create while reporting whether the container already existed, page
 * through its blobs to a callback, and build a shared access URI. Blob listing uses the same
 * continuation-token loop as container listing, fetching one segment per request and stopping
 * early when the callback returns false.
 */
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WebApiCommon.Azure.Storage
{
    public static class CloudBlobContainerExtensions
    {
        /// <summary>
        /// Returns false instead of throwing when creation fails with 409 or 412, which IsConflict
        /// treats as already existing. Other storage errors propagate.
        /// </summary>
        public static async Task<bool> NewAsync(this CloudBlobContainer container)
        {
            try
            {
                await container.CreateAsync();
            }
            catch (StorageException e) when (e.IsConflict())
            {
                return false;
            }
            return true;
        }

        public static async Task ListBlobsAsync(this CloudBlobContainer container, System.Func<CloudBlockBlob, bool> processFunc, string prefix = null,
            bool useFlatBlobListing = false, BlobListingDetails blobListingDetails = BlobListingDetails.None, int? maxResults = null,
            BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            BlobContinuationToken continuationToken = null;

            do
            {
                var resultSegment = await container.ListBlobsSegmentedAsync(prefix, useFlatBlobListing, blobListingDetails,
                    maxResults, continuationToken, options, operationContext);
                continuationToken = resultSegment.ContinuationToken;
                foreach (var item in resultSegment.Results)
                {
                    // Items that are not block blobs are skipped without reaching the callback,
                    // such as virtual directories in a non-flat listing or page and append blobs.
                    if (item is CloudBlockBlob blockBlob)
                    {
                        if (!processFunc.Invoke(blockBlob))
                        {
                            return;
                        }
                    }
                }
            } while (continuationToken != null);

        }

        public static string GetSasUri(this CloudBlobContainer container, System.DateTime utcExpiryTime,
            SharedAccessBlobPermissions permissions = SharedAccessBlobPermissions.Read)
        {
            var sasConstraints = new SharedAccessBlobPolicy
            {
                SharedAccessExpiryTime = utcExpiryTime,
                Permissions = permissions
            };

            string sasContainerToken = container.GetSharedAccessSignature(sasConstraints);

            // The SAS token string begins with a question mark, so appending it to the container
            // URI gives a usable URL. A null Uri contributes an empty string.
            return container.Uri?.ToString() + sasContainerToken;
        }

    }
}
