using System.Collections.Generic;
using System.IO;
using System.Windows;
using DataStructure;
using DataStructure.Storing;
using Main.Card;
using Main.Data;
using Main.LayoutKeeping.FieldWidth;
using Main.Parts.RecordSelection;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;

namespace Main.LayoutKeeping
{
    /// <summary>
    /// Layouts this PC keeps for a database: grid layouts and zoom per table and window, records per
    /// page, card layouts, record picker layouts, field widths and window positions. They are kept
    /// in the database's data store (not shared with other users).
    /// </summary>
    public partial class LayoutKeeper
    {
        private const int FileTypeLayout = 12;
        private const string LayoutFileName = "layout";

        private readonly LayoutKeeperContent _content;
        private readonly WindowChecker _windowChecker;
        private MainContainer _mainContainer;
        private FieldWidthManager _fieldWidthManager;

        /// <summary>
        /// Zoom of the card's record part, per table with a common fallback.
        /// </summary>
        public TableZoomKeeper CardRootRecordZoom { get; }

        /// <summary>
        /// Field widths common to every grid of a table (this PC's level).
        /// </summary>
        public DataGridFieldWidthSetContent FieldWidthSet => _content.FieldWidthSet;

        public IFieldWidthManager FieldWidthManager => _fieldWidthManager;

        private LayoutKeeper(LayoutKeeperContent content, WindowChecker windowChecker)
        {
            _content = content ?? new LayoutKeeperContent();
            _content.FieldWidthSet ??= new DataGridFieldWidthSetContent();
            _content.TableDataGridLayouts ??= new Dictionary<string, TableDataGridLayoutContent>();
            _content.CardLayouts ??= new Dictionary<int, CardIndexedLayoutContents>();
            _content.RecordSelectionLayouts ??= new Dictionary<int, RecordSelectionLayoutContent>();
            _content.CardRootRecordZoom ??= new TableZoomContent();
            _windowChecker = windowChecker;
            CardRootRecordZoom = new TableZoomKeeper(_content.CardRootRecordZoom);
        }

        /// <summary>
        /// Reads the kept layouts from the data store; a store without them gives empty layouts.
        /// </summary>
        public static LayoutKeeper Load(MainContainer mainContainer, DataStore dataStore, WindowChecker windowChecker,
            DataGridFieldWidthSetContent dbSharedFieldWidth)
        {
            var keeper = new LayoutKeeper(Read(dataStore), windowChecker) { _mainContainer = mainContainer };
            keeper._fieldWidthManager = new FieldWidthManager(keeper._content.FieldWidthSet, dbSharedFieldWidth, mainContainer);
            keeper._fieldWidthManager.Register();
            return keeper;
        }

        internal static LayoutKeeperContent Read(DataStore dataStore)
        {
            return dataStore?.GetContent<LayoutKeeperContent>(LayoutFileName, FileTypeLayout);
        }

        /// <summary>
        /// Writes the layouts to the data store; a store that cannot be written keeps the old ones.
        /// </summary>
        public void Save(DataStore dataStore)
        {
            if (dataStore == null)
                return;

            try
            {
                dataStore.SetContent(LayoutFileName, FileTypeLayout, _content);
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        internal FieldWidthManager GetFieldWidthManager() => _fieldWidthManager;

        #region grid layout and zoom

        /// <summary>
        /// The kept layout of a table's grid in a window (in a card also per parent table); made
        /// and kept on first use, so changes to it are saved.
        /// </summary>
        public TableDataGridLayoutContent GetTableDataGridLayout(TableId tableId, TableWindow window, TableId? parentTableId = null)
        {
            var key = $"{(int)window}:{tableId.Value}:{parentTableId?.Value ?? 0}";
            if (!_content.TableDataGridLayouts.TryGetValue(key, out var layout))
            {
                _content.TableDataGridLayouts[key] = layout = new TableDataGridLayoutContent();
            }
            return layout;
        }

        public IZoomValueKeeper GetZoomValueKeeper(TableDataGridLayoutContent layoutContent, IZoomProperty zoomProperty)
        {
            return new ZoomValueKeeper(layoutContent, this, zoomProperty);
        }

        public int? GetZoomCommon() => _content.ZoomCommon;

        public void SetZoomCommon(int zoom)
        {
            _content.ZoomCommon = zoom;
        }

        /// <summary>
        /// Forgets every kept zoom: grids, the common zoom and the card record zoom.
        /// </summary>
        public void ClearAllZoom()
        {
            foreach (var layout in _content.TableDataGridLayouts.Values)
            {
                layout.Zoom = null;
            }
            _content.ZoomCommon = null;
            CardRootRecordZoom.Clear();
        }

        #endregion

        #region records per page

        /// <summary>
        /// Records per page of the table's main list, else the common count; null when neither is kept.
        /// </summary>
        public int? GetRecordsPerPage(TableId tableId)
        {
            return GetTableDataGridLayout(tableId, TableWindow.Main).RecordsPerPage ?? _content.RecordsPerPageCommon;
        }

        public void SetRecordsPerPage(TableId tableId, int recordsPerPage)
        {
            GetTableDataGridLayout(tableId, TableWindow.Main).RecordsPerPage = recordsPerPage;
        }

        /// <summary>
        /// Sets the count for every table: the tables' own counts are dropped.
        /// </summary>
        public void SetRecordsPerPageCommon(int recordsPerPage)
        {
            foreach (var layout in _content.TableDataGridLayouts.Values)
            {
                layout.RecordsPerPage = null;
            }
            _content.RecordsPerPageCommon = recordsPerPage;
        }

        public void ClearRecordsPerPage()
        {
            foreach (var layout in _content.TableDataGridLayouts.Values)
            {
                layout.RecordsPerPage = null;
            }
            _content.RecordsPerPageCommon = null;
        }

        #endregion

        #region card

        /// <summary>
        /// The card layout this PC last used for the table at the layout index, or null.
        /// </summary>
        public CardLayoutContent GetCardLayoutContent(TableId tableId, int layoutIndex)
        {
            return _content.CardLayouts.TryGetValue(tableId.Value, out var contents)
                ? contents.GetCardLayoutContent(layoutIndex)
                : null;
        }

        public void SetCardLayoutContent(TableId tableId, CardLayoutContent content, int layoutIndex)
        {
            if (!_content.CardLayouts.TryGetValue(tableId.Value, out var contents))
            {
                _content.CardLayouts[tableId.Value] = contents = new CardIndexedLayoutContents();
            }
            contents.SetCardLayoutContent(layoutIndex, content);
        }

        public int? GetCardLastLayoutIndex(TableId tableId)
        {
            return _content.CardLayouts.TryGetValue(tableId.Value, out var contents) ? contents.LastLayoutIndex : null;
        }

        #endregion

        #region record selection

        public RecordSelectionLayoutContent GetRecordSelectionLayoutContent(TableId tableId)
        {
            return _content.RecordSelectionLayouts.TryGetValue(tableId.Value, out var layout) ? layout : null;
        }

        public void SetRecordSelectionLayoutContent(TableId tableId, RecordSelectionLayoutContent content)
        {
            _content.RecordSelectionLayouts[tableId.Value] = content;
        }

        #endregion

        #region window

        /// <summary>
        /// Position and size of the window; for a maximized or minimized window its normal bounds.
        /// </summary>
        public WindowLayoutContent GetWindowLayoutContent(Window window)
        {
            var bounds = window.WindowState == WindowState.Normal || window.RestoreBounds.IsEmpty
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            return new WindowLayoutContent
            {
                Left = bounds.Left,
                Top = bounds.Top,
                Width = bounds.Width,
                Height = bounds.Height,
                IsMaximized = window.WindowState == WindowState.Maximized,
            };
        }

        /// <summary>
        /// Applies a kept size (unless it is 0) and, with setLocation, the position when it is
        /// still on a screen.
        /// </summary>
        public void SetWindowLayoutContent(Window window, WindowLayoutContent content, bool setLocation)
        {
            if (content == null)
                return;

            if (content.Width > 0 && content.Height > 0)
            {
                window.Width = content.Width;
                window.Height = content.Height;
            }

            if (setLocation && (_windowChecker?.IsInScreen(content.Left, content.Top, window.Width, window.Height) ?? true))
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = content.Left;
                window.Top = content.Top;
            }

            if (content.IsMaximized)
            {
                window.WindowState = WindowState.Maximized;
            }
        }

        #endregion
    }

    /// <summary>
    /// Zoom per table with a common value for tables without their own.
    /// </summary>
    public class TableZoomKeeper
    {
        private readonly TableZoomContent _content;

        internal TableZoomKeeper(TableZoomContent content)
        {
            _content = content;
            _content.Zooms ??= new Dictionary<int, int>();
        }

        public int? GetZoom(TableId tableId)
        {
            return _content.Zooms.TryGetValue(tableId.Value, out var zoom) ? zoom : _content.Common;
        }

        public void SetZoom(TableId tableId, int zoom)
        {
            _content.Zooms[tableId.Value] = zoom;
        }

        /// <summary>
        /// Sets the zoom for every table: the tables' own zooms are dropped.
        /// </summary>
        public void SetZoomCommon(int zoom)
        {
            _content.Zooms.Clear();
            _content.Common = zoom;
        }

        internal void Clear()
        {
            _content.Zooms.Clear();
            _content.Common = null;
        }
    }

    /// <summary>
    /// Saved form of <see cref="TableZoomKeeper"/>.
    /// </summary>
    public class TableZoomContent
    {
        public Dictionary<int, int> Zooms { get; set; }
        public int? Common { get; set; }
    }

    /// <summary>
    /// Saved form of <see cref="LayoutKeeper"/>.
    /// </summary>
    public partial class LayoutKeeperContent
    {
        public DataGridFieldWidthSetContent FieldWidthSet { get; set; }
        public Dictionary<string, TableDataGridLayoutContent> TableDataGridLayouts { get; set; }
        public int? ZoomCommon { get; set; }
        public int? RecordsPerPageCommon { get; set; }
        public TableZoomContent CardRootRecordZoom { get; set; }
        public Dictionary<int, CardIndexedLayoutContents> CardLayouts { get; set; }
        public Dictionary<int, RecordSelectionLayoutContent> RecordSelectionLayouts { get; set; }
    }
}
