using System.Collections.Generic;
using DataStructure;
using UiSupporting.DataGrid;

namespace Main.LayoutKeeping.FieldWidth;

/// <summary>
/// LayoutKeeping.FieldWidth.FieldWidthViewNode は、テーブル、バンドレイアウト情報ツリーのノードを表すデータ構造です。
/// </summary>
public class FieldWidthViewNode
{
    /// <summary>
    /// ツリーノードの表示名。
    /// 表の場合は表名。バンドの場合はバンド名。
    /// </summary>
    public string Name { get; set; }
        
    /// <summary>
    /// ツリーノードが展開されているなら真。
    /// </summary>
    public bool IsExpanded { get; set; }
        
    /// <summary>
    /// 子のレイアウト情報ノード。
    /// </summary>
    public IList<FieldWidthViewNode> Children { get; set; }
        
    /// <summary>
    /// バンドが属する表。
    /// </summary>
    internal ITable Table => Band.GetTable();
        
    /// <summary>
    /// ツリーノードが表す表示バンド。
    /// </summary>
    internal IBand Band { get; set; }
}
