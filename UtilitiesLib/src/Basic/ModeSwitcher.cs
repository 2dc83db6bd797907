/*
 * Marks that a mode is active; the returned Disposer receives the action that clears IsOn.
 */
using System;

namespace UtilitiesLib.Basic {
	/// <summary>別の処理中であることのマークをつける</summary>
	public class ModeSwitcher {
		public bool IsOn { get; private set; }

		public IDisposable On() {
			IsOn = true;
			return new Disposer(() => IsOn = false);
		}
	}

}
