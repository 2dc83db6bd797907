/*
 * Bindable holder for an optional date: any value that is not a DateTime is stored as null,
 * IsValueValidFunc (when set) decides the error on every assignment, and change notification fires
 * only when the stored date differs.
 */
using System;

namespace UiSupporting.BindingData
{
    public class DateTimeValue : AbstractValue
    {
        private DateTime? _dateTime;

        public Func<bool> IsValueValidFunc { get; set; }
        public override object Value
        {
            get { return _dateTime; }
            set
            {
                var date = value as DateTime?;
                bool changed = _dateTime != date;
                _dateTime = date;
                string error = null;
                Func<bool> action = IsValueValidFunc;
                if (action != null && !action()) {
                    error = "日付を入力して下さい。";
                }
                SetError(error);
                if (changed) {
                    OnPropertyChanged();
                }
            }
        }
    }
}
