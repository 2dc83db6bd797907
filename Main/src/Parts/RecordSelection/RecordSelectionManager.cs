/*
 * Keeps one record selection window per table and an ordered stack of the windows currently in
 * use. GetWindow reuses the cached window, or builds a new one under the database access lock from
 * the saved layout and filter, then pushes it onto the stack. PopWindow drops a window and every
 * window pushed after it. KeyboardFocusMoved hides the popups of windows above the one gaining
 * focus. CloseAll writes each window's layout and filter back to the keepers before deleting it.
 */
using Main.LayoutKeeping;
using Main.Parts.Filter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using UiSupporting.Managers;
using DataStructure;

namespace Main.Parts.RecordSelection
{
    public class RecordSelectionManager : IRecordSelectionManager
    {
        //----------------------------------
        //        フィールド

        private readonly UiSupporting.UiGlobal _uiGlobal;
		private readonly LayoutKeeper _layoutKeeper;
        private readonly FilterKeeper _filterKeeper;
        /// <summary>
        /// Cache keyed by table id; an entry may hold a window that is no longer alive, and
        /// GetWindow replaces such an entry.
        /// </summary>
        private readonly Dictionary<DataStructure.TableId, RecordSelectionWindow> _windowDic = new Dictionary<DataStructure.TableId, RecordSelectionWindow>();
        /// <summary>
        /// Stack order: later entries were pushed after earlier ones, and PopWindow truncates from
        /// a window to the end.
        /// </summary>
        private readonly List<RecordSelectionWindow> _windowList = new List<RecordSelectionWindow>();

        //----------------------------------
        //        初期化

        public RecordSelectionManager(UiSupporting.UiGlobal uiGlobal, LayoutKeeper layoutKeeper, FilterKeeper filterKeeper)
        {
            _uiGlobal = uiGlobal;
			_layoutKeeper = layoutKeeper;
            _filterKeeper = filterKeeper;
        }

        //--------------------------------------------------------------------------------
        //                                      パブリック 
        //--------------------------------------------------------------------------------

        /// <summary>
        /// 呼び出しスレッドを選びません。
        /// </summary>
		public IRecordSelectionWindow GetWindow(DataStructure.TableId tableId)
        {
            if (tableId.IsEmpty)
            {
                return null;
            }
            RecordSelectionWindow window;
            // A new window is built when none is cached or the cached one is no longer alive.
            if (!_windowDic.TryGetValue(tableId, out window) || !window.IsAlive)
            {
				var db = _uiGlobal.Db;
                // The table lookup, deleted check and window construction all run while the access
                // lock is held.
                using (db.BeginAccessLock())
                {
                    var table = db.GetTable(tableId);
                    if (table.IsDeleted)
                    {
                        return null;
                    }
                    var layout = _layoutKeeper.GetRecordSelectionLayoutContent(tableId);
                    var filter = _filterKeeper.GetRecordSelectionFilter(tableId);
                    _windowDic[tableId] = window = new RecordSelectionWindow(_uiGlobal, table, this, layout, filter);
                }
            }
            // Returns null when this window is already on the stack, so the same window is not
            // handed out twice while in use.
            if (!PushWindow(window))
            {
                return null;
            }
            return window;
        }

        public void CloseAll()
        {
            // Iterates over a copy, so removals from _windowDic during the loop do not break the
            // enumeration.
            foreach (var window in _windowDic.Values.ToArray())
            {
                var tableId = window.TableId;
                _layoutKeeper.SetRecordSelectionLayoutContent(tableId, window.GetLayoutContent(RecordSelectionLayoutContent.HasFieldOrder));
                _filterKeeper.SetRecordSelectionFilter(tableId, window.GetFilterContent());
                window.Delete();
            }
        }

        /// <summary>
        /// 呼び出しスレッドを選びません。
        /// </summary>
		internal void Delete(RecordSelectionWindow window)
        {
            _windowDic.Remove(window.TableId);
        }

        /// <summary>
        /// 呼び出しスレッドを選びません。
        /// </summary>
		private bool PushWindow(RecordSelectionWindow window)
        {
            if (_windowList.Contains(window))
            {
                return false;
            }
            _windowList.Add(window);
            return true;
        }

        /// <summary>
        /// 呼び出しスレッドを選びません。
        /// </summary>
		public void PopWindow(RecordSelectionWindow window)
        {
            var i = _windowList.IndexOf(window);
            if (i < 0)
            {
                return;
            }
            // Example: with [A, B, C], popping B gives i = 1 and count = 2, leaving [A].
            var count = _windowList.Count - i;
            _windowList.RemoveRange(i,count);
        }

		public void KeyboardFocusMoved(RecordSelectionWindow srcWindow, RecordSelectionWindow destWindow)
		{
			if (object.Equals(srcWindow,destWindow))
			{
				return;
			}
			Action act = () =>
			{
				// Walks from the newest window to the oldest and stops at destWindow; if
				// destWindow is not on the stack, every window hides its popup.
				foreach (var window in Enumerable.Reverse(_windowList.ToArray()))
				{
					if (object.Equals(window,destWindow))
					{
						break;
					}
					window.HidePopup();
				}
			};
			// Deferred at Loaded priority on the source window's dispatcher, and the stack is
			// copied only when the action runs.
			srcWindow.Dispatcher.BeginInvoke(act, DispatcherPriority.Loaded);
			return;
		}
    }
}
