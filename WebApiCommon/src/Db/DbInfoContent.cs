/*
 * Groups a db's name, current age, shared settings and unique properties into one object.
 */
namespace WebApiCommon.Db
{
    /// <summary>
    /// webクライアント向けのDb接続情報
    /// </summary>
    public class DbInfoContent
    {
        public string DbName { get; set; }

        public long DbAge { get; set; }
        
        public DbSettingsContent ShareSettings { get; set; }

        //Db登録時にしか取得しないプロパティ
        public DbUniquePropertiesContent UniqueProperties { get; set; }
    }
}
