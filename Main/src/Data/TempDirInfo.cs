/*
 * Claims a temporary directory by creating it and holding its lock file open without sharing, so
 * that IsInUse elsewhere fails to open it. Set first releases any previous directory through
 * Delete.
 */
using System;
using System.IO;
using UtilitiesLib.IO;

namespace Main.Data
{
    /// <summary> 一時ディレクトリの情報を保持するクラス </summary>
    public class TempDirInfo
    {
        private const string LockFileName = "temp.lock";
        private string _tempDir;
        private FileStream _lockStream;

        /// <summary> 一時ディレクトリが割り当てられているかどうか </summary>
        public bool IsSet => !string.IsNullOrEmpty(_tempDir);

        /// <summary> 一時ディレクトリ </summary>
        public string TempDir { get { return _tempDir; } }

        /// <summary> 指定したディレクトリにロックファイルがあるか否か </summary>
        public static bool IsInUse(string tempDir)
        {
            var lockPath = Path.Combine(tempDir, LockFileName);
            if (File.Exists(lockPath)) {
                try {
                    // 一時ディレクトリにロックファイルがあればオープンを試行する
                    using (File.Open(lockPath, FileMode.OpenOrCreate)) { return false; }
                } catch (Exception) {
                    return true;
                }
            }
            return false;
        }

        /// <summary> 一時ディレクトリとして使用するディレクトリを指定する </summary>
        public void Set(string tempDir)
        {
            Delete();
            _tempDir = tempDir;
            Directory.CreateDirectory(_tempDir);
            var lockPath = Path.Combine(_tempDir, LockFileName);
            _lockStream = File.Open(lockPath, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary> 一時ディレクトリの情報を削除する </summary>
        public void Delete()
        {
            // The using statement captures the stream before the field is nulled, so the old
            // stream is still disposed; a null stream is allowed.
            using (_lockStream) {
                _lockStream = null;
            }
            FileUtility.SafeDeleteDirectory(_tempDir);
        }
    }
}
