/*
 * Shows a 1-based record or sheet number with a total count and previous/next buttons, keeping a
 * 0-based Index and raising IndexChanged whenever it moves. Setup stores the count and unit label,
 * then resets to the first item, or -1 when empty. Typed text and both buttons all go through
 * UpdateIndex, which writes the text box only when asked, refreshes button enablement and raises
 * the event. The three handlers are wrapped with the same NonReentrantBlock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.Ribbon;
using UiSupporting.UiUtilities;
using NonReentrant = UiSupporting.UiUtilities.NonReentrant;

namespace Main.Output.Preview {
	public partial class PreviewRecordIndicatorPane : UserControl {
		public event EventHandler IndexChanged;

		private readonly NonReentrantBlock _numberTextBlock = new NonReentrantBlock();
		/// <summary>
		/// Starts at int.MinValue so the first Setup call never equals it and always runs
		/// UpdateIndex's body.
		/// </summary>
		public int Index { get; private set; } = int.MinValue;
		private int _dataCount;

		public PreviewRecordIndicatorPane() {
			this.InitializeComponent();
			NumberTextBox.TextChanged += NonReentrant.GetTextChanged( NumberTextBoxTextChanged, _numberTextBlock );
			PrevButton.Click += NonReentrant.GetRouted( PrevButtonClick, _numberTextBlock );
			NextButton.Click += NonReentrant.GetRouted( NextButtonClick, _numberTextBlock );
		}

		public void Setup( MappingType mappingType, int dataCount ) {
			var unitName = GetUnitName( mappingType );
			this.UnitTextBlock.Text = unitName ?? "";
			this.PrevButton.ToolTip = "前の" + unitName;
			this.NextButton.ToolTip = "次の" + unitName;
			this._dataCount = dataCount;
			this.CountTextBlock.Text = dataCount.ToString();
			this.NumberTextBox.IsEnabled = dataCount > 0;
			var index = dataCount > 0 ? 0 : -1;
			this.UpdateIndex( index, true );
			// UpdateIndex returns early when the index is unchanged; the buttons still follow the new count.
			this.UpdateControls();
		}

		private static string GetUnitName( MappingType mappingType ) {
			switch( mappingType ) {
				case MappingType.Form:
					return "レコード";
				case MappingType.Label:
					return "シート";
				default:
					// Only Form and Label have a unit name; any other value throws.
					throw new ArgumentOutOfRangeException( "mappingType", mappingType, null );
			}
		}

		private int GetNumberTextIndex() {
			// Empty or non-numeric text yields -1; typed "3" yields index 2.
			if( !int.TryParse( (this.NumberTextBox.Text ?? "").Trim(), out var result ) ) {
				return -1;
			}

			return result - 1;
		}

		private void NumberTextBoxTextChanged( object sender, TextChangedEventArgs e ) {
			var index = this.GetNumberTextIndex();
			// Out-of-range input is ignored, leaving the typed text and Index as they were;
			// passing false keeps the user's text untouched.
			if( index < 0 || index >= this._dataCount ) {
				return;
			}

			this.UpdateIndex( index, false );
		}

		private void PrevButtonClick( object sender, RoutedEventArgs e ) {
			var index = this.GetNumberTextIndex();
			// Unparseable text falls back to the current Index; text "5" gives index 4, clamped
			// down to 3.
			if( index < 0 ) {
				index = this.Index;
			}
			index = Math.Max( 0, index - 1 );
			this.UpdateIndex( index, true );
		}

		private void NextButtonClick( object sender, RoutedEventArgs e ) {
			var index = this.GetNumberTextIndex();
			if( index < 0 ) {
				index = this.Index;
			}
			// With no data, Min(-1, Index + 1) is -1, which equals Index after Setup, so nothing
			// changes.
			index = Math.Min( this._dataCount - 1, index + 1 );
			this.UpdateIndex( index, true );
		}

		private void UpdateControls() {
			this.PrevButton.IsEnabled = this._dataCount > 0 && this.Index > 0;
			this.NextButton.IsEnabled = this._dataCount > 0 && this.Index < this._dataCount - 1;
		}

		private void UpdateIndex( int index, bool updateTextBox ) {
			if( index == this.Index ) {
				return;
			}

			if( updateTextBox ) {
				this.NumberTextBox.Text = ( index + 1 ).ToString();
			}

			this.Index = index;
			this.UpdateControls();
			this.IndexChanged?.Invoke( this, EventArgs.Empty );
		}
	}
}
