/*
 * Event data whose async flag starts true and, once any caller passes false, stays false.
 */
using System;
using DataStructure;
using JetBrains.Annotations;

namespace Main.Parts.Filter {
	public class FilterEventArgs : EventArgs {
		public void UpdateAsyncFilter(bool isAsyncFilter) {
			if (!isAsyncFilter)
				IsAsyncFilter = false;
		}

		public bool IsAsyncFilter { get; private set; } = true;
	}
}
