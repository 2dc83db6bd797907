using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Main.DbShare;
using Main.License;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using UtilitiesLib.Threading;

namespace Main.Data
{
    /// <summary>
    /// The list of recently opened databases (UserData\recent_file.json), newest first, shared by every instance
    /// through the user-data mutex; also deletes and renames the files of a listed database.
    /// </summary>
    public class RecentFileManager
    {
        public const int MaxCount = 30;

        private static RecentFileManager _manager;

        private readonly string _dataPath;
        private readonly MutexHelper _mutex;
        private readonly ShareNameManager _shareNameManager;

        public event EventHandler<ErrorEventArgs> ErrorOccurred;
        public event EventHandler<DataEventArgs> DataRemoved;

        private RecentFileManager(string dataPath, MutexHelper mutex, ShareNameManager shareNameManager)
        {
            _dataPath = dataPath;
            _mutex = mutex;
            _shareNameManager = shareNameManager;
        }

        /// <summary>
        /// The first call fixes the folder; later calls get the same instance.
        /// </summary>
        public static RecentFileManager GetInstance(string dir, MutexHelper mutex, ShareNameManager shareNameManager)
        {
            // Locked so that concurrent first calls create only one instance; the folder passed to
            // later calls is ignored.
            using (mutex.Lock())
            {
                if (_manager == null)
                    _manager = new RecentFileManager(Path.Combine(dir, "recent_file.json"), mutex, shareNameManager);
                return _manager;
            }
        }

        public List<Data> GetList()
        {
            using (_mutex.Lock())
            {
                // Load has already dropped null entries and entries without a path.
                return Load().Items.ToList();
            }
        }

        /// <summary>
        /// Puts the path at the head of the list.
        /// </summary>
        public void Add(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            using (_mutex.Lock())
            {
                var content = Load();
                // Removing the path first keeps it in the list once. Take drops the oldest beyond
                // MaxCount, e.g. the 31st.
                var items = content.Items.Where(d => d.Path != path).ToList();
                items.Insert(0, new Data {Path = path});
                content.Items = items.Take(MaxCount).ToArray();
                Save(content);
            }
        }

        public void Remove(string path)
        {
            Data removed;
            using (_mutex.Lock())
            {
                var content = Load();
                removed = content.Items.FirstOrDefault(d => d.Path == path);
                // A path that is not listed changes nothing and raises no event.
                if (removed == null)
                    return;

                content.Items = content.Items.Where(d => d != removed).ToArray();
                Save(content);
            }

            // Raised after the lock is released, so handlers do not run while other instances wait
            // on the mutex.
            DataRemoved?.Invoke(this, new DataEventArgs(removed));
        }

        /// <summary>
        /// Deletes the files of a database: with localDataOnly only what this PC keeps of it (the local copy of a
        /// shared database), else the database itself. Unless ignoreLock, a database that an instance holds open is
        /// not touched. Returns false (and raises ErrorOccurred) when something could not be deleted.
        /// </summary>
        public bool Delete(string path, bool localDataOnly, bool ignoreLock)
        {
            var shareInfo = ShareDbInfo.ParseStartUpFilePath(path);
            // The lock is checked before anything is deleted, so nothing of a database an instance
            // holds open is touched.
            if (!ignoreLock && !DataFileLock.Check(path))
            {
                InvokeErrorOccurred("データベースは使用中のため、削除出来ません。\n" + path);
                return false;
            }

            try
            {
                // A shared database lives entirely under its base folder, so deleting that folder
                // is all there is to do, whatever localDataOnly says.
                if (shareInfo != null)
                {
                    FileUtility.SafeDeleteDirectory(shareInfo.GetDbBaseDir());
                    return !Directory.Exists(shareInfo.GetDbBaseDir());
                }

                // A stand-alone database keeps nothing else on this PC, so with localDataOnly it
                // is left as it is.
                if (localDataOnly)
                    return true;

                // Success is judged by what is left on disk afterwards, for both the sub-folder
                // and the file.
                var subFolder = GetSubFolder(path);
                FileUtility.SafeDeleteDirectory(subFolder);
                FileUtility.SafeDeleteFile(path);
                if (Directory.Exists(subFolder) || File.Exists(path))
                {
                    InvokeErrorOccurred("削除出来ませんでした。\n" + path);
                    return false;
                }

                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                InvokeErrorOccurred("削除出来ませんでした。\n" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks for a new name and renames the setting file and its folder. Returns the new path, or null when
        /// cancelled or failed.
        /// </summary>
        public string StandalonRename(string path, Window owner)
        {
            var window = new TextChangeWindow("DB名の変更", GetStandAloneDbName(path), 100)
            {
                Owner = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            };
            if (window.ShowDialog() != true)
                return null;

            return RenameStandalone(path, window.Text);
        }

        internal string RenameStandalone(string path, string newName)
        {
            // Trimmed first, so "  abc " becomes "abc". A blank name is refused like one with
            // invalid characters.
            newName = newName?.Trim();
            if (string.IsNullOrEmpty(newName) || newName.IndexOfAny(AppData.InvalidFileNameChars) >= 0)
            {
                InvokeErrorOccurred("DB名に使えない文字が含まれています。");
                return null;
            }

            // The new file stays in the same folder and gets the database extension.
            var newPath = Path.Combine(Path.GetDirectoryName(path) ?? "", newName + AppData.DbFileExt);
            // The same name means there is nothing to do; null is returned as for a cancel.
            if (newPath == path)
                return null;
            // Either a file or a sub-folder with the new name blocks the rename, so the pair never
            // ends up mixed with another database's.
            if (File.Exists(newPath) || Directory.Exists(GetSubFolder(newPath)))
            {
                InvokeErrorOccurred("同じ名前のDBが既に存在します。\n" + newPath);
                return null;
            }
            if (!DataFileLock.Check(path))
            {
                InvokeErrorOccurred("データベースは使用中のため、名前を変更出来ません。");
                return null;
            }

            try
            {
                // The sub-folder is optional; only the setting file must exist.
                if (Directory.Exists(GetSubFolder(path)))
                    Directory.Move(GetSubFolder(path), GetSubFolder(newPath));
                File.Move(path, newPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                InvokeErrorOccurred("名前を変更出来ませんでした。\n" + e.Message);
                return null;
            }

            using (_mutex.Lock())
            {
                var content = Load();
                // Every entry with the old path takes the new one, so the list follows the rename.
                foreach (var item in content.Items.Where(d => d.Path == path))
                    item.Path = newPath;
                Save(content);
            }

            return newPath;
        }

        public FileNames GetFileNames(string path)
        {
            var shareInfo = ShareDbInfo.ParseStartUpFilePath(path);
            if (shareInfo == null)
                return new FileNames {DbName = GetStandAloneDbName(path), Location = path};

            // The name manager may be absent; then, and for names that are unknown or empty, the
            // default labels are shown.
            var names = _shareNameManager?.GetShareNames(shareInfo.DbId);
            return new FileNames
            {
                DbName = string.IsNullOrEmpty(names?.DbName) ? "共有DB" : names.DbName,
                Location = string.IsNullOrEmpty(names?.SpaceName) ? "共有スペース" : "共有スペース: " + names.SpaceName,
            };
        }

        public static string GetStandAloneDbName(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Opens the folder of the database in Explorer; returns an error message or null.
        /// </summary>
        public static string OpenDbFolder(string path)
        {
            var shareInfo = ShareDbInfo.ParseStartUpFilePath(path);
            var folder = shareInfo != null ? shareInfo.GetDbBaseDir() : Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return "フォルダが見つかりません。\n" + folder;

            try
            {
                // The folder is quoted so that a path with spaces reaches Explorer as one
                // argument.
                Process.Start("explorer.exe", "\"" + folder + "\"");
                return null;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                return "フォルダを開けません。\n" + e.Message;
            }
        }

        /// <summary>
        /// The icon of a desktop shortcut to a database: the program's own icon.
        /// </summary>
        public static string GetDbIconPath(bool isShareDb)
        {
            // The ",0" suffix selects the first icon resource of the executable.
            return AppData.AppPath + ",0";
        }

        private static string GetSubFolder(string settingPath)
        {
            // Example: the setting file "X" plus the extension has the folder "X" plus
            // SubFolderSuffix beside it.
            return Path.Combine(Path.GetDirectoryName(settingPath) ?? "",
                Path.GetFileNameWithoutExtension(settingPath) + AppData.SubFolderSuffix);
        }

        private void InvokeErrorOccurred(string message)
        {
            ErrorOccurred?.Invoke(this, new ErrorEventArgs(message));
        }

        private Content Load()
        {
            // A null load counts as an empty list. Null entries and empty paths are dropped here,
            // so no caller sees them.
            var content = JsonUtility.LoadObject<Content>(_dataPath) ?? new Content();
            content.Items = (content.Items ?? new Data[0]).Where(d => d != null && !string.IsNullOrEmpty(d.Path)).ToArray();
            return content;
        }

        private void Save(Content content)
        {
            JsonUtility.SaveObject(content, _dataPath);
        }

        public class Content
        {
            public Data[] Items { get; set; }
        }

        public class Data
        {
            public string Path { get; set; }
        }

        public class FileNames
        {
            public string DbName { get; set; }
            public string Location { get; set; }
        }

        public class DataEventArgs : EventArgs
        {
            public Data Data { get; }

            public DataEventArgs(Data data)
            {
                Data = data;
            }
        }

        public class ErrorEventArgs : EventArgs
        {
            public string Message { get; }

            public ErrorEventArgs(string message)
            {
                Message = message;
            }
        }
    }
}
