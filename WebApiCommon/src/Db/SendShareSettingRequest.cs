/*
 * Sends one shared setting with db and setting ages; NameEquals tests the setting's name.
 */
namespace WebApiCommon.Db
{
    /// <summary>
    /// AccessとData毎に設定を保持している共有情報を設定するリクエスト
    /// </summary>
    public class SendShareSettingRequest : DbRequest
    {
        public long DbAge { get; set; }

        //サーバーからDbSettingAgeShareSettingが発行されるのが正式な仕様だが
        //ローカル商機能のサポート向け(初期化向け)ソースコードに値を固定し専用アカウントで使用する
        public long SettingAge { get; set; }

        public DbSettingContent Setting { get; set; }

        public bool NameEquals(string name)
        {
            // No setting means no name match, even for a null name.
            if (this.Setting == null) { return false; }

            return (this.Setting.Name == name);
        }
    }
}
