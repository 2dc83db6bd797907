using System.Windows.Controls;

namespace Main.Card.Item.Layouter {
  /// <summary>
  /// 単位行に対応する開始地点の Row と終了地点の Row
  /// </summary>
  internal class LogicalRowDefinition {
    /// <summary>
    /// Grid rows at each end of one logical row.
    /// </summary>
    public RowDefinition Start { get; set; }

    public RowDefinition End { get; set; }
  }
}
