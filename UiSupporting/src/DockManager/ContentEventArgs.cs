/*
 * Event arguments that carry one content object.
 */
using System;

namespace UiSupporting.DockManager
{
	public class ContentEventArgs : EventArgs
	{
		public object Content { get; private set; }

		public ContentEventArgs(object content)
		{
			Content = content;
		}
	}
}
