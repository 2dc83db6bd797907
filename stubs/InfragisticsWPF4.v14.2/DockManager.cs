// Stand-in for the Infragistics WPF dock manager (a paid product that can't be had): panes held in plain WPF
// containers and collections, with the members the program calls. No docking UI, no rendering, no theme.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Infragistics.Windows.DockManager.Events;

namespace Infragistics.Windows.DockManager
{
    public enum InitialPaneLocation { DockedLeft, DockedTop, DockedRight, DockedBottom, DockableFloating, FloatingOnly }

    public enum PaneLocation { Unknown, DockedLeft, DockedTop, DockedRight, DockedBottom, Document, Floating, FloatingOnly }

    public enum PaneCloseAction { HidePane, RemovePane }

    public enum PaneNavigationOrder { ActivationOrder, VisibleOrder }

    public static class ContentPaneCommands
    {
        public static readonly RoutedCommand Close = new RoutedCommand("Close", typeof(ContentPaneCommands));
    }

    public class ContentPane : HeaderedContentControl
    {
        public ContentPane()
        {
            CommandBindings.Add(new CommandBinding(ContentPaneCommands.Close, (s, e) => ExecuteClose()));
        }

        public PaneCloseAction CloseAction { get; set; }
        public Visibility CloseButtonVisibility { get; set; }
        public Visibility PinButtonVisibility { get; set; }
        public Visibility WindowPositionMenuVisibility { get; set; }
        public PaneLocation PaneLocation { get; set; }
        public bool IsActivePane { get; internal set; }
        public bool IsActiveDocument { get; internal set; }
        internal long LastActivated { get; private set; }
        private static long _activationCount;

        public event EventHandler<PaneClosingEventArgs> Closing;
        public event EventHandler<PaneClosedEventArgs> Closed;
        public event EventHandler<PaneOptionsMenuOpeningEventArgs> OptionsMenuOpening;

        /// <summary>Makes this the active pane (and the active document of its host), and focuses it.</summary>
        public bool Activate()
        {
            LastActivated = ++_activationCount;
            foreach (var pane in AllPanes())
            {
                pane.IsActivePane = pane == this;
                pane.IsActiveDocument = pane == this;
            }
            (Utilities.GetAncestorFromType(this, typeof(DocumentContentHost), false) as DocumentContentHost)?.SetActiveDocument(this);
            Focus();
            return true;
        }

        private IEnumerable<ContentPane> AllPanes()
            => (Utilities.GetAncestorFromType(this, typeof(XamDockManager), false) as XamDockManager)?.GetPanes() ?? new[] { this };

        /// <summary>Raises Closing; unless cancelled hides or removes the pane and raises Closed.</summary>
        public bool ExecuteClose()
        {
            var closing = new PaneClosingEventArgs();
            Closing?.Invoke(this, closing);
            if (closing.Cancel)
                return false;
            Visibility = Visibility.Collapsed;
            if (CloseAction == PaneCloseAction.RemovePane)
            {
                switch (Parent)
                {
                    case ItemsControl items: items.Items.Remove(this); break;
                    case SplitPane split: split.Panes.Remove(this); break;
                }
            }
            Closed?.Invoke(this, new PaneClosedEventArgs());
            return true;
        }

        public void RaiseOptionsMenuOpening(ItemCollection items) => OptionsMenuOpening?.Invoke(this, new PaneOptionsMenuOpeningEventArgs(items));
    }

    [ContentProperty(nameof(Panes))]
    public class SplitPane : FrameworkElement
    {
        public SplitPane()
        {
            Panes.CollectionChanged += (s, e) =>
            {
                foreach (var item in e.OldItems?.OfType<object>() ?? Enumerable.Empty<object>())
                    RemoveLogicalChild(item);
                foreach (var item in e.NewItems?.OfType<object>() ?? Enumerable.Empty<object>())
                    AddLogicalChild(item);
            };
        }

        public ObservableCollection<FrameworkElement> Panes { get; } = new ObservableCollection<FrameworkElement>();

        public Orientation SplitterOrientation { get; set; }

        protected override System.Collections.IEnumerator LogicalChildren => Panes.GetEnumerator();
    }

    public class TabGroupPane : TabControl { }

    public class ContentPanePlaceholder : FrameworkElement
    {
        public ContentPane Pane { get; set; }
    }

    public class PaneToolWindow : ContentControl { public SplitPane Pane => Content as SplitPane; }

    public class DocumentContentHost : Control
    {
        public ObservableCollection<SplitPane> Panes { get; } = new ObservableCollection<SplitPane>();

        public ContentPane ActiveDocument { get; private set; }

        public event RoutedPropertyChangedEventHandler<ContentPane> ActiveDocumentChanged;

        internal void SetActiveDocument(ContentPane pane)
        {
            if (ActiveDocument == pane)
                return;
            var old = ActiveDocument;
            ActiveDocument = pane;
            ActiveDocumentChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<ContentPane>(old, pane));
        }
    }

    public class XamDockManager : ContentControl
    {
        public static readonly DependencyProperty InitialLocationProperty = DependencyProperty.RegisterAttached("InitialLocation", typeof(InitialPaneLocation), typeof(XamDockManager));
        public static InitialPaneLocation GetInitialLocation(DependencyObject d) => (InitialPaneLocation)d.GetValue(InitialLocationProperty);
        public static void SetInitialLocation(DependencyObject d, InitialPaneLocation value) => d.SetValue(InitialLocationProperty, value);

        public XamDockManager()
        {
            Panes.CollectionChanged += (s, e) =>
            {
                foreach (var item in e.OldItems?.OfType<object>() ?? Enumerable.Empty<object>())
                    RemoveLogicalChild(item);
                foreach (var item in e.NewItems?.OfType<object>() ?? Enumerable.Empty<object>())
                    AddLogicalChild(item);
            };
        }

        public ObservableCollection<SplitPane> Panes { get; } = new ObservableCollection<SplitPane>();

        public PaneNavigationOrder NavigationOrder { get; set; }

        public ContentPane ActivePane => GetPanes().FirstOrDefault(p => p.IsActivePane);

        public event EventHandler<PaneDragStartingEventArgs> PaneDragStarting;

        /// <summary>The content panes in activation order (most recently activated first) or in visible order.</summary>
        public IEnumerable<ContentPane> GetPanes(PaneNavigationOrder order)
        {
            var panes = GetPanes().ToList();
            return order == PaneNavigationOrder.ActivationOrder ? panes.OrderByDescending(p => p.LastActivated).ToList() : panes;
        }

        /// <summary>All content panes of the split panes and of the content (document host).</summary>
        internal IEnumerable<ContentPane> GetPanes()
        {
            var roots = Panes.Cast<object>().ToList();
            if (Content is DocumentContentHost host)
                roots.AddRange(host.Panes);
            else if (Content != null)
                roots.Add(Content);
            return roots.SelectMany(Flatten);
        }

        private static IEnumerable<ContentPane> Flatten(object element)
        {
            switch (element)
            {
                case ContentPane pane: return new[] { pane };
                case SplitPane split: return split.Panes.SelectMany(Flatten);
                case ItemsControl items: return items.Items.Cast<object>().SelectMany(Flatten);
                case DocumentContentHost host: return host.Panes.SelectMany(Flatten);
                default: return Enumerable.Empty<ContentPane>();
            }
        }

        /// <summary>Writes one line per pane: name, visibility and initial location of its split pane.</summary>
        public void SaveLayout(Stream stream)
        {
            // This stub writes the layout as tab-separated text lines, unlike Infragistics, which
            // saves it as XML, so a layout saved by one cannot be loaded by the other.
            var writer = new StreamWriter(stream, new UTF8Encoding(false));
            foreach (var split in Panes)
            {
                foreach (var pane in Flatten(split).Where(p => !string.IsNullOrEmpty(p.Name)))
                    writer.WriteLine(string.Join("\t", pane.Name, pane.Visibility, GetInitialLocation(split)));
            }
            writer.Flush();
        }

        /// <summary>Reads what SaveLayout wrote and gives the named panes back their visibility and location.</summary>
        public void LoadLayout(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.UTF8);
            var panes = Panes.SelectMany(split => Flatten(split).Select(pane => (split, pane))).ToList();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Split('\t');
                if (parts.Length < 3)
                    continue;
                foreach (var (split, pane) in panes.Where(x => x.pane.Name == parts[0]))
                {
                    if (Enum.TryParse(parts[1], out Visibility visibility))
                        pane.Visibility = visibility;
                    if (Enum.TryParse(parts[2], out InitialPaneLocation location))
                        SetInitialLocation(split, location);
                }
            }
        }

        public void RaisePaneDragStarting(PaneDragStartingEventArgs args) => PaneDragStarting?.Invoke(this, args);
    }
}

namespace Infragistics.Windows.DockManager.Events
{
    public class PaneClosingEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class PaneClosedEventArgs : RoutedEventArgs { }

    public class PaneDragStartingEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class PaneOptionsMenuOpeningEventArgs : RoutedEventArgs
    {
        public PaneOptionsMenuOpeningEventArgs(ItemCollection items) { Items = items; }

        public ItemCollection Items { get; }
    }
}
