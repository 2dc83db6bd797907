/*
 * Runs callbacks once the database reaches a given age. Add runs the callback at once with true if
 * that age is already reached, otherwise queues it; Updated records the database's new age and
 * runs, with false, every queued callback whose age is now reached. The check in Add and the age
 * update in Updated share one lock, so each callback is either run by Add or picked up by a later
 * Updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Util {

    /// <summary>
    /// Database が年齢を超えた時の機能を提供します。
    /// </summary>
    public class AgeExecutor {

        private long _dbAge;
        readonly List<AgeAndAction> _actionList = new List<AgeAndAction>();

        public AgeExecutor(IDatabase db) {
            this._dbAge = db.Age;
        }

        public bool Add(long age, Action<bool> action) {
            // 最新の場合、即実行
            if (CheckAndAddAction(age, action)) {
                action(true);
                return true;
            }
            return false;
        }
        public bool Add(long age, Action action) {
            return Add(age, (_) => action());
        }

        private bool CheckAndAddAction(long age, Action<bool> action) {
            lock (this._actionList) {
                // Example: with _dbAge 10, Add(8, a) runs a(true) and returns true, while Add(12,
                // a) queues a and returns false until Updated sees age 12 or more.
                if (age <= this._dbAge) {
                    return true;
                }
                this._actionList.Add(new AgeAndAction() { Age = age, Action = action });
                return false;
            }
        }

        public void Updated(IDatabase db) {
            var age = db.Age;
            // Callbacks run after GetAndRemoveActions has released the lock, so a slow callback
            // does not hold up other threads calling Add.
            Array.ForEach(GetAndRemoveActions(age), _ => _(false));
        }

        /// <summary>
        /// 現在の年齢以下の action 一覧を返します、対象はリストから削除されます
        /// </summary>
        private Action<bool>[] GetAndRemoveActions(long age) {
            lock (this._actionList) {
                this._dbAge = age;
                // The snapshot and RemoveAll happen under one lock, so each queued action is
                // returned exactly once.
                var ret = this._actionList.Where(item => item.Age <= age).Select(item => item.Action).ToArray();
                this._actionList.RemoveAll(item => item.Age <= age);
                return ret;
            }
        }

        class AgeAndAction {
            public long Age { get; set; }
            public Action<bool> Action { get; set; }
        }
    }
}
