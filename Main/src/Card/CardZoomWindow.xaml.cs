/*
 * Modal dialog for choosing a card zoom from 50 to 200 percent with a slider, a text box, preset
 * buttons and plus/minus buttons. Every path goes through SetZoom, which clamps the value, syncs
 * the other controls and previews it on the card at once through the helper. Closing without OK
 * restores the zoom the dialog opened with. OK stores the value for this table or for all tables
 * and applies it through the card window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

/*
	[Zoom Window]
	----------------------------
	[       textBox.] [Plus]
	[-----min ^ max]  [Minus]


	  T50			  T150 [x] ALL Tables
	 T75  T100  T125	  T200
*/

namespace Main.Card
{
	public partial class CardZoomWindow
	{
		private const int ZoomMin = 50;
		private const int ZoomMax = 200;
		private const int ZoomUnit = 10;

		private readonly CardWindow _cardWindow;
		private readonly CardZoomHelper _zoomHelper;
		private readonly NonReentrantBlock _zoomBlock = new NonReentrantBlock();
		private readonly int _oldZoom;


		internal CardZoomWindow( CardWindow cardWindow, CardZoomHelper zoomHelper ) {
			this.InitializeComponent();

			this._cardWindow = cardWindow;
			this._zoomHelper = zoomHelper;

			this._oldZoom = zoomHelper.GetZoom();
			this.TitleTextBlock.Text = "「" + cardWindow.Table.Name + "」カード項目の拡大率指定";

			// The slider runs from 0 to 2 on a two-part scale. The range 0 to 1 covers 50 to 100
			// and 1 to 2 covers 100 to 200, so 100 sits on the middle tick.
			this.ZoomSlider.Minimum = 0;
			this.ZoomSlider.Maximum = 2;
			this.ZoomSlider.TickFrequency = 1;
			this.ZoomSlider.TickPlacement = TickPlacement.BottomRight;

			SetZoom( this._oldZoom );
			this.AllCheckBox.IsChecked = false;

			this.Z50Button.Click += ( a, b ) => SetZoom( ZoomMin );
			this.Z75Button.Click += ( a, b ) => SetZoom( 75 );
			this.Z100Button.Click += ( a, b ) => SetZoom( 100 );
			this.Z125Button.Click += ( a, b ) => SetZoom( 125 );
			this.Z150Button.Click += ( a, b ) => SetZoom( 150 );
			this.Z200Button.Click += ( a, b ) => SetZoom( ZoomMax );

			this.MinusButton.Click += this.MinusButtonClick;
			this.PlusButton.Click += this.PlusButtonClick;
			this.ZoomSlider.ValueChanged += NonReentrant.GetRoutedPropertyChanged<double>( this.ZoomSliderValueChanged, this._zoomBlock );
			this.ZoomTextBox.TextChanged += NonReentrant.GetTextChanged( this.ZoomTextBoxTextChanged, this._zoomBlock );
			this.OkButton.Click += this.OkButtonClick;
			this.Closed += ( a, b ) => { if( this.DialogResult != true ) zoomHelper.SetZoom( this._oldZoom ); };
		}


		/// <summary>
		/// A slider value of 0.5 gives 50+25 = 75, and 1.5 gives 100+50 = 150.
		/// </summary>
		private int GetZoom() {
			double v = this.ZoomSlider.Value;

			if( v < 1.0 )
				return (int)Math.Round( ZoomMin + 50.0 * v );
			else
				return (int)Math.Round( 100.0 + 100.0 * ( v - 1.0 ) );
		}

		/// <summary>
		/// Inverse of GetZoom, kept inside the slider range: 75 maps to 0.5 and 150 maps to 1.5.
		/// </summary>
		private double GetSliderValue( int zoom ) {
			if( zoom < 100 ) {
				double v = (double)( zoom - ZoomMin ) / 50.0;
				return Math.Max( this.ZoomSlider.Minimum, v );
			} else {
				return Math.Min( (double)( zoom - 100 ) / 100.0 + 1.0, this.ZoomSlider.Maximum );
			}
		}

		/// <summary>
		/// Target is the control that produced the value, and it is left untouched. Typing 30
		/// therefore keeps the text as typed while the slider and the preview use 50. The guard
		/// covers the control updates, so the handlers registered with the same block are not
		/// triggered again by them.
		/// </summary>
		private void SetZoom( int zoom, Control target = null ) {
			using( this._zoomBlock.Guard() ) {
				if( zoom < ZoomMin )
					zoom = ZoomMin;
				if( zoom > ZoomMax )
					zoom = ZoomMax;

				if( target != this.ZoomSlider )
					this.ZoomSlider.Value = this.GetSliderValue( zoom );
				if( target != this.ZoomTextBox )
					this.ZoomTextBox.Text = zoom.ToString();

				this._zoomHelper.SetZoom( zoom );
			}
		}

		private void MinusButtonClick( object sender, RoutedEventArgs e ) {
			int oldZoom = this.GetZoom();
			int newZoom = DataGridZoomWindow.ZoomDown( oldZoom );
			if( oldZoom != newZoom )
				this.SetZoom( newZoom );
		}

		private void PlusButtonClick( object sender, RoutedEventArgs e ) {
			int oldZoom = this.GetZoom();
			int newZoom = DataGridZoomWindow.ZoomUp( oldZoom );
			if( oldZoom != newZoom )
				this.SetZoom( newZoom );
		}

		private void ZoomSliderValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e ) {
			int zoom = this.GetZoom();
			this.SetZoom( zoom, this.ZoomSlider );
		}

		private void ZoomTextBoxTextChanged( object sender, TextChangedEventArgs e ) {
			// Full-width digits are converted first, and text that is not a number is ignored. An
			// entry of 87.6 becomes 88.
			if( double.TryParse( StringUtility.ToHankaku( this.ZoomTextBox.Text ?? "" ).Trim(), out double zoom ) ) {
				this.SetZoom( (int)Math.Round( zoom ), this.ZoomTextBox );
			}
		}

		private void OkButtonClick( object sender, RoutedEventArgs e ) {
			this.DialogResult = true;
			this.Close();

			int zoom = this.GetZoom();

			var lk = this._cardWindow.LayoutKeeper.CardRootRecordZoom;
			if( this.AllCheckBox.IsChecked == true )
				lk.SetZoomCommon( zoom );
			else
				lk.SetZoom( this._cardWindow.TableId, zoom );

			// The helper is first reset to the old zoom because its SetZoom ignores a value equal
			// to its current one, and the preview has already set the new value.
			if( this._oldZoom != zoom ) {
				this._zoomHelper.SetZoom( this._oldZoom );
				this._cardWindow.ApplyZoom( zoom );
			}
		}
	}
}
