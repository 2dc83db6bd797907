/*
 * Stores named content as files whose names carry a phase suffix ("name#phase"). An in-memory map
 * holds the latest bytes for each name prefix. Each change from SetContent or WriteLogBytes is
 * appended as a checksummed record to the data log of the current phase. Load picks the newest
 * phase description whose listed files all pass their checks, then replays that phase's log so its
 * changes become pending again. A checkpoint starts with BeginCompletePhase, continues through the
 * returned PhaseWriter, and ends with Complete, which writes the next phase description. Files
 * that no kept description references are then deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UtilitiesLib;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using UtilitiesLib.Log;
using DataStructure.Serialization;

namespace DataStructure.Storing
{
    public class DataStore
    {
        internal class LoadArgs // ref callback引数用
        {
            public bool SaveRequest { get; set; }
        }

        private const int FileTypeExist = 8;
        private const int FileTypePhaseDescription = 9;
        private const string ExistFileName = "exist";
        private const string PhaseDescriptionPrefix = "phase";
        private const string DataLogPrefix = "log";
        private const string DataLogExt = ".dlog";
        private const string CategoryPrefix = "cat-";
        /// <summary>
        /// Number of most recently completed phase descriptions whose files CleanupOldFiles keeps
        /// on disk.
        /// </summary>
        private const int KeepingPhaseFileMax = 2;
        private readonly Action<string, Exception> _writeErrorLogAction;

        private DataStructure.Serialization.IDataSerializer _serializer;

        /// <summary>
        /// Each entry is tagged with a phase. An entry tagged Phase+1 has changed since the last
        /// checkpoint, and BeginCompletePhase writes only such entries unless forced. An entry
        /// tagged with the current or an older phase is already on disk.
        /// </summary>
        private Dictionary<string, ContentData> _contentDataDic = new Dictionary<string, ContentData>();
        /// <summary>
        /// Null until the first checkpoint that writes a description. After that the cached result
        /// stops ExistDb being read again.
        /// </summary>
        private bool? _hasExistFile;
        private PhaseDescriptionContent _phaseDescription;
        private BinaryWriter _dataLogWriter;
        private bool _completing = false;
        /// <summary>
        /// Set by Abort. From then on WriteDataLog drops every item without opening a log file.
        /// </summary>
        private bool _aborted = false;

        /// <summary>
        /// Descriptions written by this instance, oldest first. CleanupOldFiles trims the queue
        /// down to KeepingPhaseFileMax entries.
        /// </summary>
        private Queue<PhaseDescriptionContent> _savedPhaseDescriptionQueue = new Queue<PhaseDescriptionContent>();
        /// <summary>
        /// Used instead of files when the serializer returns no directory for a category.
        /// </summary>
        private Dictionary<string, byte[]> _binaryDataDic = new Dictionary<string, byte[]>();

        private const string BinaryDataExt = ".dat";

        /// <summary>
        /// db.Age recorded after a successful Load or a completed checkpoint. It stays -1 until
        /// then.
        /// </summary>
        public long SavedDbAge { get; private set; }
        public long Phase
        {
            get { return this.PhaseDescription.Phase; }
        }

        public PhaseDescriptionContent PhaseDescription
        {
            // Creating a phase 0 description with no files on demand means Phase reads 0 before
            // any Load.
            get
            {
                if (_phaseDescription == null)
                {
                    _phaseDescription = new PhaseDescriptionContent();
                }
                return _phaseDescription;
            }
            set
            {
                _phaseDescription = value;
            }
        }

        public IWriter DumpWriter
        {
            get
            {
                return _serializer.DumpWriter;
            }
        }

        public string BaseDir
        {
            get
            {
                return _serializer.GetFilePath(null, null);
            }
        }

        internal Action<long> CleanAction { get; set; }

        internal event EventHandler ContentUpdated;

        internal DataStore(DataStructure.Serialization.IDataSerializer serializer, Action<string, Exception> writeErrorLogAction)
        {
            _serializer = serializer;
            _writeErrorLogAction = writeErrorLogAction;
            this.SavedDbAge = -1;
        }

        public void SwitchSerializer(IDataSerializer serializer)
        {
            _serializer = serializer;
        }

        /// <summary>
        /// Phase 0 gives the bare prefix. For example GetName("log", 3) gives "log#3" and
        /// GetName("log", 0) gives "log".
        /// </summary>
        internal static string GetName(string namePrefix, long phase)
        {
            if (phase == 0) return namePrefix;
            else return string.Format("{0}#{1}", namePrefix, phase);
        }

        /// <summary>
        /// Inverse of GetName for the prefix part: "data#12" gives "data", and a name without '#'
        /// is returned whole.
        /// </summary>
        private static string GetNamePrefix(string name)
        {
            var pos = name.IndexOf('#');
            if (pos >= 0) return name.Substring(0, pos);
            else return name;
        }

        /// <summary>
        /// Only digits after the last '#' at the end of the name count, so "phase#7" gives 7. A
        /// name without such a suffix gives 0, and a number too large for long also gives 0 because
        /// the TryParse result is ignored. The regex group is named "phase", the same text as
        /// PhaseDescriptionPrefix.
        /// </summary>
        private static long GetPhase(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var m = PhaseOfNameRegex.Match(name);
            if (!m.Success) return 0;
            long phase;
            long.TryParse(m.Groups[PhaseDescriptionPrefix].Value, out phase);
            return phase;
        }
        private static readonly Regex PhaseOfNameRegex = new Regex("#(?<phase>\\d+)$", RegexOptions.Compiled);

        internal static string GetPhaseDescriptionName(long phase)
        {
            return GetName(PhaseDescriptionPrefix, phase);
        }

        /// <summary>
        /// The log of phase p records changes made after phase p was checkpointed. Load therefore
        /// replays it into phase p + 1.
        /// </summary>
        private string GetDataLogFilePath(long phase)
        {
            var name = GetName(DataLogPrefix, phase);
            return _serializer.GetFilePath(name, DataLogExt);
        }

        #region exist

        private static void CreateExistFile(IDataSerializer serializer)
        {
            var content = new ExistDbContent()
            {
                CreatedDateTime = DateTime.Now,
            };
            serializer.WriteContent(ExistFileName, FileTypeExist, content);
        }

        /// <summary>
        /// Returns true only when the marker can be read and holds a timestamp later than
        /// DateTime.MinValue. Any exception while reading is treated as no database.
        /// </summary>
        public static bool ExistDb(IDataSerializer serializer)
        {
            try
            {
                var content = serializer.ReadContent<ExistDbContent>(ExistFileName, FileTypeExist);
                if (content != null && content.CreatedDateTime > DateTime.MinValue) return true;
            }
            catch (Exception)
            {
                // nop
            }
            return false;
        }

        #endregion

        #region content

        /// <summary>
        /// New content is tagged with Phase + 1 so that the next checkpoint writes it. When the
        /// serialized bytes equal those already held for the prefix, nothing is logged, stored or
        /// signalled. The log record is written before the map is updated. A change that reached
        /// the log is therefore replayed by Rollforward on the next Load, even if the process stops
        /// before it is checkpointed.
        /// </summary>
        public void SetContent<T>(string namePrefix, int fileTypeId, T content, bool writeLog = true)
            where T : class
        {
            var newPhase = this.Phase + 1;
            var data = ContentData.Create(fileTypeId, content, newPhase);
            if (this.ContentEquals(namePrefix, data)) return;

            if (writeLog)
            {
                var logItem = new LogItemContent(namePrefix, data);
                this.WriteDataLog(logItem);
            }
            _contentDataDic[namePrefix] = data;
            this.ContentUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A prefix that is not in the map counts as changed.
        /// </summary>
        private bool ContentEquals(string namePrefix, ContentData newData)
        {
            ContentData oldData;
            if (!_contentDataDic.TryGetValue(namePrefix, out oldData)) return false;
            return ObjectUtility.BytesEquals(oldData.Bytes, newData.Bytes);
        }

        /// <summary>
        /// On a miss the file comes from the current phase description. A prefix the description
        /// does not list falls back to the bare phase 0 name. The loaded data is cached with the
        /// phase it was read from, which is not newer than Phase. BeginCompletePhase therefore
        /// skips it, and the file is not rewritten until SetContent changes it.
        /// </summary>
        public T GetContent<T>(string namePrefix, int fileTypeId) where T : class
        {
            ContentData data;
            if (!_contentDataDic.TryGetValue(namePrefix, out data))
            {
                var fileDescription = this.PhaseDescription.GetFileDescription(namePrefix);
                var name = fileDescription?.GetName() ?? GetName(namePrefix, 0);

                var bytes = this.ReadBytes(name, fileTypeId);
                var phase = fileDescription?.Phase ?? 0;
                var typeName = typeof(T).FullName;
                data = new ContentData(phase, typeName, fileTypeId, bytes);

                _contentDataDic[namePrefix] = data;
            }
            return data.GetReadContent<T>();
        }

        private byte[] ReadBytes(string name, int fileTypeId)
        {
            return _serializer.ReadBytes(name, fileTypeId);
        }

        #endregion

        /// <summary>
        /// Items built here have FileTypeId 0, which makes them direct. Rollforward passes them to
        /// its callback instead of putting them in _contentDataDic.
        /// </summary>
        internal void WriteLogBytes(string namePrefix, byte[] bytes)
        {
            var logItem = new LogItemContent(namePrefix, bytes);
            this.WriteDataLog(logItem);
        }

        #region DataLog

        /// <summary>
        /// Opens the log of the current phase on first use; File.Create replaces any existing file
        /// at that path. Each record is an int32 length, the compressed JSON bytes, then the
        /// checksum. Flushing after every record keeps finished records on disk, and ReadLogItem
        /// stops at a half-written last record. When the serializer gives no path, nothing is
        /// logged.
        /// </summary>
        private void WriteDataLog(LogItemContent logItem)
        {
            if (_aborted) return;

            if (_dataLogWriter == null)
            {
                var path = this.GetDataLogFilePath(this.Phase);
                if (path == null) return;

                FileUtility.PreparePath(path);
                _dataLogWriter = new BinaryWriter(File.Create(path));
            }
            var bytes = JsonUtility.Serialize(logItem, isCompress: DataLogCompress);
            var checksum = Checksum.GetChecksum(bytes);

            _dataLogWriter.Write(bytes.Length);
            _dataLogWriter.Write(bytes);
            _dataLogWriter.Write(checksum);
            _dataLogWriter.Flush();
        }
        private const bool DataLogCompress = true;

        #endregion DataLog

        #region load db

        ///<summary>Phase最新のファイルが読み込まれる。ロールフォワードが実行される。</summary>
        internal bool Load(IDatabase db, Func<LoadArgs, bool> loadFunc, Action<LogItemContent> rollForwardAction, Action saveAction)
        {
            var phaseDescription = FindLatestPhaseDescription(_serializer, _writeErrorLogAction);
            this.PhaseDescription = phaseDescription;
            var currentPhase = phaseDescription.Phase;

            var args = new LoadArgs();
            // Returning false stops the load before SavedDbAge is set and before any roll-forward.
            // loadFunc may also set SaveRequest to force a save.
            if (!loadFunc(args)) return false;

            this.SavedDbAge = db.Age;

            var rollforwarded = false;
            var dataLogPath = this.GetDataLogFilePath(currentPhase);
            // The log exists only if changes were logged after the loaded phase. Replaying with
            // currentPhase + 1 marks those entries as pending for the next checkpoint.
            if (File.Exists(dataLogPath))
            {
                var nextPhase = currentPhase + 1;
                rollforwarded = this.Rollforward(dataLogPath, rollForwardAction, nextPhase);
            }

            // saveAction runs when the log supplied anything or loadFunc asked for it. CleanFiles
            // then spans from the loaded phase up to this.Phase as it stands after the save.
            if (rollforwarded || args.SaveRequest) saveAction();

            CleanFiles(currentPhase, this.Phase, _serializer, this.CleanAction);
            return true;
        }

        /// <summary>
        /// The range is just the current phase. Every other phase-suffixed file in the base
        /// directory is deleted unless the current description lists it.
        /// </summary>
        internal void CleanupAllOldFiles()
        {
            CleanFiles(Phase, Phase, _serializer, this.CleanAction);
        }

        /// <summary>
        /// The kept set is the union of the files listed by the descriptions from minPhase to
        /// maxPhase. Only files with '#' in their name are considered, and names without a numeric
        /// suffix (phase 0) are never deleted. For example, with range 4..5, "data#2" survives if
        /// phase#5 lists it, while an unlisted "data#3" and "phase#3" are deleted. cleanAction
        /// receives minPhase before any file is touched.
        /// </summary>
        private static void CleanFiles(long minPhase, long maxPhase, IDataSerializer serializer, Action<long> cleanAction)
        {
            if (cleanAction != null) cleanAction(minPhase);

            var usingFiles = new HashSet<string>();
            for (long p = minPhase; p <= maxPhase; p++)
            {
                var name = GetPhaseDescriptionName(p);
                var phaseDescription = ReadPhaseDescriptionContent(serializer, name);
                var pdfiles = phaseDescription?.Files;
                if (pdfiles != null) usingFiles.AddRange(pdfiles.Select(file => file.GetName()));
            }

            var paths = Directory.GetFiles(serializer.GetFilePath(null, null), "*#*");
            foreach (var path in paths)
            {
                var fileName = Path.GetFileNameWithoutExtension(path);
                var phase = GetPhase(fileName);
                if (phase == 0) continue; // unknown file
                if (minPhase <= phase && phase <= maxPhase) continue;
                if (usingFiles.Contains(fileName)) continue;
                FileUtility.SafeDeleteFile(path);
            }
        }

        /// <summary>
        /// Reads records until ReadLogItem returns null. A direct item goes to the callback. Any
        /// other item replaces the map entry for its prefix with data tagged nextPhase, so a later
        /// record for the same prefix wins. Exceptions accepted by CanCatch become a
        /// DbFatalException naming the phase. The result is true if at least one record was
        /// applied.
        /// </summary>
        private bool Rollforward(string dataLogPath, Action<LogItemContent> rollforwardAction, long nextPhase)
        {
            var isRollforwarded = false;
            try
            {
                using (var reader = FileUtility.OpenBinaryReader(dataLogPath))
                {
                    while (true)
                    {
                        var logItem = ReadLogItem(reader);
                        if (logItem == null) break; // success

                        if (logItem.IsDirect())
                        {
                            rollforwardAction(logItem);
                        }
                        else
                        {
                            var namePrefix = logItem.NamePrefix;
                            var data = new ContentData(nextPhase, logItem.TypeName, logItem.FileTypeId, logItem.Bytes);
                            _contentDataDic[namePrefix] = data;
                        }
                        isRollforwarded = true;
                    }
                }
            }
            catch (Exception ex) when (ex.CanCatch())
            {
                var message = $"Rollforward error: nextPhase={nextPhase}";
                throw new DbFatalException(message, ex);
            }
            return isRollforwarded;
        }

        /// <summary>
        /// Returns null for an end mark (length zero or less), a short read, a checksum mismatch,
        /// or an end of stream in the middle of a record. A damaged tail therefore ends the replay
        /// quietly, and the records before it remain applied.
        /// </summary>
        public static LogItemContent ReadLogItem(BinaryReader reader)
        {
            try
            {
                var dataLength = reader.ReadInt32();
                if (dataLength <= 0) return null; // end mark
                var bytes = reader.ReadBytes(dataLength);
                if (bytes.Length != dataLength) return null; // logger write error
                var checksum = reader.ReadInt32();
                if (checksum != Checksum.GetChecksum(bytes)) return null; // logger write error
                return JsonUtility.Deserialize<LogItemContent>(bytes, isCompress: DataLogCompress);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        internal static PhaseDescriptionContent FindLatestPhaseDescription(
            IDataSerializer serializer,
            Action<string, Exception> writeErrorLogAction = null)
        {
            var prefix = PhaseDescriptionPrefix;
            // Sorting by the parsed number rather than by string puts "phase#10" after "phase#9".
            // The bare "phase" name sorts as phase 0.
            var descriptionNames = serializer.GetNames(prefix).OrderBy(GetPhase).ToArray();

            // Tries descriptions from newest to oldest. A description that cannot be read, or that
            // fails CheckDescription (wrong phase, missing or resized file, or a file the
            // serializer rejects), is logged as a warning and skipped.
            for (var i = descriptionNames.Length - 1; i >= 0; i--)
            {
                var name = descriptionNames[i];
                var phase = GetPhase(name);
                var content = ReadPhaseDescriptionContent(serializer, name);
                if (content == null)
                {
                    if (writeErrorLogAction != null) writeErrorLogAction("Warning: FindLatestPhaseDescription() ReadContent failed: " + name, null);
                    continue;
                }
                var errorMessage = content.CheckDescription(phase, serializer);
                if (errorMessage == null) return content;
                if (writeErrorLogAction != null) writeErrorLogAction("Warning: FindLatestPhaseDescription() Check failed: " + name + ", \"" + errorMessage + "\"", null);
            }
            // When no description passes, a phase 0 description is built from every stored name
            // that has no phase suffix.
            const long defaultPhase = 0;
            var defaultFiles = GetFileDescriptions(serializer, defaultPhase);
            return new PhaseDescriptionContent(defaultPhase, defaultFiles);
        }

        /// <summary>
        /// Access, IO and serialization failures return null so the caller can move on to an older
        /// phase. Other exceptions propagate.
        /// </summary>
        private static PhaseDescriptionContent ReadPhaseDescriptionContent(IDataSerializer serializer, string name)
        {
            try
            {
                return serializer.ReadContent<PhaseDescriptionContent>(name, FileTypePhaseDescription);
            }
            catch (UnauthorizedAccessException)
            {
                // nop
            }
            catch (IOException)
            {
                // nop
            }
            catch (SerializingException)
            {
                // nop
            }
            return null;
        }

        private static FileDescriptionContent[] GetFileDescriptions(IDataSerializer serializer, long phase)
        {
            return serializer.GetNames(string.Empty)
                .Where(name => GetPhase(name) == phase)
                .Select(name => new FileDescriptionContent(GetNamePrefix(name), phase, serializer))
                .ToArray();
        }

        #endregion

        #region checkpoint

        /// <summary>
        /// Writes every pending entry to "prefix#newPhase" now. When forced, every entry is
        /// written. Entries with null Bytes are skipped. The new description is written only later,
        /// when the returned PhaseWriter's Complete runs completingAction with these files plus any
        /// added through the writer.
        /// </summary>
        internal PhaseWriter BeginCompletePhase(IDatabase db, bool forced, bool cleanup)
        {
            _completing = true;
            var newPhase = this.Phase + 1;
            var fileList = new List<FileDescriptionContent>();

            if (forced)
            {
                foreach (var file in PhaseDescription.Files)
                {
                }
            }
            foreach (var kv in _contentDataDic)
            {
                var namePrefix = kv.Key;
                var data = kv.Value;
                if (!forced && newPhase > data.Phase) continue; // already written in past

                if (data.Bytes == null) continue; // no content

                var name = GetName(namePrefix, newPhase);
                _serializer.WriteBytes(name, data.FileTypeId, data.Bytes);
                fileList.Add(this.CreateFileDescriptionContent(namePrefix, newPhase));
            }

            Action<FileDescriptionContent[]> completingAction = files =>
            {
                // The log is closed before anything else, so the next logged change opens a log
                // for whatever Phase is at that point. If no files were produced, the method
                // returns here and Phase does not change.
                this.CloseDataLog();
                if (files == null || files.Length == 0) return; // no checkpoint

                // Prefixes not rewritten this phase keep their entries from the previous
                // description. A single description can therefore list files from several phases.
                var phaseDescriptionFiles = this.PhaseDescription.MergeFiles(files);

                var phaseDescriptionName = GetPhaseDescriptionName(newPhase);
                var content = new PhaseDescriptionContent(newPhase, phaseDescriptionFiles);
                _serializer.WriteContent(phaseDescriptionName, FileTypePhaseDescription, content);

                // The exist marker is checked and, if needed, created only after the first
                // description has been written.
                if (!_hasExistFile.GetValueOrDefault())
                {
                    _hasExistFile = ExistDb(_serializer);
                    if (!_hasExistFile.GetValueOrDefault())
                    {
                        CreateExistFile(_serializer);
                        _hasExistFile = true;
                    }
                }

                this.SavedDbAge = db.Age;
                // Phase advances to newPhase only at this point. Until then new SetContent calls
                // still tag their data with the old Phase + 1.
                this.PhaseDescription = content;

                if (cleanup) this.CleanupOldFiles(content);
            };

            Action disposingAction = () => { _completing = false; };

            // A forced checkpoint hands -1 to the PhaseWriter instead of the age saved last.
            var dbAge = forced ? -1 : this.SavedDbAge;
            return new PhaseWriter(newPhase, dbAge, _serializer, fileList, completingAction, disposingAction);
        }

        internal void Abort()
        {
            this.CloseDataLog();
            _aborted = true;
        }

        private void CloseDataLog()
        {
            // The field is cleared inside the using statement, which then disposes the previous
            // writer. A null writer is allowed.
            using (_dataLogWriter) { _dataLogWriter = null; }
        }

        /// <summary>
        /// For example, with three queued descriptions fifo is 1. The files listed by the newest
        /// two are kept. The oldest description file and its data log are deleted, along with any
        /// of its listed files that the kept descriptions do not list.
        /// </summary>
        private void CleanupOldFiles(PhaseDescriptionContent phaseDescription)
        {
            _savedPhaseDescriptionQueue.Enqueue(phaseDescription);
            const int keepingPhaseMax = KeepingPhaseFileMax;
            var fifo = _savedPhaseDescriptionQueue.Count - keepingPhaseMax;
            if (fifo <= 0) return; // no old files

            var keepingFileNames = new HashSet<string>();
            var keepingContents = _savedPhaseDescriptionQueue.ToArray();
            for (var i = fifo; i < keepingContents.Length; i++)
            {
                var files = keepingContents[i]?.Files;
                if (files != null) keepingFileNames.AddRange(files.Select(file => file.GetName()));
            }

            for (var i = 0; i < fifo; i++)
            {
                var content = _savedPhaseDescriptionQueue.Dequeue();

                var phaseDescriptionName = GetPhaseDescriptionName(content.Phase);
                var path = _serializer.GetFilePath(phaseDescriptionName, null);
                FileUtility.SafeDeleteFile(path);
                FileUtility.SafeDeleteFile(this.GetDataLogFilePath(content.Phase));

                var files = content?.Files;
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        var name = file.GetName();
                        if (keepingFileNames.Contains(name)) continue;
                        path = _serializer.GetFilePath(name, null);
                        FileUtility.SafeDeleteFile(path);
                    }
                }
            }
        }

        private FileDescriptionContent CreateFileDescriptionContent(string namePrefix, long phase)
        {
            return new FileDescriptionContent(namePrefix, phase, _serializer);
        }

        #endregion

        #region DbSchemata

        internal DbSchemaContent ReadDbSchemata(string namePrefix)
        {
            var name = this.PhaseDescription.GetName(namePrefix);
            if (name == null) return null;
            return _serializer.ReadDbSchemata(name);
        }

        internal DataSerializerContext BeginRead(string namePrefix, int fileTypeId)
        {
            var name = this.PhaseDescription.GetName(namePrefix);
            if (name == null) return null;
            return _serializer.BeginRead(name, fileTypeId);
        }

        #endregion

        /// <summary>
        /// When the serializer gives a category directory, the data is written to a file named
        /// category plus id padded to at least three digits; category "img" and id 7 give
        /// "img007.dat". Otherwise the bytes are held in memory under the key "category#id".
        /// </summary>
        public void AddBinaryData(string categoryName, long id, byte[] bytes)
        {
            var path = this.GetBinaryDataPath(categoryName, id);
            if (path == null)
            {
                var key = this.GetBinaryDataKey(categoryName, id);
                _binaryDataDic[key] = bytes;
                return;
            }
            FileUtility.PreparePath(path);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Mirrors AddBinaryData. A missing file or an unknown memory key returns null.
        /// </summary>
        public byte[] GetBinaryData(string categoryName, long id)
        {
            var path = this.GetBinaryDataPath(categoryName, id);
            if (path == null)
            {
                var key = this.GetBinaryDataKey(categoryName, id);
                _binaryDataDic.TryGetValue(key, out var bytes);
                return bytes;
            }
            if (!File.Exists(path)) return null;
            return File.ReadAllBytes(path);
        }

        private string GetBinaryDataKey(string categoryName, long id)
        {
            return $"{categoryName}#{id}";
        }

        private string GetBinaryDataPath(string categoryName, long id)
        {
            var categoryDir = _serializer.GetFilePath(CategoryPrefix, categoryName);
            if (categoryDir == null) return null;
            return Path.Combine(categoryDir, $"{categoryName}{id:D3}{BinaryDataExt}");
        }

        private static readonly Logger Log = Logger.Get(nameof(DataStore));
    }

    public class ExistDbContent
    {
        public DateTime CreatedDateTime { get; set; }
    }

    /// <summary>
    /// One data log record. FileTypeId 0 with a null TypeName marks a direct item from
    /// WriteLogBytes. Other records carry the type and file type needed to rebuild ContentData.
    /// </summary>
    public class LogItemContent
    {
        public string NamePrefix { get; set; }
        public string TypeName { get; set; }
        public int FileTypeId { get; set; }
        public byte[] Bytes { get; set; }

        public LogItemContent() { }
        internal LogItemContent(string namePrefix, ContentData data)
        {
            this.NamePrefix = namePrefix;
            this.TypeName = data.TypeName;
            this.FileTypeId = data.FileTypeId;
            this.Bytes = data.Bytes;
        }

        internal LogItemContent(string namePrefix, byte[] bytes)
        {
            this.NamePrefix = namePrefix;
            this.TypeName = null;
            this.FileTypeId = 0;
            this.Bytes = bytes;
        }

        public bool IsDirect() => FileTypeId == 0;
    }

    public class PhaseDescriptionContent
    {
        public long Phase { get; set; }
        public FileDescriptionContent[] Files { get; set; }

        /// <summary>
        /// Built once, from Files, on the first lookup. Later changes to Files are not seen by
        /// lookups, and two entries with the same NamePrefix make ToDictionary throw.
        /// </summary>
        private Dictionary<string, FileDescriptionContent> _fileDescriptionDic;

        public PhaseDescriptionContent() : this (0, new FileDescriptionContent[0]) { }

        public PhaseDescriptionContent(long phase, FileDescriptionContent[] files)
        {
            this.Phase = phase;
            this.Files = files;
        }

        public string GetName(string namePrefix)
        {
            return this.GetFileDescription(namePrefix)?.GetName();
        }

        public FileDescriptionContent GetFileDescription(string namePrefix)
        {
            if (_fileDescriptionDic == null && this.Files != null)
            {
                _fileDescriptionDic = this.Files.ToDictionary(file => file.NamePrefix);
            }
            FileDescriptionContent fileDescription = null;
            _fileDescriptionDic?.TryGetValue(namePrefix, out fileDescription);
            return fileDescription;
        }

        /// <summary>
        /// Returns the first problem found as text, or null when the phase matches and every listed
        /// file passes Check.
        /// </summary>
        public string CheckDescription(long phase, IDataSerializer serializer)
        {
            if (phase != this.Phase) return $"invalid phase({phase}!={this.Phase})";
            if (this.Files == null) return "empty Files";
            foreach (var file in this.Files)
            {
                if (file == null) return "empty FileDescriptionContent";
                var errorMessage = file.Check(serializer);
                if (errorMessage != null) return errorMessage;
            }
            return null;
        }

        /// <summary>
        /// Files in the argument replace existing entries with the same NamePrefix, and all other
        /// existing entries are kept.
        /// </summary>
        public FileDescriptionContent[] MergeFiles(FileDescriptionContent[] files)
        {
            var fileDictionary = this.Files.ToDictionary(file => file.NamePrefix);
            foreach (var file in files)
            {
                var key = file.NamePrefix;
                fileDictionary[key] = file;
            }
            return fileDictionary.Values.ToArray();
        }
    }

    public class FileDescriptionContent
    {
        public string NamePrefix { get; set; }
        public long Phase { get; set; }
        public long Size { get; set; }

        public FileDescriptionContent() { }

        /// <summary>
        /// Size is the length of the file when this object is created. Check later compares it with
        /// the current length to catch files that were truncated or replaced.
        /// </summary>
        public FileDescriptionContent(string namePrefix, long phase, IDataSerializer serializer)
        {
            this.NamePrefix = namePrefix;
            this.Phase = phase;
            var name = this.GetName();
            this.Size = GetSize(name, serializer);
        }

        /// <summary>
        /// A null path gives 0. A missing file makes FileInfo.Length throw, and Check turns that
        /// exception into an error message.
        /// </summary>
        private static long GetSize(string name, IDataSerializer serializer)
        {
            var path = serializer.GetFilePath(name, null);
            if (path == null) return 0;
            var info = new FileInfo(path);
            return info.Length;
        }

        public string GetName()
        {
            return DataStore.GetName(this.NamePrefix, this.Phase);
        }

        /// <summary>
        /// Checks, in order, the field ranges, the current file size and the serializer's own
        /// check, and returns the first failure. Any exception is returned as its type name and
        /// message instead of being thrown.
        /// </summary>
        public string Check(IDataSerializer serializer)
        {
            try
            {
                if (string.IsNullOrEmpty(this.NamePrefix) || this.Phase < 0 || this.Size < 0)
                {
                    return "error FileDescriptionContent";
                }

                var name = GetName();
                var fileSize = GetSize(name, serializer);
                if (fileSize != this.Size)
                {
                    return $"invalid file size: {fileSize}!={this.Size} ({this.NamePrefix}#{this.Phase})";
                }

                if (!serializer.CheckFile(name))
                {
                    return $"invalid file: {this.NamePrefix}#{this.Phase} (size={this.Size})";
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex.GetType().Name + ": " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Handed out by BeginCompletePhase. Files are written through BeginWrite or WriteDbSchemata,
    /// and Complete then writes the phase description. Dispose runs the disposing action, which
    /// clears DataStore's completing flag whether or not Complete was called.
    /// </summary>
    internal class PhaseWriter : IDisposable
    {
        private readonly long _phase;
        private readonly IDataSerializer _serializer;
        private readonly List<FileDescriptionContent> _fileList;
        private readonly Action<FileDescriptionContent[]> _completingAction;
        private readonly Action _disposingAction;

        public DataStructure.Serialization.IDataSerializer Serializer
        {
            get
            {
                return _serializer;
            }
        }

        public long SavedDbAge { get; }

        public IWriter DumpWriter
        {
            get
            {
                return _serializer.DumpWriter;
            }
        }

        internal PhaseWriter(
            long phase,
            long savedDbAge,
            IDataSerializer serializer,
            List<FileDescriptionContent> fileList,
            Action<FileDescriptionContent[]> completingAction,
            Action disposingAction)
        {
            _phase = phase;
            this.SavedDbAge = savedDbAge;
            _serializer = serializer;
            _fileList = fileList;
            _completingAction = completingAction;
            _disposingAction = disposingAction;
        }

        private void AddFileList(string namePrefix, long phase)
        {
            var file = new FileDescriptionContent(namePrefix, phase, _serializer);
            _fileList.Add(file);
        }

        public bool WriteDbSchemata(string namePrefix, DbSchemaContent content, bool compress = true)
        {
            var name = DataStore.GetName(namePrefix, _phase);
            var isWritten = _serializer.WriteDbSchemata(name, content, compress);
            if (isWritten) AddFileList(namePrefix, _phase);
            return isWritten;
        }

        /// <summary>
        /// The file is added to the phase's list only when the context is disposed with isCompleted
        /// true. A write that never completes is left out of the description.
        /// </summary>
        public DataSerializerContext BeginWrite(string namePrefix, int fileTypeId, bool compress = true)
        {
            var name = DataStore.GetName(namePrefix, _phase);
            var serializerContext = _serializer.BeginWrite(name, fileTypeId, compress);
            serializerContext.AddDisposingAction(isCompleted =>
            {
                if (isCompleted) AddFileList(namePrefix, _phase);
            });
            return serializerContext;
        }

        /// <summary>
        /// Passes a copy of every file gathered so far, both those from BeginCompletePhase and
        /// those added here, to the completing action.
        /// </summary>
        public void Complete()
        {
            _completingAction?.Invoke(_fileList.ToArray());
        }

        public void Dispose()
        {
            _disposingAction?.Invoke();
        }
    }
}
