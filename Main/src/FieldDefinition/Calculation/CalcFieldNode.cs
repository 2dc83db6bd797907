/*
 * Builds the field nodes of the calculation item tree. For a link field, its children are the
 * items of the linked table's root band, built with isLinked true. They are loaded at most once,
 * either at construction if the parent is already expanded or later through ParentExpanded. Each
 * load takes the database access lock.
 */
using System.Collections.Generic;
using DataStructure.Calculation;
using DataStructure;

namespace Main.FieldDefinition.Calculation
{
    public class CalcFieldNode : CalcItemNode
    {
        private readonly IField _field;
        private List<CalcItemNode> _nodes;

        public override string DisplayName { get; }
        public override List<CalcItemNode> Nodes { get { return _nodes; } }
        public override string Path { get { return GetPath(); } }
        protected override string PathElement { get; }
        /// <summary>
        /// These type values are read fresh from the field on every access, not cached.
        /// </summary>
        protected override CalcValueDisplayType? ValueType { get { return CalculationUtility.GetCalcValueDisplayType(_field); } }
        protected override string ValueTypePrefix { get { return GetValueTypePrefix(_field); } }
        /// <summary>
        /// A multi-value field adds one layer.
        /// </summary>
        protected override int LayerCount { get { return _field.IsMultiValue ? 1 : 0; } }

        public CalcFieldNode(CalcItemNode parent, IField field, bool isLinked = false, string prefix = null)
            : base(parent)
        {
            _field = field;

            DisplayName = field.Name;
            PathElement = prefix + CalculationUtility.GetFieldInputText(field.Name, isLinked);

            // Loads children now if the parent is already open. Otherwise loading waits for
            // ParentExpanded.
            if (parent.IsExpanded) UpdateNodes();
        }

        private static string GetValueTypePrefix(IField field)
        {
            // Non-link fields get no prefix (null). Link fields use the name of their linked
            // table.
            if (!field.IsLink(true)) return null;

            using (field.GetDatabase().BeginAccessLock())
            {
                return GetTableName(field.GetLinkTable());
            }
        }

        protected override void ParentExpanded()
        {
            UpdateNodes();
        }

        private void UpdateNodes()
        {
            // Stops a second expansion from rebuilding the list.
            if (_nodes != null) return;

            using (_field.GetDatabase().BeginAccessLock())
            {
                _nodes = GetLinkNodes();
            }
        }

        private List<CalcItemNode> GetLinkNodes()
        {
            var table = _field.GetLinkTable();

            // A deleted link table yields an empty child list.
            if (table.IsDeleted) return new List<CalcItemNode>();

            var band = GetRootBand(table);

            // No prefix is passed here, so linked children start their path elements without one.
            return CalcBandNode.GetChildItemNodes(this, band, isLinked: true);
        }
    }
}
