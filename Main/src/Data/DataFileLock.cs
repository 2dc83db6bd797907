using System;
using System.IO;
using System.Text;
using DataStructure;
using Main.DbShare;

namespace Main.Data
{
    /// <summary>
    /// Keeps one database to one process: holds "&lt;base folder&gt;.lock" open (others may only read it) while the
    /// database is in use. The lock file holds the id of the owning process so a second start can bring that
    /// process to the front.
    /// </summary>
    public class DataFileLock : IDisposable
    {
        private const string LockFileSuffix = ".lock";

        private FileStream _stream;
        private readonly bool _activateOther;

        public string StartUpFilePath { get; }
        public DbId ShareDbId { get; }
        public string BasePath { get; }
        public bool IsSuccess => _stream != null;
        public string ErrorMesssage { get; }

        /// <param name="path">the database's setting file (.ffdb) or a "share:" path</param>
        /// <param name="writeProcessId">record this process as the owner, for <see cref="ActivateOtherProcess"/></param>
        /// <param name="mustExist">fail when the setting file of a standalone database does not exist</param>
        /// <param name="activateOther">let <see cref="ActivateOtherProcess"/> bring the owner forward</param>
        public DataFileLock(string path, bool writeProcessId, bool mustExist, bool activateOther)
        {
            StartUpFilePath = path;
            _activateOther = activateOther;

            var shareInfo = ShareDbInfo.ParseStartUpFilePath(path);
            ShareDbId = shareInfo?.DbId ?? DbId.Empty;
            BasePath = shareInfo != null ? shareInfo.GetDbBaseDir() : GetStandaloneBasePath(path);

            if (shareInfo == null && mustExist && !File.Exists(path))
            {
                ErrorMesssage = "ファイルが見つかりません。\n" + path;
                return;
            }

            try
            {
                var lockPath = GetLockPath(BasePath);
                Directory.CreateDirectory(Path.GetDirectoryName(lockPath) ?? ".");
                _stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                if (writeProcessId)
                {
                    var bytes = Encoding.ASCII.GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                    _stream.SetLength(0);
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _stream = null;
                ErrorMesssage = "データベースは他で使用中です。\n" + (shareInfo != null ? BasePath : path);
            }
        }

        /// <summary>
        /// True when no process holds the database.
        /// </summary>
        public static bool Check(string path)
        {
            using (var dataFileLock = new DataFileLock(path, false, false, false))
            {
                return dataFileLock.IsSuccess;
            }
        }

        /// <summary>
        /// Brings the process that holds the database to the front.
        /// </summary>
        public void ActivateOtherProcess()
        {
            if (!_activateOther)
                return;

            try
            {
                using (var stream = new FileStream(GetLockPath(BasePath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream, Encoding.ASCII))
                {
                    if (int.TryParse(reader.ReadToEnd().Trim(), out var processId))
                        SharedInfo.UseSharedInfo(processId, info => info.ActivateMainWindow());
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        public void Dispose()
        {
            var stream = _stream;
            _stream = null;
            if (stream == null)
                return;

            var lockPath = stream.Name;
            stream.Dispose();
            try
            {
                File.Delete(lockPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }

        private static string GetStandaloneBasePath(string path)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "",
                Path.GetFileNameWithoutExtension(path) + AppData.SubFolderSuffix);
        }

        private static string GetLockPath(string basePath) => basePath.TrimEnd('\\', '/') + LockFileSuffix;
    }
}
