using DataStructure;
using UiSupporting.DataGrid;

namespace UiSupporting.Managers;

/// <summary>
/// カード束縛オブジェクトのインターフェイスを表すクラス
/// </summary>
public interface ICardBinder {
	// カードを開く側（表形式など）が渡し、カード管理が自分の束縛クラスとして扱う。
	// メンバーはカード管理側の実装（メイン）が持つ。
}
