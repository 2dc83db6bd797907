/*
 * Bindable text holder that stores the DB form and shows the display form: Text writes pass
 * through ToDbStringFunc, and reads pass through ToDisplayStringFunc unless ThroughDisplayString
 * is set. With no function the text passes unchanged.
 */
using System;

namespace UiSupporting.BindingData
{
    public class TextValue : AbstractValue
    {
        private string _text;
        public Func<string, string> ToDisplayStringFunc { get; set; }
        public Func<string, string> ToDbStringFunc { get; set; }
        public bool ThroughDisplayString { get; set; }
        private string ToDisplayString(string str)
        {
            if (ThroughDisplayString)
                return str;
            var func = ToDisplayStringFunc;
            return func != null ? func(str) : str;
        }
        private string ToDbString(string str)
        {
            var func = ToDbStringFunc;
            return func != null ? func(str) : str;
        }
        public override string Text
        {
            get { return ToDisplayString(_text); }
            set
            {
                var str = ToDbString(value);
                bool changed = _text != str;
                _text = str;
                string error = null;
                // Text input is never invalid here, so any earlier error is cleared on each
                // assignment.
                SetError(error);
                if (changed)
                    OnPropertyChanged();
            }
        }

        public override object Value
        {
            // An empty string reads back as null.
            get { return !string.IsNullOrEmpty(_text) ? _text : null; }
            set
            {
                // A non-null object goes in via ToString and null becomes an empty string, then
                // through Text so ToDbStringFunc and notification apply; with no ToDbStringFunc,
                // setting 5 stores "5".
                var str = value != null ? value.ToString() : null;
                if (str == null)
                    str = "";
                Text = str;
            }
        }
    }
}
