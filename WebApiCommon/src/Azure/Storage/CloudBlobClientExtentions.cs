/*
 * Walks every blob container in a storage account page by page. Each non-null container goes to a
 * caller callback until the callback returns false or no continuation token remains. Each page
 * comes from ListContainersSegmentedAsync, and the token it returns drives the next request. The
 * two methods differ only in whether the callback is synchronous or awaited.
 */
using System;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WebApiCommon.Azure.Storage
{
    public static class CloudBlobClientExtentions
    {
        /// <summary>
        /// Returning false from processFunc stops the whole listing at once, including pages not
        /// yet fetched. maxResults caps each page, not the total.
        /// </summary>
        public static async Task ListContainersAsync(this CloudBlobClient client, Func<CloudBlobContainer, bool> processFunc, string prefix = null,
            ContainerListingDetails containerListingDetails = ContainerListingDetails.None, int? maxResults = null,
            BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            BlobContinuationToken continuationToken = null;

            do
            {
                var resultSegment = await client.ListContainersSegmentedAsync(prefix, containerListingDetails,
                    maxResults, continuationToken, options, operationContext);
                // A null token means this is the last page, so the do-while ends after this page's
                // containers are processed.
                continuationToken = resultSegment.ContinuationToken;
                foreach (CloudBlobContainer container in resultSegment.Results)
                {
                    if (container != null && !processFunc.Invoke(container))
                    {
                        return;
                    }
                }
            } while (continuationToken != null);
        }

        public static async Task ListContainersAsyncFunc(this CloudBlobClient client, Func<CloudBlobContainer, Task<bool>> processFunc, string prefix = null,
            ContainerListingDetails containerListingDetails = ContainerListingDetails.None, int? maxResults = null,
            BlobRequestOptions options = null, OperationContext operationContext = null)
        {
            BlobContinuationToken continuationToken = null;

            do
            {
                var resultSegment = await client.ListContainersSegmentedAsync(prefix, containerListingDetails,
                    maxResults, continuationToken, options, operationContext);
                continuationToken = resultSegment.ContinuationToken;
                foreach (CloudBlobContainer container in resultSegment.Results)
                {
                    if (container != null)
                    {
                        // The callback is awaited one container at a time, so containers are never
                        // processed concurrently.
                        if (!await processFunc.Invoke(container))
                        {
                            return;
                        }
                    }
                }
            } while (continuationToken != null);
        }
    }
}
