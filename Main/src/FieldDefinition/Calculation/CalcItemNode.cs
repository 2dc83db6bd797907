/*
 * Provides the shared base for nodes in the formula item tree. A root node takes its target field
 * and option from its constructor, and a child copies both from its parent and keeps a Parent
 * link. Path joins every PathElement from the root down to this node and passes the result, with
 * an option suffix, to CalculationUtility.GetFieldItem. SubInfo adds up LayerCount over the same
 * chain to describe array depth. Expanding a node calls ParentExpanded on each child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommonData;
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    /// <summary>
    /// 計算項目木構造用ノードの基底クラス
    /// </summary>
    public abstract class CalcItemNode : CalcNode
    {
        /// <summary>
        /// 子要素一覧
        /// </summary>
        public abstract List<CalcItemNode> Nodes { get; }

        /// <summary>
        /// パス要素 (自要素に相当する入力テキスト)
        /// </summary>
        protected abstract string PathElement { get; }

        /// <summary>
        /// 対象のフィールド
        /// </summary>
        public IField TargetField { get; }

        /// <summary>
        /// 対象ルート帳票
        /// </summary>
        public IBand TargetRootBand => TargetField?.GetSchema()?.RootBand;

        /// <summary>
        /// 親ノード
        /// </summary>
        public CalcItemNode Parent { get; }

        /// <summary>
        /// オプション
        /// </summary>
        public CalcItemNodeOption Option { get; }

        /// <summary>
        /// 副情報
        /// </summary>
        public override string SubInfo
        {
            get
            {
                return GetSubInfo();
            }
        }

        /// <summary>
        /// 子ノード数
        /// </summary>
        public int NodeCount
        {
            // Subclasses often build Nodes lazily, so reading NodeCount can trigger child
            // creation. A null list counts as 0.
            get { return Nodes?.Count ?? 0; }
        }
        
        /// <summary>
        /// 差し込みコード文字列
        /// </summary>
        public virtual string Path
        {
            // The base yields no insertion text. Only subclasses that override this with GetPath
            // produce a path.
            get { return null; }
        }

        /// <summary>
        /// データ型
        /// </summary>
        protected virtual CalcValueDisplayType? ValueType
        {
            // A null ValueType makes SubInfo null, which collapses the sub info display in
            // CalcNode.
            get { return null; }
        }

        /// <summary>
        /// 配列情報内容プレフィックス
        /// </summary>
        protected virtual string ValueTypePrefix
        {
            // This is prepended to the type name in SubInfo. A null value concatenates as an empty
            // string.
            get { return null; }
        }
        
        /// <summary>
        /// 配列の階層数
        /// </summary>
        protected virtual int LayerCount
        {
            // This is the number of array levels this node adds. GetSubInfo sums it over the node
            // and all its ancestors.
            get { return 0; }
        }

        /// <summary>
        /// The root constructor leaves Parent null, and that null ends every upward walk in this
        /// class.
        /// </summary>
        protected CalcItemNode(IField targetField, CalcItemNodeOption option)
        {
            TargetField = targetField;
            Option = option;
        }

        /// <summary>
        /// テーブル名を取得
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        protected static string GetTableName(ITable table)
        {
            // A table named X gives 「X」. A null table or an empty name gives null.
            return !string.IsNullOrEmpty(table?.Name) ? "「" + table.Name + "」" : null;
        }

        /// <summary>
        /// The parent must not be null. The field and the option object are shared with the parent,
        /// not copied.
        /// </summary>
        protected CalcItemNode(CalcItemNode parent)
        {
            TargetField = parent.TargetField;
            Parent = parent;
            Option = parent.Option;
        }
        
        protected override void Expanded()
        {
            // Reading Nodes here may build the children for the first time.
            var nodes = Nodes;
            if (nodes == null)
            {
                return;
            }
            foreach (var node in nodes)
            {
                node.ParentExpanded();
            }
        }

        protected virtual void ParentExpanded()
        {
        }

        /// <summary>
        /// 指定フィールドを使用可能か
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public bool CanUse(IField field)
        {
            // The field must not be null. Unfixed fields are rejected, and so is the target field
            // itself.
            if (!field.IsFixed())
            {
                return false;
            }
            if (field == TargetField)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// ルート帳票を取得
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        protected IBand GetRootBand(ITable table)
        {
            // When the table is the target field's own table, the cached TargetRootBand is reused.
            // Otherwise, including when TargetRootBand is null, the table is asked for its root
            // band, so the table must not be null there.
            if (table != TargetRootBand?.GetTable())
            {
                return table.GetRootBand();
            }
            return TargetRootBand;
        }
        
        protected int GetParentCount()
        {
            var result = 0;
            // Counts ancestors: a root gives 0, and a direct child of a root gives 1.
            for (var current = this; current.Parent != null; current = current.Parent)
            {
                result++;
            }
            return result;
        }

        private string GetSubInfo()
        {
            if (!ValueType.HasValue)
            {
                return null;
            }
            // The first entry combines the table prefix and the type name.
            var items = new List<string>{ValueTypePrefix + NameAttribute.GetName(ValueType)};
            var layers = 0;
            for (var current = this; current != null; current = current.Parent)
            {
                layers += current.LayerCount;
            }
            if (layers > 0)
            {
                // A total of 1 layer adds "配列", and a total of 2 adds "配列{2}". The doubled braces
                // emit literal braces around the number.
                items.Add(string.Format("配列{0}", layers > 1 ? string.Format("{{{0}}}", layers) : null));
            }
            return string.Join(", ", items);
        }

        protected string GetPath()
        {
            // Elements are collected from this node up to the root and then reversed below, so the
            // root's element comes first.
            var stringBuilder = new List<string>();
            for (var current = this; current != null; current = current.Parent)
            {
                stringBuilder.Add(current.PathElement);
            }
            // Only this node's Option is consulted. Because children share their root's option
            // object, this is in effect the tree-wide setting.
            var optionString = GetOptionString();
            stringBuilder.Reverse();
            return CalculationUtility.GetFieldItem(string.Join("", stringBuilder), optionString);
        }

        private string GetOptionString()
        {
            var result = new StringBuilder();
            if (Option.NotFormat)
            {
                // NotFormat produces ".N" as the suffix.
                result.Append('N');
            }
            // With no flags set, the suffix is null rather than a bare ".".
            if (result.Length <= 0)
            {
                return null;
            }
            return string.Format(".{0}", result);
        }
    }
}
