/*
 * An edge strip that opens an EdgeExpanderPopup when the mouse enters it. The popup is created on
 * the first hover and then reused. Button names set before that are stored and passed on at
 * creation, and later ones are forwarded at once.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace UiSupporting.Expander
{
	/// <summary>
	/// Interaction logic for EdgeExpander.xaml
	/// </summary>
	public partial class EdgeExpander : UserControl
	{
		public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
			"Target", typeof(UIElement), typeof(EdgeExpander));

		public UIElement Target
		{
			get { return (UIElement)GetValue(TargetProperty); }
			set { SetValue(TargetProperty, value); }
		}

		public EdgeExpander()
		{
			InitializeComponent();

			//これがないとポップアップの下に重なったときに上下オブジェクトの影に隠れてしまう
			Panel.SetZIndex(this, 10);
			Loaded += LoadedHandler;

			MouseEnter += MouseEnterHandler;
		}

		public Orientation Orientation { get; private set; }

		private void LoadedHandler(object sender, RoutedEventArgs e)
		{
			// Unsubscribing makes this run only for the first Loaded event.
			Loaded -= LoadedHandler;

			//横に伸びる場合
			Orientation = Orientation.Horizontal;
		}

		private void MouseEnterHandler(object sender, MouseEventArgs e)
		{
			GetPopup().ShowPopup();
		}

		private EdgeExpanderPopup _popup;

		private EdgeExpanderPopup GetPopup()
		{
			if (_popup == null)
			{
				_popup = new EdgeExpanderPopup(this);
				UpdateButtonName();
			}
			return _popup;
		}

		private string _openButtonName;
		private string _closeButtonName;

		public void SetButtonName(string openButtonName, string closeButtonName)
		{
			_openButtonName = openButtonName;
			_closeButtonName = closeButtonName;
			UpdateButtonName();
		}

		private void UpdateButtonName()
		{
			// Before the first hover there is no popup, so the names are only kept in the fields.
			_popup?.SetButtonName(_openButtonName, _closeButtonName);
		}
	}
}
