using System.Windows.Controls;

namespace Main.Card.Item.Layouter {
  /// <summary>
  /// 単位列に対応する開始地点の Column と終了地点の Column
  /// </summary>
  internal class LogicalColumnDefinition {
    /// <summary>
    /// Grid columns at each end of one logical column.
    /// </summary>
    public ColumnDefinition Start { get; set; }

    public ColumnDefinition End { get; set; }
  }
}
