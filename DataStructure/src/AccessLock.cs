/*
 * Wraps a ReaderWriterLockSlim that allows recursion, so callers can take a shared or an exclusive
 * lock and get back an IDisposable built around the matching exit call. HasLocked reports whether
 * the current thread holds either mode.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DataStructure.Impl;
using UtilitiesLib;

namespace DataStructure
{
    public class AccessLock
    {
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public System.IDisposable Lock(bool isShared = true)
        {
            if (isShared)
            {
                _lock.EnterReadLock();
            }
            else
            {
                // A write request retries in ten-second attempts with an empty body, so the call
                // returns only once the write lock is obtained.
                while (!_lock.TryEnterWriteLock(10000))
                {
                }
            }
            return new Disposer(delegate()
            {
                // The captured isShared value picks the exit that matches the mode entered above.
                if (isShared)
                {
                    _lock.ExitReadLock();
                }
                else
                {
                    _lock.ExitWriteLock();
                }
            });
        }

        public bool HasLocked()
        {
            return _lock.IsReadLockHeld || _lock.IsWriteLockHeld;
        }

        [Conditional("DEBUG")]
        public void VerifyLock(bool isShared = true)
        {
            // デザイナーからのアクセスを判別できないことが原因で
            // VS のクラッシュを招いたため、処理を抑止しています。
        }
    }
}
