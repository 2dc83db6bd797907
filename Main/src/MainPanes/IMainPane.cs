/*
 * Main window pane kinds and the disposable pane contract: returning pane content, reacting to
 * share name changes and setting a status message.
 */
using System;
using DataStructure;

namespace Main.MainPanes
{
    public enum MainPaneType
    {
        RecordList,
        Start,
        TableSelector
    }

    public interface IMainPane : IDisposable
    {
        MainPaneType PaneType { get; }
        MainPaneContent GetPaneContent();
        void ShareNameChanged();
        bool SetMainPaneStatusMessage();
    }
}
