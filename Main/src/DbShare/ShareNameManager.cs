/*
 * Keeps a JSON file of share space and database names and answers name lookups by database id. One
 * shared instance is created under a mutex, with a file path made from the directory and a name
 * carrying the settings suffix. Save merges new server data with the previous file and writes only
 * when the content has changed. It then caches the result and raises ShareNameChanged.
 * GetShareNames serves lookups from the cache and loads the file only when nothing is cached yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UtilitiesLib.Basic;
using UtilitiesLib.Threading;
using DataStructure;
using Main.Data;
using UtilitiesLib.Log;
using WebApiCommon.ShareSpace;

namespace Main.DbShare
{
    public class ShareNameManager
    {
        // Mutexを利用したシングルトン。
        private static ShareNameManager _manager;

        private readonly string _dataPath;
        private readonly MutexHelper _mutex;
        /// <summary>
        /// Optional. While it is null, Save carries no entries over from the previous file.
        /// </summary>
        private Func<IEnumerable<DbId>> _getTargetDbIdsFunc;
        /// <summary>
        /// Replaced by every Load and every Save that writes.
        /// </summary>
        private ShareNameContent _lastContent;

        public event EventHandler ShareNameChanged;

        /// <summary>
        /// クラウド共有スペース名称情報管理クラスのコンストラクタ
        /// </summary>
        /// <param name="dataPath">ファイル保存パス</param>
        /// <param name="mutex">mutex</param>
        private ShareNameManager(string dataPath, MutexHelper mutex)
        {
            _dataPath = dataPath;
            _mutex = mutex;
        }

        private IDisposable Lock()
        {
            return _mutex.Lock();
        }

        /// <summary>
        /// クラウド共有スペース名称情報管理クラスのインスタンス取得
        /// </summary>
        /// <param name="dir">ファイルが配置されるディレクトリ</param>
        /// <param name="mutex">ユーザ管理リソースのmutex</param>
        /// <param name="appSetting">アプリ設定情報</param>
        /// <returns></returns>
        public static ShareNameManager GetInstance(string dir, MutexHelper mutex, AppSetting appSetting)
        {
            // Creation happens under the mutex. The path is computed on every call but used only
            // when the instance is first created.
            using (mutex.Lock()) {
                var dataFile = appSetting.AddSettingSuffix("share_name.json");
                var dataPath = Path.Combine(dir, dataFile);
                if (_manager == null)
                    _manager = new ShareNameManager(dataPath, mutex);
                return _manager;
            }
        }

        /// <summary>
        /// Dbが更新された場合に、共有されてるＤＢを取得しなおす必要がある場合、
        /// それを行なう処理を登録する。
        /// </summary>
        /// <param name="getTargetDbIdsFunc"></param>
        public void SetTargetDbIdsFunc(Func<IEnumerable<DbId>> getTargetDbIdsFunc)
        {
            _getTargetDbIdsFunc = getTargetDbIdsFunc;
        }

        public void Save(ShareSpaceProperty[] shareSpaces)
        {
            // Null input leaves the file and the cache untouched and raises no event.
            if (shareSpaces == null)
                return;
            var db = _getTargetDbIdsFunc?.Invoke();
            var dbIdSet = (db == null) ? new HashSet<DbId>() : new HashSet<DbId>(db);
            var newContent = ShareNameContent.GetContent(shareSpaces);
            // Removes ids found in the new data, leaving the target ids that the server data
            // lacks. For example, targets {A,B,C} with new data holding only A leave {B,C}.
            newContent.Traverse((spaceId, spaceName, dbId, dbName) => dbIdSet.Remove(dbId));

            // 共有スペース情報ファイルが更新された時に、更新されないＤＢの情報を残す。  
            var preContent = Load();
            // Old entries for the remaining ids are added back under their previous space, so they
            // survive a server list that omits them.
            preContent.Traverse((spaceId, spaceName, dbId, dbName) => {
                if (dbIdSet.Contains(dbId))
                    newContent.Add(spaceId, spaceName, dbId, dbName);
            });
            // No write and no event when both serialize the same. Load has already refreshed
            // _lastContent, though.
            if (JsonUtility.SerializingCompare(preContent, newContent))
                return;
            using (Lock()) {
                JsonUtility.SaveObject(newContent, _dataPath);
                _lastContent = newContent;
            }
            // Raised after the lock is released.
            ShareNameChanged?.Invoke(this, EventArgs.Empty);
        }

        private ShareNameContent Load()
        {
            using (Lock()) {
                // A null load result becomes empty content with null Spaces, so callers need no
                // null check on the return value.
                return _lastContent = JsonUtility.LoadObject<ShareNameContent>(_dataPath) ?? new ShareNameContent();
            }
        }

        public ShareNames GetShareNames(DbId dbId)
        {
            if (dbId.IsEmpty)
                return null;
            // The file is read here only when nothing is cached. After that, lookups use the last
            // loaded or saved content.
            var content = _lastContent ?? Load();
            var dbs = content.Spaces;
            if (dbs == null)
                return null;
            // The first match in array order wins if a database id appears under several spaces.
            foreach (var ss in dbs) {
                var dd = ss?.Dbs;
                if (dd == null)
                    continue;
                foreach (var db in dd) {
                    // The null-conditional comparison makes null entries never match.
                    if (db?.Db == dbId.Value) {
                        return new ShareNames {
                            SpaceId = SpaceId.Get(ss.Space),
                            SpaceName = ss.Name,
                            DbName = db.Name,
                        };
                    }
                }
            }
            return null;
        }

        public class ShareNames
        {
            public SpaceId SpaceId { get; set; }
            public string SpaceName { get; set; }
            public string DbName { get; set; }
        }
    }
}
