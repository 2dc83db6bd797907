using System;

namespace UiSupporting.Managers;

/// <summary>
/// 編集ダイアログが閉じたときの EventArgs（内容が変わったか、開いたときに渡された文脈）
/// </summary>
public class EditDialogClosedEventArgs : EventArgs {
	public bool IsDataChanged { get; }

	/// <summary>
	/// The object passed to ShowEditor as context, handed back unchanged; it may be null.
	/// </summary>
	public object Context { get; }

	public EditDialogClosedEventArgs(bool isDataChanged, object context) {
		IsDataChanged = isDataChanged;
		Context = context;
	}
}
