/*
 * Shows the space-level permission flags of one share space as checkboxes and writes edits back
 * into SpaceContent. SetContent stores its inputs, fills each checkbox through a getter/setter
 * pair on the Detail object, and queues one write-back closure per checkbox in _doneActionList.
 * Done runs those closures. The DB detail button first calls Done, then builds a table with one
 * row per DB and shows it in a modal window; on OK, Detail.Dbs is replaced with the rows that
 * still hold a value. SetContent must run before Done or the button is used, since the fields it
 * assigns start as null!.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;
using UiGlobal = UiSupporting.UiGlobal;

namespace Main.DbShare.Permissions
{
    /// <summary>
    /// PermissionsSettingSpacePane.xaml の相互作用ロジック
    /// </summary>
    public partial class PermissionsSettingSpacePane
    {
        private UiGlobal _uiGlobal = null!;
        private SpaceId _spaceId;
        private ShareDbManagement _management = null!;
        /// <summary>
        /// Holds the content this pane edits; checkbox edits reach it only when Done runs, while
        /// DB-table edits are written as soon as the detail window is confirmed.
        /// </summary>
        public SpacePermissionsContent SpaceContent { get; private set; } = null!;
        /// <summary>
        /// Source of the fallback values shown beside each checkbox and in the DB table; when null,
        /// those fallbacks come from the next source in the chain.
        /// </summary>
        private SpacePermissionsContent? _defaultSpaceContent;
        private bool _useDefault;
        /// <summary>
        /// When set, it goes to every checkbox, and the detail button invokes it instead of opening
        /// the window.
        /// </summary>
        private Action? _noEditAction;
        /// <summary>
        /// Filled by SetCheckBoxValue, one entry per checkbox, in the order of the calls in
        /// SetContent.
        /// </summary>
        private readonly List<Action> _doneActionList = new List<Action>();

        public PermissionsSettingSpacePane()
        {
            InitializeComponent();
        }

        public void SetContent(
            UiGlobal uiGlobal, SpaceId spaceId, ShareSpaceProperty spaceProperty, SpacePermissionsContent spaceContent, SpacePermissionsContent? defaultSpaceContent, bool useDefault, Action? noEditAction)
        {
            _uiGlobal = uiGlobal;
            _spaceId = spaceId;
            _management = new ShareDbManagement(_uiGlobal);
            // Any error the management object raises is shown to the user as a message box.
            _management.ErrorOccurred += ((_, args) => _uiGlobal.ShowMessage(args.Message));

            SpaceContent = spaceContent.SerializingClone()!;
            _defaultSpaceContent = defaultSpaceContent;
            _useDefault = useDefault;
            _noEditAction = noEditAction;

            //  Space.

            SetCheckBoxValue(SpaceRenameCheckBox, detail => detail?.SpaceRename, (detail, val) => detail.SpaceRename = val);

            //  Db.

            SetCheckBoxValue(DbOpenCheckBox, detail => detail?.DbOpen, (detail, val) => detail.DbOpen = val);
            SetCheckBoxValue(DbAddCheckBox, detail => detail?.DbAdd, (detail, val) => detail.DbAdd = val);
            SetCheckBoxValue(DbDeleteCheckBox, detail => detail?.DbDelete, (detail, val) => detail.DbDelete = val);
            SetCheckBoxValue(DbRenameCheckBox, detail => detail?.DbRename, (detail, val) => detail.DbRename = val);
            SetCheckBoxValue(DbHistoryCheckBox, detail => detail?.DbHistory, (detail, val) => detail.DbHistory = val);
            SetCheckBoxValue(DbDownloadCheckBox, detail => detail?.DbDownload, (detail, val) => detail.DbDownload = val);
            SetCheckBoxValue(DbRestoreCheckBox, detail => detail?.DbRestore, (detail, val) => detail.DbRestore = val);
            SetCheckBoxValue(DbShowTrashBoxCheckBox, detail => detail?.DbShowTrashBox, (detail, val) => detail.DbShowTrashBox = val);
            SetCheckBoxValue(DbReturnFromTrashBoxCheckBox, detail => detail?.DbReturnFromTrashBox, (detail, val) => detail.DbReturnFromTrashBox = val);

            //  Terminal.

            SetCheckBoxValue(TerminalJoinCheckBox, detail => detail?.TerminalJoin, (detail, val) => detail.TerminalJoin = val);
            SetCheckBoxValue(TerminalReleaseCheckBox, detail => detail?.TerminalRelease, (detail, val) => detail.TerminalRelease = val);

            //  User.

            SetCheckBoxValue(UserManagementCheckBox, detail => detail?.UserManagement, (detail, val) => detail.UserManagement = val);
            SetCheckBoxValue(UserPermissionsCheckBox, detail => detail?.UserPermissions, (detail, val) => detail.UserPermissions = val);
            SetCheckBoxValue(UserHistoryCheckBox, detail => detail?.UserHistory, (detail, val) => detail.UserHistory = val);

            //  Db detail.

            DbDetailButton.Click += ((_, _) =>
            {
                OpenDetailWindow(spaceProperty, GetDbViewInfo, SetDbContents, DbDetailButton);
            });
        }

        /// <summary>
        /// The getter takes a nullable Detail and yields null for a missing Detail, which the
        /// checkbox shows as unset; the setter is only ever given a non-null Detail.
        /// </summary>
        private void SetCheckBoxValue(PermissionsCheckBox checkBox, Func<SpaceDetailPermissionsContent?, bool?> getter, Action<SpaceDetailPermissionsContent, bool?> setter)
        {
            checkBox.NoEditAction = _noEditAction;
            checkBox.UseDefaultValue = _useDefault;

            checkBox.Value = getter(SpaceContent.Detail);
            // With no default content, the default value is null because the getter receives a
            // null Detail.
            checkBox.DefaultValue = getter(_defaultSpaceContent?.Detail);

            _doneActionList.Add(() =>
            {
                var newValue = checkBox.Value;
                // If the value is unchanged, no write happens, so an untouched pane never creates
                // an empty Detail: for example, with Detail null and the checkbox still null, the
                // comparison is null == null and the closure returns.
                if (newValue == getter(SpaceContent?.Detail))
                {
                    return;
                }

                // Detail is created lazily, only when a checkbox really differs from what is
                // stored.
                SpaceContent.Detail ??= new SpaceDetailPermissionsContent();
                setter(SpaceContent.Detail, newValue);
            });
        }

        private void OpenDetailWindow(ShareSpaceProperty spaceProperty, Func<ShareSpaceProperty, PermissionsViewInfo> getViewInfoFunc, Action<PermissionsViewRecord[]> setViewRecordsAction, System.Windows.Controls.Button button)
        {
            // In no-edit mode the action replaces the whole detail flow, and SpaceContent is left
            // as it is.
            if (_noEditAction != null)
            {
                _noEditAction.Invoke();
                return;
            }

            // Flushes the checkboxes first, because GetDbViewInfo uses the space's own flags
            // (detail?.DbOpen and so on) as fallbacks in each row.
            Done();

            var viewInfo = getViewInfoFunc(spaceProperty);

            // An error from the view info is shown with the table's title, and no window opens.
            var error = viewInfo.GetError();
            if (error != null)
            {
                _uiGlobal.ShowMessage(error, viewInfo.Title);
                return;
            }

            var window = new PermissionsSettingDetailWindow(_uiGlobal, viewInfo)
            {
                Owner = ControlUtility.FindWindow(this)
            };
            // Cancelling or closing the window leaves SpaceContent unchanged.
            if (window.ShowDialog() != true)
            {
                return;
            }

            // Reads back the Records of the same viewInfo that was passed to the window.
            setViewRecordsAction(viewInfo.Records);
        }

        private PermissionsViewInfo GetDbViewInfo(ShareSpaceProperty spaceProperty)
        {
            var defaultDetail = _defaultSpaceContent?.Detail;
            var detail = SpaceContent?.Detail;
            var defaultDbDic = defaultDetail?.Dbs;
            var dbDic = detail?.Dbs;

            var records = new List<PermissionsViewRecord>();
            // One row per DB returned for this space, keyed by the DB's id in LongKey.
            foreach (var dbProperty in SpacePermissionsContentRecordGetter.GetDbProperties(spaceProperty))
            {
                var db = dbProperty.Db;
                records.Add(new PermissionsViewRecord
                {
                    LongKey = db,
                    Name = dbProperty.Name,
                    Cells = new[]
                    {
                        new PermissionsViewCell
                        {
                            // The default falls through four sources: the per-DB entry of the
                            // default content, then this space's own flag, then the default
                            // space's flag, then true. For example, with no default entry for the
                            // DB and this space's DbOpen false, the cell shows false. Value is
                            // only the per-DB setting, and null means the DB has no setting of its
                            // own.
                            Text = "開く", DefaultValue = defaultDbDic?.Get(db)?.DbOpen ?? detail?.DbOpen ?? defaultDetail?.DbOpen ?? true,
                            Value = dbDic?.Get(db)?.DbOpen
                        },
                        new PermissionsViewCell
                        {
                            Text = "削除", DefaultValue = defaultDbDic?.Get(db)?.DbDelete ?? detail?.DbDelete ?? defaultDetail?.DbDelete  ?? true,
                            Value = dbDic?.Get(db)?.DbDelete
                        },
                        new PermissionsViewCell
                        {
                            Text = "名前変更", DefaultValue = defaultDbDic?.Get(db)?.DbRename ?? detail?.DbRename ?? defaultDetail?.DbRename ?? true,
                            Value = dbDic?.Get(db)?.DbRename
                        },
                        new PermissionsViewCell
                        {
                            Text = "更新履歴の表示", DefaultValue = defaultDbDic?.Get(db)?.DbHistory ?? detail?.DbHistory ?? defaultDetail?.DbHistory  ?? true,
                            Value = dbDic?.Get(db)?.DbHistory
                        },
                        new PermissionsViewCell
                        {
                            Text = "PCにダウンロード", DefaultValue = defaultDbDic?.Get(db)?.DbDownload ?? detail?.DbDownload ?? defaultDetail?.DbDownload  ?? true,
                            Value = dbDic?.Get(db)?.DbDownload
                        },
                        new PermissionsViewCell
                        {
                            Text = "過去の状態にリストア", DefaultValue = defaultDbDic?.Get(db)?.DbRestore ?? detail?.DbRestore ?? defaultDetail?.DbRestore  ?? true,
                            Value = dbDic?.Get(db)?.DbRestore
                        },
                    }
                });
            }

            return new PermissionsViewInfo
            {
                Title = "DB毎の設定", Label = "DB", Records = records.ToArray()
            };
        }

        /// <summary>
        /// A null result means no DB has a setting, so Dbs is cleared while Detail and its
        /// space-level flags are kept.
        /// </summary>
        private void SetDbContents(PermissionsViewRecord[] viewRecords)
        {
            var dbContents = GetDbContents(viewRecords);
            if (dbContents == null)
            {
                if (SpaceContent.Detail?.Dbs != null)
                {
                    SpaceContent.Detail.Dbs = null;
                }
                return;
            }

            SpaceContent.Detail ??= new SpaceDetailPermissionsContent();
            SpaceContent.Detail.Dbs = dbContents;
        }

        /// <summary>
        /// Reads the cells by position, so this order (open, delete, rename, history, download,
        /// restore) must match the order in which GetDbViewInfo builds them; changing one without
        /// the other would store values under the wrong flags.
        /// </summary>
        private static PermissionsContentDictionary<long, SpaceDbPermissionsContent>? GetDbContents(PermissionsViewRecord[] viewRecords)
        {
            var dbContents = new PermissionsContentDictionary<long, SpaceDbPermissionsContent>();
            foreach (var viewRecord in viewRecords)
            {
                var dbContent = new SpaceDbPermissionsContent();
                var dbId = viewRecord.LongKey;
                var columnIndex = 0;
                dbContent.DbOpen = viewRecord.Cells[columnIndex++].Value;
                dbContent.DbDelete = viewRecord.Cells[columnIndex++].Value;
                dbContent.DbRename = viewRecord.Cells[columnIndex++].Value;
                dbContent.DbHistory = viewRecord.Cells[columnIndex++].Value;
                dbContent.DbDownload = viewRecord.Cells[columnIndex++].Value;
                dbContent.DbRestore = viewRecord.Cells[columnIndex++].Value;

                // Only rows for which HasValue returns true are stored, so a DB whose cells are
                // all left unset gets no entry.
                if (dbContent.HasValue())
                {
                    dbContents[dbId] = dbContent;
                }
            }

            // An empty dictionary becomes null, which makes SetDbContents remove Dbs instead of
            // storing an empty map.
            if (dbContents.Count <= 0)
            {
                return null;
            }

            return dbContents;
        }

        /// <summary>
        /// Runs every write-back closure; callers must call this before reading SpaceContent, and
        /// OpenDetailWindow also calls it before building the DB table.
        /// </summary>
        public void Done()
        {
            foreach (var action in _doneActionList)
            {
                action();
            }
        }
    }
}
