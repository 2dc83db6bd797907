namespace DataStructure.History
{
    using System;

    using UtilitiesLib;
    using UtilitiesLib.Basic;
    using WebApiCommon.License;
    using WebApiCommon.ShareSpace.UserControl;

    /// <summary>
    /// データベース に 発生した 操作 を 記録 する。
    /// </summary>
    public class DbHistoryContent : IComparable<DbHistoryContent>
   {
      /// <summary>
      /// ぴったり格納できる最大数は 大まかというか大雑把に 3006 文字でした。ぎりぎり文字列を設定すると StackOverFlow だったので、余裕をもって 2980 文字設定
      /// </summary>
      public const int MetaDetailStringLimit = 2980;

      /// <summary>
      /// 適用したDbAge
      /// </summary>
      public long DbAge { get; set; }

      /// <summary>
      /// 適用したSettingAge
      /// </summary>
      public long SettingAge { get; set; }

      /// <summary>
      /// 変更を行ったユーザ<br/>
      /// ※UserId を記録している。
      /// </summary>
      public int User { get; set; }

      /// <summary>
      /// 変更に利用した端末名(OSもしくは独自の端末名)
      /// </summary>
      public TerminalNameInfo Terminal { get; set; }

      /// <summary>
      /// #記録時間# 記録時点ではローカル時間(Utc)<br/>
      /// DbHistoryPack の性質上、Firebase に保存する際に上書きされる
      /// </summary>
      public long UtcTicks { get; set; }

      /// <summary>
      /// (Utcで記録された)記録時間を LocalTime に変換して返す。
      /// </summary>
      public DateTime LocalTime => new DateTime(this.UtcTicks, DateTimeKind.Utc).ToLocalTime();

      /// <summary>
      /// （DbHistoryDetailContent.Create を使って）生成する
      /// </summary>
      public DbHistoryDetailContent Detail { get; set; }

      /// <summary>
      /// 生成する
      /// </summary>
      /// <param name="dbAge">適用したDbAge</param>
      /// <param name="settingAge">適用したSettingAge</param>
      /// <param name="userId">変更を行ったユーザ</param>
      /// <param name="terminal">変更に利用した端末名(OSもしくは独自の端末名)</param>
      /// <param name="utcTicks">記録時間(Utc)</param>
      /// <param name="detail">変更の詳細</param>
      /// <returns>生成された DbHistoryContent</returns>
   public static DbHistoryContent Create(long dbAge, long settingAge, SpaceUserId userId, TerminalNameInfo terminal, long utcTicks, DbHistoryDetailContent detail)
      {
         // The user is stored as its int Value, and GetUserId converts it back. UtcTicks should be
         // UTC because LocalTime reads it as UTC.
         return new DbHistoryContent
         {
            DbAge = dbAge,
            SettingAge = settingAge,
            User = userId.Value,
            Terminal = terminal,
            UtcTicks = utcTicks,
            Detail = detail,
         };
      }

      /// <summary>
      /// DbAge で比較し、次に SettingAge で比較する。
      /// </summary>
      /// <param name="other">比較対象</param>
      /// <returns>this が小さい場合 負、this が大きい場合 正、等しい場合 0</returns>
      public int CompareTo(DbHistoryContent other)
      {
         // The reference check also makes two null... this is an instance method, so it only
         // short-circuits when other is this same object.
         if (this == other) return 0;
         // Null sorts before any instance, so a non-null instance is always greater.
         if (other == null) return 1;

         // Entries sort by DbAge, and SettingAge breaks ties. User, time and detail are not
         // compared, so two entries with equal ages compare as 0.
         var c = this.DbAge.CompareTo(other.DbAge);
         if (c != 0) return c;

         return this.SettingAge.CompareTo(other.SettingAge);
      }

      /// <summary>
      /// This deserializes the item's plain JSON Content (the type is given, the JSON names none).
      /// Malformed or mismatched content gives null from JsonUtility.
      /// </summary>
      public static DbHistoryContent Get(WebApiCommon.Db.DbHistoryPack.Item item)
      {
         return (DbHistoryContent)JsonUtility.StringDeserialize(item.Content, typeof(DbHistoryContent));
      }

      /// <summary>
      /// This rebuilds the ID from the stored int, reversing what Create did.
      /// </summary>
      public SpaceUserId GetUserId() => SpaceUserId.Get(this.User);
   }
}
