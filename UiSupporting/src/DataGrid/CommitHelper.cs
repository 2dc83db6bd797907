/*
 * Collects what one commit must finish: records to add or change, and deferred actions such as
 * deletions. Commiting prepares each listed record before the commit. Committed then finalizes the
 * records in the order they were added and afterwards runs the actions, passing one shared result
 * notifier and the new age to every call.
 */
using System;
using System.Collections.Generic;
using DataStructure;

namespace UiSupporting.DataGrid {
	/// <summary>レコードをコミットするヘルパークラス</summary>
	public class CommitHelper {
		/// <summary>コミット対象のレコードリスト</summary>
		private readonly List<ViewRootRecord> _recordList = new List<ViewRootRecord>();
		/// <summary>コミット成功後に実行するメソッドのリスト</summary>
		private readonly List<Action<long, ITransaction, EditingResultNotifier>> _finalizeActionList = new List<Action<long, ITransaction, EditingResultNotifier>>();

		/// <summary>追加・変更されて保存するものに使う</summary>
		public void ToAddOrChange(ViewRootRecord record) {
			_recordList.Add(record);
		}

		/// <summary>削除をするかどうかは引数のfinalizeActionで行う</summary>
		/// <param name="finalizeAction">レコードの削除など</param>
		public void ToDelete(Action<long, ITransaction, EditingResultNotifier> finalizeAction) {
			_finalizeActionList.Add(finalizeAction);
		}

		/// <summary>Commit処理中</summary>
		public void Commiting() {
			foreach (var record in _recordList) {
				record.InitializeCommit();
			}
		}

		public void Committed(long newAge, ITransaction transaction) {
			// Every record and action writes to this one notifier, and all records are finalized
			// before any action runs.
			var resultNotifier = new EditingResultNotifier();
			foreach (var record in _recordList) {
				record.FinalizeCommit(newAge, transaction, resultNotifier);
			}
			foreach (var finalizeAction in _finalizeActionList) {
				finalizeAction(newAge, transaction, resultNotifier);
			}
		}
	}
}
