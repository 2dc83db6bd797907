/*
 * These are the view models for a database history list and its drill-down detail tree.
 * ParentRecord wraps one model record and resolves its display columns through the shared
 * DbHistoryModelManager. Each read of Children rebuilds its child rows, filtered by the filter set
 * stored in the last Filter call and capped at ChildRecordsMax, with placeholder rows marking
 * overflow or an empty result. Parent and child rows both implement IRecord, so callers can
 * request detail parameters, target type and permission without knowing the row kind. DetailItem,
 * Button and DetailText describe one detail tree node and drive its formatting and button states.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using UiSupporting.ConditionalFormatting;
using UiSupporting.Mvvm;

namespace Main.DbHistory
{
    class DbHistoryViewModel
    {
        public class ParentRecord : AbstractViewModel, IRecord
        {
            public DbHistoryModelManager Manager { get; }
            private readonly DbHistoryModel.ParentRecord _model;
            /// <summary>
            /// This is null until Filter is first called, and while it is null every child row
            /// passes.
            /// </summary>
            private DbHistoryModel.FilerSet _filterSet;
            [DisplayName("D-age")]
            public long DbAge => _model.DbAge;
            [DisplayName("S-age")]
            public long SettingAge => _model.SettingAge;
            [DisplayName("更新日時")]
            public System.DateTime DateTime => _model.DateTime;
            [DisplayName("ユーザー")]
            public string UserName => Manager.GetUserName(_model.UserId);
            [DisplayName("PC")]
            public string TerminalName => Manager.GetTerminalName(_model.TerminalId);
            [DisplayName("操作")]
            public string Operation => Manager.GetOperationString(_model.EditType);
            [DisplayName("対象")]
            public string Target => Manager.GetTargetString(_model);
            public bool IsHidden { get; private set; }
            /// <summary>
            /// No list is cached, so each get re-runs filtering and creates new ChildRecord
            /// objects.
            /// </summary>
            public IList<ChildRecord> Children => GetChildren();

            /// <summary>
            /// A record with one detail or none shows no child rows, and it exposes its single
            /// detail directly through GetDetailParam and GetTargetType.
            /// </summary>
            private bool HasChild => _model.DetailCount > 1;

            public ParentRecord(DbHistoryModel.ParentRecord model, DbHistoryModelManager manager)
            {
                _model = model;
                Manager = manager;
            }

            /// <summary>
            /// A null other yields false, because comparing a long with a null long? is false.
            /// </summary>
            public bool AgeEquals(ParentRecord other)
            {
                return
                    DbAge == other?.DbAge &&
                    SettingAge == other?.SettingAge;
            }

            public DbHistoryModel.DetailParam GetDetailParam()
            {
                // Multi-detail parents return null here, and the detail comes from a chosen child
                // row instead.
                var child = HasChild ? null : _model.Children?.FirstOrDefault();
                return child == null ? null : new DbHistoryModel.DetailParam(DbAge, SettingAge, child, 0);
            }
            public DbHistoryModel.ITargetType GetTargetType()
            {
                return HasChild ? null : _model.Children?.FirstOrDefault();
            }
            public bool IsPermitted()
            {
                return Manager.IsPermitted(_model);
            }

            private IList<ChildRecord> GetChildren()
            {
                // Null rather than an empty list, so single-detail parents show no expander rows.
                if (!HasChild) return null;
                var childData = _model.Children;
                var list = new List<ChildRecord>();
                // A true result means the cap was hit, so the overflow placeholder follows the 20
                // real rows.
                if (AddChildData(childData, list))
                {
                    list.Add(new TooManyChildRecord());
                }
                // This is reached when the filter rejected every child, and it shows one blank row
                // instead of nothing.
                if (list.Count == 0)
                {
                    list.Add(new EmptyChildRecord());
                }
                return list;
            }
            private bool AddChildData(DbHistoryModel.ChildRecord[] childData, List<ChildRecord> list)
            {
                const int max = ChildRecordsMax;
                bool append(DbHistoryModel.ChildRecord child, int recordIndex, List<ChildRecord> records)
                {
                    if (_filterSet?.ChildFilterFunc(child, recordIndex) ?? true)
                    {
                        // The cap is checked only for rows that pass the filter, so the overflow
                        // row appears only when a 21st passing row exists; exactly 20 passing rows
                        // add no placeholder.
                        if (records.Count >= max) return true;
                        records.Add(new ChildRecord(this, child, recordIndex));
                    }
                    return false;
                }
                foreach (var child in childData)
                {
                    // Index 0 is always tried, even when RecordValues is null or empty, and
                    // indices 1 through Length-1 follow.
                    if (append(child, 0, list)) return true;
                    var len = child.RecordValues?.Length ?? 0;
                    for (int i = 1; i < len; i++)
                    {
                        if (append(child, i, list)) return true;
                    }
                }
                return false;
            }

            public bool Filter(DbHistoryModel.FilerSet filterSet)
            {
                _filterSet = filterSet;
                // The return value tells the caller whether the row is now hidden.
                IsHidden = !filterSet.ParentFilterFunc(_model);
                if (HasChild)
                {
                    // 子要素が無いときは空の項目を表示したいので更新しない
                    OnPropertyChanged(nameof(Children));
                }
                return IsHidden;
            }
        }
        public class ChildRecord : IRecord
        {
            private readonly ParentRecord _parent;
            private readonly DbHistoryModel.ChildRecord _model;
            private readonly int _recordIndex;

            private DbHistoryModelManager Manager => _parent.Manager;

            /// <summary>
            /// Unlike SettingAge, this age can differ per record index and is resolved by the
            /// manager.
            /// </summary>
            private long DbAge => Manager.GetTargetDbAge(_model, _recordIndex);
            private long SettingAge => _parent.SettingAge;
            [DisplayName("D-age(個別)")]
            public long? ChildDbAge => (_parent == null || DbAge == _parent.DbAge) ? null : (long?)DbAge;
            [DisplayName("操作")]
            public virtual string Operation => Manager.GetOperationString(_model.EditType);
            [DisplayName("対象")]
            public virtual string Target => Manager.GetTargetString(_model, _recordIndex);

            public ChildRecord(ParentRecord parent, DbHistoryModel.ChildRecord model, int recordIndex)
            {
                _parent = parent;
                _model = model;
                _recordIndex = recordIndex;
            }

            public DbHistoryModel.DetailParam GetDetailParam()
            {
                // Placeholder rows have no model and therefore yield no detail.
                return _model == null ? null : new DbHistoryModel.DetailParam(DbAge, SettingAge, _model, _recordIndex);
            }

            public DbHistoryModel.ITargetType GetTargetType()
            {
                return _model;
            }

            public bool IsPermitted()
            {
                return Manager.IsPermitted(_model);
            }
        }
        public class TooManyChildRecord : ChildRecord
        {
            public override string Operation => "";
            /// <summary>
            /// The placeholder text tells the user the list was cut off and asks them to narrow it
            /// by search.
            /// </summary>
            public override string Target => "(項目過多で以下省略、検索で絞り込んで下さい)";
            public TooManyChildRecord()
                : base(null, null, 0)
            {
            }
        }
        public class EmptyChildRecord : ChildRecord
        {
            public override string Operation => "";
            public override string Target => "";
            public EmptyChildRecord()
                : base(null, null, 0)
            {
            }
        }
        /// <summary>
        /// This is the maximum number of real child rows listed under one parent.
        /// </summary>
        private const int ChildRecordsMax = 20;

        public DbHistoryViewModel()
        {
        }

        public class DetailItem : ConditionalFormatting.IFormatViewRecord, UiSupporting.BreadcrumbNavigation.IBreadcrumbItem
        {
            private ConditionalFormatting.FormatViewModel _formatViewModel;
            public bool ValueIsLabel { get; set; }
            [DisplayName("項目")]
            public string Label { get; set; }
            [DisplayName("内容")]
            public string Value { get; set; }
            /// <summary>
            /// A new Button wrapper is created on each read, so its values always reflect the
            /// item's current state.
            /// </summary>
            public Button Button => new Button(this);
            public DetailItem[] Children { get; set; }
            public DetailText DetailText { get; set; }
            /// <summary>
            /// This is false when Children is null, because a null length compared with &gt; 0 is
            /// false.
            /// </summary>
            public bool HasChild => Children?.Length > 0;
            public CellFormat CellFormat { get; set; }
            public string Format => GetFormatViewModel().Format;
            public FontWeight FormatFontWeight => GetFormatViewModel().FormatFontWeight;
            public FontStyle FormatFontStyle => GetFormatViewModel().FormatFontStyle;
            public Brush FormatForeground => GetFormatViewModel().FormatForeground;
            public Style FormatForegroundStyle => GetFormatViewModel().FormatForegroundStyle;
            public Brush FormatBackground => GetFormatViewModel().FormatBackground;

            public string GetTitle()
            {
                return ((ValueIsLabel ? Value : Label) ?? "").Trim('　', ' ', '\t');
            }

            private ConditionalFormatting.FormatViewModel GetFormatViewModel()
            {
                // This is built once on first use, so later changes to CellFormat are not
                // reflected in the format properties.
                return _formatViewModel ?? (_formatViewModel = new ConditionalFormatting.FormatViewModel(CellFormat));
            }
        }

        public class Button
        {
            private readonly DetailItem _detailItem;

            public Visibility NextLayer => _detailItem.HasChild ? Visibility.Visible : Visibility.Collapsed;
            public Visibility Detail => _detailItem.DetailText == null ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// The button is enabled only when there is a deeper layer or non-empty detail text, so
            /// a DetailText with empty Text still shows but stays disabled.
            /// </summary>
            public bool IsEnabled => _detailItem.HasChild || !string.IsNullOrEmpty(_detailItem.DetailText?.Text);
            /// <summary>
            /// WhiteSmoke applies only when both are null, so an empty Children array still gets
            /// Transparent.
            /// </summary>
            public Brush Background => (_detailItem.Children == null && _detailItem.DetailText == null) ? Brushes.WhiteSmoke : Brushes.Transparent;

            public Button(DetailItem detailItem)
            {
                _detailItem = detailItem;
            }
        }
        public class DetailText
        {
            public string Label { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// This is the common contract for parent and child rows, so selection handling can treat
        /// either alike.
        /// </summary>
        public interface IRecord
        {
            DbHistoryModel.DetailParam GetDetailParam();
            DbHistoryModel.ITargetType GetTargetType();
            bool IsPermitted();
        }
    }
}
