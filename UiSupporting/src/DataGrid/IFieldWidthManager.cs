using DataStructure;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid;

/// <summary>
/// フィールド幅管理インターフェイスを表すクラス
/// </summary>
public interface IFieldWidthManager {
	#region メソッド

	/// <summary>
	/// フィールドの幅情報を取得する
	/// </summary>
	/// <param name="tableId">取得対象テーブルのテーブルID</param>
	/// <param name="field">取得対象フィールド</param>
	/// <returns>指定フィールドの幅</returns>
	FieldLength GetWidth(TableId tableId, IField field);
	/// <summary>
	/// フィールドの幅情報を取得する
	/// </summary>
	/// <param name="tableId">取得対象テーブルのテーブルID</param>
	/// <param name="field">取得対象フィールド</param>
	/// <param name="targetType">情報を取得する際の対象とする設定の種類</param>
	/// <param name="isLayoutEditing">フィールドレイアウト編集画面に表示中かどうか</param>
	/// <param name="resultType">取得元の設定の種類</param>
	/// <returns>指定フィールドの幅</returns>
	FieldLength GetWidth(TableId tableId, IField field, DataGridFieldWidthType targetType, bool isLayoutEditing, out DataGridFieldWidthType resultType);

	/// <summary>
	/// フィールドの指定した種類の設定を消去する
	/// </summary>
	/// <param name="tableId">消去対象テーブルのテーブルID</param>
	/// <param name="field">消去対象フィールド</param>
	/// <param name="targetType">消去対象とする設定の種類</param>
	void ClearWidth(TableId tableId, IField field, DataGridFieldWidthType? targetType = null);
	/// <summary>
	/// フィールドに自動幅に設定する
	/// </summary>
	/// <param name="tableId">設定対象テーブルのテーブルID</param>
	/// <param name="field">設定対象フィールド</param>
	/// <param name="targetType">設定対象とする設定の種類</param>
	void SetAutoWidth(TableId tableId, IField field, DataGridFieldWidthType? targetType = null);
	/// <summary>
	/// フィールドに幅を設定する
	/// </summary>
	/// <param name="tableId">設定対象テーブルのテーブルID</param>
	/// <param name="field">設定対象フィールド</param>
	/// <param name="width">設定する幅</param>
	/// <param name="targetType">設定対象とする設定の種類</param>
	void SetWidth(TableId tableId, IField field, double width, DataGridFieldWidthType? targetType = null);

	#endregion
}
