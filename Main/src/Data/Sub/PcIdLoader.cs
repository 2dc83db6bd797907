/*
 * Loads or creates a machine identifier code that is kept in two files. The given path holds the
 * code as a bare JSON string. The same path with "2" appended holds a PcIdContent with the code
 * and a verify value. Load runs under AppData.ProgramDataMutex and tries the suffixed file first,
 * then the plain file, and otherwise creates a new PcId, writing the code back to the files it was
 * missing from. A verify value that doesn't match SystemInfo.GetSystemSerial deletes both files,
 * so a fresh id is created.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;

namespace Main.Data.Sub
{
    public static class PcIdLoader
    {
        /// <summary>
        /// Reads only the suffixed file and never compares or writes the verify value. A missing
        /// file, an invalid code, or an IO or access error all return null.
        /// </summary>
        public static PcIdContent LoadValidContent(string oldPath)
        {
            using (AppData.ProgramDataMutex.Lock())
            {
                try
                {
                    string newPath = GetNewPath(oldPath);
                    if (File.Exists(newPath))
                    {
                        PcIdContent content = JsonUtility.NetDeserialize<PcIdContent>(File.ReadAllBytes(newPath), true);
                        if (PcId.IsValid(content?.Code))
                            return content;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                return null;
            }
        }
        
        private static string GetNewPath([NotNull] string oldPath)
        {
            // For example, "pcid.json" becomes "pcid.json2".
            return oldPath + "2";
        }
        
        /// <summary>
        /// isFirstRun is true only when neither file gave a valid code and a new PcId had to be
        /// created.
        /// </summary>
        public static PcId Load([NotNull] string oldPath, out bool isFirstRun)
        {
            using (AppData.ProgramDataMutex.Lock())
            {
                string newPath = GetNewPath(oldPath);
                long verifyCode = SystemInfo.GetSystemSerial();
                string code = LoadCodeNew(newPath, verifyCode, oldPath);
                if (code != null)
                {
                    // Because forced is false, the plain file is written only if it doesn't exist
                    // yet, so an existing plain file is left untouched.
                    SaveCodeOld(oldPath, code, false);
                    isFirstRun = false;
                    return new PcId(code);
                }
                code = LoadCodeOld(oldPath);
                if (code != null)
                {
                    // Copies a code found only in the plain file into the suffixed file, stamped
                    // with the current verify value.
                    SaveCodeNew(newPath, code, verifyCode);
                    isFirstRun = false;
                    return new PcId(code);
                }
                PcId pcId = PcId.Create();
                // SaveCodeNew catches nothing, so a write failure here propagates out of Load. The
                // plain file is then forced so any invalid content is overwritten.
                SaveCodeNew(newPath, pcId.Code, verifyCode);
                SaveCodeOld(oldPath, pcId.Code, true);
                isFirstRun = true;
                return pcId;
            }
        }
        
        /// <summary>
        /// oldPath is passed only so that a verify mismatch can delete both files together.
        /// </summary>
        private static string LoadCodeNew([NotNull] string newPath, long verifyCode, [NotNull] string oldPath)
        {
            try
            {
                if (File.Exists(newPath))
                {
                    PcIdContent content = JsonUtility.NetDeserialize<PcIdContent>(File.ReadAllBytes(newPath), true);
                    if (PcId.IsValid(content?.Code))
                    {
                        // A current verify value of zero skips the check entirely. A stored Vc of
                        // zero counts as unstamped and is filled in with the current value and
                        // saved.
                        if (verifyCode != 0)
                        {
                            if (content.Vc != 0)
                            {
                                // On a mismatch, both files are deleted and null is returned,
                                // which makes Load fall through to creating a new id.
                                if (verifyCode != content.Vc)
                                {
                                    App.WriteErrorLog("PcId vc error: " + content.Code, null);
                                    DeleteFile(oldPath);
                                    DeleteFile(newPath);
                                    return null;
                                }
                            }
                            else
                            {
                                content.Vc = verifyCode;
                                ReplaceContent(newPath, content);
                            }
                        }
                        return content.Code;
                    }
                    return null;
                }
            }
            catch (IOException ex)
            {
                App.WriteErrorLog(nameof(LoadCodeNew) + " IOException", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                App.WriteErrorLog(nameof(LoadCodeNew) + " UnauthorizedAccessException", ex);
            }
            return null;
        }
        
        private static void ReplaceContent(string path, [NotNull] PcIdContent content)
        {
            // The content is written to a tick-stamped temp file, and the target is then deleted
            // and replaced by a move, so the target is never written in place.
            string tmpFile = string.Format("{0}.{1}", path, DateTime.Now.Ticks);
            FileUtility.SafeDeleteFile(tmpFile);
            byte[] bytes = JsonUtility.NetSerialize(content, true);
            File.WriteAllBytes(tmpFile, bytes);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmpFile, path);
        }
        
        private static void DeleteFile(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        
        [CanBeNull]
        private static string LoadCodeOld(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // The plain file holds just the code, serialized as a JSON string.
                    string code = JsonUtility.NetDeserialize<string>(File.ReadAllBytes(path), true);
                    if (PcId.IsValid(code))
                        return code;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return null;
        }
        
        private static void SaveCodeNew(string path, string code, long verifyCode)
        {
            FileUtility.PreparePath(path);
            // The old file is deleted before writing. Exceptions are not caught here, unlike in
            // SaveCodeOld.
            FileUtility.SafeDeleteFile(path);
            byte[] bytes = JsonUtility.NetSerialize(new PcIdContent { Code = code, Vc = verifyCode }, true);
            File.WriteAllBytes(path, bytes);
        }
        
        private static void SaveCodeOld(string path, string code, bool forced)
        {
            // With forced false, an existing file is kept. IO and access errors are swallowed, so
            // a failed plain write never stops Load.
            if (forced == false && File.Exists(path))
                return;
            try
            {
                FileUtility.PreparePath(path);
                FileUtility.SafeDeleteFile(path);
                byte[] bytes = JsonUtility.NetSerialize(code, true);
                File.WriteAllBytes(path, bytes);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
