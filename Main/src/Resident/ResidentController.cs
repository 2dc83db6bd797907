using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Main.Data;
using Microsoft.Win32;
using UiSupporting;
using UiSupporting.UserControls;

namespace Main.Resident
{
    /// <summary>
    /// Resident databases: each is started with Windows ("/resident", kept in the tray) through a value under the
    /// user's Run key. Running instances hear of changes through <see cref="SharedInfo"/>.
    /// </summary>
    public static class ResidentController
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Marks this program's values among the other Run entries; GetResidentDbItems reads only
        /// names that start with it.
        /// </summary>
        private const string ValueNamePrefix = "Brirarel-resident-";
        private const string ResidentArg = "/resident";

        /// <summary>
        /// The database path an argument names (the argument as written in a shortcut or Run value, see
        /// <see cref="GetResidentName"/>).
        /// </summary>
        public static string GetPath(string arg)
        {
            // Surrounding whitespace and quotes are removed, so a quoted argument gives the bare
            // path; null stays null.
            return arg?.Trim().Trim('"');
        }

        /// <summary>
        /// The database path as one command-line argument.
        /// </summary>
        public static string GetResidentName(string dbPath)
        {
            // Quoted so a path with spaces stays one argument; the path must not contain a quote,
            // because ParseRunValue splits on quotes.
            return "\"" + dbPath + "\"";
        }

        public static bool IsResident(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                // Only the existence of the value counts, not whether it still points anywhere
                // valid.
                return key?.GetValue(GetValueName(path)) != null;
            }
        }

        public static void SetResident(string path)
        {
            // Creates the Run key when it is absent; the same database always maps to the same
            // value name, so setting it twice keeps one entry.
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                key?.SetValue(GetValueName(path), $"\"{AppData.AppPath}\" {ResidentArg} {GetResidentName(path)}");
            }
            NotifyChanged();
        }

        public static void ClearResident(string path)
        {
            // Returns without notifying other instances when nothing was registered.
            if (string.IsNullOrEmpty(path) || !IsResident(path))
                return;

            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
            {
                // With false, a value that is already gone does not throw.
                key?.DeleteValue(GetValueName(path), false);
            }
            NotifyChanged();
        }

        public static ResidentDbItem[] GetResidentDbItems()
        {
            var items = new List<ResidentDbItem>();
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                if (key == null)
                    return items.ToArray();

                foreach (var name in key.GetValueNames().Where(n => n.StartsWith(ValueNamePrefix)))
                {
                    // Values that are not strings or do not parse are skipped.
                    var item = ParseRunValue(key.GetValue(name) as string);
                    if (item != null)
                        items.Add(item);
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// The program and the database still exist.
        /// </summary>
        public static bool IsValid(ResidentDbItem item)
        {
            if (!File.Exists(item.AppPath))
                return false;

            // A shared database path counts as valid without a file check.
            return AppData.IsShareDbPath(item.DbPath) || File.Exists(item.DbPath);
        }

        /// <summary>
        /// The status-bar item of the open database: shows whether it is resident and switches it.
        /// </summary>
        public static ResidentStatusItem GetStatusItem(UiGlobal uiGlobal, Window owner, string path)
        {
            return new ResidentStatusItem(uiGlobal, owner, path);
        }

        internal static ResidentDbItem ParseRunValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            // "<app path>" /resident "<db path>"
            var parts = value.Split('"');
            // For example, "\"C:\\a.exe\" /resident \"D:\\b.db\"" splits into five parts: empty,
            // the app path, " /resident ", the database path and empty. Fewer parts mean a quote
            // is missing.
            if (parts.Length < 5)
                return null;

            return new ResidentDbItem(parts[1], parts[3]);
        }

        private static string GetValueName(string path)
        {
            using (var sha1 = SHA1.Create())
            {
                // Lowercased first, so paths that differ only in case share one Run value; 8 of
                // the 20 hash bytes give a 16-digit hex suffix.
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
                return ValueNamePrefix + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }

        private static void NotifyChanged()
        {
            var current = Process.GetCurrentProcess();
            // Every process with this process's name is notified, this one included.
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                SharedInfo.UseSharedInfo(process.Id, info => info.InvokeResidentStatusChanged());
            }
        }

        public class ResidentStatusItem
        {
            private readonly UiGlobal _uiGlobal;
            private readonly string _path;
            private readonly StatusTrayItem _trayItem;

            public UIElement TrayItem => _trayItem;

            internal ResidentStatusItem(UiGlobal uiGlobal, Window owner, string path)
            {
                _uiGlobal = uiGlobal;
                _path = path;
                _trayItem = new StatusTrayItem {Title = "常駐"};
                _trayItem.Open += (a, b) => Switch(owner);
                _trayItem.Menu += (a, b) => Switch(owner);
                UpdateTray(IsResident(path));
            }

            public void UpdateTray(bool resident)
            {
                // Hidden when no database path is open or in demo mode.
                _trayItem.Visibility = string.IsNullOrEmpty(_path) || AppData.IsDemo ? Visibility.Collapsed : Visibility.Visible;
                _trayItem.Detail = resident ? "ON" : "OFF";
            }

            private void Switch(Window owner)
            {
                // Read again from the registry on each click, so a change made by another instance
                // is seen.
                var resident = IsResident(_path);
                var message = resident
                    ? "このDBの常駐を解除しますか？"
                    : "このDBを常駐させますか？\nWindows の起動時に自動で起動し、閉じてもタスクトレイに残ります。";
                if (_uiGlobal.ShowMessage(message, "常駐", MessageBoxButton.OKCancel, owner) != MessageBoxResult.OK)
                    return;

                if (resident)
                    ClearResident(_path);
                else
                    SetResident(_path);
            }
        }
    }
}
