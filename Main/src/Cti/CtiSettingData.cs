using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Media;
using Cti;
using Cti.Com;
using Cti.Sip;
using CommonData;
using DataStructure;
using DataStructure.Storing;
using JetBrains.Annotations;
using UiSupporting;
using UtilitiesLib.Basic;
using WebApiCommon.License;

namespace Main.Cti
{
    /// <summary>
    /// The whole CTI setting of one PC. UseCti, UseMultiTelNo, Popup, Custom and DestGroup are
    /// shared with the other users of the database ("cti.setting"); Devices, AutoConnect and
    /// DestGroupAssign stay on this PC.
    /// </summary>
    public class CtiSettingData
    {
        private const int FileTypeCti = 11;

        private const string CtiSettingFileName = "cti";

        public bool UseCti { get; set; }

        public bool UseMultiTelNo { get; set; }

        public bool AutoConnect { get; set; }

        [NotNull]
        public PopupSetting Popup { get; set; } = new PopupSetting();

        [NotNull]
        public CustomSetting Custom { get; set; } = new CustomSetting();

        [CanBeNull]
        public DestGroupSetting DestGroup { get; set; }

        [CanBeNull]
        public DestGroupAssignSetting DestGroupAssign { get; set; }

        [NotNull]
        public DeviceSetting[] Devices { get; set; } = new DeviceSetting[0];

        /// <summary>
        /// Null when the store holds no CTI setting or it can't be read.
        /// </summary>
        [CanBeNull]
        public static CtiSettingData Load([CanBeNull] DataStore dataStore, [CanBeNull] IDatabase db)
        {
            if (dataStore == null)
            {
                return null;
            }

            try
            {
                var content = dataStore.GetContent<CtiSettingDataContent>(CtiSettingFileName, FileTypeCti);
                return content == null ? null : CtiSettingDataContent.GetSetting(content, db);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            return null;
        }

        public void Save([CanBeNull] DataStore dataStore)
        {
            if (dataStore == null) return;

            try
            {
                dataStore.SetContent(CtiSettingFileName, FileTypeCti, GetContent());
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// A copy of the shared part; the devices stay the same objects, because they carry the
        /// connections of this PC.
        /// </summary>
        [NotNull]
        public CtiSettingData Copy([CanBeNull] IDatabase db)
        {
            var setting = CtiSettingDataContent.GetSetting(GetContent().SerializingClone(), db);
            setting.Devices = Devices;
            return setting;
        }

        [NotNull]
        public CtiSettingDataContent GetContent()
        {
            return CtiSettingDataContent.GetContent(this);
        }

        /// <summary>
        /// The part shared with the other users of the database.
        /// </summary>
        [NotNull]
        public CtiSettingDataContent GetShareSetting()
        {
            var content = GetContent();
            content.AutoConnect = false;
            content.Devices = null;
            content.DestGroupAssign = null;
            return content;
        }

        /// <summary>
        /// The shared part comes from the content; this PC's devices, auto connect and group
        /// assignment are kept.
        /// </summary>
        [NotNull]
        public CtiSettingData UpdateShareSetting([NotNull] CtiSettingDataContent shareContent, [CanBeNull] IDatabase db)
        {
            var setting = CtiSettingDataContent.GetSetting(shareContent, db);
            setting.AutoConnect = AutoConnect;
            setting.Devices = Devices;
            setting.DestGroupAssign = DestGroupAssign;
            return setting;
        }

        /// <summary>
        /// The fields looked up by telephone number: the search fields of the used searches and
        /// the telephone field of the history table.
        /// </summary>
        [NotNull]
        public IDictionary<TableId, HashSet<FieldId>> GetSearchFieldDictionary()
        {
            var dictionary = new Dictionary<TableId, HashSet<FieldId>>();

            void Add(TableId tableId, FieldId fieldId)
            {
                if (tableId.IsEmpty || fieldId.IsEmpty) return;
                if (!dictionary.TryGetValue(tableId, out var set))
                {
                    dictionary[tableId] = set = new HashSet<FieldId>();
                }
                set.Add(fieldId);
            }

            if (Popup.UseSearch)
            {
                foreach (var search in Popup.GetValidSearchSettings())
                {
                    Add(search.SearchTableId, search.SearchFieldId);
                }
            }
            if (Popup.UseHistory && Popup.History != null)
            {
                Add(Popup.History.HistoryTableId, Popup.History.TelFieldId);
            }
            return dictionary;
        }

        /// <summary>
        /// The CTI connector has no database: CTI is on and the pop-up neither searches nor keeps
        /// history.
        /// </summary>
        public static void AdjustForCtiConnector([NotNull] CtiSettingData setting)
        {
            setting.UseCti = true;
            setting.Popup.UseSearch = false;
            setting.Popup.UseHistory = false;
        }
    }

    /// <summary>
    /// Serialisable form of CtiSettingData (DataStore, "cti.setting", cti.json, DB history):
    /// table and field ids are kept as numbers.
    /// </summary>
    public class CtiSettingDataContent
    {
        public class SearchContent
        {
            public bool IsUsed { get; set; }
            public int SearchTable { get; set; }
            public int SearchField { get; set; }
            public int[] DisplayFields { get; set; }
            public int DestGroupField { get; set; }
            public SearchReferenceContent[] References { get; set; }
        }

        public class SearchReferenceContent
        {
            public bool IsUsed { get; set; }
            public int RefTable { get; set; }
            public int SearchResultField { get; set; }
            public int TelField { get; set; }
            public int DestGroupField { get; set; }
        }

        public class HistoryContent
        {
            public int HistoryTable { get; set; }
            public int TelField { get; set; }
            public int DateTimeField { get; set; }
            public int DestGroupInputField { get; set; }
        }

        public bool UseCti { get; set; }
        public bool UseMultiTelNo { get; set; }
        public bool AutoConnect { get; set; }
        public bool UseSearch { get; set; }
        public bool UseHistory { get; set; }
        public DisplaySetting[] Display { get; set; }
        public SearchContent[] Search { get; set; }
        public HistoryContent History { get; set; }
        public CustomSetting Custom { get; set; }
        public DestGroupSetting DestGroup { get; set; }
        public DestGroupAssignSetting DestGroupAssign { get; set; }
        public DeviceSetting[] Devices { get; set; }

        [NotNull]
        public static CtiSettingDataContent GetContent([NotNull] CtiSettingData setting)
        {
            var popup = setting.Popup;
            var history = popup.History ?? new HistorySetting();
            return new CtiSettingDataContent
            {
                UseCti = setting.UseCti,
                UseMultiTelNo = setting.UseMultiTelNo,
                AutoConnect = setting.AutoConnect,
                UseSearch = popup.UseSearch,
                UseHistory = popup.UseHistory,
                Display = popup.Display,
                Search = popup.Search?.Select(search => new SearchContent
                {
                    IsUsed = search.IsUsed,
                    SearchTable = search.SearchTableId.Value,
                    SearchField = search.SearchFieldId.Value,
                    DisplayFields = search.DisplayFieldIds?.Select(id => id.Value).ToArray(),
                    DestGroupField = search.DestGroupFieldId.Value,
                    References = search.References?.Select(reference => new SearchReferenceContent
                    {
                        IsUsed = reference.IsUsed,
                        RefTable = reference.RefTableId.Value,
                        SearchResultField = reference.SearchResultFieldId.Value,
                        TelField = reference.TelFieldId.Value,
                        DestGroupField = reference.DestGroupFieldId.Value,
                    }).ToArray(),
                }).ToArray(),
                History = new HistoryContent
                {
                    HistoryTable = history.HistoryTableId.Value,
                    TelField = history.TelFieldId.Value,
                    DateTimeField = history.DateTimeFieldId.Value,
                    DestGroupInputField = history.DestGroupInputFieldId.Value,
                },
                Custom = setting.Custom,
                DestGroup = setting.DestGroup,
                DestGroupAssign = setting.DestGroupAssign,
                Devices = setting.Devices,
            };
        }

        /// <summary>
        /// Missing parts (an older or a shared content) take the defaults.
        /// </summary>
        [NotNull]
        public static CtiSettingData GetSetting([NotNull] CtiSettingDataContent content, [CanBeNull] IDatabase db)
        {
            var idCreator = new DataStructure.Util.IdCreator(db);
            var setting = new CtiSettingData
            {
                UseCti = content.UseCti,
                UseMultiTelNo = content.UseMultiTelNo,
                AutoConnect = content.AutoConnect,
                Custom = content.Custom ?? new CustomSetting(),
                DestGroup = content.DestGroup,
                DestGroupAssign = content.DestGroupAssign,
                Devices = content.Devices ?? new DeviceSetting[0],
            };

            var popup = setting.Popup;
            popup.UseSearch = content.UseSearch;
            popup.UseHistory = content.UseHistory;
            if (content.Display != null)
            {
                popup.Display = content.Display;
            }
            popup.Search = content.Search?.Select(search =>
            {
                var tableId = idCreator.GetTableId(search.SearchTable);
                return new SearchSetting
                {
                    IsUsed = search.IsUsed,
                    SearchTableId = tableId,
                    SearchFieldId = idCreator.GetFieldId(search.SearchTable, search.SearchField),
                    DisplayFieldIds = search.DisplayFields?.Select(field => idCreator.GetFieldId(search.SearchTable, field)).ToArray(),
                    DestGroupFieldId = idCreator.GetFieldId(search.SearchTable, search.DestGroupField),
                    References = search.References?.Select(reference => new SearchReferenceSetting
                    {
                        IsUsed = reference.IsUsed,
                        RefTableId = idCreator.GetTableId(reference.RefTable),
                        SearchResultFieldId = idCreator.GetFieldId(reference.RefTable, reference.SearchResultField),
                        TelFieldId = idCreator.GetFieldId(reference.RefTable, reference.TelField),
                        DestGroupFieldId = idCreator.GetFieldId(reference.RefTable, reference.DestGroupField),
                    }).ToArray() ?? new SearchReferenceSetting[0],
                };
            }).ToArray() ?? new SearchSetting[0];

            var history = content.History;
            if (history != null)
            {
                popup.History = new HistorySetting
                {
                    HistoryTableId = idCreator.GetTableId(history.HistoryTable),
                    TelFieldId = idCreator.GetFieldId(history.HistoryTable, history.TelField),
                    DateTimeFieldId = idCreator.GetFieldId(history.HistoryTable, history.DateTimeField),
                    DestGroupInputFieldId = idCreator.GetFieldId(history.HistoryTable, history.DestGroupInputField),
                };
            }
            return setting;
        }
    }

    /// <summary>
    /// One configured CTI device: a COM port device (ComInfo) or a SIP line (SipInfo). Cti and
    /// Status are the connection of this run and are not saved.
    /// </summary>
    public class DeviceSetting
    {
        public bool IsUsed { get; set; } = true;

        [CanBeNull]
        public ComInfo ComInfo { get; set; }

        [CanBeNull]
        public SipInfo SipInfo { get; set; }

        [IgnoreDataMember]
        [CanBeNull]
        public ICti Cti { get; set; }

        [IgnoreDataMember]
        public ConnectionStatus Status { get; set; } = ConnectionStatus.Disconnect;

        /// <summary>
        /// ComInfo comes first, as the device manager connects it first.
        /// </summary>
        public CtiType GetCtiType()
        {
            return ComInfo?.CtiType ?? SipInfo?.CtiType ?? CtiType.None;
        }

        public bool IsDeviceType(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Com:
                    return ComInfo != null;
                case DeviceType.Sip:
                    return ComInfo == null && SipInfo != null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(deviceType), deviceType, null);
            }
        }

        [NotNull]
        public CtiError CreateError(string message, [CanBeNull] Exception exception)
        {
            var portOrHostName = ComInfo != null ? ComInfo.PortName : SipInfo?.Host;
            return new CtiError(portOrHostName, GetCtiType(), message, exception);
        }
    }

    public class PopupSetting
    {
        public bool UseSearch { get; set; }

        public bool UseHistory { get; set; }

        [NotNull]
        public DisplaySetting[] Display { get; set; } = DisplaySetting.GetDefaultSettings();

        [CanBeNull]
        public SearchSetting[] Search { get; set; } = new SearchSetting[0];

        [NotNull]
        public HistorySetting History { get; set; } = new HistorySetting();

        /// <summary>
        /// The used searches that name a table and a field.
        /// </summary>
        [NotNull]
        public SearchSetting[] GetValidSearchSettings()
        {
            return Search?.Where(search => search != null && search.IsUsed && !search.SearchTableId.IsEmpty && !search.SearchFieldId.IsEmpty).ToArray()
                ?? new SearchSetting[0];
        }
    }

    /// <summary>
    /// A table searched by the caller's number (its field with the telephone index), the fields
    /// shown from the found record and the related tables offered as buttons.
    /// </summary>
    public class SearchSetting
    {
        public bool IsUsed { get; set; }

        public TableId SearchTableId { get; set; }

        public FieldId SearchFieldId { get; set; }

        [CanBeNull]
        public FieldId[] DisplayFieldIds { get; set; }

        public FieldId DestGroupFieldId { get; set; }

        [NotNull]
        public SearchReferenceSetting[] References { get; set; } = new SearchReferenceSetting[0];
    }

    public class SearchReferenceSetting
    {
        public bool IsUsed { get; set; }

        public TableId RefTableId { get; set; }

        public FieldId SearchResultFieldId { get; set; }

        public FieldId TelFieldId { get; set; }

        public FieldId DestGroupFieldId { get; set; }
    }

    /// <summary>
    /// The table that receives one record per call (number and time).
    /// </summary>
    public class HistorySetting
    {
        public TableId HistoryTableId { get; set; }

        public FieldId TelFieldId { get; set; }

        public FieldId DateTimeFieldId { get; set; }

        public FieldId DestGroupInputFieldId { get; set; }
    }

    public class DisplaySetting
    {
        public CtiDisplayKind Kind { get; set; }

        public bool IsShown { get; set; } = true;

        public FontSizeOption FontSize { get; set; } = FontSizeOption.Medium;

        /// <summary>
        /// One item per kind, in the order the kinds are declared.
        /// </summary>
        [NotNull]
        public static DisplaySetting[] GetDefaultSettings()
        {
            return typeof(CtiDisplayKind).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(field => new DisplaySetting { Kind = (CtiDisplayKind)field.GetValue(null) })
                .ToArray();
        }
    }

    public class CustomSetting
    {
        public NotificationMethod NotificationMethod { get; set; }

        public BrirarelPopupOpening BrirarelPopup { get; set; }

        public bool ConditionOnymous { get; set; }

        public NotificationConditionDetail ConditionOnymousDetail { get; set; }

        public bool ConditionAnonymous { get; set; }

        public string AnonymousNumber { get; set; }

        public string NoticeClipboardText { get; set; }

        public string NoticeFileText { get; set; }

        public string NoticeFilePath { get; set; }

        public string NoticeBrowserUrl { get; set; }

        public string NoticeProgramPath { get; set; }

        public string NoticeProgramParam { get; set; }

        public string CustomFieldTextWhenNotFound { get; set; }

        public string CustomNoticeButtonName { get; set; }

        /// <summary>
        /// The text extracted for each notification: its content, URL or program parameter.
        /// </summary>
        [CanBeNull]
        public string GetMainFormatText()
        {
            switch (NotificationMethod)
            {
                case NotificationMethod.Clipboard:
                    return NoticeClipboardText;
                case NotificationMethod.File:
                    return NoticeFileText;
                case NotificationMethod.Browser:
                    return NoticeBrowserUrl;
                case NotificationMethod.Program:
                    return NoticeProgramParam;
                default:
                    return null;
            }
        }

        public string GetCustomNoticeButtonName()
        {
            return string.IsNullOrEmpty(CustomNoticeButtonName) ? GetDefaultCustomNoticeButtonName(NotificationMethod) : CustomNoticeButtonName;
        }

        public static string GetDefaultCustomNoticeButtonName(NotificationMethod method)
        {
            return method == NotificationMethod.None ? "カスタム通知" : NameAttribute.GetName(method);
        }
    }

    public class DestGroupSetting
    {
        [CanBeNull]
        public DestGroupItem[] Items { get; set; }

        public long MaxGroupId { get; set; }

        /// <summary>
        /// Never below an id in use, so a new group gets a fresh id.
        /// </summary>
        public long GetMaxGroupId()
        {
            var maxItemId = Items == null || Items.Length == 0 ? 0 : Items.Max(item => item.GroupId);
            return Math.Max(MaxGroupId, maxItemId);
        }
    }

    /// <summary>
    /// A destination group: calls to this PC (Terminal), device kind and number/port (Detail)
    /// show in its colour; empty conditions match every call.
    /// </summary>
    public class DestGroupItem
    {
        public long GroupId { get; set; }

        public string GroupName { get; set; }

        public TerminalId Terminal { get; set; }

        public CtiType DeviceType { get; set; }

        public string Detail { get; set; }

        public string NormalizedDetail => NormalizeDetail(Detail);

        /// <summary>
        /// The pop-up colour as UiExtentions.GetColorCode saves it.
        /// </summary>
        public uint PopupColorCode { get; set; }

        public bool SaveHistory { get; set; }

        public Color PopupColor => PopupColorCode.GetColor();

        public Brush PopupBrush => GetPopupBrush(PopupColor);

        public string GetPopupColorCodeString()
        {
            return "#" + PopupColorCode.ToString("X8");
        }

        [NotNull]
        public static Brush GetPopupBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Upper case and half-width, without spaces and hyphens, so "03-1111-1111" and
        /// "0311111111", "com1" and "COM1" match.
        /// </summary>
        [CanBeNull]
        public static string NormalizeDetail([CanBeNull] string detail)
        {
            if (string.IsNullOrEmpty(detail))
            {
                return detail;
            }
            var text = detail.Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
            return new string(text.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        }
    }

    /// <summary>
    /// Which destination groups this PC pops up (SelectGroup on): the listed ones, and calls in
    /// no group unless ShowUndefinedGroup is false.
    /// </summary>
    public class DestGroupAssignSetting
    {
        public bool SelectGroup { get; set; }

        [CanBeNull]
        public long[] ShowGroupIds { get; set; }

        public bool? ShowUndefinedGroup { get; set; }
    }
}
