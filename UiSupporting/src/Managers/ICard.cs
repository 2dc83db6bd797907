using System;
using DataStructure;
using UiSupporting.DataGrid;

namespace UiSupporting.Managers;

/// <summary>
/// カードのインターフェイスを表すクラス
/// </summary>
public interface ICard : IDataCommittable, IDataEditable {
	#region プロパティ

	/// <summary>
	/// 対象とするレコードのIDを取得する
	/// </summary>
	RecordId RecordId { get; }
	#endregion

	#region メソッド

	/// <summary>
	/// 新しいレコードを確定した際に発生するイベント
	/// </summary>
	event EventHandler<RootRecordEventArgs>? NewRecordCommitted;
	/// <summary>
	/// レコード要素を操作するためのビューレコードを取得する
	/// </summary>
	/// <returns>レコード要素</returns>
	ViewRootRecord GetViewRootRecord();
	/// <summary>
	/// 目的の編集のためにセル編集を開始する
	/// </summary>
	/// <param name="cell">対象とするセル</param>
	/// <returns>セル編集コンテキスト</returns>
	EditingContext? Editing(Infragistics.Windows.DataPresenter.Cell? cell = null);
	/// <summary>
	/// 表示内容を更新する
	/// </summary>
	void Refresh();
	#endregion
}
