/*
 * Builds the band nodes of the calculation item tree. A band's children are its child bands
 * followed by its usable fields. The root constructor labels the current band. The child
 * constructor builds an insertion path from a prefix. Children are created only when Nodes is
 * first read, under a database access lock, and then cached.
 */
using System.Collections.Generic;
using DataStructure.Calculation;
using DataStructure;

namespace Main.FieldDefinition.Calculation
{
    public class CalcBandNode : CalcItemNode
    {
        /// <summary>
        /// The band whose children this node lists. The list stays null until GetNodes first runs.
        /// </summary>
        private readonly IBand _band;
        private List<CalcItemNode> _nodes;

        public override string DisplayName { get; }
        public override List<CalcItemNode> Nodes { get { return GetNodes(); } }
        protected override string PathElement { get; }
        protected override int LayerCount { get; }

        /// <summary>
        /// Root form: layer count 0, an empty path element, and a label that adds the band name in
        /// parentheses only when the name is non-empty.
        /// </summary>
        public CalcBandNode(IBand band, IField field, CalcItemNodeOption option)
            : base(field, option)
        {
            _band = band;

            var name = band.Name;
            DisplayName = "現在の階層" + (string.IsNullOrEmpty(name) ? null : " (" + name + ")");
            PathElement = string.Empty;
            LayerCount = 0;
        }

        /// <summary>
        /// Child form: the path element is the caller's prefix plus the band's input text, and this
        /// node adds one layer.
        /// </summary>
        public CalcBandNode(CalcItemNode parent, IBand band, string prefix, CalcItemNodeOption option, bool isLinked = false)
            : base(parent)
        {
            _band = band;

            var name = band.Name;

            DisplayName = name;
            PathElement = prefix + CalculationUtility.GetChildBandInputText(band.Name, isLinked);
            LayerCount = 1;
        }

        private List<CalcItemNode> GetNodes()
        {
            // Built once. Later reads return the same list even if the band changes.
            if (_nodes == null)
            {
                using (_band.GetDatabase().BeginAccessLock())
                {
                    _nodes = GetChildItemNodes(this, _band);
                }
            }

            return _nodes;
        }

        /// <summary>
        /// Child bands come before fields. Each child is attached to parent and shares its option,
        /// prefix and isLinked flag, so a linked subtree stays marked as linked all the way down.
        /// </summary>
        public static List<CalcItemNode> GetChildItemNodes(CalcItemNode parent, IBand band, string prefix = null, bool isLinked = false)
        {
            var nodes = new List<CalcItemNode>();

            foreach (var childBand in band.GetChildren())
            {
                nodes.Add(new CalcBandNode(parent, childBand, prefix, parent.Option, isLinked));
            }

            foreach (var field in band.GetFields())
            {
                // Fields that parent.CanUse rejects are skipped. Child bands have no such filter.
                if (!parent.CanUse(field)) continue;

                nodes.Add(new CalcFieldNode(parent, field, isLinked, prefix));
            }

            return nodes;
        }
    }
}
