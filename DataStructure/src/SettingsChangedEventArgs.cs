/*
 * Event data carrying shared database settings and a completion callback; every call to Complete
 * invokes that callback again.
 */
using System;

namespace DataStructure {
    public class SettingsChangedEventArgs : EventArgs {
        readonly Action _completionAction;
        public WebApiCommon.Db.DbSettingsContent ShareSettings { get; }
        public SettingsChangedEventArgs(WebApiCommon.Db.DbSettingsContent settings, Action completionAction) {
            ShareSettings = settings;
            _completionAction = completionAction;
        }
        public void Complete() {
            _completionAction();
        }
    }
}
