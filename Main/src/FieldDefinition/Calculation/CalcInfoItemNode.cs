/*
 * Builds a leaf tree node for one info element: the template, the output record number or the
 * output record count. It has no children. Its display name, path element and value type are fixed
 * once in the constructor from the element type, and its Path walks up through the parents.
 */
using System;
using System.Collections.Generic;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    public class CalcInfoItemNode : CalcItemNode
    {
        public override string DisplayName { get; }

        public override List<CalcItemNode> Nodes { get; } = new List<CalcItemNode>();

        public override string Path
        {
            get { return GetPath(); }
        }

        protected override string PathElement { get; }
        protected override CalcValueDisplayType? ValueType { get; }

        public CalcInfoItemNode(CalcItemNode parent, InfoElementType type, string displayName = null)
            : base(parent)
        {
            // A null displayName falls back to the default name that InfoElementNames gives for
            // the type.
            DisplayName = displayName ?? InfoElementNames.GetDisplayName(type);
            PathElement = InfoElementNames.GetPath(type);
            ValueType = GetValueType(type);
        }

        /// <summary>
        /// Template maps to Number, and the two output record elements map to Text. Any other
        /// element type throws, so the constructor cannot build a node for it.
        /// </summary>
        private static CalcValueDisplayType? GetValueType(InfoElementType type)
        {
            switch (type)
            {
                case InfoElementType.Template:
                    return CalcValueDisplayType.Number;

                case InfoElementType.OutputRecordNo:
                case InfoElementType.OutputRecordCount:
                    return CalcValueDisplayType.Text;

                default:
                    throw new ArgumentOutOfRangeException("type", type, null);
            }
        }
    }
}
