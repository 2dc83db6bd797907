/*
 * Tracks whether cached calculation results are still current in three tiers: results that depend
 * only on data changes (age), results that depend on today's date, and results that depend on the
 * current time. Each tier owns a shared status object and a shared error value. Renewing a tier
 * marks the old objects invalid and swaps in fresh ones, so any result that captured the old
 * status sees it become invalid. Renewals cascade from age to today to now. A minute-aligned
 * thread-pool timer and power-resume events drive the date and time renewals and then raise the
 * database's data-changed notification.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using DataStructure.Impl;
using UtilitiesLib.Basic;

namespace DataStructure.Calculation
{
    /// <summary>
    /// 計算結果の有効状態や、エラー時の計算結果を管理する。
    /// </summary>
    public class CalculationStatusManager
    {
        /// <summary>
        /// タイマーの更新間隔。
        /// </summary>
        private const int TimerPeriodMs = 60 * 1000;

        /// <summary>
        /// エラーの場合の計算結果の null 。
        /// </summary>
        private const object ErrorValueObject = null;

        private readonly IImplDatabase _implDb;

        /// <summary>
        /// データの更新(Age)に依存する計算の状態。
        /// </summary>
        private CalculatedValueStatus _ageValueStatus;

        /// <summary>
        /// 今日を基準とした計算の状態。
        /// </summary>
        private CalculatedValueStatus _todayValueStatus;

        /// <summary>
        /// 現在時刻を基準とした計算の状態。
        /// </summary>
        private CalculatedValueStatus _nowValueStatus;

        /// <summary>
        /// データの更新(Age)に依存する計算がエラーである場合の、計算の結果。
        /// </summary>
        private CalculatedCellValue _ageErrorValue;

        /// <summary>
        /// 今日を基準とした計算がエラーである場合の、計算の結果。
        /// </summary>
        private CalculatedCellValue _todayErrorValue;

        /// <summary>
        /// 現在時刻を基準とした計算がエラーである場合の、計算の結果。
        /// </summary>
        private CalculatedCellValue _nowErrorValue;

        private DateTime _today;
        private DateTime _now;

        /// <summary>
        /// 現在時刻を更新する為のタイマー。
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// 計算を管理する CalculationStatusManager を生成する。
        /// </summary>
        internal CalculationStatusManager(IImplDatabase implDb)
        {
            _implDb = implDb;

            _ageValueStatus = NewStatus();
            _todayValueStatus = NewStatus();
            _nowValueStatus = NewStatus();

            _ageErrorValue = NewErrorValue();
            _todayErrorValue = NewErrorValue();
            _nowErrorValue = NewErrorValue();

            // AgeUpdated cascades through TodayUpdated and NowUpdated, and that cascade is what
            // first sets _today and _now.
            AgeUpdated();
            RestartTimer();
            // Subscribes to the system power event so that a resume from sleep refreshes the time
            // at once instead of waiting for the next tick.
            SystemEvents.PowerModeChanged += PowerModeChangedHandler;
        }

        private static CalculatedValueStatus NewStatus()
        {
            return new CalculatedValueStatus { IsValid = true };
        }

        public static CalculatedValueStatus GetInvalidStatus()
        {
            return new CalculatedValueStatus { IsValid = false };
        }

        public static CalculatedCellValue NewErrorValue()
        {
            // Error values start valid, with IsError set and a null value, and are invalidated
            // together with their tier.
            return new CalculatedCellValue(new CalculatedValueStatus { IsValid = true, IsError = true }, ErrorValueObject);
        }

        public CalculatedValueStatus GetValueStatus(ExpressionKind kind)
        {
            // ExpressionKind is tested as flags. Now takes priority over Today, and a kind with
            // neither flag falls back to the age tier; for example, Today|Now returns the now
            // status.
            if ((kind & ExpressionKind.Now) == ExpressionKind.Now)
            {
                return _nowValueStatus;
            }

            return (kind & ExpressionKind.Today) == ExpressionKind.Today ? _todayValueStatus : _ageValueStatus;
        }

        public CalculatedCellValue GetErrorValue(ExpressionKind kind)
        {
            if ((kind & ExpressionKind.Now) == ExpressionKind.Now)
            {
                return _nowErrorValue;
            }

            return (kind & ExpressionKind.Today) == ExpressionKind.Today ? _todayErrorValue : _ageErrorValue;
        }

        #region 現在時刻の管理

        /// <summary>
        /// Called on data changes. It renews the age tier and, through TodayUpdated, the today and
        /// now tiers as well.
        /// </summary>
        public void AgeUpdated()
        {
            RenewStatusAndError(ref _ageValueStatus, ref _ageErrorValue);

            // _today 更新判定があり、内部で _now も更新されるので、_today の更新は必須。
            TodayUpdated();
        }

        /// <summary>
        /// Refreshes the cached date first, then renews the today tier and the now tier.
        /// </summary>
        public void TodayUpdated()
        {
            _today = GetRoundedToday();

            RenewStatusAndError(ref _todayValueStatus, ref _todayErrorValue);

            NowUpdated();
        }

        /// <summary>
        /// 今日の日付を返す。翌日の開始まで1秒未満の場合は、翌日の開始時刻を返す。
        /// </summary>
        private static DateTime GetRoundedToday()
        {
            DateTime current = DateTime.Today;
            DateTime today = current.Date;
            DateTime roundToday = today.AddDays(1);

            return ((roundToday - current).TotalSeconds < 1) ? roundToday : today;
        }

        public void NowUpdated()
        {
            _now = TimeUtility.GetNowSecond();

            RenewStatusAndError(ref _nowValueStatus, ref _nowErrorValue);
        }

        private static void RenewStatusAndError(ref CalculatedValueStatus valueStatus, ref CalculatedCellValue errorValue)
        {
            // The old status object is flagged invalid before it is replaced, so results still
            // holding it report themselves invalid. The fresh object starts valid.
            valueStatus.IsValid = false;
            valueStatus = NewStatus();

            // エラーの場合の計算結果(IsValid == true、IsError == true、Value == null)をこの時点で作っておく。
            errorValue.Status.IsValid = false;
            // The error value is replaced the same way, so error results handed out earlier are
            // invalidated along with normal ones.
            errorValue = NewErrorValue();
        }

        /// <summary>
        /// 計算用に今日の日付を取得する。
        /// context に NowGetter がある場合はその日付を使用する。
        /// </summary>
        public DateTime GetToday(CalculationContext context = null)
        {
            DateTime? contextToday = context?.NowGetter?.GetToday();

            // A NowGetter on the context overrides the date cached by TodayUpdated.
            return contextToday ?? _today;
        }

        /// <summary>
        /// 計算用に現在時刻を取得する。
        /// context に NowGetter がある場合はその時刻を使用する。
        /// </summary>
        public DateTime GetNow(CalculationContext context = null)
        {
            DateTime? contextNow = context?.NowGetter?.GetNow();

            if (contextNow != null)
            {
                return contextNow.Value;
            }

            // 編集中の場合は、現在時刻を取得し直す。

            return context?.IsEditing() == true ? TimeUtility.GetNowSecond() : _now;
        }

        #endregion

        #region タイマー processing

        private void RestartTimer()
        {
            // Disposing the old timer first leaves only one timer firing.
            _timer?.Dispose();

            DateTime now = DateTime.Now;
            TimeSpan span = now - now.Date;

            // TotalMilliseconds が 59999.999 とか 86400000(1日) など、不正確なため丸める。
            int msec = (int)Math.Round(span.TotalMilliseconds) % TimerPeriodMs;

            // System.Threading.Timer runs TimerCallback on a thread-pool thread, first at the due
            // time and then every minute.
            _timer = new Timer(TimerCallback, null, TimerPeriodMs - msec, TimerPeriodMs);
        }

        private void TimerCallback(object state)
        {
            UpdateTime();
        }

        private void PowerModeChangedHandler(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                UpdateTime(forceRestart: true);
            }
        }

        private void UpdateTime(bool forceRestart = false)
        {
            // A change of date renews the today tier, which also renews now; otherwise only the
            // now tier is renewed.
            if (_today < GetRoundedToday())
            {
                TodayUpdated();
            }
            else
            {
                NowUpdated();
            }

            DateTime now = DateTime.Now;
            // Within the last minute before midnight, or after a resume, the timer is rebuilt so
            // that its ticks line up with whole minutes again.
            bool isEndHour = (forceRestart || (now.Date.AddDays(1) - now).TotalMilliseconds < TimerPeriodMs);
            if (isEndHour)
            {
                RestartTimer();
            }

            if (_implDb.Age > 0)
            {
                // Age が 0 の間は DataChanged を通知しない。
                _implDb.InvokeDataChanged(_implDb.Age, true);
            }
        }

        #endregion
    }
}
