/*
 * Builds the root "関連レコード" node with path element "records:". Unlike the other nodes, its children
 * are built at once in the constructor: one CalcRefRecordsNode for each short name whose entry is
 * valid.
 */
using System.Collections.Generic;
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    public class CalcRefTableNode : CalcItemNode
    {
        public override string DisplayName
        {
            get { return "関連レコード (リンク元レコード)"; }
        }
        
        /// <summary>
        /// The list is fixed at construction, so later changes to the dictionary are not reflected.
        /// </summary>
        public override List<CalcItemNode> Nodes { get; }

        protected override string PathElement
        {
            get { return "records:"; }
        }

        public CalcRefTableNode(RefTableDictionary refTableDictionary, IField field, CalcItemNodeOption option)
            : base(field, option)
        {
            var results = new List<CalcItemNode>();
            foreach (var shortName in refTableDictionary.GetShortNames())
            {
                var refTableAndField = refTableDictionary.GetRefTableAndField(shortName);
                // A null entry makes the comparison false as well, so missing entries are skipped
                // like invalid ones.
                if (refTableAndField?.IsValid != true)
                {
                    continue;
                }
                results.Add(new CalcRefRecordsNode(this, shortName, refTableAndField));
            }
            Nodes = results;
        }
    }
}
