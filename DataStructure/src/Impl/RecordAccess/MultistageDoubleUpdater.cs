namespace DataStructure.Impl.RecordAccess
{
    /// <summary>
    /// 再帰的なレコードデータの新規・更新の予約を保持する Updater の実装。
    /// 予約・適用の作業を内包する二つの Updater をまとめて一つとして取り扱うための実装。
    /// どちらかが null でも動作するが、その場合は Create メソッドから呼ぶことにより、もう一方の Updater が取り出せる。
    /// </summary>
    internal class MultistageDoubleUpdater : IMultistageRecordUpdater
   {
      #region フィールド

      /// <summary>
      /// 二つの Updater の内の一つ目
      /// </summary>
      private readonly IMultistageRecordUpdater _updater1;

      /// <summary>
      /// 二つの Updater の内の二つ目
      /// </summary>
      private readonly IMultistageRecordUpdater _updater2;

      #endregion

      #region コンストラクタ

      /// <summary>
      /// コンストラクタ
      /// </summary>
      /// <param name="updater1">二つの Updater の内の一つ目</param>
      /// <param name="updater2">二つの Updater の内の二つ目</param>
      private MultistageDoubleUpdater(IMultistageRecordUpdater updater1, IMultistageRecordUpdater updater2)
      {
         this._updater1 = updater1;
         this._updater2 = updater2;
      }

      /// <summary>
      /// 与えられた二つの Updater から、null の側の Updater を取り除く。
      /// </summary>
      /// <param name="updater1">二つの Updater の内の一つ目。null の場合は updater2 を変えずに返す</param>
      /// <param name="updater2">二つの Updater の内の二つ目。null の場合は updater1 を変えずに返す</param>
      /// <returns>引数によって与えられた二つの Updater から、null の側を取り除いた Updater</returns>
      public static IMultistageRecordUpdater Create(IMultistageRecordUpdater updater1, IMultistageRecordUpdater updater2)
      {
         // With one side null the other Updater is returned as it stands, so no wrapper ever holds
         // a null member. With both null the result is null.
         if (updater1 == null) return updater2;
         if (updater2 == null) return updater1;

         // The constructor is private, so every instance comes through here with two non-null
         // Updaters and Set, Unset and Apply need no null checks.
         return new MultistageDoubleUpdater(updater1, updater2);
      }

      #endregion

      #region メソッド

      /// <summary>
      /// 値の予約
      /// </summary>
      /// <param name="record">値を予約したいレコード</param>
      public void Set(IRootRecord record)
      {
         // Both Updaters always get the same record, the first one before the second.
         this._updater1.Set(record);
         this._updater2.Set(record);
      }

      /// <summary>
      /// 値の解放の予約
      /// </summary>
      /// <param name="record">値を解放したいレコード</param>
      public void Unset(IRootRecord record)
      {
         this._updater1.Unset(record);
         this._updater2.Unset(record);
      }

      /// <summary>
      /// 予約した値の記入
      /// </summary>
      /// <param name="record">値を新規作成または更新するレコード</param>
      public void Apply(IRootRecord record)
      {
         // The second Updater applies after the first, so it sees any change the first made to the
         // record.
         this._updater1.Apply(record);
         this._updater2.Apply(record);
      }

      #endregion
   }
}
