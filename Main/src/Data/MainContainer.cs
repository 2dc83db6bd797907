using CommonData;
using DataStructure;
using DataStructure.Config;
using DataStructure.Net;
using DataStructure.Permissions;
using DataStructure.Serialization;
using DataStructure.Storing;
using DataStructure.Util;
using Brirarel;
using InfoBase;
using Main.Card;
using Main.Card.LayoutManagement;
using Main.ConditionalFormatting;
using Main.Cti;
using Main.DbShare;
using Main.FileExchange;
using Main.LayoutKeeping;
using Main.MainPanes;
using Main.Net;
using Main.Output;
using Main.Parts;
using Main.Parts.Filter;
using Main.Parts.RecordSelection;
using Main.Print;
using Main.Restricting;
using Main.Settings;
using Main.TableManagement;
using Main.ValueList;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UiSupporting;
using UiSupporting.ConditionalFormatting;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using UiSupporting.ValueList;
using UtilitiesLib.Basic;
using UtilitiesLib.Debugging;
using UtilitiesLib.IO;
using UtilitiesLib.Log;
using WebApiCommon.Db;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.Data
{
    public class MainContainer : IGlobalContainer, IDisposable
    {
        private static readonly Logger Log = Logger.Get();

        public const string DbDirSubName = "db";

        public IDatabase Db { get; }
        public DataStore DataStore { get; }
        public DbPermissionsHolder DbPermissions { get; }

        public GlobalSettingManager GlobalSettingManager { get; }
        public IGlobalSetting GlobalSetting => GlobalSettingManager;

        public DefaultSettingKeeper DefaultSettingKeeper { get; set; }

        private readonly MainContainerContent _content;

        public FilterKeeper FilterKeeper { get; }

        public LayoutKeeper LayoutKeeper { get; }
        public IFieldWidthManager FieldWidthManager => LayoutKeeper.FieldWidthManager;

        public TableLayoutManager TableLayoutManager { get; }

        public ConditionalFormattingManager ConditionalFormattingManager { get; }

        public IConditionalFormattingManager GetConditionalFormattingManager() => ConditionalFormattingManager;

        public OutputManager OutputManager { get; }

        public ValueListItemsManager ValueListItemsManager { get; private set; }

        public IRecordSelectionManager RecordSelectionManager { get; private set; }

        public CardManager CardManagerReal { get; private set; }
        public ICardManager CardManager => CardManagerReal;

        public MultiValueEditManager MultiValueEditManager { get; private set; }
        public LongTextEditManager LongTextEditManager { get; private set; }

        public TableManager TableManager { get; private set; }

        public ITableManager GetTableManager() => TableManager;

        public ValueListWindowManager ValueListWindowManager { get; private set; }

        public FileExchanger FileExchanger { get; private set; }

        public PrintManager PrintManager { get; private set; }

        public ShareManager ShareManager { get; private set; }

        public CtiManager CtiManager { get; private set; }

        private DataFileLock _dataFileLock;

        private ContainerType _type = ContainerType.None;

        private MainWindow _mainWindow = null;

        public SpaceId SpaceId { get; internal set; }

        public MainContainer(string dbBasePath, Restriction restriction, TelNoSplitter splitter, bool load, DbId shareDbId, UserControlDbInfoContent userControlDbInfo)
            : this(null, dbBasePath, restriction, splitter, null, load, shareDbId, userControlDbInfo, null) { }

        /// <summary>
        /// The container of the database that dataFileLock holds (none: a container without a database); the share
        /// id defaults to the lock's.
        /// </summary>
        public MainContainer(DataFileLock dataFileLock, Restriction restriction, TelNoSplitter splitter, WindowChecker windowChecker, bool load = false, DbId? shareDbId = null, UserControlDbInfoContent userControlDbInfo = null, DbDetailPermissionsContent dbPermissions = null)
            : this(dataFileLock, dataFileLock?.BasePath, restriction, splitter, windowChecker, load, shareDbId ?? dataFileLock?.ShareDbId ?? DbId.Empty, userControlDbInfo, dbPermissions) { }

        private MainContainer(DataFileLock dataFileLock, string dbBasePath, Restriction restriction, TelNoSplitter splitter, WindowChecker windowChecker, bool load, DbId shareDbId, UserControlDbInfoContent userControlDbInfo, DbDetailPermissionsContent dbPermissions)
        {
            SetDataFileLock(dataFileLock);

            var dataSerializer = CreateDataSerializer(dbBasePath);
            Db = CreateDatabase(shareDbId, dataSerializer, restriction, splitter, userControlDbInfo);
            DataStore = Db.GetDataStore();
            DbPermissions = new DbPermissionsHolder(Db, dbPermissions);

            Db.DataChanged += DbDataChanged;
            Db.SessionChanged += DbSessionChanged;
            Db.CustomDataReceived += DbCustomDataReceived;
            Db.ShareSettingsChanged += DbShareSettingsChanged;

            if (load && !LoadDb(Db))
            {
                App.RunExit(AppExitCode.DbLoadError);
                return;
            }

            _content = MainContainerContent.Load(DataStore);

            GlobalSettingManager = new GlobalSettingManager(this, _content.Global);
            DefaultSettingKeeper = new DefaultSettingKeeper(this, _content.Default);
            FilterKeeper = FilterKeeper.Create(_content.Filter, Db);
            LayoutKeeper = LayoutKeeper.Load(this, DataStore, windowChecker, _content.DataGridFieldWidthDbShared);
            TableLayoutManager = new TableLayoutManager(this, _content.TableLayout);
            ConditionalFormattingManager = new ConditionalFormattingManager(this, _content.Format);
            OutputManager = new OutputManager(this, _content.OutputTemplate, _content.OutputSetting);

#if DEBUG
            if (!Db.IsShare())
            {
                SetDebugSetting(Db);
            }
#endif

            if (!Db.IsShare())
            {
                var restrictionException = CheckMainRestriction();
                if (restrictionException != null)
                {
                    throw restrictionException;
                }
            }
        }

        internal void SetDataFileLock(DataFileLock dataFileLock)
        {
            _dataFileLock = dataFileLock;
        }

        public SpacePermissionsHolder GetSpacePermissions()
        {
            return AppData.UserLoginManager.GetLoginUserSpacePermissionsHolder(SpaceId);
        }

        public bool GetSpaceDbPermission(DbPermissionType type)
        {
            var holder = GetSpacePermissions();
            return holder.GetDbPermission(type, Db.ShareDbId);
        }

        public RestrictionException CheckMainRestriction()
        {
            return OutputManager.CheckRestriction(Db.Restriction);
        }

        public BinaryDataInfo GetBinaryDataInfo()
        {
            var info = new BinaryDataInfo();
            OutputManager.GetBinaryDataInfo(info);
            return info;
        }

        public static IDataSerializer CreateDataSerializer(string dbBasePath)
        {
            IDataSerializer dataSerializer = dbBasePath != null ? new DataSerializer(Path.Combine(dbBasePath, DbDirSubName)) : (IDataSerializer)new EmptyDataSerializer();
            return dataSerializer;
        }

        public static IDatabase CreateDatabase(DbId shareDbId, IDataSerializer dataSerializer, Restriction restriction,
                                               TelNoSplitter splitter, UserControlDbInfoContent userControlDbInfo)
        {
            var db = DbFactoryCreator.GetDbFactory(DbFactoryCreator.Algorism.Normal).CreateDatabase(
                new DbCreationParam
                {
                    ShareDbId = shareDbId,
                    Serializer = dataSerializer,
                    Restriction = restriction,
                    OwnerId = AppData.PcId.Code,

                    NetHelper = new NetHelper(),
                    WriteErrorLogAction = App.WriteErrorLog,
                    ShareSpaceResultAction = result => AppData.ShareNameManager.Save(result?.ShareSpaces),
                    UserControlDbInfo = userControlDbInfo,
                });
            db.AppVersion = AppData.ProductVersion;
            db.OwnerName = GetPcName();
            if (splitter != null)
            {
                db.ShortTextFormatter = new ShortTextFormatter(splitter);
            }
            return db;
        }

        private static string GetPcName()
        {
            string name = Environment.MachineName;
            string cmd = "";
            if (!string.IsNullOrEmpty(cmd))
            {
                return $"{name} ({cmd})";
            }
            else
            {
                return name;
            }
        }

        public string GetUserName(SpaceUserId userId)
        {
            if (SpaceId.IsEmpty || userId.IsEmpty) return null;
            return AppData.UserLoginManager.GetDisplayUserName(SpaceId, userId);
        }

        [Conditional("DumpSerializing")]
        private static void SetDumpWriter(IDataSerializer dataSerializer)
        {
            dataSerializer.DumpWriter = new DumpWriter();
        }

        [Conditional("DEBUG")]
        internal static void SetDebugSetting(IDatabase db)
        {
            if (!db.IsShare())
            {
                DebugSetting.DbActionDelay = 200;
            }
        }

        public void SetupUi(UiGlobal uiGlobal)
        {
            _type = ContainerType.Interactive;
            GlobalSettingManager.SetUiGlobal(uiGlobal);

            ValueListItemsManager = new ValueListItemsManager(uiGlobal);

            uiGlobal.AddUiManager(RecordSelectionManager = new RecordSelectionManager(uiGlobal, LayoutKeeper, FilterKeeper));

            uiGlobal.AddUiEditManager(CardManagerReal = new CardManager(uiGlobal, LayoutKeeper, _content.CardPropertyLayout));
            uiGlobal.AddUiManager(MultiValueEditManager = new MultiValueEditManager(uiGlobal, LayoutKeeper.MultiValueEdit));
            uiGlobal.AddUiManager(LongTextEditManager = new LongTextEditManager(uiGlobal, LayoutKeeper.LongTextEdit));
            uiGlobal.AddUiEditManager(TableManager = new TableManager(uiGlobal));
            uiGlobal.AddUiEditManager(ValueListWindowManager = new ValueListWindowManager(uiGlobal));
            uiGlobal.AddUiEditManager(FileExchanger = new FileExchanger(uiGlobal));
            uiGlobal.AddUiManager(PrintManager = new PrintManager(uiGlobal));
            uiGlobal.AddUiManager(ShareManager = new ShareManager(uiGlobal));
            uiGlobal.AddUiManager(CtiManager = new CtiManager(uiGlobal, this, _content.CtiMode));

            uiGlobal.AddSystemEventListener(CtiManager);

            _mainWindow = uiGlobal.MainWindow as MainWindow;
        }

        public void SetupBatch()
        {
            _type = ContainerType.Batch;
            CtiManager.SetupBatch(this);
        }

        private static bool LoadDb(IDatabase db)
        {
            bool isOlderApp = false;

            try
            {
                if (db.Load(dbVer => CheckVersion(dbVer, ref isOlderApp)))
                {
                    using (db.BeginAccessLock())
                    {
                        // 内部処理限定データを作るためDBサイズ確認を含むAlterを先にやる
                        if (!db.IsShare())
                        {
                            db.VerifyDbSize();
                        }

                        // Alterで内部処理限定データが作られるのでAppVersionよりAlterが先
                        bool changed = !AppData.ProductVersion.Equals(db.AppVersion);
                        db.AppVersion = AppData.ProductVersion;
                        if (changed)
                        {
                            db.Save(true);
                        }
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex) when (ex is SerializingException || ex is DbFatalException)
            {
                string type = db.IsShare() ? $"share {db.ShareDbId}" : "standalone";
                var store = db.GetDataStore();
                string storeInfo = store == null ? "" : $" {{phase={store.Phase}, base={store.BaseDir}}}";
                App.WriteErrorLog($"load db error ({type}, DB Ver.{db.AppVersion}){storeInfo}", ex);
            }

            if (db.IsShare())
            {
                ShowMessage("予期せぬエラーでデータベースの読み込みに失敗しました。\nセーフモードでの起動をお試し下さい。");
            }
            else if (isOlderApp)
            {
                ShowMessage("データベースがロード出来ません。Brirarel をバージョンアップして下さい。");
            }
            else if (db.GetDataStore().Phase <= 0)
            {
                ShowMessage("データベースが壊れています。別アプリ(Dropboxなど)や別PCからの同時アクセスがあると壊れる原因となります。");
            }
            else
            {
                ShowMessage("予期せぬエラーでデータベースの読み込みに失敗しました。\n開発元にお問い合わせ下さい。");
            }
            return false;
        }

        private static VersionInfo CheckVersion(VersionInfo dbVer, ref bool isOlderApp)
        {
            VersionInfo appVer = AppData.ProductVersion;
            if (appVer.IsLessThan(dbVer))
            {
                var result = ShowMessage("このデータベースはより新しい Brirarel 用です。\nBrirarel を最新にアップデートすることをお勧めします。\n古い Brirarel で開くと最悪データベースが壊れます。\nそれでも開きますか？", MessageBoxButton.YesNo);
                if (result != MessageBoxResult.Yes)
                {
                    return null;
                }
                isOlderApp = true;
            }
            return appVer;
        }

        public void SetStatusMessage(string msg, StatusMessageType type = StatusMessageType.AppInfo)
        {
            _mainWindow?.SetStatusMessage(type, msg, null, true);
        }

        public void ShowRestrictionMessage(UiGlobal uiGlobal, RestrictionException exception, Window owner, string customMessage = null)
        {
            RestrictionMessageBox.Show(uiGlobal, exception, owner, customMessage);
        }

        public bool ShowErrorCustom(UiGlobal uiGlobal, EditingResult editingResult, Window owner = null, string customMessage = null)
        {
            if (editingResult.IsSuccess) return false;

            if (!uiGlobal.IsDispatcherThread()) return false;

            if (editingResult.RestrictionError != null)
            {
                ShowRestrictionMessage(uiGlobal, editingResult.RestrictionError, owner, customMessage);
                return true;
            }

            if (editingResult.ResponseOption?.IsFreeSpaceLimitOver == true)
            {
                string msg = customMessage ?? editingResult.GetMessage();
                PaySpaceLinkMessageBox.Show(uiGlobal, msg, owner);
                return true;
            }

            return false;
        }

        private long _lastDbAge = -1;
        public event EventHandler DbSchemaChanged;

        private void DbDataChanged(object sender, DataChangedEventArg e)
        {
            bool schemaChanged;
            using (Db.BeginAccessLock())
            {
                long age = Db.GetAllSchemaAge();
                schemaChanged = _lastDbAge < age;
                _lastDbAge = e.Age;
            }

            if (schemaChanged)
            {
                DbSchemaChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DbSessionChanged(object sender, EventArgs e)
        {
            var shareManager = ShareManager;
            if (shareManager == null) return;

            Action action = () => shareManager.UpdateTray();
            this.DispatchEvent(action);
        }

        private void DbCustomDataReceived(object sender, CustomDataEventArgs e)
        {
            if (!_customDataActionDic.TryGetValue(e.Name, out var action))
            {
                return;
            }
            this.DispatchEvent(action, e);
        }

        private readonly Dictionary<string, Action<CustomDataEventArgs>> _customDataActionDic =
            new Dictionary<string, Action<CustomDataEventArgs>>();

        public void RegisterCustomDataAction<T>(string eventName, Action<T, DbMessageInfo> action) where T: class
        {
            _customDataActionDic[eventName] = (e) =>
            {
                var obj = e.GetData<T>();
                action(obj, e.MessageInfo);
            };
        }

        public void RegisterShareSettingsAction<T>(string settingName, Func<SettingDataArgs, T> getFunc, Action<T> updateAction)
            where T : class
        {
            _settingPackDic[settingName] = new SettingPack
            {
                GetCurrentSettingDataFunc = getFunc,
                GetSettingDataFunc = content => content.GetData<T>(),
                SetSettingDataAction = (content, data) =>
                {
                    var t = data as T;
                    content.SetData(t);
                },
                UpdateSettingDataAction = (data) =>
                {
                    var t = data as T;
                    updateAction(t);
                }
            };
        }

        private class SettingPack
        {
            public Func<SettingDataArgs, object> GetCurrentSettingDataFunc { get; set; }

            public Func<DbSettingContent, object> GetSettingDataFunc { get; set; }
            public Action<DbSettingContent, object> SetSettingDataAction { get; set; }

            public Action<object> UpdateSettingDataAction { get; set; }
        }

        private enum ContainerType
        {
            None,
            Interactive,
            Batch,
        }

        public DbSettingContent[] GetShareSettings(bool isSharing)
        {
            var args = new SettingDataArgs
            {
                IsSharing = isSharing,
            };
            var settings = _settingPackDic
                .Select(pair => GetSettingContent(pair.Key, pair.Value, args))
                .Where(content => content != null);
            return DbSettingsContent.GetSettingArray(settings);
        }

        private readonly Dictionary<string, SettingPack> _settingPackDic =
            new Dictionary<string, SettingPack>();

        private static DbSettingContent GetSettingContent(string name, SettingPack settingPack, SettingDataArgs args)
        {
            var settingData = settingPack.GetCurrentSettingDataFunc(args);
            if (settingData == null) return null;

            var content = new DbSettingContent(name, null);
            settingPack.SetSettingDataAction(content, settingData);
            return content;
        }

        private void UpdateFromShareSettings(SettingsChangedEventArgs e)
        {
            var shareSettings = e.ShareSettings;
            if (shareSettings.Age < Db.ShareSettingAge)
            {
                return;
            }
            try
            {
                var args = new SettingDataArgs();
                foreach (var setting in shareSettings.Settings)
                {
                    string name = setting.Name;
                    if (_settingPackDic.TryGetValue(name, out var pack))
                    {
                        var currentData = pack.GetCurrentSettingDataFunc(args);
                        var newData = pack.GetSettingDataFunc(setting);
                        if (!currentData.SerializingCompare(newData))
                        {
                            pack.UpdateSettingDataAction(newData);
                        }
                    }
                }
            }
            finally
            {
                e.Complete();
                _ageWaiter.NotifyAge(shareSettings.Age);
            }

            var restrictionException = CheckMainRestriction();
            if (restrictionException != null)
            {
                var se = new DbErrorEventArg(restrictionException.Message, true, false, false, null);
                _mainWindow?.DbErrorOccurred(this, se);
            }
        }

        private readonly AgeWaiter _ageWaiter = new AgeWaiter();

        private void DbShareSettingsChanged(object sender, SettingsChangedEventArgs e)
        {
            var shareSettings = e.ShareSettings;
            if (shareSettings.Age < Db.ShareSettingAge)
            {
                return;
            }
            _ageWaiter.SetAge(shareSettings.Age);

            Action<SettingsChangedEventArgs> action = UpdateFromShareSettings;
            this.DispatchEvent(action, e);
        }

        public async Task<RetryableResult> SendShareSettingAsync<T>(string settingName, T content, long shareSettingAge, long dbAge, DbSettingSubContent settingSub = null)
        {
            if (!Db.IsShare())
            {
                return RetryableResult.GetOk();
            }

            if (!_settingPackDic.TryGetValue(settingName, out var pack))
            {
                return RetryableResult.GetError("想定外のエラーです。");
            }
            var settingData = pack.GetCurrentSettingDataFunc(new SettingDataArgs());

            if (shareSettingAge < Db.ShareSettingAge)
            {
                return RetryableResult.GetError("設定が更新されています。", true);
            }
            if (settingData.SerializingCompare(content))
            {
                return RetryableResult.GetOk();
            }

            _mainWindow?.SetShareDbStatusMessage("設定更新中...");
            try
            {
                var setting = new DbSettingContent(settingName, settingSub);
                setting.SetData(content);
                var result = await Db.SendShareSettingAsync(setting, shareSettingAge, dbAge);
                if (result.ShouldRetry)
                {
                    await _ageWaiter.WaitForAge();
                }
                return result;
            }
            finally
            {
                _mainWindow?.SetShareDbStatusMessage(null);
            }
        }

        private void DispatchEvent(Action action)
        {
            DispatchEvent<int>(_ => { action(); }, 0);
        }

        private void DispatchEvent<T>(Action<T> action, T arg)
        {
            switch (_type)
            {
                case ContainerType.Interactive:
                    App.Current.Dispatcher.BeginInvoke(action, arg);
                    break;

                case ContainerType.Batch:
                    action(arg);
                    break;

                case ContainerType.None:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public T[] GetMainPanes<T>() where T : IMainPane
        {
            return _mainWindow?.GetMainPanes<T>() ?? Array.Empty<T>();
        }

        public void SaveContent()
        {
            if (_content != null)
            {
                _content.Global = GlobalSettingManager.GetContent();
                _content.Default = DefaultSettingKeeper.GetContent();
                _content.CardPropertyLayout = CardManagerReal?.PropertyLayoutManager.GetContent();
                _content.DataGridFieldWidthDbShared = LayoutKeeper.GetFieldWidthManager().GetDbSharedContent();
                _content.Filter = FilterKeeper.GetContent();
                _content.TableLayout = TableLayoutManager.GetContent();
                _content.Format = ConditionalFormattingManager.GetContent();
                _content.OutputTemplate = OutputManager.GetContent();
                _content.OutputSetting = OutputManager.GetSettingContent();
                _content.Save(DataStore);
            }
        }

        public void SaveExternalData()
        {
            LayoutKeeper?.Save(DataStore);
            SaveContent();
        }

        public void Dispose()
        {
            CtiManager?.Disonnect();
            SaveExternalData();

            var db = Db;
            if (db != null)
            {
                ReleaseHandlers(db);

                if (!Close(db))
                {
                    ShowMessage("データベースの保存に失敗しました。");
                }
            }

            ReleaseLock();
        }

        public void Abort()
        {
            var db = Db;
            if (db != null)
            {
                ReleaseHandlers(db);

                db.Abort();
            }
            ReleaseLock();
        }

        private void ReleaseHandlers(IDatabase db)
        {
            db.SessionChanged -= DbSessionChanged;
            db.CustomDataReceived -= DbCustomDataReceived;
            db.ShareSettingsChanged -= DbShareSettingsChanged;
        }

        private void ReleaseLock()
        {
            using (_dataFileLock) { }
        }

        private bool Close(IDatabase db)
        {
            try
            {
                var isClose = (Application.Current as IApp)?.IsSessionEnding != true;
                db.Close(isClose);
            }
            catch (SerializingException ex)
            {
                App.WriteErrorLog("DB Close error", ex);
                return false;
            }
            return true;
        }

        private static MessageBoxResult ShowMessage(string msg, MessageBoxButton button = MessageBoxButton.OK)
        {
            return MessageBox.Show(msg, MainInfo.AppName, button);
        }
    }

    public class MainContainerContent
    {
        private static readonly Logger Log = Logger.Get();

        private const int FileTypeMain = 10;

        private const string MainSettingFileName = "main";

        public GlobalSettingData Global { get; set; }

        public DefaultSettingContent Default { get; set; }

        public CardPropertyLayoutSetContent CardPropertyLayout { get; set; }

        public DataGridFieldWidthSetContent DataGridFieldWidthDbShared { get; set; }

        public FilterKeeperContent Filter { get; set; }

        public TableLayoutContent TableLayout { get; set; }

        public ConditionalFormattingSetContent Format { get; set; }

        public OutputTemplateContent OutputTemplate { get; set; }

        public OutputSettingContent OutputSetting { get; set; }

        public CtiModeContent CtiMode { get; set; } = new CtiModeContent();

        public static MainContainerContent Load(DataStore dataStore)
        {
            var obj = dataStore.GetContent<MainContainerContent>(MainSettingFileName, FileTypeMain);
            return obj ?? new MainContainerContent();
        }

        public void Save(DataStore dataStore)
        {
            if (dataStore == null) return;

            try
            {
                dataStore.SetContent(MainSettingFileName, FileTypeMain, this);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    public class CtiModeContent
    {
        public bool IsPopupStop { get; set; }

        public int PopupDisplayTimeSec { get; set; }

        public bool UseBusyMode { get; set; } = true;
    }

    public class SettingDataArgs 
    {
        public bool IsSharing { get; set; }
    }
}
