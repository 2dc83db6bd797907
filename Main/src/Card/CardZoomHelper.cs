/*
 * Applies a percentage zoom to a card panel and its optional extra panels, then passes it on to
 * the card item manager. A zoom of 100 means no scaling. Any other value becomes a uniform
 * ScaleTransform of zoom/100, and the main panel also gets that scale in the attached ZoomScale
 * property. ChangeZoom opens the modal zoom dialog, which calls back into SetZoom to preview each
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Main.Card.Item;
using UiSupporting.Managers;

namespace Main.Card
{
	internal class CardZoomHelper		// GUIに依存する部分
	{
		private const int NormalZoom = 100;

		private readonly Panel _panel;
		private readonly Panel[] _optionPanels;
		private readonly CardItemManager _cardItemManager;

		private int _zoom = NormalZoom;


		public CardZoomHelper( Panel panel, CardItemManager cardItemManager, params Panel[] optionPanels ) {
			this._panel = panel;
			this._cardItemManager = cardItemManager;
			this._optionPanels = optionPanels;
		}


		public void ChangeZoom( CardWindow cardWindow ) {
			var w = new CardZoomWindow( cardWindow, this ) { Owner = cardWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
			w.ShowDialog();
		}

		public string GetZoomMenu() {
			return ZoomHelper.GetZoomMenu( this._zoom );
		}

		public int		GetZoom()				{ return this._zoom; }
		public double	GetZoomScale()			{ return this._zoom / (double)NormalZoom; }


		/// <summary>
		/// Returns early when the value is unchanged, so repeating the current zoom does nothing,
		/// not even the item manager update. At 100 the transforms and ZoomScale are cleared rather
		/// than set to 1.0. At 150 each panel gets ScaleTransform(1.5, 1.5).
		/// </summary>
		public void SetZoom( int zoom ) {
			if( zoom == this._zoom )
				return;

			this._zoom = zoom;

			if( zoom == NormalZoom ) {
				this._panel.LayoutTransform = null;
				this._panel.ClearValue( ZoomScaleProperty );

				this.ProcessOptionPanels( p => p.LayoutTransform = null );
			} else {
				double scale = zoom / (double)NormalZoom;
				this._panel.LayoutTransform = new ScaleTransform( scale, scale );
				this._panel.SetValue( ZoomScaleProperty, scale );

				this.ProcessOptionPanels( p => p.LayoutTransform = new ScaleTransform( scale, scale ) );
			}

			this._cardItemManager.SetZoom( zoom );
		}

		private void ProcessOptionPanels( System.Action<Panel> action ) {
			if( this._optionPanels == null )
				return;

			foreach( Panel p in this._optionPanels )
				action( p );
		}

		public static readonly DependencyProperty ZoomScaleProperty	= DependencyProperty.RegisterAttached( "ZoomScale", typeof( double ), typeof( CardZoomHelper ), new PropertyMetadata( 1.0 ) );
	}
}
