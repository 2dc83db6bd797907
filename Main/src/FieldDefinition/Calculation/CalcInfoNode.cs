/*
 * Builds the fixed "情報" group node, whose children are info element nodes for the template and the
 * output records. The children are built on the first read of Nodes and then cached. They are
 * added only when the FormulaInputOption carries a template mapping type. Each child's display
 * name gets a suffix chosen by whether that mapping is Form or Label.
 */
using System.Collections.Generic;
using DataStructure.Calculation;

namespace Main.FieldDefinition.Calculation
{
    public class CalcInfoNode : CalcItemNode
    {
        /// <summary>
        /// Only read while the child list is built, so later changes to ShowTemplateItem do not
        /// alter an already built list.
        /// </summary>
        private readonly FormulaInputOption _option;

        /// <summary>
        /// Null until the first read of Nodes; after that the same list instance is returned.
        /// </summary>
        private List<CalcItemNode> _nodes;

        public override string DisplayName
        {
            get { return "情報"; }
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
            // An empty element adds nothing to a child's path, so a child's path consists of its
            // own element alone.
            get { return string.Empty; }
        }

        /// <summary>
        /// The base gets a fresh default option rather than anything from FormulaInputOption, so
        /// NotFormat is false here and in every child, and their paths carry no ".N" suffix.
        /// </summary>
        public CalcInfoNode(DataStructure.IField targetField, FormulaInputOption option)
            : base(targetField, EmptyOption())
        {
            _option = option;
        }
        
        private static CalcItemNodeOption EmptyOption()
        {
            return new CalcItemNodeOption();
        }

        private List<CalcItemNode> GetNodes()
        {
            // Building once keeps the same child objects, so state stored on them, such as
            // IsExpanded and IsSelected, survives repeated reads.
            if (_nodes == null)
            {
                var result = new List<CalcItemNode>();
                // ShowTemplateItem is true exactly when TemplateMappingType has a value, so the
                // mapping type read below is never null inside this branch.
                if (_option.ShowTemplateItem)
                {                   
                    var mappingType = _option.TemplateMappingType;
                    result.Add(new CalcInfoItemNode(this, InfoElementType.Template, GetDisplayName(InfoElementType.Template, mappingType)));
                    result.Add(new CalcInfoItemNode(this, InfoElementType.OutputRecordNo, GetDisplayName(InfoElementType.OutputRecordNo, mappingType)));
                    result.Add(new CalcInfoItemNode(this, InfoElementType.OutputRecordCount, GetDisplayName(InfoElementType.OutputRecordCount, mappingType)));
                }

                _nodes = result;
            }
            return _nodes;
        }

        private static string GetDisplayName(InfoElementType elementType, Output.MappingType? mappingType)
        {
            // Returning null makes CalcInfoItemNode fall back to its default display name.
            if (!mappingType.HasValue)
            {
                return null;
            }

            var result = InfoElementNames.GetDisplayName(elementType);
            switch (elementType)
            {
                case InfoElementType.OutputRecordNo:
                    if (mappingType.HasValue)
                    {
                        switch (mappingType.Value)
                        {
                            // For example, Form on OutputRecordNo gives the default name followed
                            // by " (ページ番号)". A mapping value other than Form or Label falls
                            // through to the plain name.
                            case Output.MappingType.Form: return result + " (ページ番号)";
                            case Output.MappingType.Label: return result + " (ラベル番号)";
                        }
                    }
                    return result;

                case InfoElementType.OutputRecordCount:
                    if (mappingType.HasValue)
                    {
                        switch (mappingType.Value)
                        {
                            // Form gives " (ページ数)" and Label gives " (ラベル数)". Template and any
                            // other element type keep the plain name.
                            case Output.MappingType.Form: return result + " (ページ数)";
                            case Output.MappingType.Label: return result + " (ラベル数)";
                        }
                    }
                    return result;

                default:
                    return result;
            }
        }
    }
}
