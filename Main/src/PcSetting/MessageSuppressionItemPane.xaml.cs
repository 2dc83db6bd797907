/*
 * Shows one message type as a check box labelled with the type's name, followed by the message
 * text in 「」 brackets. SetActive highlights the row with a coloured border, a lightly tinted
 * background and an endless blinking opacity animation. The owning pane reads CaseCheckBox
 * directly and finds rows by MessageType.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommonData;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.PcSetting
{
	/// <summary>
	/// MessageSuppressionItemPane.xaml の相互作用ロジック
	/// </summary>
	public partial class MessageSuppressionItemPane : UserControl
	{
		private static readonly Color ActiveBorderColor = Color.FromRgb(0xc2, 0x6f, 0x1d);
		/// <summary>
		/// An alpha of 0x0a out of 0xff makes this background almost transparent, so the row is
		/// only faintly tinted.
		/// </summary>
		private static readonly Color ActiveBackgroundColor = Color.FromArgb(0x0a, 0xf3, 0xc1, 0x3c);

		public UsageMessageType MessageType { get; }

		public MessageSuppressionItemPane(UsageMessageType messageType)
		{
			InitializeComponent();
			MessageType = messageType;
			ControlUtility.SetupCheckBox(CaseCheckBox);
			CaseCheckBox.Content = NameAttribute.GetName(messageType);
			MessageTextBlock.Text = "「" + PcSettingUtility.GetMessage(messageType) + "」";
		}

		public void SetActive()
		{
			MainBorder.BorderBrush = new SolidColorBrush(ActiveBorderColor);
			MainGrid.Background = new SolidColorBrush(ActiveBackgroundColor);
			// The storyboard finds its target by the name MainBorder, so it is started on this
			// control, where that element is named.
			var storyboard = GetActiveStoryboard();
			BeginStoryboard(storyboard);
		}

		private static Storyboard GetActiveStoryboard()
		{
			var animation = new DoubleAnimationUsingKeyFrames
			{
				Duration = new Duration(System.TimeSpan.FromSeconds(1))
			};

			// Opacity rises from 0.2 to 1.0 over one second, and AutoReverse brings it back down,
			// so each blink cycle lasts two seconds; RepeatBehavior.Forever keeps it running with
			// no end.
			animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.2, KeyTime.FromPercent(0)));
			animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(1)));

			Storyboard.SetTargetName(animation, "MainBorder");
			Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));

			return new Storyboard
			{
				AutoReverse = true,
				RepeatBehavior = RepeatBehavior.Forever,
				Children = { animation }
			};
		}
	}
}
