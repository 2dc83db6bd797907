/*
 * One named setting whose value is an object serialized to JSON bytes with JsonUtility and kept as
 * Base64; SetData and GetData convert each way using the same type argument.
 */
using UtilitiesLib.Basic;

namespace WebApiCommon.Db
{
    public class DbSettingContent
    {
        //設定項目名。Enumの文字列化
        public string Name { get; set; }

        public DbSettingSubContent Sub { get; set; }

        //DataRow ひとつをJSONにし、エンコードして文字列化したもの
        //DbSettings の ssd/dbo.DbRootSetting.rootData フィールドに相当する
        public string Base64Data { get; set; }

        public DbSettingContent()
        { }

        public DbSettingContent(string settingName, DbSettingSubContent sub)
        {
            this.Name = settingName;
            this.Sub = sub;
        }

        public void SetData<T>(T obj)
        {
            // Null stores null, and GetData then returns null.
            if (obj == null)
            {
                this.Base64Data = null;
                return;
            }

            // Passes typeof(T), the static type, rather than the object's runtime type.
            byte[] bin = JsonUtility.Serialize(obj, true, typeof(T));
            this.Base64Data = System.Convert.ToBase64String(bin);
        }

        public T GetData<T>() where T : class
        {
            if (this.Base64Data == null) { return default(T); }

            return JsonUtility.
                Deserialize<T>(System.Convert.FromBase64String(this.Base64Data), true);
        }
    }
}
