namespace DataStructure.Impl.Dummy
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using DataStructure.Filter;
    using DataStructure.Serialization;

    /// <summary>
    /// テーブル
    /// </summary>
    internal class DummyTable : ITable
   {
      #region フィールド
      #endregion

      #region プロパティ

      /// <summary>
      /// スキーマ変更通し番号
      /// </summary>
      public long Age => ThrowException<long>($"{nameof(DummyTable)}.{nameof(this.Age)}");

      /// <summary>
      /// 情報の変更通し番号
      /// </summary>
      public long InfoAge => ThrowException<long>($"{nameof(DummyTable)}.{nameof(this.InfoAge)}");

      /// <summary>
      /// ID
      /// </summary>
      public TableId Id
      {
         // Id and Db are set once in the constructor and are among the few members that do not
         // throw.
         get;
      }

      /// <summary>
      /// テーブルが削除済みか否か
      /// </summary>
      public bool IsDeleted => ThrowException<bool>($"{nameof(DummyTable)}.{nameof(this.IsDeleted)}");

      /// <summary>
      /// スキーマ
      /// </summary>
      public ISchema Schema => ThrowException<ISchema>($"{nameof(DummyTable)}.{nameof(this.Schema)}");

      /// <summary>
      /// データベース
      /// </summary>
      public IDatabase Db
      {
         get;
      }

      /// <summary>
      /// 名称
      /// </summary>
      public string Name
      {
         // Name is a plain stored property, null until set.
         get;
         set;
      }
      #endregion

      #region メソッド

      private static T ThrowException<T>(string msg)
      {
         throw new NotImplementedException(msg);
      }

      /// <summary>
      /// コンストラクタ
      /// </summary>
      /// <param name="db">データベース</param>
      /// <param name="tableId">ID</param>
      internal DummyTable(DummyDatabase db, TableId tableId)
      {
         // Only DummyDatabase creates these, through GetTable, so Db always refers to the database
         // that caches this table.
         this.Db = db;
         this.Id = tableId;
      }

      /// <summary>
      /// IRootRecord を列挙する。
      /// </summary>
      public IEnumerator<IRootRecord> GetEnumerator() => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.GetEnumerator)}");

      /// <summary>
      /// This forwards to the generic enumerator, so it throws too.
      /// </summary>
      IEnumerator IEnumerable.GetEnumerator()
      {
         return this.GetEnumerator();
      }

      /// <summary>
      /// バンドを作る。
      /// </summary>
      /// <returns>作成したバンド</returns>
      public IBand CreateBand() => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.CreateBand)}");

      /// <summary>
      /// フィールドを作る。
      /// </summary>
      /// <returns>作成したフィールド</returns>
      public IField CreateField() => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.CreateField)}");

      /// <summary>
      /// 現在のレコード数を取得する
      /// </summary>
      /// <returns>現在のレコード数</returns>
      public int GetRecordCount() => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.GetRecordCount)}");

      /// <summary>
      /// 全てのレコードのRecordIdのリストを取得する
      /// </summary>
      /// <returns>全レコードのRecordId</returns>
      public IList<RecordId> GetAllRecordIdList() => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.GetAllRecordIdList)}");

      /// <summary>
      /// テーブル内の次のレコードがもつRecordIdを取得する。
      /// </summary>
      /// <returns>次のレコードがもつRecordId</returns>
      public RecordId GetNextRecordId() => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.GetNextRecordId)}");

      /// <summary>
      /// IDが一致する IRootRecord を 取得する。
      /// </summary>
      /// <param name="recordId">取得するIRootRecordのID</param>
      /// <returns>取得した IRootRecord</returns>
      public IRootRecord GetRecord(RecordId recordId) => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.GetRecord)}");

      /// <summary>
      /// IRootRecord を 作る。
      /// </summary>
      /// <returns>作成した IRootRecord</returns>
      public IRootRecord CreateRecord() => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.CreateRecord)}");

      /// <summary>
      /// IRootRecord を 追加する。
      /// </summary>
      /// <param name="record">追加する IRootRecord</param>
      public void AddRecord(IRootRecord record) => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.AddRecord)}");

      /// <summary>
      /// 条件に合致するレコードを検索して RecordId のリストを返す
      /// </summary>
      /// <param name="conditionGroup">フィルタ条件</param>
      /// <param name="noFilterIsAll">フィルタ条件が null, Empty の場合、全件を返す = true, フィルタ条件に一致するレコードを返す = false</param>
      /// <returns>検索で絞られた レコードの RecordId の リスト。見つけられなかった場合は Empty を返す。（null は返さない）</returns>
      public IList<RecordId> FilterRecords(FilterConditionGroup conditionGroup, bool noFilterIsAll = true) => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.FilterRecords)}");

      /// <summary>
      /// 指定したレコードの自テーブル用のコピーを生成して返す。
      /// コピーには新規IDが割り当てられます。
      /// </summary>
      /// <param name="otherRootRecord">コピー元となるレコード</param>
      /// <returns>生成したレコード</returns>
      public IRootRecord ConvertRecord(IRootRecord otherRootRecord) => throw new NotImplementedException($"{nameof(DummyTable)}.{nameof(this.ConvertRecord)}");

      #endregion
   }
}
