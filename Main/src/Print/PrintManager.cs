/*
 * Keeps the selected printer and per-table page settings for the UI, loading saved settings from
 * the data store when constructed and writing them back in CloseAll. The printer is remembered
 * only by its full name, and GetPrintQueue resolves that name against the print server's queues on
 * each call, falling back to the local default queue. GetPageInfo builds a table's PrintPageInfo
 * once, from saved content or defaults, and caches it so that later edits to it are what CloseAll
 * saves. Static helpers build the printer combo items sorted by name and mark the default printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using DataStructure;
using DataStructure.Storing;
using Main.Data;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.Managers;
using UtilitiesLib.Log;

namespace Main.Print
{
    /// <inheritdoc  />
    public class PrintManager : IUiManager
    {
        /// <summary>
        /// The same file type number and name are used by both Load and Save, so they must stay in
        /// step for saved settings to be found again.
        /// </summary>
        internal const int FileTypePrint = 13;
        internal const string PrintSettingFileName = "print";
        private static readonly Logger Log = Logger.Get(nameof(PrintManager));

        private readonly UiGlobal _uiGlobal;
        private readonly PrintPageInfoDicContent _pageInfoContentDic;
        /// <summary>
        /// Page info cached per table for the manager's lifetime; CloseAll merges these entries
        /// into _pageInfoContentDic.
        /// </summary>
        private readonly Dictionary<TableId, PrintPageInfo> _tablePageInfoDic = new();

        /// <summary>
        /// Full name of the selected printer; null until Initialize finds a default queue or
        /// SetPrintQueue sets it.
        /// </summary>
        private string _printerFullName;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="uiGlobal">UI Global</param>
        public PrintManager(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
            // Load gives null on access or IO failures, so an empty content object is used and
            // every table starts from defaults.
            _pageInfoContentDic = Load(uiGlobal.DataStore) ?? new PrintPageInfoDicContent();
        }

        /// <summary>
        /// Sets _printerFullName from the local default queue on first use. Returns true if a name
        /// is already set or the lookup did not throw, even when there is no default queue and the
        /// name stays null; returns false only on a print system exception.
        /// </summary>
        private bool Initialize()
        {
            if (_printerFullName != null) return true;
            try
            {
                var server = new LocalPrintServer();
                _printerFullName = server.DefaultPrintQueue?.FullName;
                return true;
            }
            catch (PrintSystemException)
            {
                return false;
            }
        }

        /// <summary>
        /// 印刷キューを取得する。
        /// </summary>
        /// <returns>印刷キュー（取得できない場合はnull）</returns>
        public PrintQueue GetPrintQueue()
        {
            if (!Initialize()) return null;
            try
            {
                if (_printerFullName != null)
                {
                    // Matching is by full name across the server's queues; a renamed or removed
                    // printer gives null here and falls through to the default queue below.
                    var printerQueue = new PrintServer().GetPrintQueues().FirstOrDefault(queue => queue.FullName == _printerFullName);
                    if (printerQueue != null)
                    {
                        return printerQueue;
                    }
                }

                // 見つからない場合はデフォルトを取得する
                var queue = new LocalPrintServer().DefaultPrintQueue;
                // Remembers the default's name so later calls find it by name.
                if (queue != null) _printerFullName = queue.FullName;
                return queue;
            }
            catch (PrintSystemException)
            {
                return null;
            }
        }

        public void SetPrintQueue(PrintQueue printQueue)
        {
            _printerFullName = printQueue?.FullName;
        }

        /// <summary>
        /// ページ設定を取得する。
        /// </summary>
        /// <param name="printType">印刷方法</param>
        /// <param name="tableId">テーブルID</param>
        /// <param name="printQueue">印刷キュー</param>
        /// <returns>ページ設定</returns>
        public PrintPageInfo GetPageInfo(PrintType printType, TableId tableId, PrintQueue printQueue)
        {
            Initialize();
            switch (printType)
            {
                case PrintType.Table:
                    // The first call for a table fixes its instance: later calls return the same
                    // object even when a different printQueue is passed.
                    if (!_tablePageInfoDic.TryGetValue(tableId, out var info))
                    {
                        info = _pageInfoContentDic.GetTableInfo(tableId, printQueue) ??
                               new PrintPageInfo(printQueue);
                        _tablePageInfoDic[tableId] = info;
                    }

                    return info;
                default:
                    // Only table printing is handled; any other PrintType throws.
                    throw new ArgumentOutOfRangeException(nameof(printType), printType, null);
            }
        }

        /// <summary>
        /// ページ設定を保存する。
        /// </summary>
        public void CloseAll()
        {
            // UpdateFrom returns true when at least one cached entry has a print ticket, so the
            // store is written only in that case.
            if (_pageInfoContentDic.UpdateFrom(_tablePageInfoDic)) Save(_uiGlobal.DataStore, _pageInfoContentDic);
        }

        private static PrintPageInfoDicContent Load(DataStore dataStore)
        {
            try
            {
                return dataStore.GetContent<PrintPageInfoDicContent>(PrintSettingFileName, FileTypePrint);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.IO.IOException)
            {
            }

            // Access and IO failures are swallowed, so an unreadable settings file is treated like
            // a missing one.
            return null;
        }

        private static void Save(DataStore dataStore, PrintPageInfoDicContent pageInfoContentDic)
        {
            try
            {
                // Write failures are swallowed too, so the settings are not saved and no error
                // reaches the caller.
                dataStore.SetContent(PrintSettingFileName, FileTypePrint, pageInfoContentDic, true);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        #region プリンタコンボボックス

        public static ComboEditorItem<PrintQueue>[] GetPrintQueueItems(
            out ComboEditorItem<PrintQueue> defaultItem)
        {
            var queues = GetPrintQueues();
            // Array.Sort with a key array reorders queues in place by full name, using the default
            // string comparer.
            Array.Sort(queues.Select(q => q.FullName).ToArray(), queues);
            var items = queues.Select(CreatePrintQueueItem).ToArray();

            defaultItem = null;
            if (items.Any())
            {
                var defaultQueue = GetDefaultPrintQueue();
                if (defaultQueue != null)
                {
                    // The default printer is found by full name, and its label gets a suffix so
                    // the combo shows which one it is.
                    defaultItem = items.FirstOrDefault(item => item.Value.FullName == defaultQueue.FullName);
                    if (defaultItem != null)
                    {
                        defaultItem.DisplayText += " [デフォルト]";
                    }
                }
            }

            return items;
        }

        private static PrintQueue[] GetPrintQueues()
        {
            try
            {
                var server = new PrintServer();
                return server.GetPrintQueues().ToArray();
            }
            catch (PrintSystemException ex)
            {
                // On failure the error is logged and an empty array returned; items is then empty,
                // so defaultItem stays null.
                App.WriteErrorLog("PrintServer creation error", ex);
                return Array.Empty<PrintQueue>();
            }
        }

        private static PrintQueue GetDefaultPrintQueue()
        {
            try
            {
                var server = new LocalPrintServer();
                return server.DefaultPrintQueue;
            }
            catch (Exception)
            {
                // Any exception here just means no default item is marked.
                return null;
            }
        }

        private static ComboEditorItem<PrintQueue> CreatePrintQueueItem(PrintQueue printQueue)
        {
            return new(printQueue, printQueue.FullName);
        }

        #endregion
    }
}
