/*
 * Manages documents shown in an Infragistics XamDockManager and keeps a map from each content
 * object to the ContentPane that hosts it. The constructor installs a DocumentContentHost holding
 * one split pane with a base tab group. AddContentDetail creates a pane, docks it into a tab group
 * or puts it in a floating window, and registers it; the pane's Closed event unregisters it and
 * raises ContentRemoved. Closing a pane and switching its content both raise ContentClosing first,
 * so subscribers can veto either one. Static helpers save and restore the layout as text and walk
 * the pane tree to list or count contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Text;
using System.Diagnostics;

using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using UiSupporting.UiUtilities;
using UtilitiesLib.Log;

namespace UiSupporting.DockManager
{
    public class ContentManger
    {
        private static readonly Logger Log = UtilitiesLib.Log.Logger.Get(nameof(ContentManger));

        private readonly XamDockManager _dockManager;
        private readonly DocumentContentHost _contentHost;
        public event EventHandler? ActiveContentChanged;

        /// <summary>
        /// Keyed by the content object itself. Registering the same content again overwrites its
        /// entry, so only the latest pane is kept for it.
        /// </summary>
        private readonly Dictionary<object, ContentPane> _contentPaneDic = new Dictionary<object, ContentPane>();
        public int ContentCount => _contentPaneDic.Count;
        public event EventHandler<ContentEventArgs> ContentRemoved = delegate { };
        public event EventHandler<ContentCancelEventArgs> ContentClosing = delegate { };

        private readonly SplitPane _splitPane;
        private readonly TabGroupPane _tabGroupPane;   // 常にTabスペースを最低1個は保っておく為のダミーWindow
        private readonly string _paneBaseName;
        /// <summary>
        /// Only ever incremented, so every pane this instance creates gets a distinct name.
        /// </summary>
        private int _paneCount;

        private readonly AddTabButtonHelper _addTabButtonHelper;
        public event EventHandler<TabGroupEventArgs> NewTabClick = delegate { };

        /// <summary>
        /// Items in a pane's options menu whose header equals one of these captions are removed by
        /// OptionsMenuOpening.
        /// </summary>
        private static readonly HashSet<string> RemoveMenuSet = new HashSet<string> { "フローティング", "自動的に隠す", "非表示" };

        public ContentManger(XamDockManager dockManager)
        {
            _dockManager = dockManager;

            _contentHost = new DocumentContentHost();

            _splitPane = new SplitPane { Name = "MainSplit" };
            _tabGroupPane = new TabGroupPane { Name = "MainTabGroup" };
            _splitPane.Panes.Add(_tabGroupPane);
            _contentHost.Panes.Add(_splitPane);

            // The tick count is formatted in hex, giving pane names such as "_<hex>_1", "_<hex>_2"
            // and so on; this keeps names from separate instances apart.
            _paneBaseName = $"_{DateTime.Now.Ticks:x}_";

            dockManager.Content = _contentHost;

            // Re-raises the helper's NewTabClick with this manager as the sender.
            _addTabButtonHelper = new AddTabButtonHelper(_tabGroupPane, dockManager);
            _addTabButtonHelper.NewTabClick += (sender, args) =>
            {
                NewTabClick(this, args);
            };

            // Translates the host's active-document change into a parameterless notification.
            _contentHost.ActiveDocumentChanged += (sender, args) =>
            {
                ActiveContentChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public T[] GetContents<T>()
        {
            // Filters the registered contents by runtime type, in dictionary order.
            return _contentPaneDic.Keys.OfType<T>().ToArray();
        }

        public string? GetPaneName(object content)
        {
            if (content == null) return null;
            // Returns null both for null content and for content that was never registered or has
            // already been removed.
            return _contentPaneDic.TryGetValue(content, out var pane) ? pane.Name : null;
        }

        // フローティング扱い時はtabは無視される
        public ContentPane AddContent(object content, string name, bool floating, TabGroupPane? tab = null)
        {
            return AddContentDetail(content, name, floating, tab, null, false);
        }

        /// <summary>
        /// Chooses the target tab group, builds a uniquely named pane whose close removes it,
        /// places it, registers the content and activates it. loadingAction is used only for
        /// floating panes.
        /// </summary>
        public ContentPane AddContentDetail(object content, string name, bool floating, TabGroupPane? tab = null, Action? loadingAction = null, bool nextPane = false)
        {
            if (!floating)
            {   // 含むペイン指定されていない場合は、現在アクティブ状態にあるドキュメントタイル内に含むタイル指定にする。
                // nextPane overrides any tab passed in. It reuses the split's second pane, or
                // appends a new tab group when the split has fewer than two panes.
                if (nextPane)
                {
                    if (_splitPane.Panes.Count >= 2)
                    {
                        // If that second pane is not a TabGroupPane, the cast gives null and the
                        // active-document lookup below decides instead.
                        tab = _splitPane.Panes[1] as TabGroupPane;
                    }
                    else
                    {
                        tab = new TabGroupPane();
                        _splitPane.Panes.Add(tab);
                    }
                }

                // Fallback order is the explicit tab, then the tab group holding the active
                // document, then the base tab group. That order guarantees a non-null tab when
                // docking.
                if (tab == null)
                {
                    var pane = _contentHost.ActiveDocument;
                    if (pane != null)
                        tab = pane.Parent as TabGroupPane;
                    
                    if (tab == null)
                        tab = _tabGroupPane;
                }
            }

            var contentPane = new ContentPane
            {
                Name = _paneBaseName + ++_paneCount,

                Header = name,
                Content = content,
                CloseAction = PaneCloseAction.RemovePane,
                PinButtonVisibility = Visibility.Collapsed,
                WindowPositionMenuVisibility = Visibility.Collapsed,
            };

            // ShowOptionsMenu / ShowMenu 呼ばれる度に作り直されているので生成イベント時に書き換える。
            contentPane.OptionsMenuOpening += OptionsMenuOpening;

            // Closing can veto the close, while Closed does the unregistering, so content stays in
            // the map until the pane is really gone.
            contentPane.Closing += (sender, args) => ContentPaneClosing(contentPane, args);
            contentPane.Closed += (sender, args) => RemoveDictionary(contentPane);

            if (floating)
            {
                // A floating pane gets its own split pane, marked as a dockable floating window,
                // instead of joining a tab group.
                var floatingWindow = new SplitPane();
                floatingWindow.SetValue(XamDockManager.InitialLocationProperty, InitialPaneLocation.DockableFloating);
                floatingWindow.Panes.Add(contentPane);

                // 表示座標を決める
                DependencyPropertyChangedEventHandler visibleChangedHandler = (sender, args) =>
                {
                    var paneWin = contentPane.FindWindow();
                    // Runs loadingAction at most once: only when visibility changes before the
                    // pane has loaded, and it is cleared straight after.
                    if (!((FrameworkElement)sender).IsLoaded)
                    {
                        loadingAction?.Invoke();
                        loadingAction = null;
                    }
                };
                SizeChangedEventHandler sizeChangedHandler = (sender, args) =>
                {
                    var paneWin = contentPane.FindWindow();
                    paneWin?.AdjustWindowSizeLocation();
                };
                // When the pane loads, the floating window is sized and positioned, and from then
                // on it is re-adjusted whenever the pane's size changes.
                RoutedEventHandler loadedHandler = (sender, args) =>
                {
                    var paneWin = contentPane.FindWindow();
                    paneWin?.AdjustWindowSizeLocation();
                    contentPane.SizeChanged += sizeChangedHandler;
                };

                // These handlers are attached just before the floating window is added and
                // detached right after, so they only take effect for events raised during that Add
                // call.
                contentPane.IsVisibleChanged += visibleChangedHandler;
                contentPane.Loaded += loadedHandler;
                _dockManager.Panes.Add(floatingWindow);
                contentPane.IsVisibleChanged -= visibleChangedHandler; // 破壊されてるのでここで改めて元に戻しておく
                contentPane.SizeChanged -= sizeChangedHandler;
                contentPane.Loaded -= loadedHandler;
            }
            else
            {
                tab.Items.Add(contentPane);
            }

            // Registration happens after placement, whether the pane is docked or floating.
            AddDictionary(contentPane);
            contentPane.Activate();
            return contentPane;
        }

        /// <summary>
        /// Attached flag set on a pane whose hosting window has already been hidden and scheduled
        /// to close. It lets the resulting second Closing pass through without asking subscribers
        /// again.
        /// </summary>
        private static readonly DependencyProperty IsClosePhaseProperty = DependencyProperty.RegisterAttached("IsClosePhase", typeof(bool), typeof(ContentManger));
        private static void OptionsMenuOpening(object sender, PaneOptionsMenuOpeningEventArgs args)
        {
            var items = args.Items;
            // Walks backwards so that RemoveAt does not shift the items not yet visited.
            for (int i = items.Count - 1; i >= 0; --i)
            {
                if (items[i] is MenuItem menu && RemoveMenuSet.Contains(menu.Header as string))
                {
                    items.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Raises ContentClosing and cancels if any subscriber asks to. If the pane is the only
        /// content of a floating tool window other than the main window, it cancels the pane close
        /// and closes the whole window instead.
        /// </summary>
        private void ContentPaneClosing(ContentPane pane, PaneClosingEventArgs e)
        {
            // A second Closing raised by the scheduled window close returns here and lets the pane
            // close normally.
            if (true.Equals(pane.GetValue(IsClosePhaseProperty)))
            {
                return;
            }

            var contentCancelEventArgs = new ContentCancelEventArgs(pane.Content);
            ContentClosing(this, contentCancelEventArgs);
            if (contentCancelEventArgs.Cancel)
            {
                e.Cancel = true;
                return;
            }

            var paneToolWindow = pane.GetAncestorFromType<PaneToolWindow>(false);
            if (paneToolWindow == null)
            { // メインウィンドウのドキュメントエリアはPaneToolWindowではないのでこれで抜ける
                return;
            }

            // Counts every content in the floating window's pane tree. Only a window holding
            // exactly one content is closed as a whole.
            if (GetContentCount(paneToolWindow.Pane) != 1)
            { // 2つ以上入っている場合（そんなケース、あり得るかどうかは分からんけど）
                return;
            }

            var window = pane.FindWindow();
            if (window == null || window is IMainWindow)
            {
                return;
            }

            // The window is hidden at once so it vanishes immediately, while its real Close is
            // queued at Loaded priority on the dispatcher.
            window.Visibility = Visibility.Hidden;
            pane.SetValue(IsClosePhaseProperty, true);
            e.Cancel = true; // ペイン本体は手動処理で閉じには行かないようにする。

            // UserViewのClosing()にはメインウィンドウに残っているコンテンツの状態を確認して、閉じずに済ませ、
            // アプリ自体は終了させない処理が入っている。ここでコンテンツが最後の1枚なので、このあとウィンドウを閉じようとすると、
            // その終了阻止が動作してしまう。よってここで一旦その処理を抑制しておくが…
            window.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    window.Close();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void AddDictionary(ContentPane pane)
        {
            object content = pane.Content;
            _contentPaneDic[content] = pane;
        }
        /// <summary>
        /// Runs on pane Closed and during a content switch. It detaches the content, drops the
        /// mapping, then raises ContentRemoved with the old content.
        /// </summary>
        private void RemoveDictionary(ContentPane pane)
        {
            object content = pane.Content;
            pane.Content = null; // 事前にこれを成功させておかないとdispose時にダメ

            _contentPaneDic.Remove(content);
            ContentRemoved(this, new ContentEventArgs(content));
        }

        public bool ActivateContent(object content)
        {
            // Returns false when the content is unknown, or when the pane's Activate call returns
            // false.
            return _contentPaneDic.TryGetValue(content, out var pane)
                && pane.Activate();
        }

        public object? GetActiveContent()
        {
            var activeDocument = _contentHost.ActiveDocument;
            return activeDocument?.Content;
        }

        /// <summary>
        /// With no active document, the content is added as a new docked pane and the call reports
        /// success.
        /// </summary>
        public bool SwitchActiveContent(object content, string name)
        {
            var activeDocument = _contentHost.ActiveDocument;
            if (activeDocument == null)
            {
                AddContent(content, name, false);
                return true;
            }

            return SwitchInternal(activeDocument, content, name);
        }

        public bool SwitchContent(object oldContent, object newContent, string newName)
        {
            if (!_contentPaneDic.TryGetValue(oldContent, out var pane))
            {
                return false;
            }

            return SwitchInternal(pane, newContent, newName);
        }

        /// <summary>
        /// Asks subscribers about the old content. If none cancels, the same pane is reused: the
        /// old content is unregistered with ContentRemoved raised, and the new header and content
        /// are registered. On cancel the pane is left untouched.
        /// </summary>
        private bool SwitchInternal(ContentPane targetPane, object content, string name)
        {
            var contentCancelEventArgs = new ContentCancelEventArgs(targetPane.Content);
            ContentClosing(this, contentCancelEventArgs);
            if (contentCancelEventArgs.Cancel)
            {
                return false;
            }

            RemoveDictionary(targetPane);

            targetPane.Header = name;
            targetPane.Content = content;
            AddDictionary(targetPane);
            return true;
        }

        public bool CloseContent(object content)
        {
            if (!_contentPaneDic.TryGetValue(content, out var pane))
            {
                return false;
            }

            // Closing goes through ContentPaneClosing, which may still cancel; true only means the
            // content was found.
            ContentPaneCommands.Close.Execute(null, pane);
            return true;
        }

        public string? SerializeLayout()
        {
            return SerializePanesLayout(_dockManager);
        }

        public void DeserializeLayout(string? contents)
        {
            DeserializePanesLayout(contents, _dockManager, _addTabButtonHelper);
        }

        /// <summary>
        /// Saves the layout into memory, rewinds, and reads it back as text. Any failure is logged
        /// and null is returned.
        /// </summary>
        public static string? SerializePanesLayout(XamDockManager dockManager)
        {
            try
            {
                using var memoryStream = new MemoryStream();
                dockManager.SaveLayout(memoryStream);
                memoryStream.Position = 0;
                using var reader = new StreamReader(memoryStream);
                return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                StaticLog.UnexpectedException(ex);
            }

            return null;
        }

        /// <summary>
        /// A null layout is ignored. Load failures are logged and swallowed, so the current layout
        /// stays as it was.
        /// </summary>
        public static void DeserializePanesLayout(string? contents, XamDockManager dockManager, AddTabButtonHelper? helper = null)
        {
            if (contents == null)
            {
                return;
            }

            try
            {
                using var memoryStream = new MemoryStream();
                using var writer = new StreamWriter(memoryStream, Encoding.UTF8);
                writer.Write(contents);
                // Flushing before rewinding makes sure every written byte is in the stream when
                // LoadLayout reads it.
                writer.Flush();
                memoryStream.Position = 0;
                dockManager.LoadLayout(memoryStream);

                // Loading a layout rebuilds the panes, so the add-tab button is set up again
                // afterwards.
                helper?.AddTabButton(false);
            }
            catch (Exception ex)
            {
                StaticLog.UnexpectedException(ex);
            }
        }

        /// <summary>
        /// Recursively flattens split panes and tab groups into the ContentPanes they contain.
        /// </summary>
        public static IEnumerable<ContentPane> GetContentPanes(XamDockManager dockManager) =>
            dockManager.Panes.SelectMany(GetContentPanes);

        private static IEnumerable<ContentPane> GetContentPanes(SplitPane splitPane) =>
            splitPane.Panes.SelectMany(GetContentPanesFromObject);

        private static IEnumerable<ContentPane> GetContentPanes(TabGroupPane tabGroupPane) =>
            tabGroupPane.Items.Cast<object>().SelectMany(GetContentPanesFromObject);

        private static IEnumerable<ContentPane> GetContentPanesFromObject(object item)
        {
            switch (item)
            {
                case SplitPane splitPane:
                    foreach (var cp in GetContentPanes(splitPane))
                        yield return cp;
                    break;
                case TabGroupPane tabGroupPane:
                    foreach (var cp in GetContentPanes(tabGroupPane))
                        yield return cp;
                    break;
                case ContentPane contentPane:
                    yield return contentPane;
                    break;

                // Placeholders, and any item type not listed here, contribute nothing.
                case ContentPanePlaceholder:
                    break;
            }
        }

        private static int GetContentCount(SplitPane splitPane) =>
            splitPane.Panes.Sum(GetContentCountFrom);

        private static int GetContentCount(TabGroupPane tabGroupPane) =>
            tabGroupPane.Items.Cast<object>().Sum(GetContentCountFrom);

        /// <summary>
        /// For example, a split holding a tab group with two ContentPanes plus a placeholder whose
        /// Pane is null counts as 2. Unlike enumeration, an unknown item type throws here.
        /// </summary>
        private static int GetContentCountFrom(object item)
        {
            switch (item)
            {
                case SplitPane splitPane:
                    return GetContentCount(splitPane);
                case TabGroupPane tabGroupPane:
                    return GetContentCount(tabGroupPane);

                case ContentPane _:
                    return 1;
                case ContentPanePlaceholder placeholder:
                    return placeholder.Pane == null ? 0 : 1;

                default:
                    throw new NotSupportedException("未対応：" + item.GetType()?.ToString());
            }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to these Dump methods are removed entirely
        /// from builds without DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void Dump()
        {
        }

        [Conditional("DEBUG")]
        public static void DumpDockManager(XamDockManager dockManager)
        {
            // The foreach casts every top-level pane to SplitPane.
            foreach (SplitPane splitPane in dockManager.Panes)
            {
                DumpPane(splitPane, 0);
            }
        }

        [Conditional("DEBUG")]
        public static void DumpContentHost(DocumentContentHost contentHost)
        {
            foreach (SplitPane splitPane in contentHost.Panes)
            {
                DumpPane(splitPane, 0);
            }
        }

        private static void DumpItem(object item, int indent)
        {
            switch (item)
            {
                case SplitPane splitPane:
                    DumpPane(splitPane, indent);
                    break;
                case TabGroupPane tabGroupPane:
                    DumpPane(tabGroupPane, indent);
                    break;
                case ContentPane contentPane:
                    DumpPane(contentPane, indent);
                    break;
                case ContentPanePlaceholder placeholder:
                    DumpPlaceholder(placeholder, indent);
                    break;
            }
        }

        /// <summary>
        /// Each nesting level adds one to indent, which Indent turns into two spaces per level.
        /// </summary>
        private static void DumpPane(SplitPane splitPane, int indent)
        {
            indent++;
            foreach (var child in splitPane.Panes)
            {
                DumpItem(child, indent);
            }
        }

        private static void DumpPane(TabGroupPane tabGroupPane, int indent)
        {
            indent++;
            foreach (var child in tabGroupPane.Items.Cast<object>())
            {
                DumpItem(child, indent);
            }
        }

        private static void DumpPane(ContentPane contentPane, int indent)
        {
        }

        private static void DumpPlaceholder(ContentPanePlaceholder placeholder, int indent)
        {
        }

        private static string PositionStr(FrameworkElement element)
        {
            if (!element.IsVisible)
                return "(hide)";

            var pos = element.PointToScreen(new Point(0, 0));
            var size = element.RenderSize;
            return $"({pos}) w:{size.Width}, h:{size.Height}"; // 座標ひとつに幅高さがあった方が見やすい。
        }

        /// <summary>
        /// '*' marks the active document, '-' marks an invisible element, and a space marks
        /// anything else.
        /// </summary>
        private static char GetMark(UIElement element)
        {
            if (element is ContentPane contentPane)
            {
                if (contentPane.IsActiveDocument)
                    return '*';
            }

            if (!element.IsVisible)
                return '-';

            return ' ';
        }

        /// <summary>
        /// For example, "Main" becomes "&lt;Main&gt;", while null or empty gives an empty string.
        /// </summary>
        private static string NameStr(string name)
        {
            return string.IsNullOrEmpty(name)
                ? ""
                : $"<{name}>";
        }

        /// <summary>
        /// For example, Indent(3) returns six spaces.
        /// </summary>
        private static string Indent(int n)
        {
            return string.Join("", Enumerable.Repeat("  ", n));
        }
    }


    /// <summary>
    /// Carries the tab group concerned to NewTabClick subscribers.
    /// </summary>
    public class TabGroupEventArgs : EventArgs
    {
        public TabGroupPane TabGroup { get; private set; }

        public TabGroupEventArgs(TabGroupPane tabGroup)
        {
            TabGroup = tabGroup;
        }
    }
}
