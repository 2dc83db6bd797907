/*
 * Tracks the limits of one session: alive time, an access-time budget, the topic subscription time
 * limit and idle time. A stopwatch started at construction measures alive time. GetAliveTimeDelta
 * and AddAliveTime form a pair, and the caller adds back each returned delta so the next call
 * reports only new time.
 */
using System;
using System.Diagnostics;

using WebApiCommon.Db;

namespace DataStructure.Net
{
    /// <summary>
    /// 認証の受け取り後に sessionId と sessionIdPass の照合のみで API の認証を完結するため、
    /// セッション開始時の指定条件を保存しておくためのクラス
    /// </summary>
    public class SessionInfo
    {
        public long SessionId { get; }

        public long SessionPass { get; }

        public string AccessBlobUri { get; set; }

        public TopicSubscriptionContent TopicSubscription { get; private set; }

        public DateTime TopicSubscriptionLimit { get; private set; }

        public string UploadContainerUri { get; set; }

        private readonly double _accessTimeLimitSec;

        public double AccessTimeLimitSec => _accessTimeLimitSec;

        private readonly Stopwatch _connectionStopwatch = new Stopwatch();

        private TimeSpan _totalConnectionTime;

        private DateTime _lastAccessTime;

        private IMessageReceiver _messageReceiver;

        public SessionInfo(long sessionId, long sessionPass, int minConnectionTimeSec, int accessTimeLimitHours)
        {
            SessionId = sessionId;
            SessionPass = sessionPass;

            // Converts hours to seconds, so 2 hours gives 7200.
            _accessTimeLimitSec = accessTimeLimitHours * 60d * 60d;

            _connectionStopwatch.Start();

            var total = TimeSpan.FromSeconds(minConnectionTimeSec);
            // Seeding the total with minConnectionTimeSec means no delta is reported until that
            // much time has elapsed.
            this._totalConnectionTime = total;
            this._lastAccessTime = DateTime.Now;
        }

        public void SetTopicSubscription(TopicSubscriptionContent content)
        {
            TopicSubscription = content;
            var tokenLimit = DateTime.Now;
            // A TTL of 3600 s puts the limit 50 minutes from now, and a TTL under 600 s gives a
            // limit already in the past.
            tokenLimit = tokenLimit.AddSeconds(content.TokenTtlSec);
            // サブスクリプション情報の更新に必要な時間を見込み目安10分早くします。
            TopicSubscriptionLimit = tokenLimit.AddMinutes(-10);
        }

        /// <summary>
        /// 接続開始からの経過時間が記録済みの接続時間を超えたか判定し、超えた分の時間を返します。
        /// </summary>
        public TimeSpan GetAliveTimeDelta()
        {
            // With a minimum of 60 s, 75 s elapsed gives 15 s. After AddAliveTime(15 s) the total
            // is 75 s, so at 80 s the delta is 5 s.
            var delta = _connectionStopwatch.Elapsed - _totalConnectionTime;
            if (delta >= TimeSpan.Zero)
            {
                // 新規の差分
                return delta;
            }
            else
            {
                // 前回値以下なのでなし
                return TimeSpan.Zero;
            }
        }

        public void AddAliveTime(TimeSpan delta)
        {
            _totalConnectionTime += delta;
        }

        /// <summary>
        /// DB操作の可否
        /// </summary>
        /// <param name="totalAccessTimeSec">DB の操作時間の合算（秒）</param>
        public bool CanAccess(double totalAccessTimeSec)
        {
            // The limit is inclusive, so using exactly the budget is still allowed.
            return totalAccessTimeSec <= _accessTimeLimitSec;
        }

        public void AccessOk()
        {
            _lastAccessTime = DateTime.Now;
        }

        public bool ShouldDisconnect(TimeSpan timeout)
        {
            // True once more than timeout has passed since the last AccessOk, or since
            // construction if AccessOk was never called.
            return _lastAccessTime + timeout < DateTime.Now;
        }

        public void SetMessageReceiver(IMessageReceiver messageReceiver)
        {
            _messageReceiver = messageReceiver;
        }

        public void Close()
        {
            // Clearing the field after closing makes a second Close do nothing.
            _messageReceiver?.Close();
            _messageReceiver = null;
        }
    }
}
