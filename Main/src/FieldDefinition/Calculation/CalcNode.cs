/*
 * Defines the base for tree view nodes, which carry a display name, sub info and expand and select
 * flags. It also defines CalcItemNodeOption, which carries the formatting flag shared across one
 * tree. Setting IsExpanded to true runs the Expanded hook; setting it to false only stores the
 * flag.
 */
using System.Windows;

namespace Main.FieldDefinition.Calculation
{
    /// <summary>
    /// 計算項目木構造用ノードの基底クラス
    /// </summary>
    public abstract class CalcNode
    {
        /// <summary>
        /// 表示名
        /// </summary>
        public abstract string DisplayName { get; }
        
        /// <summary>
        /// 存在しない場合の表示名
        /// </summary>
        public virtual string NotExistsDisplayName
        {
            get { return string.Empty; }
        }
        
        /// <summary>
        /// 副情報
        /// </summary>
        public virtual string SubInfo
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// 副情報表示有無
        /// </summary>
        public Visibility SubInfoVisibility
        {
            // The default empty string counts as visible; only a null SubInfo collapses the
            // display.
            get { return SubInfo != null ? Visibility.Visible : Visibility.Collapsed; }
        }
        
        /// <summary>
        /// 展開フラグ
        /// </summary>
        private bool _isExpanded;
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                _isExpanded = value;
                // The hook runs on every assignment of true, even when the node is already
                // expanded.
                if (value)
                {
                    Expanded();
                }
            }
        }     
       
        /// <summary>
        /// 選択フラグ
        /// </summary>
        public bool IsSelected { get; set; }
        
        /// <summary>
        /// 展開されたとき
        /// </summary>
        protected virtual void Expanded()
        {
        }

    }

    /// <summary>
    /// One instance is handed from a root node to all its descendants. NotFormat adds the ".N"
    /// suffix in CalcItemNode.GetPath.
    /// </summary>
    public class CalcItemNodeOption
    {
        /// <summary>
        /// 未フォーマット
        /// </summary>
        public bool NotFormat { get; set; }

    }
}
