/*
 * Snapshot passed to DataChangeNotifier callbacks. It holds the database age, time and
 * share-setting age from before the change, and keeps the database so the current time can be
 * compared with the recorded one.
 */
using DataStructure;
using System;

namespace UiSupporting.UiUtilities {
    /// <summary>
    /// DataChangeNotifierでの通知時点の、データベース情報を渡すクラス
    /// </summary>
    public class DataChangeInfo {
        private readonly IDatabase _db;

        public long LastDbAge { get; }

        public DateTime LastDbNow { get; }

        public long LastShareSettingAge { get; }

        /// <summary>
        /// A negative age marks the first notification. DataChangeNotifier starts at -1, while
        /// GetInitialAge uses 0, so this is false for that instance.
        /// </summary>
        public bool IsInitializing => LastDbAge < 0;

        public bool IsNowUpdated => _db.GetNow() > LastDbNow;

        public DataChangeInfo(IDatabase db, long lastDbAge, DateTime lastDbNow, long lastShareSettingAge) {
            _db = db;
            LastDbAge = lastDbAge;
            LastDbNow = lastDbNow;
            LastShareSettingAge = lastShareSettingAge;
        }

        public static DataChangeInfo GetInitialAge(IDatabase db) {
            var now = db.GetNow();
            return new DataChangeInfo(db, 0, now, 0);
        }
    }
}
