/*
 * Parses and builds startup paths of the form "share:<hex id>" or "share:<hex id>,<parent dir>"
 * and works out where a shared DB's files live. When no directory is given, a default parent is
 * chosen. An existing new-style cache folder wins over an existing old document folder, and the
 * cache folder is used when neither exists. The instance methods then create the parent folder, or
 * delete and recreate the DB's own "s-<hex>_files" folder. Both return an error message on failure
 * and null on success.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DataStructure;
using Main.Data;
using Main.DbCreation;
using UtilitiesLib.IO;
using UtilitiesLib.Log;

namespace Main.DbShare
{
    // テレワーク用DB情報
    public class ShareDbInfo
    {
        private static readonly Logger Log = Logger.Get("ShareDbInfo");

        private const string ParseRegexWithoutDir = @"^share:(?<id>[a-fA-F\d]+)$";
        /// <summary>
        /// The id allows hex digits only. The dir part takes everything after the first comma,
        /// including further commas, and must not be empty.
        /// </summary>
        private const string ParseRegexWidthDir = @"^share:(?<id>[a-fA-F\d]+),(?<dir>.+)$";

        public DbId DbId { get; private set; }
        public string ParentDir { get; private set; }
        public bool IsDefaultParentDir { get; private set; }
        public bool IsOldParent { get; private set; }

        public static ShareDbInfo ParseStartUpFilePath(string path)
        {
            if (path == null || !path.StartsWith("share:")) return null;
            
            // Example: "share:1a2b,D:\work" uses the dir pattern and gives id "1a2b" and dir
            // "D:\work". "share:1a2b," fails the match and returns null.
            var contentToDir = path.Contains(",");
            var matche = Regex.Match(path, (contentToDir ? ParseRegexWidthDir : ParseRegexWithoutDir));
            if (!matche.Success) return null;

            var info = new ShareDbInfo();

            var contentId = matche.Groups["id"].Value;
            info.DbId = DbId.ParseHexString(contentId);
            // An id that parses to an empty DbId is rejected.
            if (info.DbId.IsEmpty) return null;

            // When the dir pattern matched, its dir group has succeeded, so the default parent
            // applies only to paths without a comma.
            info.IsDefaultParentDir = !contentToDir || !matche.Groups["dir"].Success;
            if (info.IsDefaultParentDir)
            {
                info.ParentDir = GetDefaultParentFolder(info.DbId, out var isOld);
                info.IsOldParent = isOld;
            }
            else
            {
                info.ParentDir = matche.Groups["dir"].Value;
                info.IsOldParent = false;
            }

            return info;
        }

        private static string GetDefaultParentFolder(DbId dbId, out bool isOld)
        {
            var oldParentFolder = Path.Combine(DbCreator.GetDefaultDocumentFolder(), "~share");
            var newParentFolder = Path.Combine(AppData.CacheDir, "share");

            var oldDir = GetDbBaseDir(oldParentFolder, dbId);
            var newDir = GetDbBaseDir(newParentFolder, dbId);
            
            // The new location is checked first. isOld is true only when the DB folder exists
            // under the old parent and not under the new one.
            if (System.IO.Directory.Exists(newDir))
            {
                isOld = false;
                return newParentFolder;
            }
            if (System.IO.Directory.Exists(oldDir))
            {
                isOld = true;
                return oldParentFolder;
            }

            isOld = false;
            return newParentFolder;
        }

        public static string GetStartUpFilePath(DbId dbId, string parentDir = null)
        {
            // An empty or null parentDir omits the comma part, so parsing the result back uses the
            // default parent.
            return "share:" + dbId.GetHexString() + (string.IsNullOrEmpty(parentDir) ? null : "," + parentDir);
        }

        // 失敗時はエラーメッセージを返す
        public string PrepareParentDir()
        {
            // An existing folder returns success at once, without touching its attributes.
            if (System.IO.Directory.Exists(ParentDir)) return null;

            try
            {
                System.IO.Directory.CreateDirectory(ParentDir); //Directory.Create
            }
            catch(Exception)
            {
                return @"フォルダが作成できません：" + ParentDir;
            }

            // A newly created old-style parent is marked hidden. Failure to set the attribute is
            // ignored and still counts as success.
            if (IsOldParent)
            {
                try
                {
                    var dirInfo = new DirectoryInfo(ParentDir);
                    dirInfo.Attributes |= FileAttributes.Hidden;
                }
                catch(Exception)
                {
                    // 無視
                }
            }

            return null;
        }

        public string RemakeDbBaseDir()
        {
            try
            {
                var path = this.GetDbBaseDir();
                // Any existing contents are removed first, so the folder starts empty. An
                // exception in either step returns the message.
                FileUtility.SafeDeleteDirectory(path); //Directory.Delete
                System.IO.Directory.CreateDirectory(path); //Directory.Create
            }
            catch (Exception)
            {
                return "共有DB用フォルダの作成に失敗しました。";
            }

            return null;
        }

        public string GetDbBaseDir()
        {
            return GetDbBaseDir(ParentDir, DbId);
        }

        private static string GetDbBaseDir(string parentDir, DbId dbId)
        {
            // Example: parent "C:\p" and hex "ab12" give "C:\p\s-ab12_files".
            return Path.Combine(parentDir, "s-" + dbId.GetHexString() + "_files");
        }
    }
}
