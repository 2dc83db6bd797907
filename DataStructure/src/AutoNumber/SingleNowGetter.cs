/*
 * Fixes the current date-time once per instance, so every GetNow and GetToday call returns the
 * same value. The first call runs Prepare, which reads the time from the shared database when
 * available, otherwise from the local clock, and caches it.
 */
using System;
using System.Threading.Tasks;
using DataStructure.Impl;
using UtilitiesLib.Basic;

namespace DataStructure.AutoNumber
{
    /// <summary>
    /// Database インスタンス単位で現在日時を１つに確定させる<br />
    /// （トランザクション内で日時が何度も変わるの防ぐ）<br />
    /// なるべく早く不要になったら破棄すること
    /// </summary>
    public class SingleNowGetter : INowGetter
    {
        /// <summary> データベース操作クラス </summary>
        private readonly IDatabase _db;

        /// <summary> 現在日時（秒単位） </summary>
        private DateTime? _nowSecond;

        public SingleNowGetter(IDatabase db)
        {
            _db = db;
        }

        public DateTime GetToday()
        {
            Prepare();
            return _nowSecond!.Value.Date;
        }

        public DateTime GetNow()
        {
            Prepare();
            return _nowSecond!.Value;
        }

        private void Prepare()
        {
            // Once cached, the value never refreshes for this instance.
            if (_nowSecond.HasValue == true) return;

            _nowSecond = GetNowSecond(_db);
        }

        /// <summary>
        /// 現在日時（秒単位）を取得する
        /// </summary>
        /// <returns>現在日時</returns>
        private static DateTime GetNowSecond(IDatabase db)
        {
            // A null database or a non-shared one falls back to local time.
            if (db?.IsShare() != true)
            {
                // 共有 DB のアクセスが出来ない場合は ローカル日時を使う
                return TimeUtility.GetNowSecond();
            }
            try
            {
                // クラスライブラリ直結のため、Async を付けても効果はないため、Wait
                var task = Task.Run(async () => await db.GetDbCommon().GetGlobalUtcNowAsync());
                // Wait blocks the caller; failures arrive wrapped in AggregateException, which the
                // catch unwraps.
                task.Wait();
                // The database returns UTC, so it is converted to local time before rounding to
                // seconds.
                return TimeUtility.RoundSecond(task.Result.ToLocalTime());
            }
            catch (AggregateException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }
    }
}
