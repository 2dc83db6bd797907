/*
 * Process-wide debug switches that inject delays, failures and relaxed checks into database
 * actions. The delay requests are one-shot: reading them through the GetAndClear methods resets
 * them to zero. The two scope methods return disposables that undo their change when disposed.
 */
using System;

using UtilitiesLib;

namespace DataStructure
{
	public static class DebugSetting
	{
		public static int		DbActionDelay				{ get; set; } = 0;

		public static bool		RequestToFailNextCommit		{ get; set; } = false;
		public static bool		RequestToFailNextEditLock	{ get; set; } = false;
		public static bool		RequestToFailNextSave		{ get; set; } = false;

		public static int		RequestToDelayEditLockMs	{ get; set; } = 0;
		public static int		RequestToDelayCommitMs		{ get; set; } = 0;

		public static bool		AllowAllPermissions			{ get; set; } = false;

		internal static int GetAndClearRequestToDelayEditLockMs()
		{
			int t = RequestToDelayEditLockMs;
			RequestToDelayEditLockMs = 0;
			return t;
		}

		internal static int GetAndClearRequestToDelayCommitMs()
		{
			int t = RequestToDelayCommitMs;
			RequestToDelayCommitMs = 0;
			return t;
		}

		internal static bool SuppressVerifyEdit = false;
		private  static int  _suppressVerifyEditCount = 0;
		private  static readonly object SuppressVerifyEditLock = new object();

		/// <summary>
		/// Counts nested scopes under a lock: after two calls the count is 2, disposing one leaves
		/// the flag true, and only the last disposal clears it.
		/// </summary>
		public static IDisposable BeginToSuppressVerifyEdit()
		{
			lock( SuppressVerifyEditLock ) {
				SuppressVerifyEdit = true;
				++_suppressVerifyEditCount;
			}

			return new Disposer( () => {
				lock( SuppressVerifyEditLock ) {
					if( --_suppressVerifyEditCount <= 0 ) {
						SuppressVerifyEdit = false;
					}
				}
			} );
		}

		public static IDisposable StopDbActionDelay()
		{
			int old = DbActionDelay;
			DbActionDelay = 0;

			// Restores the value saved at the call, overwriting any change made inside the scope.
			return new Disposer( () => {
				DbActionDelay = old;
			} );
		}
	}
}
