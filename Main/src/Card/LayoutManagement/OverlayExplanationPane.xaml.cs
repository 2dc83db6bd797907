/*
 * Overlay panel showing a help link and optional sub-text, with zoom scaling and an
 * active/inactive look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Main.Card.LayoutManagement {
	public partial class OverlayExplanationPane : UserControl {
		/// <summary>
		/// Starts as true so that SetActive(false) in the constructor is not skipped by its
		/// equality guard and the inactive styling is really applied.
		/// </summary>
		public bool IsActive { get; private set; } = true;

		public OverlayExplanationPane() {
			InitializeComponent();
			SetActive(false);
			SubTextBlock.Visibility = Visibility.Collapsed;
		}

		public void SetHelpAction(string text, System.Action action) {
			MainHelpLink.Text = text;
			MainHelpLink.SetAction(action);
		}

		public void SetSubTex(string text) {
			SubTextBlock.Text = text;
			SubTextBlock.Visibility = Visibility.Visible;
		}

		public void SetZoom(int zoom) {
			// Zoom is a percentage: 150 gives a scale of 1.5 on both axes.
			var scale = zoom / 100.0;
			MainGrid.LayoutTransform = new ScaleTransform(scale, scale);
		}

		public void SetActive(bool on) {
			if (IsActive == on) {
				return;
			}
			IsActive = on;
			BackCanvas.Opacity = on ? 0.1 : 0;
			// When inactive, the border is painted with the grid background, which blends it into
			// the panel.
			MainBorder.BorderBrush = on ? Brushes.Silver : MainGrid.Background;
			MainBorder.Opacity = on ? 1 : 0.3;
		}
	}
}
