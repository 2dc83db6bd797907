/*
 * Bindable optional number edited as text: Text parses input with the cell value format and keeps
 * unparsable input visible as an error, while Value sets the number directly and clears any error.
 * Text accepts writes only while IsInEditing is true.
 */
using System;
using DataStructure;

namespace UiSupporting.BindingData
{
    public class NumberValue : AbstractValue
    {
        private readonly ICellValueFormat _cellValueFormat;
        private double? _value;
        /// <summary>
        /// Holds rejected input so Text keeps showing it until valid text or a Value assignment
        /// replaces it.
        /// </summary>
        private string _textInError;

        public Func<double, string> ToDisplayStringFunc { get; set; }
        public bool IsInEditing { get; set; }
        public NumberValue(ICellValueFormat cellValueFormat)
        {
            _cellValueFormat = cellValueFormat;
        }
        private string ToDisplayString(double? value)
        {
            if (!value.HasValue)
                return "";
            var v = value.Value;
            // While editing, the unformatted form is shown even if ToDisplayStringFunc is set, so
            // the user edits the raw number.
            if (IsInEditing)
                return CellValueDefines.ConvertDoubleNotFormatted(v);
            return (ToDisplayStringFunc ?? CellValueDefines.ConvertDoubleNotFormatted)(v);
        }
        public override string Text
        {
            get { return _textInError ?? ToDisplayString(_value); }
            set
            {
                if (!IsInEditing)
                    return;
                if(SetText(value))
                    OnPropertyChanged();
            }
        }

        public override object Value
        {
            get { return _value; }
            set
            {
                var oldValue = _value;
                var hadTextInError = _textInError != null;
                _value = value as double?;
                _textInError = null;
                SetError(null);
                // Notifies when an error text is cleared even if the number is equal, since Text
                // changes in that case.
                if (hadTextInError || !CellValueDefines.EqualsDoubleValue(_value, oldValue))
                    OnPropertyChanged();
            }
        }
        private bool SetText(string str)
        {
            var oldValue = _value;
            _textInError = null;
            string error = null;
            if (string.IsNullOrEmpty(str)) {
                _value = null;
            } else {
                // On a failed parse _value keeps its old number; the return compares numbers only,
                // so rejected text reports no change.
                if (CellValueDefines.ParseToDouble(str, out var v, _cellValueFormat)) {
                    _value = v;
                } else {
                    _textInError = str;
                    error = "数値を入力して下さい。";
                }
            }
            SetError(error);
            return !CellValueDefines.EqualsDoubleValue(_value, oldValue);
        }
    }
}
