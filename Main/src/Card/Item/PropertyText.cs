/*
 * Turns card layout property values into display strings for property views. A null setting means
 * the value is inherited and is shown as "(継承)", while settings that do not apply to the current
 * placement type produce an empty string.
 */
using System;
using System.Text;
using CommonData;
using DataStructure;

namespace Main.Card.Item
{
    internal static class PropertyText
    {
        private const string InheritanceName = "(継承)";

        public static string GetName(Enum value)
        {
            return value == null ? InheritanceName : NameAttribute.GetName(value);
        }

        public static string GetDbDefinitionOrder(CardCommonProperty data)
        {
            // Only fixed placement has an order; every other placement type returns an empty
            // string.
            if (data.PlacementType != ItemPlacementType.Fix) return "";

            return GetName(data.PlacementOrder);
        }

        public static string GetLabelColumnWidth(LabelColumnWidthData data)
        {
            if (data != null)
                return $"{data.MinWidth} ～ {data.MaxWidth}";

            return InheritanceName;
        }

        public static string GetEditorColumnWidth(EditorColumnWidthData data)
        {
            if (data == null) return InheritanceName;

            // Gives the width alone, for example "120"; a stretchable column adds " ～", becoming
            // "120 ～ 300" with a maximum of 300, or "120 ～" when MaxWidth is NaN, meaning no upper
            // bound.
            var sb = new StringBuilder($"{data.Width}");

            if (data.CanStretch)
            {
                sb.Append(" ～");
                if (!double.IsNaN(data.MaxWidth))
                    sb.Append($" {data.MaxWidth}");
            }

            return sb.ToString();
        }

        public static string GetMargin(CardElementMargin margin, bool is2Elements)
        {
            if (margin == null) return InheritanceName;

            // Two-element margins show only the left and top values.
            return is2Elements
                ? $"{margin.Left}, {margin.Top}"
                : $"{margin.Left}, {margin.Top}, {margin.Right}, {margin.Bottom}";
        }

        public static string GetLogicalColumnCountRequest(IItemPlacementProperty property)
        {
            var request = property.LogicalColumnCountRequest;

            // Flow shows the requested count, or "(自動)" for -1; Fix shows nothing; any other
            // placement type throws.
            switch (property.PlacementType)
            {
                case ItemPlacementType.Flow:
                    return request != -1 ? request.ToString() : "(自動)";
                case ItemPlacementType.Fix:
                    return "";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
