/*
 * Builds the root "レコード" node, whose only child is the self-record node. Its empty path element
 * means the child's path is just "/" passed to GetFieldItem, plus the option suffix.
 */
using System.Collections.Generic;
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    public class CalcRecordTypeNode : CalcItemNode
    {
        private List<CalcItemNode> _nodes;

        public override string DisplayName
        {
            get { return "レコード"; }
        }
        /// <summary>
        /// 子要素一覧
        /// </summary>
        public override List<CalcItemNode> Nodes
        {
            get { return GetNodes(); }
        }

        protected override string PathElement
        {
            get { return string.Empty; }
        }

        public CalcRecordTypeNode(IField targetField, CalcItemNodeOption option)
            : base(targetField, option)
        {
        }
        
        private List<CalcItemNode> GetNodes()
        {
            // The list is built once, so the same self-record node is returned each time.
            if (_nodes == null)
            {
                var result = new List<CalcItemNode>();
                result.Add(CalcRecordNode.GetSelfRecord(this));
                _nodes = result;
            }
            return _nodes;
        }
    }
}
