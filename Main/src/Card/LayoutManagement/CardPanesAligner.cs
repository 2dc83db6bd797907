/*
 * Saves and restores the arrangement of a card window's docked sub pane group. GetContent records
 * the zoom-independent root viewer size, which side the sub split pane is docked on and its
 * length, and the content pane names with the hidden and selected ones. Restore applies such a
 * snapshot in a fixed order: reorder existing tab panes, resize the window, move the split pane,
 * then set its length. UpdatePanesLocation moves the split pane by rebuilding it at the new
 * location. Lengths of zero or less fall back to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DockManager;
using UiSupporting.DockManager;

namespace Main.Card.LayoutManagement
{
    /// <summary>
    /// Snapshot passed from GetContent to Restore. PanesLength is a width for left or right
    /// docking, a height for top or bottom, and 0 for floating.
    /// </summary>
    public class CardPanesAlignContent
    {
        public Size RootNormalSize { get; set; }
        public InitialPaneLocation PanesLocation { get; set; }
        public double PanesLength { get; set; }
        public string[] Panes { get; set; }
        public string[] HiddenPanes { get; set; }
        public string SelectedPane { get; set; }
    }

    internal static class CardPanesAligner
    {
        /// <summary>
        /// Fallback lengths used when the split pane has neither a rendered nor a set size.
        /// </summary>
        internal const double DefaultSubSplitPaneWidth = 400d;
        internal const double DefaultSubSplitPaneHeight = 200d;

        // ウインドウサイズ 以下最拡張時の参考
        private const int WindowRestWidth = 20;
        /// <summary>
        /// Added to the root viewer size in UpdateWindowSize to give the window width and height.
        /// </summary>
        private const int WindowRestHeight = 120;

        public static CardPanesAlignContent GetContent(CardWindow cardWindow)
        {
            var rootSize = cardWindow.RootScrollViewer.RenderSize;
            var scale = cardWindow.ZoomHelper.GetZoomScale();
            // Dividing by the zoom scale stores an unzoomed size; a 900 by 600 viewer at scale 1.5
            // is saved as 600 by 400.
            rootSize.Width /= scale;
            rootSize.Height /= scale;

            var panesLocation = XamDockManager.GetInitialLocation(cardWindow.SubSplitPane);
            // Stays 0 for floating locations; any unlisted location value throws.
            double panesLength = 0;
            switch (panesLocation)
            {
                case InitialPaneLocation.DockedLeft:
                case InitialPaneLocation.DockedRight:
                    panesLength = GetWidth(cardWindow.SubSplitPane);
                    break;
                case InitialPaneLocation.DockedTop:
                case InitialPaneLocation.DockedBottom:
                    panesLength = GetHeight(cardWindow.SubSplitPane);
                    break;
                case InitialPaneLocation.DockableFloating:
                case InitialPaneLocation.FloatingOnly:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var panesList = new List<string>();
            var hiddenPanesList = new List<string>();
            // The two lists are filled in place; the return value is the first visible named pane,
            // or null.
            var selectedPane = GetPanesInfo(cardWindow, panesList, hiddenPanesList);
            return new CardPanesAlignContent
            {
                RootNormalSize = rootSize,
                PanesLocation = panesLocation,
                PanesLength = panesLength,
                Panes = panesList.ToArray(),
                HiddenPanes = hiddenPanesList.ToArray(),
                SelectedPane = selectedPane
            };
        }

        private static string GetPanesInfo(CardWindow cardWindow, List<string> panesList, List<string> hiddenPanesList)
        {
            string selectedPane = null;
            foreach (var pane in ContentManger.GetContentPanes(cardWindow.DockManager))
            {
                var name = pane.Name;
                // Panes without a name are skipped entirely, so they never appear in a snapshot
                // and cannot be placed by Restore.
                if (name != null)
                {
                    panesList.Add(name);
                    // Anything other than Visible, whether Hidden or Collapsed, is saved as
                    // hidden.
                    if (pane.Visibility != Visibility.Visible)
                    {
                        hiddenPanesList.Add(name);
                    }

                    // The first named pane that is actually visible wins, so later visible panes
                    // never become the selected one.
                    if (selectedPane == null && pane.IsVisible)
                    {
                        selectedPane = name;
                    }
                }
            }
            return selectedPane;
        }

        private static double GetWidth(SplitPane splitPane)
        {
            // Prefers the rendered width, then the set width, then the default. An unset Width is
            // NaN, which fails the comparison, so an unrendered pane with no width gives 400.
            if (splitPane.ActualWidth > 0)
            {
                return splitPane.ActualWidth;
            }
            if (splitPane.Width > 0)
            {
                return splitPane.Width;
            }
            return DefaultSubSplitPaneWidth;
        }

        private static double GetHeight(SplitPane splitPane)
        {
            if (splitPane.ActualHeight > 0)
            {
                return splitPane.ActualHeight;
            }
            if (splitPane.Height > 0)
            {
                return splitPane.Height;
            }
            return DefaultSubSplitPaneHeight;
        }

        public static void Restore(CardWindow cardWindow, CardPanesAlignContent content)
        {
            // A null snapshot leaves the window untouched.
            if(content == null)
            {
                return;
            }

            var panesLocation = content.PanesLocation;
            // Only the dimension matching the docking axis is filled. The other stays 0, so it
            // adds nothing to the window size and is not applied to the split pane.
            var paneLength = new Size(0, 0);

            switch (panesLocation) 
            {
                case InitialPaneLocation.DockedLeft:
                case InitialPaneLocation.DockedRight:
                    paneLength.Width = content.PanesLength;
                    break;
                case InitialPaneLocation.DockedTop:
                case InitialPaneLocation.DockedBottom:
                    paneLength.Height = content.PanesLength;
                    break;
                case InitialPaneLocation.DockableFloating:
                case InitialPaneLocation.FloatingOnly:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // Panes are arranged first because their visibility afterwards decides whether the
            // pane length is added to the window size.
            UpdatePanes(cardWindow.SubGroupPane, content.Panes, content.HiddenPanes, content.SelectedPane);
            var isPaneVisible = IsPaneVisible(cardWindow.SubGroupPane);
            UpdateWindowSize(cardWindow, content.RootNormalSize, paneLength, isPaneVisible);
            // Passing false keeps the move from growing the window, which has already been sized
            // above.
            UpdatePanesLocation(cardWindow, panesLocation, false);
            // Set after the move because moving replaces SubSplitPane with a new instance; the
            // saved length overrides any default chosen during the move.
            if (paneLength.Width > 0)
            {
                cardWindow.SubSplitPane.Width = paneLength.Width;
            }
            if (paneLength.Height > 0)
            {
                cardWindow.SubSplitPane.Height = paneLength.Height;
            }
        }

        private static bool IsPaneVisible(TabGroupPane tabGroupPane)
        {
            // Only UIElement items are checked; one visible item is enough.
            return tabGroupPane.Items.OfType<UIElement>().Any(element => element.Visibility == Visibility.Visible);
        }

        public static void UpdatePanes(TabGroupPane tabGroupPane, string[] panes, string[] hiddenPanes, string selectedPane)
        {
            // A null name list leaves the tabs as they are; a null hidden list means nothing is
            // hidden.
            if (panes == null)
            {
                return;
            }

            // コンテクストの復元が遅れてくる時があるので、全て入れ替えるのではなく
            // 既存の Pane を再利用する。

            var visibilityUpdates = new HashSet<string>(hiddenPanes ?? Array.Empty<string>());
            // currentIndex is the slot being filled, and items before it are already in saved
            // order; selectedIndex stays -1 unless the saved selection is placed.
            int currentIndex = 0;
            int selectedIndex = -1;
            foreach (var paneName in panes)
            {
                // Saved names beyond the number of existing items are ignored.
                if (currentIndex >= tabGroupPane.Items.Count)
                {
                    break;
                }
                var pane = tabGroupPane.Items[currentIndex] as ContentPane;
                // If the slot holds another pane or a non-ContentPane item, the named pane is
                // searched for later and moved here. With items B, A, C and saved order A, B, C,
                // slot 0 holds B, so A is taken from index 1 and inserted at 0. Names not found
                // are skipped without advancing the slot.
                if (pane?.Name != paneName)
                {
                    pane = RemoveContentPane(tabGroupPane.Items, currentIndex + 1, paneName);
                    if (pane == null)
                    {
                        continue;
                    }

                    tabGroupPane.Items.Insert(currentIndex, pane);
                }

                // Panes named in the hidden list become Collapsed and the rest Visible. Items not
                // named in the saved list keep their visibility and end up after the placed ones.
                pane.Visibility = visibilityUpdates.Contains(paneName) ?
                    Visibility.Collapsed : Visibility.Visible;

                if (paneName == selectedPane)
                {
                    selectedIndex = currentIndex;
                }
                ++currentIndex;
            }

            // Selection changes only when the saved selected name was actually placed.
            if (selectedIndex >= 0)
            {
                tabGroupPane.SelectedIndex = selectedIndex;
            }

        }

        private static ContentPane RemoveContentPane(ItemCollection items, int startIndex, string paneName)
        {
            // The search starts past the current slot, so panes already placed are not taken
            // again.
            for (int i = startIndex; i < items.Count; ++i)
            {
                if (items[i] is ContentPane pane && pane.Name == paneName)
                {
                    items.RemoveAt(i);
                    return pane;
                }
            }
            return null;
        }

        private static void UpdateWindowSize(CardWindow cardWindow, Size rootViewerSize, Size tabSize, bool isPaneVisible)
        {
            // まず、入ってない時の大きさになる。
            var size = new Size(WindowRestWidth, WindowRestHeight).Add(rootViewerSize);
            // A 600 by 400 root size gives a 620 by 520 window, and a visible 400 wide side pane
            // makes it 1020 by 520.
            if (isPaneVisible)
            {
                // 入っている時は加算
                size = size.Add(tabSize);
            }
            cardWindow.Width = size.Width;
            cardWindow.Height = size.Height;
        }

        /// <summary>
        /// Size is a value type, so current is a copy and the result must be returned for the
        /// caller to see it.
        /// </summary>
        private static Size Add(this Size current, Size size)
        {
            current.Width += size.Width;
            current.Height += size.Height;
            return current;
        }

        private static Size Sub(this Size current, Size size)
        {
            current.Width -= size.Width;
            current.Height -= size.Height;
            return current;
        }

        public static void UpdatePanesLocation(CardWindow cardWindow, InitialPaneLocation location, bool updateWindowSize = false)
        {
            var currentLocation = XamDockManager.GetInitialLocation(cardWindow.SubSplitPane);
            // Returns early when already at the target location, so sizes are left untouched.
            if(currentLocation == location)
            {
                return;
            }

            double paneSize = 0;
            // Size is carried over only when flipping to the opposite side on the same axis. Top
            // to bottom keeps the height, while left to top leaves 0 so a default is applied
            // below.
            if (currentLocation == InitialPaneLocation.DockedTop && location == InitialPaneLocation.DockedBottom ||
                currentLocation == InitialPaneLocation.DockedBottom && location == InitialPaneLocation.DockedTop)
            {
                paneSize = GetHeight(cardWindow.SubSplitPane);
            }
            else if (currentLocation == InitialPaneLocation.DockedLeft && location == InitialPaneLocation.DockedRight ||
                currentLocation == InitialPaneLocation.DockedRight && location == InitialPaneLocation.DockedLeft)
            {
                paneSize = GetWidth(cardWindow.SubSplitPane);
            }

            // The old split pane is taken out and a new one holding the same child panes is added
            // back; SubSplitPane refers to the new instance from here on.
            cardWindow.DockManager.Panes.Remove(cardWindow.SubSplitPane);
            cardWindow.SubSplitPane = SetLocation(cardWindow.SubSplitPane, location);
            cardWindow.DockManager.Panes.Add(cardWindow.SubSplitPane);

            switch (location)
            {
                case InitialPaneLocation.DockedLeft:
                case InitialPaneLocation.DockedRight:
                    // With no carried size the default of 400 is used. With updateWindowSize the
                    // window grows by that amount; otherwise the pane is capped at half the
                    // rendered width, so a 600 wide window gives 300.
                    if (paneSize <= 0d)
                    {
                        paneSize = DefaultSubSplitPaneWidth;
                        if (updateWindowSize)
                        {
                            cardWindow.Width += paneSize;
                        }
                        // ドッキング用のエリアを喰われないように事前調整する
                        else if (cardWindow.ActualWidth > 0)
                        {
                            paneSize = Math.Min(paneSize, cardWindow.ActualWidth / 2);
                        }
                    }
                    cardWindow.SubSplitPane.Width = paneSize;
                    break;
                case InitialPaneLocation.DockedTop:
                case InitialPaneLocation.DockedBottom:
                    // Same rule on the vertical axis: default 200, either added to the window
                    // height or capped at half the rendered height.
                    if (paneSize <= 0d)
                    {
                        paneSize = DefaultSubSplitPaneHeight;
                        if (updateWindowSize)
                        {
                            cardWindow.Height += paneSize;
                        }
                        else if (cardWindow.ActualHeight > 0)
                        {
                            paneSize = Math.Min(paneSize, cardWindow.ActualHeight / 2);
                        }
                    }
                    cardWindow.SubSplitPane.Height = paneSize;
                    break;
                // Floating locations get no size.
                case InitialPaneLocation.DockableFloating:
                case InitialPaneLocation.FloatingOnly:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(location), location, null);
            }
        }

        private static SplitPane SetLocation(SplitPane splitPane, InitialPaneLocation location)
        {
            // Children are copied out and detached from the old split pane before being added to
            // the new one.
            var array = splitPane.Panes.ToArray();
            splitPane.Panes.Clear();
            var subSplitPane = new SplitPane();
            foreach (var pane in array)
            {
                subSplitPane.Panes.Add(pane);
            }
            // The location is set on the new pane before UpdatePanesLocation adds it back to the
            // dock manager.
            XamDockManager.SetInitialLocation(subSplitPane, location);
            return subSplitPane;
        }
    }
}
