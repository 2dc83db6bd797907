/*
 * Extension methods that configure an Infragistics XamDateTimeInput and read its value. Setup
 * applies the calendar language and style, then optionally hooks text correction on validation
 * errors and caret placement after the drop-down closes.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using Infragistics.Controls.Editors;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace UiSupporting {
	public static class XamDateTimeInputExtensions {
		public static XamDateTimeInput Setup(
			this XamDateTimeInput dateTimeInput, Application currentApp, bool timeAutoCorrect = true, bool cursorAdjustInDropDown = true)
		{
			SetupCalendar(dateTimeInput, currentApp);

			if (timeAutoCorrect) {
				// On a validation error the text is run through CorrectDateTime. A non-null result
				// is applied and kept, with the error suppressed, only if the control accepts it;
				// otherwise the typed text is restored.
				dateTimeInput.ValidationError += (sender, args) => {
					string savedText = dateTimeInput.Text;
					string newText = StringUtility.CorrectDateTime(savedText);
					if (newText != null) {
						dateTimeInput.Text = newText;
						if (!dateTimeInput.IsValueValid) {
							dateTimeInput.Text = savedText;
							return;
						}
						args.SetHandled();
						args.ErrorMessage = null;
					}
				};
			}

			if (cursorAdjustInDropDown) {
				dateTimeInput.DropDownClosed += (a, b) => {
					// Text of at least ten characters ends with nothing selected and the caret
					// after the tenth character.
					if (dateTimeInput.Text.Length >= 10) {
						dateTimeInput.SelectionLength = 0;
						dateTimeInput.SelectionStart = 10;
					}
				};
			}

			return dateTimeInput;
		}

		private static void SetupCalendar(XamDateTimeInput dateTimeInput, Application currentApp) {	
			XmlLanguage xmlLanguage = UiDefs.CurrentXmlLanguage;
			if (xmlLanguage != null) {
				dateTimeInput.Language = xmlLanguage;
				Style style = currentApp.NewStyle<XamCalendar>();
				style.Setters.Add(new Setter(CalendarBase.DayOfWeekHeaderFormatProperty, DayOfWeekHeaderFormat.OneCharacter));
				// Keyed by type, so it acts as an implicit style for calendars inside this
				// control.
				dateTimeInput.Resources.Add(typeof(XamCalendar), style);
			}
		}

		public static DateTime? GetDateTimeValue(this XamDateTimeInput dateTimeInput) {
			object objectValue = dateTimeInput.Value;
			if (objectValue is DateTime) {// null or DateTime
				DateTime value = (DateTime)objectValue;
				return value;
			}else {
				return dateTimeInput.DateValue;
			}
		}

		/// <summary>
		/// バインド可能な{Binding … , Converter={StaticResource StandardDateTimeConverter}}のお仲間
		/// ハンドラーは1つしか登録できない（それを呼び出すことで他のハンドラーも使用可能）
		/// 空入力は常にnullに
		/// </summary>
		/// <param name="dateTimeInput"></param>
		/// <param name="changedAction"></param>
		public static void SetDateTimeChangedHandler(this XamDateTimeInput dateTimeInput, Action<XamDateTimeInput, DateTime?> changedAction) {
			// lastValue is captured at registration and updated only on change, so edits that
			// leave the value unchanged, null to null included, do not invoke the action.
			DateTime? lastValue = dateTimeInput.GetDateTimeValue();

			dateTimeInput.TextChanged += (sender, args) => {
				DateTime? value = dateTimeInput.GetDateTimeValue();
				if (lastValue != value) {
					lastValue = value;
					changedAction(dateTimeInput, value);
				}
			};
		}
	}
}
