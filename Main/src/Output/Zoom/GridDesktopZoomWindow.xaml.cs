/*
 * Edits a zoom percentage through a slider, a text box, preset buttons and plus/minus steps, and
 * pushes every change to the callback at once. The slider is piecewise: 0 to 1 covers 10 to 100
 * percent and 1 to 2 covers 100 to 400 percent. SetZoom is the single path that syncs the controls
 * and calls the callback. Closing without OK sends the starting zoom back to the callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.Output.Zoom {
	/// <summary>GridDesktopZoomWindow.xaml の相互作用ロジック</summary>
	public partial class GridDesktopZoomWindow : Window {

		private readonly NonReentrantBlock _zoomBlock = new NonReentrantBlock();

		public const int ZoomMin = 10;
		public const int ZoomMax = 400;
		public const int ZoomUnit = 10;

		private readonly Action<int> _setZoomAction;

		public GridDesktopZoomWindow(int zoom, Action<int> setZoomAction) {
			this.InitializeComponent();

			this.ZoomSlider.Minimum = 0;
			this.ZoomSlider.Maximum = 2;
			this.ZoomSlider.TickFrequency = 1;
			this.ZoomSlider.TickPlacement = TickPlacement.BottomRight;

			// Runs before _setZoomAction is assigned, so the initial sync updates the controls
			// without calling the callback.
			this.SetZoom(zoom);

			this._setZoomAction = setZoomAction;

			this.Z25Button.Click += (a, b) => this.SetZoom(25);
			this.Z50Button.Click += (a, b) => this.SetZoom(50);
			this.Z75Button.Click += (a, b) => this.SetZoom(75);
			this.Z100Button.Click += (a, b) => this.SetZoom(100);
			this.Z200Button.Click += (a, b) => this.SetZoom(200);
			this.Z400Button.Click += (a, b) => this.SetZoom(ZoomMax);
			this.MinusButton.Click += this.MinusButtonClick;
			this.PlusButton.Click += this.PlusButtonClick;

			this.ZoomSlider.ValueChanged +=
				NonReentrant.GetRoutedPropertyChanged<double>(this.ZoomSliderValueChanged, this._zoomBlock);
			this.ZoomTextBox.TextChanged +=
				NonReentrant.GetTextChanged(this.ZoomTextBoxTextChanged, this._zoomBlock);

			this.OkButton.Click += this.OkButtonClick;

			this.Closed += (a, b) => {
				// A null DialogResult also counts as cancelled here.
				if (this.DialogResult.GetValueOrDefault() == false) {
					this.SetZoom(zoom);
				}
			};
		}

		private int GetZoom() {
			var v = this.ZoomSlider.Value;
			if (v < 1) {
				// Example: slider value 0.5 gives 10 + 90 × 0.5 = 55, and 1.5 gives 100 + 300 ×
				// 0.5 = 250.
				return (int)Math.Round(ZoomMin + (100 - ZoomMin) * v);
			}
			return (int)Math.Round(100 + 300 * (v - 1));
		}

		private double GetSliderValue(int zoom) {
			if (zoom < 100) {
				var a = (zoom - ZoomMin) / (100.0 - ZoomMin);
				return Math.Max(this.ZoomSlider.Minimum, a);
			}
			// Only the slider position is clamped: 1000 percent gives slider value 4, which is
			// held at 2, yet SetZoom still passes 1000 to the callback.
			return Math.Min((zoom - 100) / 300.0 + 1, this.ZoomSlider.Maximum);
		}

		private void SetZoom(int zoom, Control target = null) {
			using (this._zoomBlock.Guard()) {
				// The control that raised the change is not written back, so typing in the box or
				// dragging the slider is not overwritten by the rounded value.
				if (target != this.ZoomSlider) {
					this.ZoomSlider.Value = this.GetSliderValue(zoom);
				}
				if (target != this.ZoomTextBox) {
					this.ZoomTextBox.Text = $"{zoom}";
				}
				this._setZoomAction?.Invoke(zoom);
			}
		}

		private void MinusButtonClick(object sender, RoutedEventArgs e) {
			var zoom = this.GetZoom();
			var d = ZoomDown(zoom);
			if (zoom != d) this.SetZoom(d);
		}
		private void PlusButtonClick(object sender, RoutedEventArgs e) {
			var zoom = this.GetZoom();
			var d = ZoomUp(zoom);
			if (zoom != d) this.SetZoom(d);
		}
		public static int ZoomDown(int zoom) =>
			(Math.Max(ZoomMin, zoom - ZoomUnit) + ZoomUnit - 1) / ZoomUnit * ZoomUnit;
		public static int ZoomUp(int zoom) =>
			Math.Min(ZoomMax, zoom + ZoomUnit) / ZoomUnit * ZoomUnit;

		private void ZoomSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			var zoom = this.GetZoom();
			this.SetZoom(zoom, this.ZoomSlider);
		}
		private void ZoomTextBoxTextChanged(object sender, TextChangedEventArgs e) {
			// Text that does not parse leaves the last valid zoom in place.
			if (double.TryParse(
				((this.ZoomTextBox.Text ?? "").ToHankaku()).Trim(),
				out double d)
			) {
				this.SetZoom((int)Math.Round(d), this.ZoomTextBox);
			}
		}

		private void OkButtonClick(object sender, RoutedEventArgs e) {
			this.DialogResult = true;
			this.Close();
		}

	}
}
