/*
 * Lists storage tables page by page with ListTablesSegmentedAsync, passing each non-null table to
 * processFunc. A false return stops the listing at once, and a null continuation token marks the
 * last page. maxResults limits each page, not the total.
 */
using System;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

namespace WebApiCommon.Azure.Storage
{
    public static class CloudTableClientExtentions
    {
        public static async Task ListTablesAsync(this CloudTableClient client, Func<CloudTable, bool> processFunc, string prefix = null,
            int? maxResults = null, TableRequestOptions options = null, OperationContext operationContext = null)
        {
            TableContinuationToken continuationToken = null;
            do
            {
                var resultSegment = await client.ListTablesSegmentedAsync(prefix, maxResults, continuationToken, options, operationContext);
                continuationToken = resultSegment.ContinuationToken;
                foreach (CloudTable table in resultSegment.Results)
                {
                    if (table != null && !processFunc.Invoke(table))
                    {
                        return;
                    }
                }
            } while (continuationToken != null);
        }
    }
}
