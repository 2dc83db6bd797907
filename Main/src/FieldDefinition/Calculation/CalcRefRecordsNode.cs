/*
 * Builds a node for the records of one reference table under its short name. The node is an array
 * of records, with LayerCount 1. Its children are the reference table's root band items. They are
 * built on first read under that database's access lock, with the root band input text as their
 * parent path element.
 */
using System.Collections.Generic;
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    public class CalcRefRecordsNode : CalcItemNode
    {
        private readonly ITable _refTable;

        private List<CalcItemNode> _nodes;

        public override string DisplayName { get; }

        public override List<CalcItemNode> Nodes
        {
            get { return GetNodes(); }
        }
        
        public override string Path
        {
            get { return GetPath(); }
        }

        protected override string PathElement { get; }

        protected override CalcValueDisplayType? ValueType
        {
            get { return CalcValueDisplayType.Record; }
        }

        protected override string ValueTypePrefix { get; }

        protected override int LayerCount
        {
            get { return 1; }
        }

        public CalcRefRecordsNode(CalcItemNode parent, string shortName, RefTableAndField refTableAndField)
            : base(parent)
        {
            // For example, shortName "A" gives "A." followed by the display name of the reference
            // table and field.
            DisplayName = shortName + "." + CalculationUtility.GetRefTableDisplayName(refTableAndField.Table, refTableAndField.Field);
            // Under CalcRefTableNode this follows "records:", giving "records:A" for shortName
            // "A".
            PathElement = shortName;
            ValueTypePrefix = GetTableName(refTableAndField.Table);
            // Kept for building the children later; the constructor does not touch the database.
            _refTable = refTableAndField.Table;
        }

        private List<CalcItemNode> GetNodes()
        {
            if (_nodes == null)
            {
                using (_refTable.Db.BeginAccessLock())
                {
                    // Passed to the child builder as the parent path element for the band items.
                    var parentPathElement = CalculationUtility.GetRootBandInputText();
                    // When the reference table is the target field's own table, the target's
                    // cached root band is reused.
                    var refBand = GetRootBand(_refTable);
                    _nodes = CalcBandNode.GetChildItemNodes(this, refBand, parentPathElement);
                }
            }
            return _nodes;
        }
    }
}
