using System;
using Infragistics.Collections;
using UtilitiesLib;

namespace UiSupporting {
	/// <summary>
	/// Batched changes of an ObservableCollectionExtended: `using (list.Begin()) { ... }` notifies
	/// once when the block ends.
	/// </summary>
	public static class ObservableCollectionExtensions {
		public static IDisposable Begin<T>(this ObservableCollectionExtended<T> list) {
			list.BeginUpdate();
			return new Disposer(list.EndUpdate);
		}
	}
}
