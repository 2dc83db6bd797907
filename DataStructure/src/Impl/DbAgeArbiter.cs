/*
 * Serializes runs against a database and lets a running thread pause until the database age
 * reaches a target. Begin waits until no run is active, takes the next id and returns a disposer
 * that clears it and wakes waiters; the LockInfo object holds all this state and is the monitor.
 * WaitForAge gives up the caller's run while it waits, so other threads can Begin and advance the
 * age. It then waits for them to finish and restores the suspended id.
 */
using UtilitiesLib;

using System;
using System.Threading;

namespace DataStructure.Impl
{
    internal class DbAgeArbiter
    {
        private readonly IDatabase _db;

        public Action<long> WaitTimeoutAction { get; set; }

        private readonly LockInfo _lockInfo = new LockInfo();

        private static readonly UtilitiesLib.Log.Logger Log = UtilitiesLib.Log.Logger.Get(nameof(DbAgeArbiter));

        private class LockInfo
        {
            public ulong LastId { get; set; }

            public ulong RunningId { get; set; }
        }

        public DbAgeArbiter(IDatabase db)
        {
            _db = db;
        }

        public IDisposable Begin()
        {
            lock (_lockInfo)
            {
                // RunningId 0 means idle. Ids start at 1 because LastId is pre-incremented, so a
                // live run is never 0.
                while (_lockInfo.RunningId > 0)
                {
                    Monitor.Wait(_lockInfo);
                }
                _lockInfo.RunningId = ++_lockInfo.LastId;
            }

            return new Disposer(() =>
            {
                lock (_lockInfo)
                {
                    _lockInfo.RunningId = 0;
                    Monitor.PulseAll(_lockInfo);
                }
            });
        }

        /// <summary>
        /// Returns true once Age reaches waitingAge. A 20 s wait that times out with no age change
        /// invokes WaitTimeoutAction and doubles the wait to 40 s; the next such timeout returns
        /// false. The wait never shrinks back, even after the age moves.
        /// </summary>
        public bool WaitForAge(long waitingAge)
        {
            lock (_lockInfo)
            {
                var suspendTarget = _lockInfo.RunningId;

                // _lockInfoロック外のBegin中スレッドにRunning終了を通知する
                // 一つのスレッドがRunning中に他のスレッドがAgeを一定時間増やさないことCallは禁止
                _lockInfo.RunningId = 0;
                Monitor.PulseAll(_lockInfo);

                var waitTime = 20;
                var doAction = true;
                while (_db.Age < waitingAge)
                {
                    if (!RealWait(waitingAge, waitTime, doAction))
                    {
                        // タイムアウト＆警告通知が完了したらキャンセルする。
                        if (!doAction)
                        {
                            while (_lockInfo.RunningId > 0)
                            {
                                Monitor.Wait(_lockInfo);
                            }
                            _lockInfo.RunningId = suspendTarget;
                            return false;
                        }
                        waitTime *= 2;
                        doAction = false;
                    }
                }

                // Monitor.Wait released the lock, so another run may have started. Wait for it to
                // end before resuming the suspended run.
                while (_lockInfo.RunningId > 0)
                {
                    Monitor.Wait(_lockInfo);
                }
                // 中断したRunningを再開する
                _lockInfo.RunningId = suspendTarget;
            }
            return true;
        }

        /// <summary>
        /// Wait 1回分の処理です。
        /// 規定時間以内に AgeUpdated が発生したことを通知された場合は最後のAgeに到達しなくても正常として戻ります。
        /// invokeAction が true の場合はタイムアウト時に警告を挙げます。
        /// </summary>
        private bool RealWait(long waitingAge, int timeoutSec, bool invokeAction)
        {
            var age = _db.Age;
            // A timed-out wait still succeeds if Age changed meanwhile. A pulse from a finishing
            // run also returns true even when the age is unchanged.
            if (!Monitor.Wait(_lockInfo, TimeSpan.FromSeconds(timeoutSec)) && age == _db.Age)
            {
                if (invokeAction)
                {
                    try
                    {
                        WaitTimeoutAction?.Invoke(waitingAge);
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }

            return true;
        }

        public void AgeUpdated(long newAge)
        {
            lock (_lockInfo)
            {
                Monitor.PulseAll(_lockInfo);
            }
        }
    }
}
