/*
 * Wraps one root record of a data grid for display and editing, switching between a cached
 * committed copy and an editable copy of the record. A row's value edits go through the indexer,
 * which checks write permission, writes the value and then fills in dependent link and calculated
 * cells before refreshing the view. Editing follows a status cycle (NoEdit, Locking, Locked,
 * Commiting) guarded by a PriorityWaiter that the owning ViewTable shares, so async commit and
 * unlock calls can wait out a pending lock. Child tables are built lazily per permitted child band
 * and are rebound whenever the editable root changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using DataStructure.EditLock;
using Infragistics.Windows.Editors;
using UiSupporting.Menu;
using UtilitiesLib.Basic;
using UtilitiesLib.Log;
using UtilitiesLib.Tasks;
using RecordId = DataStructure.RecordId;

namespace UiSupporting.DataGrid
{
	public class ViewRootRecord : IViewRecord, INotifyPropertyChanged
	{
		private static readonly Logger Log = Logger.Get("ViewRootRecord");
		private static readonly Logger ItemLog = Logger.Get("ViewRootRecord item", false);
		private static readonly Logger AccessLog = Logger.Get("ViewRootRecord access", false);

		private RecordId _recordId;
		private ViewBand _viewBand;

		/// <summary>
		/// Cached committed record loaded on first use; _editingRootRecord, when non-null, takes
		/// precedence over it in GetTargetRootRecord.
		/// </summary>
		private IRootRecord _fixedRootRecord;
		private IRootRecord _editingRootRecord;
		/// <summary>
		/// Lazily built in PermittedChildBandIds order; null means not built yet, and ClearEditData
		/// resets it so it is rebuilt from the current target.
		/// </summary>
		private ViewChildTable[] _childTables;

		private EditLockNo _editLockNo;
		private EditStatus _editStatus;
		
		private bool _isChecked;

		/// <summary>
		/// Set while CommitAsync runs so that repeated commits without a notifier are dropped.
		/// </summary>
		private bool _inCommitProcess;

		/// <summary>
		/// Comes from the ViewTable, so every record of the same table waits and pulses on one
		/// lock.
		/// </summary>
		private PriorityWaiter EditStatusWaiter => ViewTable.EditStatusWaiter;

		#region プロパティ

		public UiGlobal UiGlobal => _viewBand.UiGlobal;

		public IDatabase Db => Table.Db;

		public ITable Table => _viewBand.Table;

		public ViewTable ViewTable => _viewBand.ViewTable;

		public ViewBand ViewBand => _viewBand;

		public ViewRootRecord ViewRoot => this;

		public IRecord Record => GetTargetRootRecord();

		public RecordId RecordId => _recordId;

		public bool IsNewRecord => _recordId.IsEmpty;

		public bool IsEditing => _editingRootRecord != null;

		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, this is true when editing with status Locking,
		/// or whenever the status is Locked.
		/// </summary>
		public bool CanWrite => IsEditing && _editStatus == EditStatus.Locking || _editStatus == EditStatus.Locked;

		public bool IsNoEdit => _editStatus == EditStatus.NoEdit;

		public EditStatus EditStatus => _editStatus;

		public bool IsAlive => !GetTargetRootRecord().IsDeleted;

		public IViewRecord Appearance => this;

		public bool IsHidden => ViewTable.IsHiddenRecord(this);

		public bool IsChecked
		{
			get { return _isChecked; }
			// Public setter informs the table; internal callers use SetIsChecked, which skips the
			// table notification by default.
			set { SetIsChecked(value, true); }
		}

		internal void SetIsChecked(bool isChecked, bool tableNotify = false)
		{
			bool changed = _isChecked != isChecked;
			_isChecked = isChecked;
			if (changed)
			{
				OnPropertyChanged(nameof(IsChecked));
				if (tableNotify)
					ViewTable.NotifyRecordCheckChanged();
			}
		}

		public string PrimaryValue
		{
			get
			{
				// Reads the caption field of the schema as display text, under the database access
				// lock.
				using (Db.BeginAccessLock())
				{
					var record = GetTargetRootRecord();
					var fieldId = record.GetTable().Schema.CaptionFieldId;
					return record.GetCellDisplayString(fieldId, false);
				}
			}
		}

		#endregion

		#region INotifyPropertyChanged メンバ

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region コンストラクタ

		/// <summary>
		/// Leaves _viewBand and _recordId unset, so the record counts as new until
		/// InitializeForNewRecord binds a band.
		/// </summary>
		public ViewRootRecord()
		{
			_editStatus = EditStatus.NoEdit;
		}

		/// <summary>
		/// Supplies a ready editing record that InitializeForNewRecord keeps instead of creating a
		/// new one.
		/// </summary>
		public ViewRootRecord(IRootRecord rootRecord)
		{
			_editStatus = EditStatus.NoEdit;
			_editingRootRecord = rootRecord;
		}

		public ViewRootRecord(ViewBand viewBand, RecordId recordId)
		{
			_recordId = recordId;
			_viewBand = viewBand;

			_editStatus = EditStatus.NoEdit;
		}

		#endregion

		/// <summary>
		/// Returns false when the committed record is not loaded yet, because the lifted comparison
		/// null &gt; age is false; with Age 12 and age 10 it returns true.
		/// </summary>
		public bool IsChangedFrom(long age)
		{
			return _fixedRootRecord?.Age > age;
		}

		#region イベント発行

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public void NotifyAppearanceProperty()
		{
			OnPropertyChanged(nameof(Appearance));
		}

		/// <summary>
		/// Copies the field first so a concurrent ClearEditData cannot null it between the check
		/// and the loop.
		/// </summary>
		private void OnPropertyChangedChildren(string propertyName)
		{
			var childTables = _childTables;
			if (childTables == null)
				return;
			Array.ForEach(childTables, table => table.NotifyPropertyChanged(propertyName));
		}

		internal void NotifyChildTablesCollectionChanged(BandId? bandId)
		{
			var childTables = _childTables;
			if (childTables == null)
				return;
			Array.ForEach(childTables, table => table.NotifyCollectionChanged(bandId));
		}

		#endregion

		#region 値

		/// <summary>
		/// Keeps a record given to the constructor; otherwise creates a blank table record and
		/// copies initialContentRecord into it. The old reference, possibly null, is passed on so
		/// cell state can be rekeyed.
		/// </summary>
		internal void InitializeForNewRecord(ViewBand viewBand, IRootRecord initialContentRecord)
		{
			_viewBand = viewBand;

			var oldEditingRootRecord = _editingRootRecord;
			if (_editingRootRecord == null)
			{
				_editingRootRecord = Table.CreateRecord();
				if (initialContentRecord != null)
				{
					_editingRootRecord.UpdateContents(initialContentRecord);
				}
			}
			UpdateEditingTargetRoot(oldEditingRootRecord, _editingRootRecord);
		}

		/// <summary>
		/// Callers hold the access lock; the record is fetched by id once and then served from the
		/// cache.
		/// </summary>
		private IRootRecord GetFixedRootRecord()
		{
			if (_fixedRootRecord != null)
				return _fixedRootRecord;

			var table = _viewBand.Table;
			_fixedRootRecord = table.GetRecord(_recordId);
			return _fixedRootRecord;
		}

		/// <summary>
		/// Returns the editing copy without locking; only the database fetch of the committed
		/// record takes the access lock.
		/// </summary>
		public IRootRecord GetTargetRootRecord()
		{
			if (_editingRootRecord != null)
				return _editingRootRecord;

			using (Db.BeginAccessLock())
			{
				return GetFixedRootRecord();
			}
		}

		/// <summary>
		/// Matches by reference against both root copies, then searches child tables; it does not
		/// build child tables, so it returns null if they were never requested.
		/// </summary>
		public IViewRecord FindViewRecord(IRecord record)
		{
			if (record == null)
				return null;

			if (record == _editingRootRecord || record == _fixedRootRecord)
				return this;

			if (_childTables == null)
				return null;

			foreach (var childTable in _childTables)
			{
				var res = childTable.FindViewRecord(record);
				if (res != null)
					return res;
			}

			return null;
		}

		internal static object GetValue(IRecord record, ViewBand viewBand, int index)
		{
			return viewBand.GetValue(record, index);
		}

		internal static FieldId[] SetValue(IRecord record, ViewBand viewBand, int index, object value)
		{
			return viewBand.SetValue(record, index, value);
		}

		/// <summary>
		/// First fills AutoLink fields with auto input among the referenced fields, then
		/// recalculates auto-input calculation fields, adding each one it writes to the set. The
		/// combined set drives the refresh, followed by re-aggregation.
		/// </summary>
		public static void ProcessAfterSetValue(IViewRecord viewRecord, FieldId[] referencedFieldIds, IRecord record, IField field)
		{
			if (referencedFieldIds != null)
			{
				var band = viewRecord.ViewBand.Band;
				foreach (var fieldId in referencedFieldIds)
				{
					var destField = band.GetField(fieldId);
					if (destField == null)
						continue;
					if (destField.DataType == DataType.AutoLink)
					{
						if (destField.LinkInfo.IsAutoInput)
						{
							ProcessLinkAutoInput(viewRecord, record, fieldId, destField);
						}
					}
				}
			}

			// A null list still yields an empty set so calculated fields can be collected.
			var fieldIdSet = referencedFieldIds == null
				? new HashSet<FieldId>()
				: new HashSet<FieldId>(referencedFieldIds);
			ProcessCalculationAutoInput(viewRecord.ViewRoot, fieldIdSet);

			viewRecord.ViewTable.NotifyRefreshed(viewRecord, fieldIdSet.ToArray());
			viewRecord.ViewTable.RunAggregate();
		}

		private static void ProcessCalculationAutoInput(ViewRootRecord viewRootRecord, HashSet<FieldId> fieldIdSet)
		{
			var state = viewRootRecord.GetEditingRecordCellState(false);

			// Visits the records reached by TraverseChildren from the target root, sharing one
			// cell state and one field set.
			viewRootRecord.GetTargetRootRecord().TraverseChildren(record => CalculateAutoInput(record, viewRootRecord, state, fieldIdSet));
		}

		private static void CalculateAutoInput(IRecord record, ViewRootRecord viewRootRecord, EditingRecordCellState state, HashSet<FieldId> fieldIdSet)
		{
			foreach (var field in record.Band.GetFields())
			{
				if (DataGridHelper.IsCalculationAutoInputOn(field, record, state, viewRootRecord))
				{
					// Each qualifying field is computed, normalized and written, and its id is
					// recorded for the refresh.
					var value = field.CalculateAutoInputCellValue(record: record);
					var normalizedValue = field.NormalizeCellValue(value);
					record.SetCell(field.Id, normalizedValue);

					fieldIdSet.Add(field.Id);
				}
			}
		}

		private static void ProcessLinkAutoInput(IViewRecord viewRecord, IRecord record, FieldId fieldId, IField field)
		{
			// Never overwrites a link cell that already holds a value.
			if (record.GetCell(fieldId, false) != null)
				return;

			// No candidates leaves the cell empty; a multi-value field takes all ids; a single
			// candidate is taken directly. With two or more candidates for a single-value field, a
			// context menu lets the user choose.
			var recordIds = record.GetRecordIdsForLink(field.LinkInfo.SourceFieldId,
				field.LinkInfo.LinkTableId, field.LinkInfo.LinkFieldId, true);
			if (recordIds.Length == 0)
				return;
			if (field.IsMultiValue)
			{
				record.SetCell(fieldId, recordIds);
				return;
			}
			if (recordIds.Length == 1)
			{
				record.SetCell(fieldId, recordIds[0]);
				return;
			}

			var db = record.GetDatabase();
			var linkTable = db.GetTable(field.LinkInfo.LinkTableId);
			var contextMenu = new ContextMenu();
			foreach (var recordId in recordIds)
			{
				var menuItem = MenuMaker.LabeledLeaf(field.Name, linkTable.GetCaptionName(recordId));
				// The click may come later, so write access is checked again and the cell is set
				// under the access lock before refreshing only this field.
				menuItem.Click += (sender, e) =>
				{
					if (viewRecord.ViewRoot.CanWrite)
					{
						using (db.BeginAccessLock())
						{
							record.SetCell(fieldId, recordId);
						}
						viewRecord.ViewTable.NotifyRefreshed(viewRecord, new[] { fieldId }, true);
					}
				};
				contextMenu.Items.Add(menuItem);
			}
			viewRecord.ViewTable.NotifyContextMenuCreated(contextMenu, ContextMenuCreatedEventArgs.ActionType.Cell);
		}

		public static string GetCellName(int index)
		{
			// Index 3 gives "[3]".
			return $"[{index}]";
		}

		public object this[int index]
		{
			get
			{
				using (Db.BeginAccessLock())
				{
					var rootRecord = GetTargetRootRecord();
					return GetValue(rootRecord, _viewBand, index);
				}
			}
			set
			{
				// Normalizes first so equality is judged on the stored form; an unchanged value
				// returns before any permission check or side effect.
				using (Db.BeginAccessLock())
				{
					var normalizedValue = NormalizeValue(value, _viewBand, index);

					var rootRecord = GetTargetRootRecord();
					if (ValueEquals(rootRecord, _viewBand, index, normalizedValue))
						return;

					var field = _viewBand.GetField(index);
					if (!CheckWrite(field))
						return;

					// SetValue returns the ids of fields that reference the changed one, which
					// drive the follow-up auto input.
					var referencedFieldIds = SetValue(rootRecord, _viewBand, index, normalizedValue);

					ProcessAfterSetValue(this, referencedFieldIds, rootRecord, field);
				}
			}
		}

		/// <summary>
		/// Logs with a stack trace and refuses the write when the record is not writable or the
		/// field is read-only for this new/existing state and the current permissions.
		/// </summary>
		internal bool CheckWrite(IField field)
		{
			if (!CanWrite)
			{
				WriteInvalidSetLog("CanNotWrite");
				return false;
			}
			if (field.IsReadOnly(IsNewRecord, UiGlobal.DbPermissions))
			{
				WriteInvalidSetLog("ReadOnly");
				return false;
			}
			return true;
		}

		private static void WriteInvalidSetLog(string info)
		{
			UiDefs.WriteErrorLog($"cell value invalid set({info}):\n{Environment.StackTrace}\n");
		}

		public bool SetValueAuto(int index, object value)
		{
			return SetValueAutoInternal(this, index, value, Db);
		}

		/// <summary>
		/// An unknown index returns false. The callback writes through the indexer, so
		/// normalization, equality and write checks still apply; the refresh is sent after the
		/// access lock is released.
		/// </summary>
		internal static bool SetValueAutoInternal(IViewRecord viewRecord, int index, object value, IDatabase db)
		{
			IField field;
			bool result;
			using (db.BeginAccessLock())
			{
				field = viewRecord.ViewBand.GetField(index);
				if (field == null)
					return false;

				result = field.SetValueAutoCommon(value, valueToApply => { viewRecord[index] = valueToApply; });
			}
			if (result)
			{
				viewRecord.ViewTable.NotifyRefreshed(viewRecord, new[] { field.Id });
			}
			return result;
		}

		internal static object NormalizeValue(object value, ViewBand viewBand, int index)
		{
			var field = viewBand.GetField(index);
			return field.NormalizeCellValue(value);
		}

		internal static bool ValueEquals(IRecord record, ViewBand viewBand, int index, object value)
		{
			var recordValue = GetValue(record, viewBand, index);
			return ObjectEquals(value, recordValue);
		}

		/// <summary>
		/// Arrays compare element by element, so two distinct arrays {1, 2} and {1, 2} count as
		/// equal; other values use Equals.
		/// </summary>
		private static bool ObjectEquals(object a, object b)
		{
			if (a == null)
				return b == null;

			if (a is Array)
			{
				if (!(b is Array))
					return false;

				var aa = (Array)a;
				var ab = (Array)b;
				if (aa.Length != ab.Length)
					return false;
				for (var i = 0; i < aa.Length; i++)
				{
					var _a = aa.GetValue(i);
					var _b = ab.GetValue(i);
					if (!Equals(_a, _b))
						return false;
				}
				return true;
			}

			return Equals(a, b);
		}

		[Conditional("DEBUG")]
		private static void VerifyObject(object obj)
		{
			if (obj == null)
				return;
			var type = obj.GetType();
		}

		#endregion

		#region 子テーブル

		public static string GetChildName(int index)
		{
			// Index 2 gives "ChildTables[2]".
			return $"ChildTables[{index}]";
		}

		public ViewChildTable[] ChildTables
		{
			get
			{
				// Built on first read from the current target record under the access lock.
				if (_childTables == null)
				{
					using (Db.BeginAccessLock())
					{
						var record = GetTargetRootRecord();
						_childTables = CreateChildTables(record, _viewBand, this);
					}
				}
				return _childTables;
			}
			set { throw new NotSupportedException("set ViewRootRecord.ChildTables"); }
		}

		/// <summary>
		/// The result matches positions in ChildTables because both follow PermittedChildBandIds;
		/// -1 means the band is not permitted.
		/// </summary>
		public static int GetViewChildTableIndex(ViewBand parentViewBand, BandId childBandId)
		{
			var childBandIds = parentViewBand.PermittedChildBandIds;
			for (var index = 0; index < childBandIds.Length; index++)
			{
				if (childBandIds[index] == childBandId)
					return index;
			}
			return -1;
		}

		internal static ViewChildTable[] CreateChildTables(IRecord record, ViewBand viewBand, ViewRootRecord viewRootRecord)
		{
			var rootRecord = record.GetRootRecord();
			// A deleted root gets no child tables at all.
			if (rootRecord.IsDeleted)
				return new ViewChildTable[0];

			var viewTable = viewBand.ViewTable;
			var childBandIds = viewBand.PermittedChildBandIds;
			var childTables = new ViewChildTable[childBandIds.Length];
			for (var index = 0; index < childBandIds.Length; index++)
			{
				var childBandId = childBandIds[index];
				var srcChildTable = record.GetChildTable(childBandId);
				var destViewBand = viewTable.GetViewBand(childBandId);
				childTables[index] = new ViewChildTable(srcChildTable, destViewBand, viewRootRecord);
			}
			return childTables;
		}

		/// <summary>
		/// Rekeys any cell state from the old root to the new one before rebinding child tables to
		/// the new record.
		/// </summary>
		private void UpdateEditingTargetRoot(IRootRecord srcRecord, IRootRecord destRecord)
		{
			var state = GetEditingRecordCellState(false);
			state?.ChangeKeyRecord(srcRecord, destRecord);
			UpdateEditingTargets(destRecord, _viewBand, _childTables, state);
		}

		internal static void UpdateEditingTargets(IRecord record, ViewBand viewBand, ViewChildTable[] childTables, EditingRecordCellState state)
		{
			// Unbuilt child tables need no rebinding; they will be created from the current target
			// later.
			if (childTables == null)
				return;
			var childBandIds = viewBand.PermittedChildBandIds;
			for (var index = 0; index < childBandIds.Length; index++)
			{
				var childBandId = childBandIds[index];
				var srcChildTable = record.GetChildTable(childBandId);
				var destChildTable = childTables[index];
				destChildTable.UpdateEditingTargets(srcChildTable, state);
			}
		}

		#endregion

		#region 編集

		/// <summary>
		/// Locking and Commiting return immediately. From NoEdit the server lock is requested
		/// before the confirm callback so both run together; a Locked record only needs
		/// confirmation. A null lock task means the client refused the lock.
		/// </summary>
		public EditingResult EditLock(Func<bool> confirmAction)
		{
			switch (EditStatus)
			{
				case EditStatus.Locking:
					return EditingResult.Locking();
				case EditStatus.Commiting:
					return EditingResult.Commiting();

				case EditStatus.NoEdit:
				case EditStatus.Locked:
					var lockLocked = EditStatus == EditStatus.Locked;

					Task<LockResult> lockResultTask = null;
					if (!lockLocked)
					{
						lockResultTask = Db.EditLockAsync(Table.Id, _recordId);
						if (lockResultTask == null)
							return EditingResult.ClientContentionOrRestriction(Db);
					}

					if (!confirmAction.Invoke())
					{
						// 編集の開始をキャンセルした
						if (!lockLocked)
						{
							var viewTable = ViewTable;
							viewTable.CancelLockAsync(lockResultTask);
						}
						return EditingResult.Cancel();
					}

					if (!lockLocked)
					{
						// Blocks until the server answers; only after success is the editable copy
						// made and the lock number stored.
						lockResultTask.Wait();

						var lockResult = lockResultTask.Result;
						if (!lockResult.IsSuccess)
						{
							return EditingResult.ServerLockError(lockResult);
						}
						// ロック成功なので編集を開始する

						ChangeEditing();

						SetLockNo(lockResult.LockNo);
						SetEditStatus(EditStatus.Locked);
					}

					return EditingResult.Success();
				default: throw new ArgumentOutOfRangeException();
			}

		}

		/// <summary>
		/// An existing record switches to an editable copy only if it has none yet; a new record
		/// already has one. The status becomes Locking until Edit receives the lock result.
		/// </summary>
		internal void SetEditing(IRootRecord contentRecord)
		{
			if (!IsNewRecord && _editingRootRecord == null)
			{
				ChangeEditing(contentRecord);
			}
			SetEditStatus(EditStatus.Locking);
		}

		public void ChangeEditing(IRootRecord contentRecord = null)
		{
			using (Db.BeginAccessLock())
			{
				// Edit produces the editable copy from the committed record, optionally overlaid
				// with contentRecord, and the children are rebound to it.
				var fixedRootRecord = GetFixedRootRecord();
				{
					_editingRootRecord = fixedRootRecord.Edit();
					if (contentRecord != null)
					{
						_editingRootRecord.UpdateContents(contentRecord);
					}

					UpdateEditingTargetRoot(fixedRootRecord, _editingRootRecord);
				}
			}
		}

		/// <summary>
		/// Completes what SetEditing started: a successful lock moves to Locked, a failed one
		/// discards the edit and reports the server error.
		/// </summary>
		public async void Edit(EditingContext context)
		{
			try
			{
				var lockResult = await context.LockTask.WaitAsync();
				if (lockResult.IsSuccess)
				{
					SetLockNo(lockResult.LockNo);
					SetEditStatus(EditStatus.Locked);
				}
				else
				{
					ResetEditing();
					ViewTable.NotifyFailed(EditingResult.ServerLockError(lockResult), null);
				}
			}
			catch (Exception ex)
			{
				StaticLog.UnexpectedException(ex, nameof(Edit));
			}
		}

		/// <summary>
		/// New records are removed from the adding list, which tells Refresh a row was removed.
		/// </summary>
		public void ResetEditing()
		{
			ViewTable.NotifyDiscardChanges(this);

			ResetRecordState();

			var removed = false;
			if (IsNewRecord)
			{
				ViewTable.RemoveAddingRecord(this, true);
				removed = true;
			}
			ViewTable.Refresh(removed, true);
		}

		public bool HasDataToCommit()
		{
			return EditInfo.HasDataToCommit(EditStatus);
		}

		private static void NotifySuccess(EditingResultNotifier notifier)
		{
			notifier?.Notify(EditingResult.Success());
		}

		/// <summary>
		/// With nothing to commit the notifier gets success at once; otherwise the commit runs in
		/// the background.
		/// </summary>
		public void Commit(EditingResultNotifier notifier = null)
		{
			if (!HasDataToCommit())
			{
				NotifySuccess(notifier);
				return;
			}

			CommitAsync(notifier);
		}

		public async Task<bool> CreateTransactionAsync(ITransaction transaction, EditingResultNotifier notifier = null)
		{
			var loop = true;
			while (loop)
			{
				// Loops until the status leaves Locking. NoEdit or Commiting means there is
				// nothing to add, so it reports success and returns false.
				switch (EditStatus)
				{
					case EditStatus.NoEdit:
					case EditStatus.Commiting:
						NotifySuccess(notifier);
						return false;
					case EditStatus.Locking:
						await WaitLockingAsync(5);
						// Pulses again so other waiters on the shared lock re-check the status.
						lock (EditStatusWaiter.Lock)
						{
							EditStatusWaiter.Pulse();
						}
						break;
					case EditStatus.Locked:
						loop = false;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			using (Db.BeginAccessLock())
			{
				// Adds the lock number, then the editing record as an addition for a new record or
				// an update for an existing one.
				transaction.AddLockNo(_editLockNo);
				if (IsNewRecord)
					transaction.AddingRecord(Table.Id, _editingRootRecord);
				else
					transaction.UpdatingRecord(Table.Id, _editingRootRecord);
			}
			return true;
		}

		internal void InitializeCommit()
		{
			SetEditStatus(EditStatus.Commiting);
		}

		/// <summary>
		/// A negative newAge marks failure. The follow-up is queued by age; success is reported
		/// immediately, while failure is reported only when the queued action runs.
		/// </summary>
		internal void FinalizeCommit(long newAge, ITransaction transaction, EditingResultNotifier notifier = null)
		{
			if (_editStatus == EditStatus.NoEdit)
				return;

			var isFailed = newAge < 0;
			Action<bool> action = isDirect =>
			{
				var removed = false;
				// On success a new record takes the id assigned to its committed copy.
				if (IsNewRecord && !isFailed)
				{
					_recordId = _editingRootRecord.Id;
					ViewTable.NewRecordCommitted(_recordId);
				}
				ResetRecordState();
				// A failed commit or a table outside editing mode drops the row from the adding
				// list; a successful one re-registers it by id.
				if (isFailed || !ViewTable.IsEditingMode)
				{
					if (ViewTable.RemoveAddingRecord(this, false))
					{
						removed = true;
						if (!isFailed)
							ViewTable.AddViewRecordDic(this);
					}
				}

				if (isDirect)
				{
					ViewTable.Refresh(removed, isFailed);
				}

				if (isFailed)
					ViewTable.NotifyFailed(EditingResult.CommitError(transaction), notifier);
			};
			ViewTable.AddAgeAction(newAge, action);

			if (!isFailed)
				NotifySuccess(notifier);
		}

		private async void CommitAsync(EditingResultNotifier notifier = null)
		{
			// Repeated calls without a notifier are ignored while a commit runs; calls with a
			// notifier still proceed.
			if (_inCommitProcess && notifier == null)
				return;

			try
			{
				_inCommitProcess = true;

				var transaction = Db.CreateTransaction();
				if (!await CreateTransactionAsync(transaction, notifier))
					return;
				if (!HasDataToCommit())
				{
					// トランザクション生成の間でエラーが発生した場合や Locking で終わった場合を想定とする
					NotifySuccess(notifier);
					return;
				}

				// Validation errors are reported before the status moves to Commiting.
				var checkResult = EditingResult.CheckTransaction(transaction);
				if (checkResult.IsError)
				{
					ViewTable.NotifyFailed(checkResult, notifier);
					return;
				}

				InitializeCommit();

				var task = Db.CommitAsync(transaction);
				var newAge = await task.WaitAsync();
				FinalizeCommit(newAge, transaction, notifier);
			}
			catch (Exception ex)
			{
				StaticLog.UnexpectedException(ex, nameof(CommitAsync));
			}
			finally
			{
				_inCommitProcess = false;
			}
		}

		private void ResetRecordState()
		{
			// New records keep their editing copy, which is their only content; existing ones fall
			// back to the committed record.
			if (!IsNewRecord)
				ClearEditData();
			ClearLockNo();
			SetEditStatus(EditStatus.NoEdit);
			ViewTable.ClearEditingRecordCellState(this);
			ViewTable.NotifyRecordChanged(this);
		}

		public void ProcessLostLock()
		{
			// Only checks when a lock number is held, and discards the edit once the database no
			// longer knows that lock.
			if (_editLockNo.IsEmpty)
				return;

			if (!Db.EditLockExists(_editLockNo))
				ResetEditing();
		}

		/// <summary>
		/// Waits out Locking at priority 1 (commit waits at 5). NoEdit and Commiting return without
		/// changes; otherwise the lock is released if valid and the state reset.
		/// </summary>
		public async Task EditUnlockAsync()
		{
			try
			{
				var loop = true;
				while (loop)
				{
					switch (EditStatus)
					{
						case EditStatus.NoEdit:
						case EditStatus.Commiting:
							return;
						case EditStatus.Locking:
							await WaitLockingAsync(1);
							lock (EditStatusWaiter.Lock)
							{
								EditStatusWaiter.Pulse();
							}
							break;
						case EditStatus.Locked:
							loop = false;
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}
				}

				var lockNo = _editLockNo;
				if (lockNo.IsValid)
				{
					await Db.EditUnlockAsync(lockNo);
				}
				ResetRecordState();
			}
			catch (Exception ex)
			{
				StaticLog.UnexpectedException(ex, nameof(EditUnlockAsync));
			}
		}

		private void SetEditStatus(EditStatus status)
		{
			bool changed;
			// Status is written and waiters are pulsed under the lock even when unchanged;
			// property and table notifications run outside it and only on a real change.
			lock (EditStatusWaiter.Lock)
			{
				changed = _editStatus != status;
				_editStatus = status;
				EditStatusWaiter.Pulse();
			}
			if (changed)
			{
				OnPropertyChanged(nameof(EditStatus));
				OnPropertyChangedChildren(nameof(EditStatus));
				ViewTable.NotifyEditStatusChanged();
			}
		}

		[Conditional("DEBUG")]
		private void VerifyEditStatus(EditStatus status)
		{
			switch (status)
			{
				case EditStatus.Locking:
					break;
				case EditStatus.Locked:
					break;
				case EditStatus.NoEdit:
				case EditStatus.Commiting:
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(status));
			}
		}

		[Conditional("DEBUG")]
		internal void VerifyNoEditLock()
		{
		}

		private void ClearLockNo()
		{
			_editLockNo = EditLockNo.Empty;
		}

		private void SetLockNo(EditLockNo editLockNo)
		{
			_editLockNo = editLockNo;
		}

		/// <summary>
		/// Applies only to built, unedited rows. With a committed Age of 10, lastAge 8 clears the
		/// edit data and returns true, and lastAge 10 keeps it.
		/// </summary>
		internal bool ResetChildren(long lastAge)
		{
			if (_childTables == null)
				return false;

			if (_editStatus != EditStatus.NoEdit)
				return false;

			var fixedRootRecord = _fixedRootRecord;
			if (fixedRootRecord == null || lastAge < fixedRootRecord.Age)
			{
				ClearEditData();
				return true;
			}

			return false;
		}

		private void ClearEditData()
		{
			_editingRootRecord = null;
			_childTables = null;
		}

		/// <summary>
		/// Blocks a thread-pool thread, not the caller, until the status leaves Locking; the
		/// priority goes to PriorityWait.
		/// </summary>
		private Task WaitLockingAsync(int priority)
		{
			return Task.Run(() =>
			{
				lock (EditStatusWaiter.Lock)
				{
					while (_editStatus == EditStatus.Locking)
						EditStatusWaiter.PriorityWait(priority);
				}
			});
		}

		#endregion

		internal EditingRecordCellState GetEditingRecordCellState(bool create)
		{
			return ViewTable.GetEditingRecordCellState(this, create);
		}

		public override string ToString()
		{
			return new { Id = _recordId, Status = EditStatus, ViewBand = _viewBand }.ToString();
		}

	}
}
