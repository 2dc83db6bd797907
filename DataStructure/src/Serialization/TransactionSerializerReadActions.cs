/*
 * Optional hooks that TransactionSerializer.ReadTransaction runs on each decoded content before
 * anything is built from it or applied. Every Invoke method runs its callback when one is set and
 * then calls EndInvoke, which throws TransactionSkipException whenever
 * ShouldSkipTransactionProcess is true. The reader catches that, leaves out the rest of that block
 * and marks the whole transaction as skipped. With the default of true, a reader given this object
 * applies none of the blocks that reach these calls and registers no auto number info.
 */
using System;
using System.Diagnostics;
using DataStructure.RecordOrdering;
using DataStructure.AutoNumber;

namespace DataStructure.Serialization
{
	/// <summary>デシリアライズされた時のアクション一覧</summary>
	public class TransactionSerializerReadActions
	{
		/// <summary>
		/// ActionAddingTable_Record, ActionAssignedAddingRecord and ActionUpdatingRecord all
		/// receive RootRecordContent; which one fires depends only on the block's kind.
		/// </summary>
		public Action<TransactionSerializer.Kind, TableHeaderContent> ActionAssignedAddingTable { get; set; }
		public Action<TransactionSerializer.Kind, RootRecordContent> ActionAddingTable_Record { get; set; }
		public Action<TransactionSerializer.Kind,TableIdsContent> ActionDeletingTable { get; set; }
		public Action<TransactionSerializer.Kind,TableInfoContent> ActionChangingTableInfo { get; set; }

		/// <summary>
		/// Value list hooks: AssignedAddingValueList and ChangingValueList both get
		/// ValueListContent, and deletions get the id list.
		/// </summary>
		public Action<TransactionSerializer.Kind,ValueListContent> ActionAssignedAddingValueList { get; set; }
		public Action<TransactionSerializer.Kind,ValueListIdsContent> ActionDeletingValueList { get; set; }
		public Action<TransactionSerializer.Kind,ValueListContent> ActionChangingValueList { get; set; }

		public Action<TransactionSerializer.Kind,TableIdSchemaContent> ActionUpdatingSchema { get; set; }
		public Action<TransactionSerializer.Kind,RootRecordContent> ActionAssignedAddingRecord { get; set; }
		public Action<TransactionSerializer.Kind,RootRecordContent> ActionUpdatingRecord { get; set; }
		public Action<TransactionSerializer.Kind,RecordIdsContent> ActionDeletingRecords { get; set; }

		/// <summary>
		/// Receives the decoded auto number content; if this call skips, the reader never keeps
		/// that content for registration.
		/// </summary>
		public Action<TransactionSerializer.Kind, AutoNumberProvidedContent> ActionAutoNumberInfo { get; set; }

		public Action<TransactionSerializer.Kind,RecordOrderContent > ActionUpdatingRecordOrder { get; set; }

		/// <summary>偶数トランザクションか（２回に１回トランザクション処理をスキップする場合に true）</summary>
		public bool ShouldSkipTransactionProcess { get; set; } = true;

		#region Invoke関連 サーバ側で入力した情報が、クライアント側でも入力できているかテストするときなどに使える。

		/// <summary>
		/// Every Invoke method follows the same order, callback first and then EndInvoke. A
		/// callback therefore sees its content even when the block is skipped, and EndInvoke runs
		/// even when no callback is set.
		/// </summary>
		public void InvokeAssignedAddingTable(TransactionSerializer.Kind kind, TableHeaderContent content)
		{
			ActionAssignedAddingTable?.Invoke(kind, content);
			EndInvoke();
		}

		public void InvokeAddingTable_Record(TransactionSerializer.Kind kind, RootRecordContent content)
		{
			ActionAddingTable_Record?.Invoke(kind, content);
			EndInvoke();
		}

		public void InvokeDeletingTable(TransactionSerializer.Kind kind, TableIdsContent content)
		{
			ActionDeletingTable?.Invoke(kind, content);
			EndInvoke();
		}
		public void InvokeChangingTableInfo(TransactionSerializer.Kind kind,TableInfoContent content)
		{
			ActionChangingTableInfo?.Invoke(kind,content);
			EndInvoke();
		}

		public void InvokeAssignedAddingValueList(TransactionSerializer.Kind kind, ValueListContent content)
		{
			ActionAssignedAddingValueList?.Invoke(kind, content);
			EndInvoke();
		}
		public void InvokeDeletingValueList(TransactionSerializer.Kind kind, ValueListIdsContent content)
		{
			ActionDeletingValueList?.Invoke(kind, content);
			EndInvoke();
		}
		public void InvokeChangingValueList(TransactionSerializer.Kind kind, ValueListContent content)
		{
			ActionChangingValueList?.Invoke(kind, content);
			EndInvoke();
		}
		public void InvokeUpdatingSchema(TransactionSerializer.Kind kind, TableIdSchemaContent content)
		{
			ActionUpdatingSchema?.Invoke(kind, content);
			EndInvoke();
		}
		public void InvokeAssignedAddingRecord(TransactionSerializer.Kind kind, RootRecordContent content)
		{
			ActionAssignedAddingRecord?.Invoke(kind, content);
			EndInvoke();
		}
		public void InvokeUpdatingRecord(TransactionSerializer.Kind kind, RootRecordContent content)
		{
			ActionUpdatingRecord?.Invoke(kind, content);
			EndInvoke();
		}
		public void InvokeDeletingRecords(TransactionSerializer.Kind kind, RecordIdsContent content)
		{
			ActionDeletingRecords?.Invoke(kind, content);
			EndInvoke();
		}

		public void InvokeAutoNumberInfo(TransactionSerializer.Kind kind, AutoNumberProvidedContent content)
		{
			ActionAutoNumberInfo?.Invoke(kind, content);
			EndInvoke();
		}

		public void InvokeUpdatingRecordOrder(TransactionSerializer.Kind kind, RecordOrderContent content)
		{
			ActionUpdatingRecordOrder?.Invoke(kind, content);
			EndInvoke();
		}

		/// <summary>トランザクション処理中断する可能性のある Invoke の最後</summary>
		private void EndInvoke()
		{
			// Throwing stops the serializer's case body at the Invoke call, before any object is
			// built. The flag is not changed here, so while it is true every Invoke call throws.
			if (ShouldSkipTransactionProcess)
			{
				//トランザクション処理スキップ
				throw new TransactionSkipException();
			}
		}

		#endregion

		[Conditional("DEBUG")]
		public void Verify()
		{
		}

	}
}
