using System;
using DataStructure;
using UiSupporting.DataGrid;

namespace UiSupporting.Managers;

/// <summary>
/// カード管理機能の提供インターフェイスを表すクラス
/// </summary>
public interface ICardManager : IUiEditManager, IUiManager, IDataCommittable, IDataEditable {
	#region メソッド

	/// <summary>
	/// カードを開く
	/// </summary>
	/// <param name="table">表示対象とするテーブル</param>
	/// <param name="recordId">レコードのレコードID　新規作成の場合はnull</param>
	/// <param name="initializeAction">カード初期化処理</param>
	/// <param name="fieldId">選択状態としたいフィールドのフィールドID</param>
	/// <param name="contentRecord">表示内容とするレコード</param>
	/// <param name="binder">カード束縛を行うオブジェクト</param>
	/// <param name="layoutIndexRequest">選択するレイアウトの要求インデックス</param>
	/// <returns>対応するカード</returns>
	ICard Open(ITable table, RecordId? recordId, Action<ICard>? initializeAction = null, FieldId? fieldId = null,
		IRootRecord? contentRecord = null, ICardBinder? binder = null, int? layoutIndexRequest = null);
	/// <summary>
	/// カードの要素数を取得する
	/// </summary>
	/// <returns>カードの数</returns>
	int GetCardCount();
	#endregion
}
