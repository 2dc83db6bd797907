using WebApiCommon.ShareSpace;
using System.Linq;

namespace Main.DbShare
{
    public static class ShareSpaceExtentions
    {
        /// <summary>
        /// ShareSpaceResult に dbId を持つ ShareSpaceProperty が
        /// あれば取得する
        /// </summary>
        /// <param name="result"></param>
        /// <param name="dbId"></param>
        /// <returns></returns>
        public static ShareSpaceProperty FindShareSpace(this ShareSpaceResult result, DataStructure.DbId dbId)
        {
            var dbIdValue = dbId.Value;
            return result?.ShareSpaces?.FirstOrDefault(space =>
                    space.Dbs?.Any(d => d.Db == dbIdValue) ?? false);
        }
    }
}
