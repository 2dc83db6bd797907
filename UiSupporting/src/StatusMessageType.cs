/*
 * Categories of status message passed to IMainWindow.SetStatusMessage.
 */
namespace UiSupporting
{
    public enum StatusMessageType
    {
        TopPriority,
        CellInfo,
        MainPaneInfo,
        AppInfo
    }
}
