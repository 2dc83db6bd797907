using System.Linq;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;

namespace WebApiCommon.License
{
    /// <summary>
    /// A paid space and its contract limits; every entry in Limits is one contract with its own end
    /// date serial.
    /// </summary>
    public class PaySpaceResult
    {
        /// <summary>
        /// スペースのID。
        /// </summary>
        public long Space { get; set; }

        /// <summary>
        /// スペースの契約の Limit (Serial値) の配列。
        /// </summary>
        public int[] Limits { get; set; }

        /// <summary>
        /// スペースの名前。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// サーバ側にスペースが実存しているかどうか。
        /// </summary>
        public bool HasSpaceEntity { get; set; }

        public SpaceId GetSpaceId()
        {
            return SpaceId.Get(Space);
        }

        /// <summary>
        /// 指定の limit が limits にいくつあるか値で探して返す。
        /// </summary>
        /// <param name="limit"></param>
        /// <returns></returns>
        public int Count(int limit)
        {
            // Duplicate limits are each counted; a null Limits gives 0.
            return Limits?.Count(l => l == limit) ?? 0;
        }

        /// <summary>
        /// 有効な Limit (Serial)数を返す。
        /// </summary>
        /// <returns></returns>
        public int GetTotalValidContractCount()
        {
            return GetTotalValidContractCount(Limits);
        }

        /// <summary>
        /// 指定の limits が表す有効な Limit (Serial)数を返す。
        /// </summary>
        /// <param name="limits"></param>
        /// <param name="todaySerial"></param>
        /// <returns></returns>
        public static int GetTotalValidContractCount(int[] limits, int? todaySerial = null)
        {
            if (limits == null)
            {
                return 0;
            }

            var serial = todaySerial ?? GetTodaySerial();
            // A contract ending today is still valid because the comparison is <=.
            return limits.Count(limit => serial <= limit);
        }

        /// <summary>
        /// 有効な Limit (Serial)を取り出す。
        /// </summary>
        /// <returns></returns>
        public int[] GetValidLimits()
        {
            if (Limits == null)
            {
                // Returns an empty array rather than null so callers can enumerate without a
                // check.
                return new int[0];
            }

            var today = GetTodaySerial();
            return Limits.Where(limit => today <= limit).ToArray();
        }

        /// <summary>
        /// 有効かどうかを Serial 値で知りたいとき。
        /// </summary>
        /// <param name="limit"></param>
        /// <returns></returns>
        public static bool IsValidLimit(int limit)
        {
            return GetTodaySerial() <= limit;
        }

        /// <summary>
        /// サーバ実行環境から今日のシリアル値を取得する。
        /// </summary>
        /// <returns></returns>
        public static int GetTodaySerial()
        {
            // The date part of JST now, so the day changes at JST midnight whatever the server's
            // time zone.
            return GetLimitSerial(LicenseCommand.GetJstNow().Date);
        }

        /// <summary>
        /// DateTime→Serial値変換。
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static int GetLimitSerial(System.DateTime dateTime)
        {
            return TimeUtility.GetDateSerial(dateTime);
        }

        /// <summary>
        /// 整数のLimit serial値を DateTime 値に変換する。
        /// </summary>
        /// <param name="limit"></param>
        /// <returns></returns>
        public static System.DateTime GetLimitDate(int limit)
        {
            return TimeUtility.ParseDateSerial(limit);
        }
    }
}
