using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using UiSupporting.ConditionalFormatting;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// Converts a view record (the cell's DataItem.Appearance), with a FormattingParameter naming
	/// the field and the colour kind, into the conditional format of the cell: a brush, a font
	/// style or weight, or a style holding them, as the target property needs. No format (or
	/// IsEmpty) leaves the target at its default.
	/// </summary>
	public class ViewRecordFormattingConverter : IValueConverter
	{
		private readonly IConditionalFormattingManager _manager;

		/// <summary>When true no conditional format is applied (e.g. printing without it).</summary>
		public bool IsEmpty { get; set; }

		public ViewRecordFormattingConverter(IConditionalFormattingManager manager)
		{
			_manager = manager;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (IsEmpty || !(value is IViewRecord viewRecord) || !(parameter is FormattingParameter formattingParameter))
				return DependencyProperty.UnsetValue;

			var runner = GetRunner(formattingParameter);
			if (runner == null)
				return DependencyProperty.UnsetValue;

			var field = formattingParameter.Field;
			if (targetType == typeof(FontStyle))
				return runner.GetFontStyleValue(field, viewRecord);
			if (targetType == typeof(FontWeight))
				return runner.GetFontWeightValue(field, viewRecord);

			var brush = formattingParameter.FormattingType == FormattingType.Background
				? runner.GetBackground(field, viewRecord)
				: runner.GetForeground(field, viewRecord);
			if (targetType == typeof(Style))
			{
				var style = formattingParameter.FormattingType == FormattingType.Foreground
					? runner.GetFontStyle(field, viewRecord)
					: null;
				if (brush != null)
				{
					style = style ?? new Style();
					var property = formattingParameter.FormattingType == FormattingType.Background
						? Control.BackgroundProperty
						: Control.ForegroundProperty;
					style.Setters.Add(new Setter(property, brush));
				}
				return style ?? DependencyProperty.UnsetValue;
			}
			return brush ?? DependencyProperty.UnsetValue;
		}

		/// <summary>
		/// The runner of the field for the current formatting set; rebuilt when the set changed.
		/// </summary>
		private FormattingRunner GetRunner(FormattingParameter formattingParameter)
		{
			var set = _manager?.ConditionalFormattingSet;
			if (set == null)
				return null;
			if (formattingParameter.CurrentSet != set || formattingParameter.Runner == null)
			{
				formattingParameter.Runner = new FormattingRunner(set, formattingParameter.Field);
				formattingParameter.CurrentSet = set;
			}
			return formattingParameter.Runner;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
