/*
 * Builds a SimpleDatabase from a creation parameter bundle. It wraps the network helper in a
 * DbApiHelper only when one is supplied, so a null NetHelper yields a database with no API helper.
 */
using DataStructure.Conversion;
using DataStructure.Net;

namespace DataStructure.Impl.Simple
{
    internal class SimpleFactory : IDbFactory
    {
        public IDatabase CreateDatabase(DbCreationParam param)
        {
            var netHelper = param.NetHelper;
            DbApiHelper dbApiHelper = netHelper == null ? null : new DbApiHelper(netHelper, param.ShareSpaceResultAction, param.AllowMultipleLogins);
            return new SimpleDatabase(this, param.ShareDbId, param.Serializer, param.Restriction, param.OwnerId, dbApiHelper, param.WriteErrorLogAction, param.UserControlDbInfo);
        }
    }
}
