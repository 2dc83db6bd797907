using DataStructure;
using UiSupporting.DataGrid;

namespace UiSupporting.Managers;

/// <summary>
/// カード束縛オブジェクトのインターフェイスを表すクラス
/// </summary>
public interface ICardBinder {
	#region メソッド

	/// <summary>
	/// 内容を表示する
	/// </summary>
	/// <param name="card">カードの内容を表示するためのカード</param>
	/// <param name="table">表示するテーブル</param>
	/// <param name="recordId">表示するレコードのID</param>
	/// <param name="isNewCard">新規カードかどうかを示す値</param>
	void Show(ICard card, ITable table, RecordId? recordId, bool isNewCard);
	/// <summary>
	/// 確定されていない内容を含むかどうかを判断する
	/// </summary>
	/// <param name="card">カードの内容を表示するためのカード</param>
	/// <param name="table">表示するテーブル</param>
	/// <param name="id">初期表示時のレコードのID</param>
	bool HasNotCommittedContent(ICard card, ITable table, RecordId? id);
	#endregion
}
