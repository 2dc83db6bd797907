/*
 * Remembers which expansion states of each XamDataGrid root record differ from a default, and
 * reapplies them when the grid recreates records. User expand and collapse events go through
 * RecordExpansionChanged. It stores deviations as a plain set for records with one child record,
 * or as a set of band ids per record for records with several. Records with an empty RecordId are
 * keyed by the ViewRootRecord object instead. DataGridRecordAdded and UpdateExpansion read the
 * same stores back into IsExpanded, and GetContent and SetContent convert the id-keyed stores to
 * and from integer arrays.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DataStructure;
using DataStructure.Util;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using UiSupporting.UiUtilities;
using UtilitiesLib;

namespace UiSupporting.DataGrid;

/// <summary>
/// 列の展開状態を管理するクラス。
/// Content が Set/Get されたとき、展開･非展開がどう設定されたかを記録する。
///		デフォルト＝IsDefaultExpanded とするとき、ReversedSettingSets には、デフォルトと逆に設定したものだけ入る。
/// レコードの展開状態が変更されたとき、記録に従って展開状態を合わせる。
/// </summary>
public class RecordExpansionController
{
	#region インスタンス変数

	private readonly ITable _table;
	private readonly BandId _rootBandId;
	private XamDataGrid? _dataGrid;
	/// <summary>
	/// Every stored entry means the opposite of this value, which is why SetDefaultExpanded
	/// discards all entries when it changes it.
	/// </summary>
	public bool IsDefaultExpanded { get; private set; }
	/// <summary>
	/// Recording runs through _recordBlock.Run and applying holds _recordBlock.Guard() on this same
	/// instance, so the IsExpanded writes made while applying happen inside that guard.
	/// </summary>
	private readonly NonReentrantBlock _recordBlock = new NonReentrantBlock();

	#endregion
	#region 展開設定記憶

	// Identified セット
	private readonly HashSet<RecordId> _reversedSingleBandIdSet = new HashSet<RecordId>();
	private readonly HashSet<ViewRootRecord> _reversedSingleBandRecordSet = new HashSet<ViewRootRecord>();

	// Identified 辞書
	private readonly Dictionary<RecordId, HashSet<BandId>> _reversedMultiBandIdDic = new Dictionary<RecordId, HashSet<BandId>>();
	private readonly Dictionary<ViewRootRecord, HashSet<BandId>> _reversedMultiBandRecordDic = new Dictionary<ViewRootRecord, HashSet<BandId>>();
	#endregion

	/// <summary>
	/// ReversedSetting2IdKey[i] pairs with ReversedSetting2IdValue[i]; for example, keys [5] with
	/// values [[1, 3]] mean the record with id value 5 has band id values 1 and 3 reversed.
	/// </summary>
	public class Content
	{
		public bool IsDefaultExpanded { get; set; }
		public int[]? ReversedSetting1Id { get; set; }
		public int[]? ReversedSetting2IdKey { get; set; }
		public int[][]? ReversedSetting2IdValue { get; set; }
	}

	public RecordExpansionController(ITable table, bool isDefaultExpanded = false)
	{
		_table = table;
		_rootBandId = table.GetRootBandId();
		SetDefaultExpanded(isDefaultExpanded);
	}

	public Content GetContent()
	{
		// Only id-keyed entries are written, so deviations stored under ViewRootRecord objects
		// with an empty RecordId are not part of the content.
		var idCount = _reversedMultiBandIdDic.Count;
		var idKeys = new int[idCount];
		var idValues = new int[idCount][];
		var idCnt = 0;

		foreach (var pair in _reversedMultiBandIdDic)
		{
			idKeys[idCnt] = pair.Key.Value;
			idValues[idCnt] = pair.Value.Select(id => id.Value).ToArray();
			idCnt++;
		}

		return new Content
		{
			IsDefaultExpanded = this.IsDefaultExpanded,
			ReversedSetting1Id = _reversedSingleBandIdSet.Select(id => id.Value).ToArray(),
			ReversedSetting2IdKey = idKeys,
			ReversedSetting2IdValue = idValues,
		};
	}

	public void SetContent(Content content)
	{
		// A null content leaves everything cleared, with IsDefaultExpanded false.
		ClearData();
		if (content != null)
		{
			IsDefaultExpanded = content.IsDefaultExpanded;

			var idCreator = new IdCreator(_table.Db);
			var tableValue = _table.Id.Value;

			if (content.ReversedSetting1Id != null)
			{
				var ids = content.ReversedSetting1Id.Select(r => idCreator.GetRecordId(tableValue, r));
				_reversedSingleBandIdSet.AddRange(ids);
			}

			if (content.ReversedSetting2IdKey != null && content.ReversedSetting2IdValue != null)
			{
				// Unequal array lengths are handled by using only the pairs both arrays have, and
				// a repeated key keeps its last pair.
				var minCount = Math.Min(content.ReversedSetting2IdKey.Length, content.ReversedSetting2IdValue.Length);
				for (var i = 0; i < minCount; i++)
				{
					var id = idCreator.GetRecordId(tableValue, content.ReversedSetting2IdKey[i]);
					var set = new HashSet<BandId>(content.ReversedSetting2IdValue[i].Select(b => idCreator.GetBandId(tableValue, b)));
					_reversedMultiBandIdDic[id] = set;
				}
			}
		}

		if (_dataGrid != null)
			UpdateExpansion();
	}

	/// <summary>
	/// Setup does not apply stored states itself: records created afterwards are handled by
	/// DataGridRecordAdded, and existing ones only by a call to UpdateExpansion.
	/// </summary>
	public void Setup(XamDataGrid dataGrid)
	{
		_dataGrid = dataGrid;
		dataGrid.RecordExpanded += DataGridRecordExpanded;
		dataGrid.RecordCollapsed += DataGridRecordCollapsed;
		dataGrid.RecordAdded += DataGridRecordAdded;
	}

	public void UnSetup()
	{
		if (_dataGrid == null) return;
		var dataGrid = _dataGrid;
		_dataGrid = null;
		dataGrid.RecordExpanded -= DataGridRecordExpanded;
		dataGrid.RecordCollapsed -= DataGridRecordCollapsed;
		dataGrid.RecordAdded -= DataGridRecordAdded;
	}

	public void SetDefaultExpanded(bool isDefaultExpanded)
	{
		ClearData();
		IsDefaultExpanded = isDefaultExpanded;
		if (_dataGrid != null)
			UpdateExpansion();
	}

	private void ClearData()
	{
		// This also resets the default to false, so both callers set IsDefaultExpanded after
		// calling it.
		IsDefaultExpanded = false;
		_reversedSingleBandIdSet.Clear();
		_reversedSingleBandRecordSet.Clear();
		_reversedMultiBandIdDic.Clear();
		_reversedMultiBandRecordDic.Clear();
	}

	#region 個別レコードの展開 → 展開設定記憶の更新

	private void DataGridRecordExpanded(object sender, RecordExpandedEventArgs e)
	{
		_recordBlock.Run(() => RecordExpansionChanged(e.Record));
	}

	private void DataGridRecordCollapsed(object sender, RecordCollapsedEventArgs e)
	{
		_recordBlock.Run(() => RecordExpansionChanged(e.Record));
	}

	// uiRecord が展開・非展開に変更されたことをきっかけに記憶の更新
	private void RecordExpansionChanged(Record uiRecord)
	{
		// 個別レコードの展開・非展開以上で変わらない
		if (!(uiRecord.UltimateParentRecord is DataRecord dataRecord)) return;
		if (!(dataRecord.DataItem is ViewRootRecord viewRootRecord)) return;

		// Counts are taken on the top-level record, so expanding a nested child updates its root's
		// entry. One child means only the record's own IsExpanded matters; more means each
		// ExpandableFieldRecord is tracked by band id.
		var num = dataRecord.ChildRecords.Count;
		switch (num)
		{
			case 0:
				// 子レコードがない→処理不要
				return;
			case 1:
				// BandId は、RootBandId. フィールドが違っても BandId は RootBandId．
				// 含めない ⇔ (展開=Default)
				SetExpansionFromSingleBand(dataRecord, viewRootRecord);
				break;
			default:
				SetExpansionFromMultiBand(dataRecord, viewRootRecord);
				break;
		}
	}

	private void SetExpansionFromSingleBand(DataRecord dataRecord, ViewRootRecord viewRootRecord)
	{
		// 展開状態が Default からかけ離れている（*ReversedSetting* への記憶に行く）
		var rid = viewRootRecord.RecordId;
		// With default false, expanding a record stores its id and collapsing it again removes the
		// id; a record with an empty id is stored by object instead.
		if (dataRecord.IsExpanded == IsDefaultExpanded)
		{
			// Default に戻った
			_reversedSingleBandRecordSet.Remove(viewRootRecord);
			if (!rid.IsEmpty)
				_reversedSingleBandIdSet.Remove(rid);
		}
		else
		{
			if (rid.IsEmpty)
				_reversedSingleBandRecordSet.Add(viewRootRecord);
			else
				_reversedSingleBandIdSet.Add(rid);
		}
	}

	private void SetExpansionFromMultiBand(DataRecord dataRecord, ViewRootRecord viewRootRecord)
	{
		// The set is rebuilt on every change and replaces the stored one, with _rootBandId
		// standing for the record's own state; with default false, an expanded record with band B
		// expanded gives {root, B}.
		var hashSet = new HashSet<BandId>();
		if (dataRecord.IsExpanded != IsDefaultExpanded) hashSet.Add(_rootBandId);
		// The foreach casts each child to ExpandableFieldRecord, so every child here must be one.
		foreach (ExpandableFieldRecord expandableFieldRecord in dataRecord.ChildRecords)
		{
			if (expandableFieldRecord.IsExpanded != IsDefaultExpanded)
			{
				var bandId = DataGridFieldManager.GetBandId(expandableFieldRecord.Field);
				hashSet.Add(bandId);
			}
		}

		var rid = viewRootRecord.RecordId;
		if (hashSet.Count > 0)
		{
			if (rid.IsEmpty)
				_reversedMultiBandRecordDic[viewRootRecord] = hashSet;
			else
				_reversedMultiBandIdDic[rid] = hashSet;
		}
		else
		{
			// An empty set means every band is back at its default, so the entry is dropped.
			_reversedMultiBandRecordDic.Remove(viewRootRecord);
			if (!rid.IsEmpty)
				_reversedMultiBandIdDic.Remove(rid);
		}
	}
	#endregion

	#region レコードの再生成による展開状態の変更

	private void DataGridRecordAdded(object sender, RecordAddedEventArgs e)
	{
		using (_recordBlock.Guard())
		{
			var dataRecord = e.Record;
			// A newly created record gets its stored state, with the single or multi path chosen
			// by its own child count, while the guard is held.
			if (!(dataRecord.DataItem is ViewRootRecord dataItem)) return;
			var num = dataRecord.ChildRecords.Count;
			switch (num)
			{
				case 0:
					// No child
					return;
				case 1:
					UpdateSingleBandExpansion(dataRecord, dataItem);
					break;
				default:
					UpdateMultiBandExpansion(dataRecord, dataItem);
					break;
			}
		}
	}

	public void UpdateExpansion()
	{
		using(_recordBlock.Guard())
		{
			if (_dataGrid == null) return;
			var dataRecord = _dataGrid.Records.OfType<DataRecord>().FirstOrDefault();   // １つ目だけ
			if (dataRecord == null) return;
			var num = dataRecord.ChildRecords.Count;
			if (num == 0) return;
			// The single or multi path is chosen once, from the first DataRecord's child count,
			// and used for every record.
			var action = (num == 1) ? new Action<DataRecord, ViewRootRecord>(UpdateSingleBandExpansion) : new Action<DataRecord, ViewRootRecord>(UpdateMultiBandExpansion);
			foreach (var dataRecord2 in _dataGrid.Records.OfType<DataRecord>().ToArray())
			{
				// This return ends the whole pass at the first record whose DataItem is not a
				// ViewRootRecord, and later records keep their current state.
				if (!(dataRecord2.DataItem is ViewRootRecord viewRootRecord)) return;
				action(dataRecord2, viewRootRecord);
			}
		}
	}

	private void UpdateSingleBandExpansion(DataRecord dataRecord, ViewRootRecord viewRootRecord)
	{
		var expanded = IsSingleBandExpanded(viewRootRecord);
		if (expanded != dataRecord.IsExpanded)
		{
			dataRecord.IsExpanded = expanded;
		}
	}

	private bool IsSingleBandExpanded(ViewRootRecord viewRootRecord)
	{
		var rid = viewRootRecord.RecordId;
		// The id entry is checked before the object entry, and either one means the opposite of
		// the default.
		if (!rid.IsEmpty && _reversedSingleBandIdSet.Contains(rid))
			return !IsDefaultExpanded;
		if (_reversedSingleBandRecordSet.Contains(viewRootRecord))
			return !IsDefaultExpanded;
		return IsDefaultExpanded;
	}

	private void UpdateMultiBandExpansion(DataRecord dataRecord, ViewRootRecord viewRootRecord)
	{
		var bandIdSet = GetReversedBandIdSet(viewRootRecord);

		// With no stored set, every band falls back to IsDefaultExpanded.
		bool IsExpanded(BandId bandId) => bandIdSet?.Contains(bandId) == true ? !IsDefaultExpanded : IsDefaultExpanded;

		// Unlike the single-band path, every band is written whether or not it already has that
		// value.
		dataRecord.IsExpanded = IsExpanded(_rootBandId);
		foreach (ExpandableFieldRecord expandableFieldRecord in dataRecord.ChildRecords)
		{
			var bandId = DataGridFieldManager.GetBandId(expandableFieldRecord.Field);
			expandableFieldRecord.IsExpanded = IsExpanded(bandId);
		}
	}

	private HashSet<BandId>? GetReversedBandIdSet(ViewRootRecord viewRootRecord)
	{
		var rid = viewRootRecord.RecordId;
		// Lookup goes by id first, then by object, and gives null when neither store has the
		// record.
		if (!rid.IsEmpty && _reversedMultiBandIdDic.TryGetValue(rid, out var hashSet))
			return hashSet;
		_reversedMultiBandRecordDic.TryGetValue(viewRootRecord, out var hashSet2);
		return hashSet2;
	}
	#endregion
}
