/*
 * Cancelable event arguments that carry the affected content object.
 */
using System.ComponentModel;

namespace UiSupporting.DockManager
{
	public class ContentCancelEventArgs : CancelEventArgs
	{
		public object Content { get; private set; }

		public ContentCancelEventArgs(object content)
		{
			Content = content;
		}
	}
}
