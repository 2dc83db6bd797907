using System;
using System.Threading.Tasks;
using System.Windows;
using DataStructure;

namespace UiSupporting.Managers;

/// <summary>
/// レコード選択画面のポップアップのインターフェイスを表すクラス
/// </summary>
public interface IRecordSelectionWindow {
	#region プロパティ

	/// <summary>
	/// 表示状態かどうかを示す値を取得する
	/// </summary>
	bool IsVisible { get; }
	#endregion

	#region メソッド

	/// <summary>
	/// 指定した要素に関連させてポップアップを開く
	/// </summary>
	/// <param name="uiElement">ポップアップ基準となる要素</param>
	/// <param name="recordIds">表示時の選択を初期化するレコードのID</param>
	/// <param name="isMultiValue">複数のレコードを取得する選択操作かどうかを示す値</param>
	/// <param name="addEmptyRecord">空のレコードを含めるかどうかを示す値</param>
	Task ShowPopup(UIElement uiElement, RecordId[] recordIds, bool isMultiValue, bool addEmptyRecord = false);
	/// <summary>
	/// ポップアップを閉じる
	/// </summary>
	void HidePopup();
	/// <summary>
	/// 選択したレコードのレコードIDを示す要素の配列を取得する
	/// </summary>
	/// <returns>選択したレコードのレコードID配列</returns>
	RecordId[] GetSelectedRecordIds();
	/// <summary>
	/// 選択を変更した際に発生する
	/// </summary>
	event EventHandler? SelectedRecordsChanged;
	/// <summary>
	/// 選択を確定した際に発生する
	/// </summary>
	event EventHandler? Ended;
	#endregion
}
