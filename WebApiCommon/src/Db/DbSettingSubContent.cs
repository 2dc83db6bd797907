/*
 * Describes a setting change by edit type and sub name, and formats them as one label.
 */
using CommonData;

namespace WebApiCommon.Db
{
    public class DbSettingSubContent
    {
        public DbSettingEditType Edit { get; set; }

        //多言語対応の必要はない
        //Client側の自動生成のみ
        //ログメッセージ付記目的のみ
        public string SubName { get; set; }

        public string GetString()
        {
            string editName = NameAttribute.GetName(this.Edit);
            // Without an edit name, only SubName is returned.
            return (editName != null) ? editName + "：" + this.SubName : this.SubName;
        }
    }
}
