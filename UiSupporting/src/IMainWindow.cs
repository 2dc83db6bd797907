/*
 * Operations UI code may call on the main window: resident mode, main menu refresh, record list
 * panes, status messages and quitting.
 */
using System;
using Infragistics.Windows.DockManager;
using DataStructure;

namespace UiSupporting
{
    public interface IMainWindow
    {
        void SetResident(bool resident);
        void UpdateMainMenu();
        ContentPane AddRecordListPane(ITable table, bool floating = false, Action<object> initAction = null, IRecordListPaneParam paneContent = null);
        void SetStatusMessage(StatusMessageType messageType, string message, Action action, bool canClose);
        /// <summary>
        /// Quitting is cancelable unless false is passed.
        /// </summary>
        void Quit(bool isCancelable = true);
    }
}
