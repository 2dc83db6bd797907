namespace DataStructure.Impl.Dummy
{
   using System.Collections.Generic;
   using System.IO;
   using DataStructure.EditLock;
   using DataStructure.Serialization;
   using WebApiCommon.Db;
   using DataStructure.UserControl;

   /// <summary>
   /// トランザクション
   /// </summary>
   internal class DummyTransaction : ITransaction
   {
      #region プロパティ

      /// <summary>
      /// DB を取得する。※利便性から追加
      /// </summary>
      public IDatabase Db { get; }

      /// <summary>
      /// Commit するデータが存在するか否か を取得する。
      /// </summary>
      public bool HasContents =>ThrowException<bool>(nameof(HasContents));

      /// <summary>
      /// コミット不可の場合に記録されるメッセージ を取得／設定する。
      /// </summary>
      public string CommitErrorMessage { get; set; }

      /// <summary>
      /// Firebaseにコミット時の追加情報 を取得する。
      /// </summary>
      public DbResponseOption ResponseOption { get; set; }

      #endregion

      #region コンストラクタ

      /// <summary>
      /// コンストラクタ
      /// </summary>
      /// <param name="db">データベース</param>
      public DummyTransaction(IDatabase db)
      {
         // Db is stored as given, with no null check.
         this.Db = db;
      }
      #endregion

      #region メソッド

      /// <summary>
      /// This prefixes the member name with the class name, giving messages in the same form as the
      /// methods below.
      /// </summary>
      private static T ThrowException<T>(string member)
      {
         throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{member}");
      }

      /// <summary>
      /// 必要な編集ロック番号を登録する
      /// </summary>
      /// <param name="editLockNo">編集ロック番号</param>
      public void AddLockNo(EditLockNo editLockNo) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.AddLockNo)}");

      /// <summary>
      /// トランザクションが持つ編集ロック番号の配列を取得
      /// </summary>
      /// <returns>トランザクションが持つ編集ロック番号の配列</returns>
      public EditLockNo[] GetLockNos() => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.GetLockNos)}");

      /// <summary>
      /// 必要な編集ロックの情報を取得する。
      /// </summary>
      /// <returns>編集ロックの情報</returns>
      public LockInfo GetNecessaryLock() => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.GetNecessaryLock)}");

      /// <summary>
      /// トランザクションの保持データが正常に動作可能なスキーマか検証する。
      /// </summary>
      /// <param name="checkType">等価であるべきものを等価であるか検証するためには 再番号付与直後の場合 Fast、それ以外の場合 Slow</param>
      public void Check(TransactionCheckType checkType) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.Check)}");

      /// <summary>
      /// 復元の実施
      /// </summary>
      public void RestoreRewrite() => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.RestoreRewrite)}");

      /// <summary>
      /// 自動採番の情報を設定する。
      /// </summary>
      /// <param name="bytes">自動採番が管理するデータのバイナリ</param>
      public void SetAutoNumberInfo(byte[] bytes) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.SetAutoNumberInfo)}");

      /// <summary>
      /// 変更された自動採番について、Transaction に設定する
      /// </summary>
      /// <param name="table">変更された自動採番を保持するテーブル</param>
      /// <param name="fieldId">変更された自動採番のフィールド</param>
      /// <param name="oldValue">自動採番を変更する前の次データの番号</param>
      /// <param name="newValue">自動採番を変更した後の次データの番号</param>
      public void SetAutoNumberNextValue(ITable table, FieldId fieldId, double oldValue, double newValue) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.SetAutoNumberNextValue)}");

      /// <summary>
      /// テーブルありの差分記録で行われた AssignedAddingTable 操作を行う
      /// </summary>
      /// <param name="addingTable">追加されたテーブル</param>
      public void AssignedAddingTable(ITable addingTable) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.AssignedAddingTable)}");

      /// <summary>
      /// テーブルの追加
      /// </summary>
      /// <param name="addingTable">追加するテーブル</param>
      public void AddingTable(ITable addingTable) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.AddingTable)}");

      /// <summary>
      /// テーブルの削除
      /// </summary>
      /// <param name="tableId">削除するテーブルのID</param>
      public void DeletingTable(TableId tableId) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.DeletingTable)}");

      /// <summary>
      /// テーブルの情報の変更
      /// </summary>
      /// <param name="info">テーブルの情報</param>
      public void ChangingTableInfo(TableInfo info) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.ChangingTableInfo)}");

      /// <summary>
      /// テーブルありの差分記録で行われた AssignedAddingValueList 操作を行う
      /// </summary>
      /// <param name="valueListId">追加された値リストの ID</param>
      /// <param name="addingData">追加された値リストのデータ</param>
      public void AssignedAddingValueList(ValueListId valueListId, ValueListData addingData) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.AssignedAddingValueList)}");

      /// <summary>
      /// 値リストの追加
      /// </summary>
      /// <param name="addingData">追加待ち ValueListData</param>
      public void AddingValueList(ValueListData addingData) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.AddingValueList)}");

      /// <summary>
      /// 値リストの削除
      /// </summary>
      /// <param name="valueListId">変更対象の値リストの ID</param>
      public void DeletingValueList(ValueListId valueListId) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.DeletingValueList)}");

      /// <summary>
      /// 値リストの変更
      /// </summary>
      /// <param name="valueListId">変更対象の値リストの ID</param>
      /// <param name="data">変更後の値リストのデータ</param>
      public void ChangingValueList(ValueListId valueListId, ValueListData data) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.ChangingValueList)}");

      /// <summary>
      /// スキーマの更新
      /// </summary>
      /// <param name="updatingSchema">更新後のスキーマ</param>
      public void UpdatingSchema(ISchema updatingSchema) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.UpdatingSchema)}");

      /// <summary>
      /// テーブルありの差分記録で行われた AssignedAddingRecord 操作を行う
      /// </summary>
      /// <param name="tableId">レコードを追加するテーブルの ID</param>
      /// <param name="addingRecord">追加するレコード</param>
      public void AssignedAddingRecord(TableId tableId, IRootRecord addingRecord) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.AssignedAddingRecord)}");

      /// <summary>
      /// レコードの追加
      /// </summary>
      /// <param name="tableId">レコードを追加するテーブルの ID</param>
      /// <param name="addingRecord">追加するレコード</param>
      public void AddingRecord(TableId tableId, IRootRecord addingRecord) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.AddingRecord)}");

      /// <summary>
      /// レコードの変更
      /// </summary>
      /// <param name="tableId">レコードが所属するテーブルのID</param>
      /// <param name="updatingRecord">更新後のレコード</param>
      public void UpdatingRecord(TableId tableId, IRootRecord updatingRecord) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.UpdatingRecord)}");

      /// <summary>
      /// レコードの削除
      /// </summary>
      /// <param name="tableId">レコードが所属するテーブルのID</param>
      /// <param name="deletingRecordIds">削除するレコードIDのリスト</param>
      public void DeletingRecords(TableId tableId, IList<RecordId> deletingRecordIds) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.DeletingRecords)}");

      /// <summary>
      /// レコードの順序の変更
      /// </summary>
      /// <param name="tableId">レコードの順番を変更するテーブルのID</param>
      /// <param name="recordIds">順番の更新されたテーブル内のレコードのリスト</param>
      public void UpdatingRecordOrder(TableId tableId, IList<RecordId> recordIds) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.UpdatingRecordOrder)}");

      /// <summary>
      /// データベースとしての内容を記録する。
      /// </summary>
      /// <param name="writer">記録を担当する BinaryWriter</param>
      public void WriteContent(BinaryWriter writer) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.WriteContent)}");

      /// <summary>
      /// トランザクションの操作情報を復元する。
      /// </summary>
      /// <param name="reader">トランザクションの操作情報を復元を担当する BinaryReader</param>
      /// <param name="context">Database の復元状況</param>
      public void ReadContent(BinaryReader reader, SharedContext context) => throw new System.NotImplementedException($"{nameof(DummyTransaction)}.{nameof(this.ReadContent)}");

      #endregion
   }
}
