using DataStructure;

namespace UiSupporting.DataGrid;

/// <summary>
/// 表示レコードのインターフェイスを表すクラス
/// </summary>
public interface IViewRecord {
	#region プロパティ

	/// <summary>
	/// アプリケーションの動作でよく利用する機能をまとめたオブジェクトを取得する
	/// </summary>
	UiGlobal UiGlobal { get; }
	/// <summary>
	/// 所属するデータベースを取得する
	/// </summary>
	IDatabase Db { get; }
	/// <summary>
	/// 所属するテーブルを取得する
	/// </summary>
	ITable Table { get; }
	/// <summary>
	/// レコードを取得する
	/// </summary>
	IRecord Record { get; }
	/// <summary>
	/// 属するビューテーブルを取得する
	/// </summary>
	ViewTable ViewTable { get; }
	/// <summary>
	/// このビューレコードを含むバンドを取得する
	/// </summary>
	ViewBand ViewBand { get; }
	/// <summary>
	/// 最上位のビューレコードを取得する
	/// </summary>
	ViewRootRecord ViewRoot { get; }
	/// <summary>
	/// 指定した位置にあるデータエレメントの値を取得する
	/// </summary>
	/// <param name="index">値の取得を行うインデックス</param>
	/// <returns>指定インデックスの値</returns>
	object this[int index] { get; set; }
	/// <summary>
	/// このビューレコードに属する子テーブルを格納したコレクションを取得する
	/// </summary>
	ViewChildTable[] ChildTables { get; }
	/// <summary>
	/// 外観情報を取得する
	/// </summary>
	IViewRecord Appearance { get; }
	#endregion

	#region メソッド

	/// <summary>
	/// 外観が変更したことを通知する
	/// </summary>
	void NotifyAppearanceProperty();
	/// <summary>
	/// 指定したインデックスのビューエレメントの値を設定し、自動的に適切な値に調整する
	/// </summary>
	/// <param name="index">値の設定を行うビューエレメントのインデックス</param>
	/// <param name="value">値</param>
	/// <returns>値の変更の成否を表す値</returns>
	bool SetValueAuto(int index, object value);

	#endregion
}
