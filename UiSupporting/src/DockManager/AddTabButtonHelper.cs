/*
 * Adds a "new tab" button beside the tab headers of a docking tab group and reports its clicks
 * through NewTabClick. Loading or becoming visible triggers an attempt. If the header panel is not
 * yet in the visual tree, the attempt sets a flag, and the next LayoutUpdated clears it and
 * retries once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.Ribbon;
using UiSupporting.Behaviors;
using UiSupporting.UiUtilities;

namespace UiSupporting.DockManager
{
	public class AddTabButtonHelper
	{
		private readonly TabGroupPane _tabGroupPane;
		private readonly FrameworkElement _styleElement;
		/// <summary>
		/// Set when the header panel was missing, and cleared by the next LayoutUpdated before it
		/// retries.
		/// </summary>
		private bool _addRequest;

		/// <summary>
		/// Starts with an empty handler, so raising it needs no null check.
		/// </summary>
		public event EventHandler<TabGroupEventArgs> NewTabClick = (a, b) => {  };

		public AddTabButtonHelper(TabGroupPane tabGroupPane, FrameworkElement styleElement)
		{
			_tabGroupPane = tabGroupPane;
			_styleElement = styleElement;
			
			tabGroupPane.IsVisibleChanged += (a, b) => { AddTabButton(); };
			tabGroupPane.Loaded += (a, b) => { AddTabButton(); };
			tabGroupPane.LayoutUpdated += TabGroupPaneLayoutUpdated;
		}

		public void AddTabButton(bool isLayoutUpdated = false)
		{
			var tabGroupPane = _tabGroupPane;
			if (tabGroupPane.IsLoaded == false || tabGroupPane.IsVisible == false)
			{
				return;
			}

			var presenter = Infragistics.Windows.Utilities.GetDescendantFromName(tabGroupPane, "PART_TabHeaderPanel") as ItemsPresenter;
			if (presenter == null)
			{
				// A failed retry from LayoutUpdated does not set the flag again, so it cannot
				// repeat on every layout pass.
				if (isLayoutUpdated == false)
				{
					_addRequest = true;
				}

				return;
			}
			
			var parent = presenter.Parent as DockPanel;
			// The name check keeps repeated Loaded and visibility events from adding a second
			// button.
			if (parent.Children.OfType<ButtonTool>().Any(b => b.Name == "AddTab"))
			{
				return;
			}

			var button = new ButtonTool();
			button.Name = "AddTab";
			button.ToolTip = "新しいタブ";
			button.HorizontalAlignment = HorizontalAlignment.Left;
			var tabGroupPaneStyle = ControlUtility.FindStyle(_styleElement, "MiniPlusIconStyle");
			ContentBehavior.SetIconStyle(button, tabGroupPaneStyle);
			button.SetValue(DockPanel.DockProperty, Dock.Left);
			button.Click += (a, b) =>
			{
            	    // The sender is the button, and the args carry the pane it belongs to.
            	    NewTabClick(button, new TabGroupEventArgs(tabGroupPane));
			};

			parent.Children.Add(button);
		}

		private void TabGroupPaneLayoutUpdated(object sender, EventArgs e)
		{
			if (_addRequest == false)
			{
				return;
			}
				
			_addRequest = false;
			AddTabButton(isLayoutUpdated: true);
		}
	}
}
