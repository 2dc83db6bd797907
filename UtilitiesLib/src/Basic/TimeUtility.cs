/*
 * Converts between UTC, Japan Standard Time, tick counts, Unix seconds and yyyymmdd integers,
 * rounds or truncates to whole seconds, and renders durations and relative times as Japanese text.
 * Every JST conversion goes through JstTimeZoneInfo, which is resolved once when the class is
 * first used, so a system lacking that zone ID fails on first access. DateTime.MinValue acts as
 * the "no value" marker shared by GetJstDateTime, GetJstDateTimeString, GetDateSerial and
 * ParseDateSerial.
 */
using System;
using System.Threading.Tasks;

namespace UtilitiesLib.Basic
{
    public static class TimeUtility
    {
        public static DateTime GetJstNow()
        {
            return UtcToJst(DateTime.UtcNow);
        }

        public static DateTime GetNowSecond()
        {
            return RoundSecond(DateTime.Now);
        }
        /// <summary>
        /// Rounds half up on the millisecond field, so .499 stays on the second and .500 moves to
        /// the next one. The rebuilt value drops sub-millisecond ticks and has Kind Unspecified.
        /// </summary>
        public static DateTime RoundSecond(DateTime dt)
        {
            DateTime newDt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            if (dt.Millisecond >= 500)
            {
                return newDt.AddSeconds(1);
            }
            else
            {
                return newDt;
            }
        }

        public static readonly TimeZoneInfo JstTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");

        public static DateTime UtcToJst(DateTime utcDateTime)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, JstTimeZoneInfo);
        }

        /// <summary>
        /// Non-positive ticks mean "no value" and return MinValue. Positive ticks are read as UTC
        /// before conversion.
        /// </summary>
        public static DateTime GetJstDateTime(long utcTicks)
        {
            if (utcTicks <= 0)
            {
                return DateTime.MinValue;
            }
            else
            {
                return UtcToJst(new DateTime(utcTicks, DateTimeKind.Utc));
            }
        }

        public static string GetJstDateTimeString(long utcTicks)
        {
            DateTime dt = GetJstDateTime(utcTicks);
            // The MinValue marker prints as empty text rather than as year 0001.
            if (dt == DateTime.MinValue)
            {
                return "";
            }
            else
            {
                return dt.ToString("yyyy/MM/dd HH:mm:ss");
            }
        }

        public static Random GetRandom()
        {
            // The seed is milliseconds since 2010 modulo int.MaxValue, which keeps it a
            // non-negative int. Calls within the same millisecond get equal seeds.
            return new Random((int)((DateTime.UtcNow - new DateTime(2010, 1, 1)).TotalMilliseconds % int.MaxValue));
        }

        /// <summary>
        /// Whole units print without decimals and others with one decimal in the current culture:
        /// 120 gives "2分", 90 gives "1.5分", 5400 gives "1.5時間".
        /// </summary>
        public static string GetTimeStringFromSec(int sec)
        {
            if(sec < 60)
            {
                return sec.ToString() + "秒";
            }
            else if(sec < 60 * 60)
            {
                if(sec % 60 == 0)
                {
                    return (sec / 60).ToString() + "分";
                }
                else
                {
                    return ((double)sec / (double)60).ToString("F1") + "分";
                }
            }
            else if(sec < 60 * 60 * 24)
            {
                if (sec % (60 * 60) == 0)
                {
                    return (sec / (60 * 60)).ToString() + "時間";
                }
                else
                {
                    return ((double)sec / (double)(60 * 60)).ToString("F1") + "時間";
                }
            }
            else
            {
                if (sec % (60 * 60 * 24) == 0)
                {
                    return (sec / (60 * 60 * 24)).ToString() + "日";
                }
                else
                {
                    return ((double)sec / (double)(60 * 60 * 24)).ToString("F1") + "日";
                }
            }
        }

        /// <summary>
        /// The suffix is chosen from the sign before the span is made positive. With isRelative
        /// false the suffix stays null, and concatenation treats it as empty.
        /// </summary>
        public static string GetRelativeString(DateTime targetDateTime, DateTime baseDateTime, bool isRelative = true)
        {
            TimeSpan span = targetDateTime - baseDateTime;
            string suffix = null;
            if(isRelative)
            {
                suffix = span.TotalSeconds < 0 ? "前" : "後";
            }

            if(span.TotalSeconds < 0)
            {
                span = span.Negate();
            }

            double days = span.TotalDays;

            // Day units start above 23.5 hours. Years use 365 days, months 30, and weeks apply
            // above 6.5 days. Math.Round rounds halves to even: a span of 10.5 days is 1.5 weeks
            // and gives "2週間".
            if (days > 47.0 / 48)
            {
                if (days > 350)
                {
                    return Math.Round(days / 365).ToString() + "年" + suffix;
                }
                else if (days > 28)
                {
                    return Math.Round(days / 30).ToString() + "ヶ月" + suffix;
                }
                else if (days > (13.0 / 2))
                {
                    return Math.Round(days / 7).ToString() + "週間" + suffix;
                }
                else
                {
                    return Math.Round(days).ToString() + "日" + suffix;
                }
            }

            // Hours start above 59.5 minutes and minutes above 59.5 seconds. A span of 2.5 hours
            // rounds to "2時間".
            double secs = span.TotalSeconds;

            if(secs > 0.5)
            {
                if (secs > 3570)
                {
                    return Math.Round(secs / 3600).ToString() + "時間" + suffix;
                }
                else if (secs > 60 - (1.0 / 2))
                {
                    return Math.Round(secs / 60).ToString() + "分" + suffix;
                }
                else
                {
                    return Math.Round(secs).ToString() + "秒" + suffix;
                }
            }

            // Spans of half a second or less read as now, or as zero when not relative.
            if (isRelative)
            {
                return "現在";
            }
            else
            {
                return "0秒";
            }
        }

        public static string GetSpanString(TimeSpan span)
        {
            // Integer division drops the fraction so the TimeSpan format shows none, then
            // milliseconds are appended as three digits: 1.2345 s gives "00:00:01.234".
            var noSec = new TimeSpan(span.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
            return $"{noSec}.{span.Milliseconds:D3}";
        }

        public static int GetDateSerial(DateTime date)
        {
            if(date == DateTime.MinValue)
            {
                return 0;
            }
            // Packs the date as year*10000 + month*100 + day. MinValue maps to 0, which
            // ParseDateSerial maps back.
            return ((date.Year * 100) + date.Month) * 100 + date.Day;
        }

        public static DateTime ParseDateSerial(int serial)
        {
            // Out-of-range serials clamp to MinValue or MaxValue. A month or day that does not
            // exist makes the DateTime constructor throw ArgumentOutOfRangeException.
            if(serial <= 0)
            {
                return DateTime.MinValue;
            }
            else if(serial > 99991231)
            {
                return DateTime.MaxValue;
            }
            int year = serial / 10000;
            int month = (serial / 100) % 100;
            int day = serial % 100;
            return new DateTime(year, month, day);
        }

        /// <summary>
        /// Unlike RoundSecond, this drops milliseconds without rounding.
        /// </summary>
        public static DateTime TruncateSec(this DateTime dateTime)
        {
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
        }

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        /// <summary>
        /// UTC時刻からUnix時刻を算出
        /// </summary>
        /// <param name="targetTime">対象の日時</param>
        public static long GetUnixTime(DateTime targetTime)
        {
            // ToUniversalTime treats an Unspecified value as local time. The cast below truncates
            // toward zero.
            targetTime = targetTime.ToUniversalTime();
            var unixTimestamp = (Int64)(targetTime - UnixEpoch).TotalSeconds;
            return unixTimestamp;
        }

        /// <summary>
        /// Taskの指定時間待ち
        /// TimeSpanの最大値問題対策あり
        /// </summary>
        /// <param name="delay">待ち時間</param>
        public static async Task TaskDelay(TimeSpan delay)
        {
            // Task.Delay rejects spans above int.MaxValue milliseconds, which is about 24.8 days.
            try
            {
                await Task.Delay(delay);
            }
            catch (ArgumentOutOfRangeException)
            {
                // TimeSpanの最大値がTaskの引数にした時の最大値より大きい場合の対策
                double remaining = delay.TotalMilliseconds;
                // The fallback waits in chunks of at most int.MaxValue ms: 4,320,000,000 ms waits
                // 2,147,483,647 twice, then 25,032,706. A negative span gives d <= 0, so it
                // returns at once.
                int d = (int)Math.Min(remaining, int.MaxValue);
                while (d > 0)
                {
                    await Task.Delay(d);
                    remaining -= d;
                    d = (int)Math.Min(remaining, int.MaxValue);
                }
            }
        }
    }
}
