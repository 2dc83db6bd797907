/*
 * Groups the function nodes of one category for the calculation function picker. Each search pass
 * calls UpdateAndShouldShow, which replaces Nodes with the functions matching the normalized
 * filter text. The category is hidden and deselected when nothing matches.
 */
using System.Collections.Generic;
using DataStructure.Calculation.Function;
using CommonData;
using System.Linq;
namespace Main.FieldDefinition.Calculation
{
    public class CalcCategoryNode : CalcNode
    {
        private readonly FunctionCategory _category;
        private readonly string _name;
        /// <summary>
        /// Nodes is null until the first update, so the count shows 0 instead of throwing.
        /// </summary>
        public override string DisplayName { get { return $"{_name} ({Nodes?.Count ?? 0})"; } }
        public List<CalcFunctionNode> Nodes { get; private set; }

        public CalcCategoryNode(FunctionCategory category)
        {
            _category = category;
            _name = NameAttribute.GetName(_category);
        }

        /// <summary>
        /// functionNodesDic supplies every function node grouped by category. A category that is
        /// missing from it gets an empty list and reports hidden.
        /// </summary>
        public bool UpdateAndShouldShow(Dictionary<FunctionCategory, List<CalcFunctionNode>> functionNodesDic,
            string normalizedText)
        {
            bool shouldShow;

            if (functionNodesDic.ContainsKey(_category))
            {
                Nodes = functionNodesDic[_category]
                    .Where(node => node.ShouldShow(normalizedText)).ToList();
                shouldShow = Nodes.Count > 0;
            }
            else
            {
                Nodes = new List<CalcFunctionNode>();
                shouldShow = false;
            }

            // A hidden category must not stay selected.
            if (!shouldShow) IsSelected = false;

            return shouldShow;
        }
    }
}
