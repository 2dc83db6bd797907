/*
 * Keeps the last issued binary data id per category and hands out the next one.
 */
using System.Collections.Generic;

namespace WebApiCommon.Db
{
    public class DbUniquePropertiesContent
    {
        //一貫性保持が必要なプロパティは呼び出し側が排他処理に責任を持つこと

        public Dictionary<string, long> BinaryDataCategoryLastIdDic { get; set; }

        public long GetBinaryDataId(string categoryName)
        {
            if (this.BinaryDataCategoryLastIdDic == null)
            {
                this.BinaryDataCategoryLastIdDic = new Dictionary<string, long>();
            }

            var dic = this.BinaryDataCategoryLastIdDic;
            if (!dic.TryGetValue(categoryName, out long value))
            {
                value = 0;
            }

            // Ids start at 1 per category, so a second call for the same category returns 2; the
            // dictionary is created on first use.
            dic[categoryName] = ++value;
            return value;
        }
    }
}
