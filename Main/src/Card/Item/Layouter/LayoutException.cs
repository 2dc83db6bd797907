using System;

namespace Main.Card.Item.Layouter {
  /// <summary>
  /// レイアウトに失敗したときにスローされる。<br />
  /// アイテムの数などの条件により、レイアウト不可能な場合が確認された。<br />
  /// 例) アイテムの数が 25 の場合。
  /// </summary>
  internal class LayoutException : Exception {
    /// <summary>
    /// Thrown when the items cannot be laid out.
    /// </summary>
    public LayoutException() {
    }

    public LayoutException(string msg) : base(msg) {
    }
  }
}
