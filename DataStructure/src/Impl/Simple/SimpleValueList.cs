namespace DataStructure.Impl.Simple
{
    using System.Diagnostics;

   using DataStructure.Serialization;
   using UtilitiesLib;

   /// <summary>
   /// シンプル実装の値リスト
   /// </summary>
   internal class SimpleValueList : IValueList
   {
      #region フィールド

      /// <summary>
      /// データベース
      /// </summary>
      private readonly SimpleDatabase _db;

      #endregion

      #region プロパティ

      /// <summary>
      /// スキーマ変更通し番号 を取得する。
      /// </summary>
      public long Age { get; private set; }

      /// <summary>
      /// ID を取得する。
      /// </summary>
      public ValueListId Id { get; private set; }

      /// <summary>
      /// 削除済みか否か を取得する。
      /// </summary>
      public bool IsDeleted { get; private set; }

      /// <summary>
      /// データベース を取得する。
      /// </summary>
      public IDatabase Db => _db;

      /// <summary>
      /// 値リストのデータ
      /// </summary>
      public ValueListData Data { get; private set; }

      #endregion

      #region コンストラクタ

      /// <summary>
      /// コンストラクタ
      /// </summary>
      /// <param name="database">データベース</param>
      /// <param name="content">値リストの文字列表現</param>
      internal SimpleValueList(SimpleDatabase database, ValueListContent content = null)
      {
         // When content is null the list keeps a default Id, null Data and Age 0 until SetId and
         // SetData are called.
         this._db = database;
         if (content != null)
         {
            // The Id is set before the data so the list is identified before Bound runs on its
            // data.
            this.SetId(content.Id);
            this.SetData(content.GetData(), content.Age);
         }
      }

      #endregion

      /// <summary>
      /// スキーマ変更通し番号を設定する。
      /// </summary>
      /// <param name="age">スキーマ変更通し番号</param>
      internal void SetAge(long age)
      {
         // Age only moves forward: a smaller or equal value is ignored, so replaying an older
         // change never rewinds it. For example, with Age 5, SetAge(3) leaves 5 and SetAge(7)
         // makes it 7.
         if (this.Age < age)
         {
            this.Age = age;
         }
      }

      /// <summary>
      /// スキーマ変更通し番号の大小チェック
      /// </summary>
      /// <param name="age">大小比較対象の値</param>
      [Conditional("DEBUG")]
      private void VerifyAge(long age)
      {
         // This method reads the setting and compares nothing, and it is compiled only in DEBUG
         // builds.
         _ = DebugSetting.SuppressVerifyEdit;
      }

      /// <summary>
      /// 値リストID を設定する。
      /// Server提供のBindableId経由で使用。
      /// </summary>
      /// <param name="index">BindableId で保持している内部数値</param>
      internal void SetId(int index)
      {
         var id = new ValueListId(index);
         this.Id = id;
      }

      /// <summary>
      /// 値リストを削除する。
      /// </summary>
      /// <param name="age">スキーマ変更通し番号</param>
      internal void Delete(long age)
      {
         // The deleted flag stays set: nothing here clears it, and later SetData calls leave it
         // true.
         this.IsDeleted = true;
         // A deleted list keeps an empty data object rather than null, so readers of Data need no
         // null check after deletion.
         this.SetData(ValueListData.Empty, age);
      }

      /// <summary>
      /// データを設定する。
      /// </summary>
      /// <param name="data">値リストのデータ</param>
      /// <param name="age">設定するスキーマ変更通し番号</param>
      internal void SetData(ValueListData data, long age)
      {
         // Data is stored before Bound is called, so Bound runs on the data the list now holds. A
         // null data throws here after Data has already been replaced.
         this.Data = data;
         data.Bound();
         this.SetAge(age);
      }
   }
}
