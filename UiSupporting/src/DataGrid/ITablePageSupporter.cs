using System;

namespace UiSupporting.DataGrid;

/// <summary>
/// ページインデックスの更新要求に対応するためのインターフェイスを表すクラス
/// </summary>
public interface ITablePageSupporter {
	/// <summary>
	/// テーブル内のページ操作を管理するオブジェクトを取得する
	/// </summary>
	/// <returns>ページ操作オブジェクト</returns>
	TablePage GetTablePage();
	/// <summary>
	/// 現在のページに表示しているレコードの件数を設定する
	/// </summary>
	/// <param name="count">表示レコード件数</param>
	void SetRecordsInPage(int count);
	/// <summary>
	/// 現在のページに適用するページインデックスを更新する
	/// </summary>
	/// <param name="page">変更先のページインデックス</param>
	/// <returns>ページインデックスが変更したかどうかを示す値</returns>
	bool SetCurrentPage(int page);
	/// <summary>
	/// レコード要素コレクションが変更したときに発生するイベント
	/// </summary>
	event EventHandler? RecordCollectionChanged;
}
