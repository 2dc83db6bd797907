/*
 * Counts nested suppression scopes under a lock: each Begin raises the count and returns an
 * IDisposable whose release lowers it, and IsSuppress reports true while any scope is still open.
 */
using System;

namespace UtilitiesLib.Basic
{
    /// <summary>
    /// フラグ変更を一時的に飲みこむなどに使用するヘルパー。
    /// </summary>
    public class SuppressHelper
    {
        /// <summary>
        /// スレッド間の排他用ロック。
        /// </summary>
        private readonly object _suppressLock = new object();
        /// <summary>
        /// 抑制中かどうかを返します。
        /// </summary>
        /// <returns>抑制中ならtrue</returns>
        public bool IsSuppress()
        {
            lock (_suppressLock)
            {
                return _suppressCount > 0;
            }
        }
        /// <summary>
        /// 抑制するカウンターを起動します。
        /// </summary>
        /// <returns>スコープ破棄用のオブジェクト</returns>
        public IDisposable Begin()
        {
            lock (_suppressLock)
            {
                _suppressCount++;
            }
            return new Disposer(() =>
            {
                lock (_suppressLock)
                {
                    _suppressCount--;
                    // The clamp keeps the count at zero or above if a release runs more often than
                    // Begin was called, so a later Begin still starts suppression.
                    if (_suppressCount < 0)
                    {
                        _suppressCount = 0;
                    }
                }
            });
        }
        /// <summary>
        /// 抑制の呼び出し回数。0超で抑制状態
        /// </summary>
        private int _suppressCount;
    }
}
