/*
 * Saves and restores the connector window's state and top-left position as JSON in the user data
 * folder.
 */
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using System.IO;
using Main.Data;
using System.Windows;

namespace Main.CtiConnector
{
    public class CtiConnectorLayoutManager
    {
        private readonly CtiConnectorWindow _window;
        private static string ContentPath
        {
            get
            {
                return Path.Combine(AppData.UserDataDir, "layout.json");
            }
        }

        public CtiConnectorLayoutManager(CtiConnectorWindow window)
        {
            _window = window;
        }

        public void LoadLayout()
        {
            var content = JsonUtility.LoadObject<Content>(ContentPath);
            // When LoadObject returns null, the window keeps its current placement.
            if (content == null)
            {
                return;
            }

            // Only state and position are stored, so the window size is never restored.
            _window.WindowState = content.State;
            _window.Left = content.Left;
            _window.Top = content.Top;
        }

        public void SaveLayout()
        {
            var content = new Content();
            content.State = _window.WindowState;
            content.Left = _window.Left;
            content.Top = _window.Top;

            var path = ContentPath;
            // The old file is deleted before saving, and the save result is not checked.
            FileUtility.SafeDeleteFile(path);
            JsonUtility.SaveObject(content, path);
        }

        public class Content
        {
            public WindowState State { get; set; }

            public double Left { get; set; }
            public double Top { get; set; }
        }
    }
}
