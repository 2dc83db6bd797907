/*
 * A server time query: the empty request asks, and the response returns UTC ticks that GetUtcNow
 * turns into a DateTime.
 */
using System;

namespace WebApiCommon.Db
{
    /// <summary>
    /// 時間確認リクエスト
    /// </summary>
    public class NowRequest : WebApiRequest
    {
    }

    /// <summary>
    /// 時間確認レスポンス
    /// </summary>
    public class NowResponse : WebApiResponse
    {
        /// <summary>
        /// サーバーのUTC時間{Ticks}
        /// </summary>
        public long UtcTicks { get; set; }

        public DateTime? GetUtcNow()
        {
            // Ticks at or beyond DateTime's minimum or maximum, including the default 0, give
            // null.
            if (this.UtcTicks <= DateTime.MinValue.Ticks ||
                this.UtcTicks >= DateTime.MaxValue.Ticks)
            {
                return null;
            }
            return new DateTime(this.UtcTicks, DateTimeKind.Utc);
        }
    }
}
