/*
 * Saves and restores the per-band layout of a XamDataGrid: column positions, fixed columns,
 * collapsed child bands and fields whose visibility differs from the global default. GetContent
 * turns each FieldLayout into a DataGridBandContent holding field names and positions. SetContent
 * applies those back, matching layouts to bands by band id and fields by name, so entries with no
 * counterpart are skipped. After applying, each band repacks its columns in one of two ways: by
 * saved positions with fixed fields first, or by current order with fixed fields moved to the
 * front of each row. Create builds content that only fixes one field on its band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Infragistics.Windows.DataPresenter;
using DataStructure;
using System.Windows;
using UtilitiesLib.Collections;

namespace UiSupporting.DataGrid
{
    public class DataGridFieldLayoutContent
    {
        /// <summary>
        /// When non-null this overrides every band's KeepFieldOrder, both when saving positions and
        /// when choosing how to repack; null lets each band decide.
        /// </summary>
        public bool? HasFieldOrder { get; set; }

        public DataGridBandContent[] Bands { get; set; }


        /// <summary>
        /// Produces a single band with order not kept and only FixFieldNames set. Applying it fixes
        /// that one field, skips the null name and position arrays, and repacks by current order.
        /// </summary>
        public static DataGridFieldLayoutContent Create(IField fixField) =>
            new DataGridFieldLayoutContent
            {
                HasFieldOrder = false,
                Bands = new[]
                        {
                            new DataGridBandContent
                            {
                                Band = fixField.Band.Id.Value,
                                FixFieldNames = new[]
                                                {
                                                    ViewBand.GetFieldName(fixField.Id)
                                                }
                            }
                        }
            };

        public static DataGridFieldLayoutContent GetContent(FieldLayoutCollection fieldLayouts, bool? hasFieldOrder, IGlobalSetting setting) =>
            new DataGridFieldLayoutContent
            {
                HasFieldOrder = hasFieldOrder,
                Bands = fieldLayouts.Select(l => DataGridBandContent.GetContent(l, hasFieldOrder, setting))
                    .ToArray()
            };

        /// <summary>
        /// When explicitInitialize is true, every layout is reinitialized before saved settings are
        /// applied. Layouts whose band id matches no saved band are left as they are, and with
        /// Bands null nothing beyond the initialization happens.
        /// </summary>
        public void SetContent(FieldLayoutCollection fieldLayouts, bool explicitInitialize, IGlobalSetting setting)
        {
            if (explicitInitialize)
            {
                foreach (var fieldLayout in fieldLayouts)
                {
                    DataGridFieldManager.InitializeChildBandOrNormalFields(fieldLayout, setting);
                }
            }

            if (Bands != null)
            {
                foreach (var fieldLayout in fieldLayouts)
                {
                    var bandId = DataGridFieldManager.GetBandId(fieldLayout);

                    // If several saved bands share an id, only the first is applied.
                    var band = Bands.FirstOrDefault(b => b.Band == bandId.Value);

                    band?.SetContent(fieldLayout, HasFieldOrder, explicitInitialize);
                }
            }
        }
    }

    public class DataGridBandContent
    {
        public int Band { get; set; }

        public string[] HiddenChildBandNames { get; set; }

        public bool KeepFieldOrder { get; set; }

        public DataGridFieldPositionContent[] Fields { get; set; }

        public string[] FixFieldNames { get; set; }

        public string[] HiddenFieldNames { get; set; }

        public string[] VisibleFieldNames { get; set; }


        public static DataGridBandContent GetContent(FieldLayout fieldLayout, bool? hasFieldOrder, IGlobalSetting setting)
        {
            // Positions are saved only when hasFieldOrder is true, or when it is null and the band
            // keeps its field order. Otherwise Fields is null and restoring leaves positions to
            // the repacking step.
            var keepFieldOrder = DataGridFieldManager.GetKeepFieldOrder(fieldLayout);

            var fields = DataGridFieldManager.GetNormalFields(fieldLayout);

            var hiddenFieldNameList = new List<string>();
            var visibleFieldNameList = new List<string>();
            // Only fields whose visibility differs from the configured default are recorded, so
            // fields that match the default keep following it.
            GetVisibilitySettings(fields, hiddenFieldNameList, visibleFieldNameList, setting);

            return new DataGridBandContent
            {
                Band = DataGridFieldManager.GetBandId(fieldLayout).Value,

                HiddenChildBandNames = GetHiddenChildBandNames(fieldLayout.Fields),

                KeepFieldOrder = keepFieldOrder,
                Fields = (hasFieldOrder ?? keepFieldOrder) ? fields.Select(GetPositionContent).ToArray() : null,

                FixFieldNames = fields.Where(f => f.IsFixed).Select(f => f.Name).ToArray(),

                HiddenFieldNames = hiddenFieldNameList.ToArray(),
                VisibleFieldNames = visibleFieldNameList.ToArray(),
            };
        }

        #region ChildBand

        /// <summary>
        /// Collects names of collapsed fields that represent child bands; fields for which
        /// GetBandName returns null are dropped.
        /// </summary>
        private static string[] GetHiddenChildBandNames(FieldCollection uiFields) =>
            uiFields.Where(f => f.Visibility == Visibility.Collapsed)
                .Select(DataGridFieldManager.GetBandName)
                .Where(n => n != null)
                .ToArray();

        #endregion

        #region VisibilitySetting

        /// <summary>
        /// A field is listed only when its current visibility differs from
        /// setting.GetDefaultVisibility. If the default is Visible it goes to the hidden list,
        /// otherwise to the visible list; for example, default Collapsed and current Visible puts
        /// the field in the visible list.
        /// </summary>
        private static void GetVisibilitySettings(Field[] normalFields, List<string> hiddenFieldNameList, List<string> visibleFieldNameList, IGlobalSetting setting)
        {
            foreach (var uiField in normalFields)
            {
                var dbField = DataGridFieldManager.GetDbField(uiField, true);
                var settingVisibility = setting.GetDefaultVisibility(dbField);

                if (uiField.Visibility != settingVisibility)
                {
                    if (settingVisibility == Visibility.Visible)
                    {
                        hiddenFieldNameList.Add(uiField.Name);
                    }
                    else
                    {
                        visibleFieldNameList.Add(uiField.Name);
                    }
                }
            }
        }

        #endregion

        #region Get Content

        private static DataGridFieldPositionContent GetPositionContent(Field uiField) =>
            DataGridFieldPositionContent.GetContent(uiField);

        #endregion

        /// <summary>
        /// Applies the stored settings first, then repacks columns from the positions just set or
        /// from the current order, depending on hasFieldOrder, which falls back to this band's
        /// KeepFieldOrder when null.
        /// </summary>
        public void SetContent(FieldLayout fieldLayout, bool? hasFieldOrder, bool explicitInitialize)
        {
            SetContentInternal(fieldLayout, explicitInitialize);

            if (hasFieldOrder ?? KeepFieldOrder)
            {
                AdjustFieldPositionsByKeepOrder(fieldLayout);
            }
            else
            {
                AdjustFieldPositionsByDbOrder(fieldLayout);
            }
        }

        private void SetContentInternal(FieldLayout fieldLayout, bool explicitInitialize)
        {
            var normalFields = DataGridFieldManager.GetNormalFields(fieldLayout);

            //KeepFieldOrder
            DataGridFieldManager.SetKeepFieldOrder(fieldLayout, KeepFieldOrder);

            //ChildBand
            if (HiddenChildBandNames?.Length > 0)
            {
                // Child-band fields whose band name was saved as hidden are collapsed; other
                // fields keep their visibility.
                var hiddenChildBandNameSet = new HashSet<String>(HiddenChildBandNames);

                foreach (var uiField in fieldLayout.Fields)
                {
                    var bandName = DataGridFieldManager.GetBandName(uiField);

                    if (bandName != null && hiddenChildBandNameSet.Contains(bandName))
                    {
                        uiField.Visibility = Visibility.Collapsed;
                    }
                }
            }

            if (Fields != null)
            {
                // ToDictionary throws if the saved positions contain a duplicate name.
                var fieldPositionContentDictionary = Fields.ToDictionary(f => f.Name);

                //Position
                var fieldsWithoutPosition = new List<Field>();

                // Tracks the right edge of saved row-0 fields. For example, row-0 fields at column
                // 0 with span 2 and at column 3 with span 1 give 4.
                var column = 0;
                foreach (var field in normalFields)
                {
                    if (fieldPositionContentDictionary.TryGetValue(field.Name, out var fieldPositionContent))
                    {
                        fieldPositionContent.SetContent(field);

                        if (fieldPositionContent.Row == 0)
                        {
                            column = Math.Max(column, fieldPositionContent.Column + fieldPositionContent.ColumnSpan);
                        }
                    }
                    else
                    {
                        fieldsWithoutPosition.Add(field);
                    }
                }

                // Normal fields without a saved position are placed on row 0 past every saved
                // row-0 field, with span 1, and are collapsed.
                foreach (var field in fieldsWithoutPosition)
                {
                    field.ActualPosition = new FieldPosition(column, 0, 1, 1);
                    field.Visibility = Visibility.Collapsed;
                }
            }

            // Throws if two normal fields share a name.
            var uiFieldDictionary = normalFields.ToDictionary(f => f.Name);

            //Fix
            if (FixFieldNames != null)
            {
                foreach (var fieldName in FixFieldNames)
                {
                    if (uiFieldDictionary.TryGetValue(fieldName, out var uiField))
                    {
                        uiField.FixedLocation = FixedFieldLocation.FixedToNearEdge;
                    }
                }
            }

            //Hidden
            if (HiddenFieldNames != null)
            {
                // Hidden names are applied before visible ones, so a name present in both lists
                // ends up Visible.
                foreach (var fieldName in HiddenFieldNames)
                {
                    if (uiFieldDictionary.TryGetValue(fieldName, out var uiField))
                    {
                        uiField.Visibility = Visibility.Collapsed;
                    }
                }
            }

            if (VisibleFieldNames != null)
            {
                foreach (var fieldName in VisibleFieldNames)
                {
                    if (uiFieldDictionary.TryGetValue(fieldName, out var uiField))
                    {
                        uiField.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        #region Adjustment

        /// <summary>
        /// Buckets every field of the layout by row and then by column slot, and packs each row
        /// left to right. Every fixed field goes into slot 0 and every other field is shifted one
        /// slot right, so fixed fields lead the row whatever their column.
        /// </summary>
        private static void AdjustFieldPositionsByDbOrder(FieldLayout fieldLayout)
        {
            var positionFields = new FlexibleList<FlexibleList<List<Field>>>(() =>
                new FlexibleList<List<Field>>(() => new List<Field>())
            );

            foreach (var constField in fieldLayout.Fields)
            {
                var row = constField.ActualPosition.Row;
                // For example, a fixed field at column 5 lands in slot 0 and a normal field at
                // column 0 in slot 1, so the fixed one is placed first.
                var col = constField.IsFixed ? 0 : constField.ActualPosition.Column + 1;

                positionFields[row][col].Add(constField);
            }

            foreach (var rowList in positionFields)
            {
                AdjustFieldPosition(rowList);
            }
        }

        /// <summary>
        /// Buckets fields by row and saved column, separately for fixed and normal fields. Each row
        /// is then packed with its fixed fields first, and its normal fields continue from the
        /// column where the fixed ones ended.
        /// </summary>
        private static void AdjustFieldPositionsByKeepOrder(FieldLayout fieldLayout)
        {
            var normalFields = new FlexibleList<FlexibleList<List<Field>>>(() =>
                new FlexibleList<List<Field>>(() => new List<Field>())
            );

            var fixedFields = new FlexibleList<FlexibleList<List<Field>>>(() =>
                new FlexibleList<List<Field>>(() => new List<Field>())
            );


            foreach (var constField in fieldLayout.Fields)
            {
                var row = constField.ActualPosition.Row;
                var col = constField.ActualPosition.Column;

                if (constField.IsFixed)
                {
                    fixedFields[row][col].Add(constField);
                }
                else
                {
                    normalFields[row][col].Add(constField);
                }
            }

            // A row may exist in only one of the two groups; the missing side is passed as null
            // and leaves the column unchanged.
            var rowLength = Math.Max(normalFields.Count, fixedFields.Count);

            for (var row = 0; row < rowLength; row++)
            {
                var normalRowList = row < normalFields.Count ? normalFields[row] : null;
                var fixedRowList = row < fixedFields.Count ? fixedFields[row] : null;

                var col = AdjustFieldPosition(fixedRowList);

                AdjustFieldPosition(normalRowList, col);
            }
        }

        /// <summary>
        /// Assigns consecutive columns in slot order, keeping each field's row and spans, and
        /// returns the next free column. For example, starting at 0 with spans 2 and 1, the fields
        /// get columns 0 and 2 and the method returns 3.
        /// </summary>
        private static int AdjustFieldPosition(FlexibleList<List<Field>> rowList, int col = 0)
        {
            if (rowList == null)
            {
                return col;
            }

            foreach (var fieldList in rowList)
            {
                foreach (var field in fieldList)
                {
                    var fieldPosition = field.ActualPosition;
                    var newFieldPosition = new FieldPosition(col, fieldPosition.Row, fieldPosition.ColumnSpan, fieldPosition.RowSpan);
                    field.ActualPosition = newFieldPosition;

                    col += fieldPosition.ColumnSpan;
                }
            }

            return col;
        }
        #endregion

    }

    public class DataGridFieldPositionContent
    {
        public string Name { get; set; }

        public int Column { get; set; }

        public int Row { get; set; }

        public int ColumnSpan { get; set; }

        public int RowSpan { get; set; }


        /// <summary>
        /// Captures the field's current actual position under its name.
        /// </summary>
        public static DataGridFieldPositionContent GetContent(Field uiField)
        {
            var fieldPosition = uiField.ActualPosition;

            return new DataGridFieldPositionContent
            {
                Name = uiField.Name,

                Column = fieldPosition.Column,
                Row = fieldPosition.Row,
                ColumnSpan = fieldPosition.ColumnSpan,
                RowSpan = fieldPosition.RowSpan
            };
        }

        /// <summary>
        /// Overwrites the field's actual position with the stored column, row and spans.
        /// </summary>
        public void SetContent(Field uiField)
        {
            uiField.ActualPosition = new FieldPosition(Column, Row, ColumnSpan, RowSpan);
        }
    }
}
