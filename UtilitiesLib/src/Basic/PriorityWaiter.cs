/*
 * Lets threads that wait on Lock resume in priority order. A waiter records its priority and keeps
 * waiting until no recorded priority is higher. Callers must hold Lock through Monitor before
 * calling PriorityWait or Pulse, and that lock also guards the dictionary.
 */
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace UtilitiesLib.Basic {
	/// <summary>条件OKだったら優先で排他ロック取得、否であればLockObjを無限にWaitする。</summary>
	public class PriorityWaiter {
		private readonly Dictionary<Thread, int> _priorityDic = new Dictionary<Thread, int>();

		public object Lock { get; private set; }

		public PriorityWaiter() {
			Lock = new object();
		}

		public void PriorityWait(int priority) {
			var thd = Thread.CurrentThread;
			_priorityDic[thd] = priority;
			while (true) {
				Monitor.Wait(Lock);
				// Equal priorities count as highest. A thread that is not highest pulses again so
				// the wakeup passes to another waiter.
				if (_priorityDic.Values.All(p => p <= priority))
					break;
				Monitor.Pulse(Lock);
			}

			_priorityDic.Remove(thd);
		}

		public void Pulse() {
			Monitor.Pulse(Lock);
		}
	}
}
