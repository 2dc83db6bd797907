/*
 * Builds a "親階層" node for the parent band of a given band. Its children are the parent band's
 * items, built on first read under the database access lock. When the level above also has items,
 * a further parent band node is inserted in front of them. Each level adds the parent band input
 * text to the path, so nesting repeats that text once per level.
 */
using System.Collections.Generic;
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    public class CalcParentBandNode : CalcItemNode
    {
        private readonly IBand _band;

        private List<CalcItemNode> _nodes;

        public override string DisplayName
        {
            get { return "親階層"; }
        }

        /// <summary>
        /// 子要素一覧
        /// </summary>
        public override List<CalcItemNode> Nodes
        {
            get { return GetNodes(); }
        }

        protected override string PathElement { get; }

        /// <summary>
        /// The root form, which takes its field and option directly.
        /// </summary>
        public CalcParentBandNode(IBand band, IField field, CalcItemNodeOption option)
            : base(field, option)
        {
            PathElement = CalculationUtility.GetParentBandInputText();
            // The stored band is already the parent of the given band and may be null at the top
            // level.
            _band = band.GetParentBand();
        }

        /// <summary>
        /// The nested form, which takes its field and option from the parent node.
        /// </summary>
        public CalcParentBandNode(CalcItemNode parent, IBand band)
            : base(parent)
        {
            PathElement = CalculationUtility.GetParentBandInputText();
            _band = band.GetParentBand();
        }

        private List<CalcItemNode> GetNodes()
        {
            if (_nodes == null)
            {
                if (_band == null)
                {
                    // With no parent band, an empty list is cached and no lock is taken.
                    _nodes = new List<CalcItemNode>();
                    return _nodes;
                }
                using (_band.GetDatabase().BeginAccessLock())
                {
                    // The access lock is held only while the children are built; the cached list
                    // is read later without it.
                    _nodes = CalcParentNodes();
                }
            }
            return _nodes;
        }

        private List<CalcItemNode> CalcParentNodes()
        {
            var result = CalcBandNode.GetChildItemNodes(this, _band);
            // This node's _band is passed on, and the new node then moves up to that band's
            // parent.
            var parent = new CalcParentBandNode(this, _band);
            // Reading NodeCount builds the nested node's own children, so the chain recurses
            // upward until a band has no parent. A level with no items is left out, and so is
            // every level above it.
            if (parent.NodeCount > 0)
            {
                result.Insert(0, parent);
            }
            return result;
        }
    }
}
