/*
 * Calls a callback on the UI dispatcher when the database age has changed, and optionally when its
 * current time or its share-setting age has changed. Database events are only forwarded, through
 * BeginInvoke at Loaded priority, to ChangedHandlerInDispatcher. That method reads the current
 * values, stores them as the Last* values and passes the old values in a DataChangeInfo. The
 * constructor runs one check straight away. With a lifetime element, the subscriptions follow its
 * Loaded and Unloaded events; without one they are never removed.
 */
using System.Windows;
using System.Windows.Threading;
using DataStructure;

namespace UiSupporting.UiUtilities {
    /// <summary>
    /// データ変更を通知するためのクラス
    /// </summary>
    public class DataChangeNotifier {
        #region Fields

        private readonly IDatabase _db;
        private readonly Dispatcher _dispatcher;
        private readonly System.Action<DataChangeInfo> _dataChangedAction;
        private readonly bool _shouldNotifyTimeChange;
        private readonly bool _shouldNotifyShareSettingChange;

        #endregion
        #region Properties

        public long LastDbAge { get; private set; }
        public System.DateTime LastDbNow { get; private set; }
        public long LastShareSettingAge { get; private set; }

        #endregion
        #region Constructors

        /// <summary>
        /// Age-only form: time and share-setting changes are not reported, and the callback gets
        /// the previous age, which is -1 on the first call.
        /// </summary>
        public DataChangeNotifier(UiGlobal uiGlobal, FrameworkElement lifetimeElement, System.Action<long> dataChangedAction)
            : this(uiGlobal, lifetimeElement, info => dataChangedAction(info.LastDbAge), false, false) {}

        public DataChangeNotifier(UiGlobal uiGlobal, FrameworkElement lifetimeElement, System.Action<DataChangeInfo> dataChangedAction, bool shouldNotifyTimeChange, bool shouldNotifyShareSettingChange) {
            _db = uiGlobal.Db;
            _dispatcher = uiGlobal.Dispatcher;
            _dataChangedAction = dataChangedAction;
            _shouldNotifyTimeChange = shouldNotifyTimeChange;
            _shouldNotifyShareSettingChange = shouldNotifyShareSettingChange;

            // Sentinel values; DataChangeInfo.IsInitializing treats the negative age as the first
            // notification.
            LastDbAge = -1;
            LastDbNow = System.DateTime.MinValue;
            LastShareSettingAge = -1;

            ChangedHandlerInDispatcher();

            if (lifetimeElement == null) {
                _db.DataChanged += DataChangedHandler;
                if (shouldNotifyShareSettingChange) {
                    _db.ShareSettingAgeChanged += ShareSettingAgeChangedHandler;
                }
            } else {
                // lifetimeElement のイベントを取る(登録・登録解除)

                bool registered = false;

                // IsLoaded になっていた場合
                if (lifetimeElement.IsLoaded) {
                    // 登録
                    registered = true;
                    _db.DataChanged += DataChangedHandler;
                    if (shouldNotifyShareSettingChange) {
                        _db.ShareSettingAgeChanged += ShareSettingAgeChangedHandler;
                    }
                }

                // Loaded になった場合
                lifetimeElement.Loaded += (a, b) => {
                    if (registered) {
                        return;
                    }

                    // 登録
                    registered = true;
                    _db.DataChanged += DataChangedHandler;
                    if (shouldNotifyShareSettingChange) {
                        _db.ShareSettingAgeChanged += ShareSettingAgeChangedHandler;
                    }

                    // Catches up on changes made while no handlers were attached, because no
                    // events were received during that time.
                    ChangedHandlerInDispatcher();
                };

                // Unloaded になった場合
                lifetimeElement.Unloaded += (a, b) => {
                    if (!registered) {
                        return;
                    }

                    // 登録解除
                    registered = false;
                    _db.DataChanged -= DataChangedHandler;
                    if (shouldNotifyShareSettingChange) {
                        _db.ShareSettingAgeChanged -= ShareSettingAgeChangedHandler;
                    }
                };
            }
        }

        #endregion
        #region Methods

        private void DataChangedHandler(object sender, DataChangedEventArg e) {
            // Deferred rather than run inline, so the check runs on the dispatcher thread. A
            // queued check that finds nothing new returns without calling back.
            _dispatcher.BeginInvoke((System.Action) ChangedHandlerInDispatcher, DispatcherPriority.Loaded);
        }

        private void ShareSettingAgeChangedHandler(object sender, System.EventArgs e) {
            _dispatcher.BeginInvoke((System.Action) ChangedHandlerInDispatcher, DispatcherPriority.Loaded);
        }

        private void ChangedHandlerInDispatcher() {
            long dbAge = _db.Age;
            System.DateTime dbNow = _db.GetNow();
            long shareSettingAge = _db.ShareSettingAge;
            long oldDbAge = LastDbAge;
            System.DateTime oldDbNow = LastDbNow;
            long oldShareSettingAge = LastShareSettingAge;

            LastDbAge = dbAge;
            LastDbNow = dbNow;
            LastShareSettingAge = shareSettingAge;

            // A watched share-setting change always reports. Otherwise an unchanged age reports
            // only when time changes are watched and the time differs. For example, age 5→5 with
            // the same time gives no call; age 5→6 always calls.
            if (_shouldNotifyShareSettingChange && shareSettingAge != oldShareSettingAge) {
                // 共有設定の情報が変更された場合
            } else if (dbAge == oldDbAge) {
                if (!_shouldNotifyTimeChange) {
                    return;
                } else if (dbNow == oldDbNow) {
                    return;
                }
            }

            // The info carries the previous values, so the callback can compare them with the
            // database's current state.
            _dataChangedAction(new DataChangeInfo(_db, oldDbAge, oldDbNow, oldShareSettingAge));
        }

        #endregion
    }
}
