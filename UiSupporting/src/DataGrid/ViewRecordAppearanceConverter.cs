/*
 * Turns an IViewRecord binding value and an IField converter parameter into a cell brush. The mode
 * given at construction decides whether foreground or background rules apply. Convert returns the
 * brush itself for a Brush target, or wraps it in a Style that sets Control.Foreground or
 * Control.Background. Any other target, or no matching rule, gives null. Record state is read
 * while the record's database access lock is held. Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DataStructure;

namespace UiSupporting.DataGrid
{
    public class ViewRecordAppearanceConverter : IValueConverter
    {
        public enum Mode
        {
            Foreground,
            Background
        }

        private static readonly Brush AutoNumberMarkForegroundBrush = Brushes.BlueViolet;
        private static readonly Brush CalculationAutoInputingForegroundBrush = Brushes.MediumBlue;
        private static readonly Brush DeletedBackgroundBrush = Brushes.Silver;
        private static readonly Brush ErrorBackgroundBrush = Brushes.Pink; 

        private readonly Mode _mode;
        private readonly DependencyProperty _property;

        public ViewRecordAppearanceConverter(Mode mode)
        {
            _mode = mode;
            // The target property is resolved once, so an undefined mode throws here rather than
            // during conversion.
            _property = GetProperty(mode);
        }

        private static DependencyProperty GetProperty(Mode mode)
        {
            switch (mode)
            {
                case Mode.Foreground:
                    return Control.ForegroundProperty;
                case Mode.Background:
                    return Control.BackgroundProperty;
            }
            throw new ArgumentOutOfRangeException("mode", mode, null);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var field = parameter as IField;
            var viewReocrd = value as IViewRecord;
            if (viewReocrd == null) return null;
            var brush = GetBrush(viewReocrd, field, _mode);
            if (brush == null) return null;
            if (targetType == typeof(Brush)) return brush;
            // The Style holds a single setter for the property chosen by the mode, for example
            // Control.BackgroundProperty in Background mode.
            if (targetType == typeof(Style)) return new Style { Setters = { new Setter(_property, brush) } };
            return null;
        }

        private static Brush GetBrush(IViewRecord viewReocrd, IField field, Mode mode)
        {
            // The lock is released when the using block ends, which includes every early return
            // below.
            using (viewReocrd.Db.BeginAccessLock())
            {
                var record = viewReocrd.Record;
                switch (mode)
                {
                    case Mode.Foreground:
                        // Auto-number fields are marked only when
                        // CellValueDefines.IsAutoNumberValue accepts the cell's current value for
                        // the field's data type.
                        if (field.IsAutoNumber)
                        {
                            var value = record.GetCell(field.Id, false);
                            if (CellValueDefines.IsAutoNumberValue(field.DataType, value)) return AutoNumberMarkForegroundBrush;
                        }
                        else if (field.IsCalculationAutoInput())
                        {
                            var viewRoot = viewReocrd.ViewRoot;
                            // The calculation auto-input colour applies only while the view root
                            // is editing. Whether the mode is on for this field and record is
                            // decided by DataGridHelper.IsCalculationAutoInputOn, using the root's
                            // editing cell state.
                            if (viewRoot.IsEditing)
                            {
                                var editingState = viewRoot.GetEditingRecordCellState(false);
                                if (DataGridHelper.IsCalculationAutoInputOn(field, record, editingState, viewRoot)) return CalculationAutoInputingForegroundBrush;
                            }
                        }
                        break;
                    case Mode.Background:
                        // Deletion is checked on the root record, so every record under a deleted
                        // root gets the deleted background. That check comes before the cell-error
                        // check, so it takes priority.
                        var rootRecord = record.GetRootRecord(true);
                        if (rootRecord.IsDeleted) return DeletedBackgroundBrush;
                        if (record.HasCellError(field)) return ErrorBackgroundBrush;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Always throws, so the converter works only for one-way bindings.
            throw new NotSupportedException("AppearanceConverter.ConvertBack");
        }
    }
}
