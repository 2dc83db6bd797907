namespace UiSupporting.DataGrid;

/// <summary>
/// ズームスライダ値の保持機能を提供します
/// </summary>
public interface IZoomValueKeeper {
	/// <summary>
	/// ズーム名称を取得する
	/// </summary>
	string ZoomTitle { get; }
	/// <summary>
	/// すべて設定を読み取ることが可能な状態か
	/// </summary>
	bool SupportsSetAll { get; }

	/// <summary>
	/// ズーム倍率を取得します
	/// </summary>
	/// <returns>ズーム倍率（100区切りの値）</returns>
	int? GetZoom();
	/// <summary>
	/// ズーム倍率を設定します
	/// </summary>
	/// <param name="zoom">ズーム倍率（100区切りの値）</param>
	void SetZoom(int zoom);
	/// <summary>
	/// ズーム倍率を一括設定します
	/// </summary>
	/// <param name="zoom">ズーム倍率（100区切りの値）</param>
	void SetZoomAll(int zoom);
}
