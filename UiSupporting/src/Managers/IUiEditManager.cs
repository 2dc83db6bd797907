using System.Threading.Tasks;

namespace UiSupporting.Managers;

/// <summary>
/// 編集データを持つ画面の管理（UiGlobal に登録され、全体の確定・ロック喪失・終了を受ける）
/// </summary>
public interface IUiEditManager : IUiManager {
	bool HasDataToCommit();

	/// <summary>
	/// The result carries success or the error with the message to show.
	/// </summary>
	Task<EditingResult> CommitDataAsync();

	/// <summary>編集ロックを失ったとき</summary>
	void LostEditLock();
}
