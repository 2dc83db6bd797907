/*
 * Describes one sort key as a field id plus a ListSortDirection, and converts it to and from
 * SortingFieldContent, which stores the field as its plain int value. DirectionSign turns the
 * direction into +1 or -1; FieldSorter multiplies its per-field comparison by this sign.
 * DirectionText maps each defined direction to a fixed display label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DataStructure.Sorting
{
    public class SortingField
    {
        public FieldId FieldId { get; set; }

        public ListSortDirection Direction { get; set; }

        public string DirectionText
        {
            get
            {
                return GetDirectionText(this.Direction);
            }
        }

        /// <summary>
        /// Only Ascending gives +1; Descending and any undefined enum value give -1.
        /// </summary>
        public int DirectionSign
        {
            get
            {
                switch (this.Direction)
                {
                    case ListSortDirection.Ascending: return +1;
                    default: return -1;
                }
            }
        }

        /// <summary>
        /// Unlike DirectionSign, this rejects values outside the two defined directions with
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetDirectionText(ListSortDirection direction)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending: return "昇順";
                case ListSortDirection.Descending: return "降順";
                default: throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
            }
        }

        public SortingField() { }

        /// <summary>
        /// Resolves the stored int back into a FieldId against the given table through FieldId.Get.
        /// </summary>
        public SortingField(SortingFieldContent content, ITable table)
        {
            this.FieldId = FieldId.Get(table, content.Field);
            this.Direction = content.Direction;
        }

        /// <summary>
        /// A null input returns null instead of an empty array; GetContents follows the same rule.
        /// </summary>
        public static SortingField[] GetSortingFields(IEnumerable<SortingFieldContent> contents, ITable table)
        {
            if (contents == null) return null;
            return contents.Select(c => new SortingField(c, table)).ToArray();
        }

        /// <summary>
        /// Writes back the raw FieldId.Value, the form the content constructor reads again through
        /// FieldId.Get.
        /// </summary>
        public SortingFieldContent GetContent()
        {
            return new SortingFieldContent()
            {
                Field = this.FieldId.Value,
                Direction = this.Direction,
            };
        }

        public static SortingFieldContent[] GetContents(IEnumerable<SortingField> sortingFields)
        {
            if (sortingFields == null) return null;
            return sortingFields.Select(f => f.GetContent()).ToArray();
        }
    }

    public class SortingFieldContent
    {
        public int Field { get; set; }

        public ListSortDirection Direction { get; set; }
    }
}
