/*
 * Keeps an ordered list of view root records for rows being added, with lookups by record id, by
 * position or by root record, and removal. ClearAndRemove and ClearAndRemoveAsync both take the
 * record out of the list first and then start its edit unlock. The async form awaits the unlock;
 * the synchronous form does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataStructure;

namespace UiSupporting.DataGrid {
	/// <summary>追加レコードに関係するリソースのパック</summary>
	internal class AddingRecordPack {
		/// <summary>
		/// Records stay in the order they were added, and the index used by IndexOf and GetRecord
		/// is the position in this list.
		/// </summary>
		private readonly List<ViewRootRecord> _recordList = new List<ViewRootRecord>();
		public int Count => _recordList.Count;

		public int IndexOf(RecordId recordId) {
			// Returns -1 when no record has that id.
			return _recordList.FindIndex(r => r.RecordId == recordId);
		}

		//------------------
		// Record

		[System.Diagnostics.Conditional("DEBUG")]
		private void VerifySingleNewRecord() {
		}

		public ViewRootRecord[] GetRecords() {
			return _recordList.ToArray();
		}

		public ViewRootRecord GetRecord(int index) {
			// An out-of-range index gives null instead of throwing; for example, index 3 with
			// Count 3 returns null.
			if (index < 0 || index >= _recordList.Count) {
				return null;
			}
			return _recordList[index];
		}

		public ViewRootRecord FindRecord(IRootRecord rootRecord) {
			RecordId recordId = rootRecord.Id;
			// A root record with an empty id cannot be matched by id, so each entry's target root
			// record is compared with the given one instead.
			if (recordId.IsEmpty) {
				return _recordList.FirstOrDefault(v=>v.GetTargetRootRecord()==rootRecord);
			}
			return _recordList.FirstOrDefault(v => v.RecordId == recordId);
		}

		public void AddRecord(ViewRootRecord record) {
			_recordList.Add(record);
		}

		public bool RemoveRecord(ViewRootRecord record, bool verify = true) {
			// A null record gives false; otherwise the result is true only when the record was in
			// the list.
			if (record == null) {
				return false;
			}
			return _recordList.Remove(record);
		}

		public void RemoveAll(Predicate<ViewRootRecord> match) {
			_recordList.RemoveAll(match);
		}

		/// <summary>変更後にリストからクリアして解除する</summary>
		public bool ClearAndRemove(ViewRootRecord record, bool isEditingMode) {
			// With wait false the internal method never awaits, so it finishes synchronously and
			// Result does not block on the unlock, which keeps running unobserved.
			return ClearAndRemoveAsyncInternal(record, isEditingMode, false).Result;
		}

		/// <summary>変更後にリストからクリアして解除する</summary>
		public async Task<bool> ClearAndRemoveAsync(ViewRootRecord record, bool isEditingMode) {
			return await ClearAndRemoveAsyncInternal(record, isEditingMode, true);
		}

		private async Task<bool> ClearAndRemoveAsyncInternal(ViewRootRecord record, bool isEditingMode, bool wait) {
			// A record that is not in the list returns false and is not unlocked; a listed record
			// is removed before its unlock starts.
			int index = _recordList.IndexOf(record);
			if (index < 0) {
				return false;
			}
			_recordList.RemoveAt(index);

			Task task = record.EditUnlockAsync();
			if (wait) {
				await task;
			}
			return true;
		}
	}
}
