using System.Collections.Generic;
using System.Windows;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// A cell presenter whose text look (foreground, font) comes from styles bound per cell by the
	/// conditional formatting: ForegroundStyle normally, ForegroundAlternateStyle on alternate rows,
	/// ForegroundHoverStyle under the mouse (each falls back to ForegroundStyle).
	/// </summary>
	public class UiStyledDataGridCellValuePresenter : CellValuePresenter
	{
		public static readonly DependencyProperty ForegroundStyleProperty = DependencyProperty.Register(
			nameof(ForegroundStyle), typeof(Style), typeof(UiStyledDataGridCellValuePresenter),
			new PropertyMetadata(null, (d, e) => ((UiStyledDataGridCellValuePresenter)d).ApplyForegroundStyle()));

		public static readonly DependencyProperty ForegroundAlternateStyleProperty = DependencyProperty.Register(
			nameof(ForegroundAlternateStyle), typeof(Style), typeof(UiStyledDataGridCellValuePresenter),
			new PropertyMetadata(null, (d, e) => ((UiStyledDataGridCellValuePresenter)d).ApplyForegroundStyle()));

		public static readonly DependencyProperty ForegroundHoverStyleProperty = DependencyProperty.Register(
			nameof(ForegroundHoverStyle), typeof(Style), typeof(UiStyledDataGridCellValuePresenter),
			new PropertyMetadata(null, (d, e) => ((UiStyledDataGridCellValuePresenter)d).ApplyForegroundStyle()));

		private readonly List<DependencyProperty> _appliedProperties = new List<DependencyProperty>();

		public Style ForegroundStyle
		{
			get => (Style)GetValue(ForegroundStyleProperty);
			set => SetValue(ForegroundStyleProperty, value);
		}

		public Style ForegroundAlternateStyle
		{
			get => (Style)GetValue(ForegroundAlternateStyleProperty);
			set => SetValue(ForegroundAlternateStyleProperty, value);
		}

		public Style ForegroundHoverStyle
		{
			get => (Style)GetValue(ForegroundHoverStyleProperty);
			set => SetValue(ForegroundHoverStyleProperty, value);
		}

		public UiStyledDataGridCellValuePresenter()
		{
			IsMouseDirectlyOverChanged += (_, __) => ApplyForegroundStyle();
			MouseEnter += (_, __) => ApplyForegroundStyle();
			MouseLeave += (_, __) => ApplyForegroundStyle();
		}

		private Style GetCurrentStyle()
		{
			if (IsMouseOver && ForegroundHoverStyle != null)
				return ForegroundHoverStyle;
			if (Record != null && Record.VisibleIndex % 2 == 1 && ForegroundAlternateStyle != null)
				return ForegroundAlternateStyle;
			return ForegroundStyle;
		}

		/// <summary>
		/// The setters of the current style are set on the presenter; those of a former style that
		/// the new one does not set go back to their defaults.
		/// </summary>
		private void ApplyForegroundStyle()
		{
			var style = GetCurrentStyle();
			foreach (var property in _appliedProperties)
				ClearValue(property);
			_appliedProperties.Clear();
			if (style == null)
				return;
			foreach (var setterBase in style.Setters)
			{
				if (setterBase is Setter setter && setter.Property != null)
				{
					SetValue(setter.Property, setter.Value);
					_appliedProperties.Add(setter.Property);
				}
			}
		}
	}
}
