/*
 * Tree item that wraps one settings pane, so the tree can show the pane's display name.
 */
namespace Main.PcSetting
{
	public class PcSettingViewNode
	{
		public IPcSettingPane Pane { get; }
		public string DisplayName => Pane.DisplayName;

		public PcSettingViewNode(IPcSettingPane pane)
		{
			Pane = pane;
		}
	}
}
