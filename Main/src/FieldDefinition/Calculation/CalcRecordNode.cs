/*
 * Builds a leaf node whose value is a record. Instances come only from GetSelfRecord, which gives
 * the "自レコード" node with path element "/". Its sub info shows the record type, prefixed by the
 * target field's table name.
 */
using System.Collections.Generic;
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    public class CalcRecordNode : CalcItemNode
    {
        /// <summary>
        /// The display name and path element fields are set by the factory's object initializer
        /// after the private constructor runs, so they are not readonly.
        /// </summary>
        private string _displayName;
        private string _pathElement;

        public override string DisplayName
        {
            get { return _displayName; }
        }

        public override List<CalcItemNode> Nodes { get; } = new List<CalcItemNode>();

        public override string Path
        {
            get { return GetPath(); }
        }
        
        protected override string PathElement
        {
            get { return _pathElement; }
        }

        protected override CalcValueDisplayType? ValueType
        {
            get { return CalcValueDisplayType.Record; }
        }

        protected override string ValueTypePrefix { get; }

        /// <summary>
        /// The constructor is private so that only the factory can pick the display name and path
        /// element.
        /// </summary>
        private CalcRecordNode(CalcItemNode parent, ITable table)
            : base(parent)
        {
            ValueTypePrefix = GetTableName(table);
        }

        /// <summary>
        /// 自レコードのノードを取得
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static CalcItemNode GetSelfRecord(CalcItemNode parent)
        {
            // A null TargetField gives a null table, and the sub info then has no prefix.
            return new CalcRecordNode(parent, parent.TargetField?.GetTable())
            {
                _displayName = "自レコード",
                _pathElement = "/"
            };
        }
    }
}
