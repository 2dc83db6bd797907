/*
 * Immutable column-width descriptor pairing a kind with a numeric value, converted to a WPF
 * GridLength. Fixed maps to Auto and ignores Value; Variable and Calculated map to a star length
 * weighted by Value. GetSum and GetMax combine several widths into one, and the combined kind is
 * the one with the largest enum value seen, starting from Fixed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using UtilitiesLib;

namespace Main.Card.Item.Layouter
{
    public class GroupArrayColumnWidth
    {
        public GroupArrayColumnWidthType Type { get; }
        public double Value { get; }

        private GroupArrayColumnWidth(GroupArrayColumnWidthType type, double value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// The value is kept as given in both cases; only the kind depends on hasVariable.
        /// </summary>
        public static GroupArrayColumnWidth Get(double value, bool hasVariable)
        {
            return new GroupArrayColumnWidth(
                hasVariable ? GroupArrayColumnWidthType.Variable : GroupArrayColumnWidthType.Fixed,
                value);
        }

        public static GroupArrayColumnWidth Calculated()
        {
            // As a star weight, 100000000 next to ordinary star weights in the same Grid takes
            // almost all remaining star space.
            return new GroupArrayColumnWidth(GroupArrayColumnWidthType.Calculated, 100000000.0);
        }

        public GridLength GetGridLength()
        {
            switch (Type)
            {
            case GroupArrayColumnWidthType.Fixed:
                // Auto sizes to content, so Value has no effect for this kind.
                return GridLength.Auto;
            case GroupArrayColumnWidthType.Variable:
            case GroupArrayColumnWidthType.Calculated:
                return new GridLength(Value, GridUnitType.Star);
            default:
                // Reached only if Type holds a value outside the three handled kinds.
                throw new ArgumentOutOfRangeException();
            }
        }

        public static GroupArrayColumnWidth GetSum(IEnumerable<GroupArrayColumnWidth> widths)
        {
            // Values are added up, for example 100 and 50 give 150. An empty sequence gives Fixed
            // with 0.
            var type = GroupArrayColumnWidthType.Fixed;
            var value = 0.0;
            foreach (var width in widths)
            {
                if (type < width.Type)
                {
                    type = width.Type;
                }
                value += width.Value;
            }
            return new GroupArrayColumnWidth(type, value);
        }

        public static GroupArrayColumnWidth GetMax(IEnumerable<GroupArrayColumnWidth> widths)
        {
            // Kind and value are tracked separately, so the result can pair the largest value with
            // a kind from another input. Value starts at 0, so with only negative values or an
            // empty sequence the result is 0.
            var type = GroupArrayColumnWidthType.Fixed;
            var value = 0.0;
            foreach (var width in widths)
            {
                if (type < width.Type)
                {
                    type = width.Type;
                }

                if (value < width.Value)
                {
                    value = width.Value;
                }
            }
            return new GroupArrayColumnWidth(type, value);
        }
    }
}
