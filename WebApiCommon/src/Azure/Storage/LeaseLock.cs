/*
 * Turns a blob lease into a lock handle. LockAsync keeps calling NewLeaseAsync until it wins a
 * 60-second lease, then returns a Disposer wrapping SafeReleaseLease for that lease. After ten
 * failed tries it returns null, so callers must check for null before using the handle.
 */
using System;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob;
using UtilitiesLib;
namespace WebApiCommon.Azure.Storage
{
    public class LeaseLock
    {
        public static async Task<IDisposable> LockAsync(CloudBlockBlob blockBlob)
        {
            // new 342639 count = 2
            //    342640 count = 2
            // release
            // を何回か繰り返した。  2308,   2333
            // でも最初が遅い。      2000 2154 2103
            // release しないと楽。  0270

            int retryDelayMs = 50; // 作り始めは、レースが取れなかった場合はちょっと待つ。
            for (int i = 0; i < 10; i++)
            {
                // Waits start before the second try and double from 50 ms: 50, 100 up to 12800 ms,
                // about 25.6 s across nine waits.
                if (i > 0)
                {
                    await Task.Delay(retryDelayMs);
                    retryDelayMs *= 2;
                }

                string lease = await blockBlob.NewLeaseAsync(60); // 最低でも 15s とかに設定しないと、検査途中に、リースが取れてしまい、リースがタイムアウトしたかマップファイルの整合が取れずエラーになってしまう。
                if (lease != null)
                {
                    return new Disposer(() =>
                    {
                        blockBlob.SafeReleaseLease(lease);
                    });
                }
            }

            return null; // 10 回やっても、ダメだったら、どうにかしていてリークしているだけ。
        }
    }
}
