/*
 * Pairs a date-time input control with the data format of the field it edits, and reports whether
 * that format holds only a date; formats not listed are treated as having a time part.
 */
using Infragistics.Controls.Editors;
using DataStructure;
using JetBrains.Annotations;

namespace Main.Parts.Filter {
	class DateTimePack {
		public XamDateTimeInput DateTimeInput { [UsedImplicitly] get; private set; }
		public DataFormat DataFormat { get; private set; }
		public bool IsDateOnly {
			get {
				switch (DataFormat) {
				case DataFormat.Date:
					return true;
				case DataFormat.DateTime:
				case DataFormat.DateTimeSec:
					return false;
				default:
					return false;
				}
			}
		}

		public DateTimePack(XamDateTimeInput dateTimeInput, DataFormat dataFormat) {
			DateTimeInput = dateTimeInput;
			DataFormat = dataFormat;
		}
	}
}
