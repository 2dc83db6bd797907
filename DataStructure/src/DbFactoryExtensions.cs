/*
 * Convenience overloads on IDbFactory that pack their arguments into a DbCreationParam and pass it
 * to the factory's single CreateDatabase(DbCreationParam) method. The standalone variant uses an
 * empty share id and no net helper. The dummy variant passes only nulls and an empty id.
 */
using DataStructure.Config;
using DataStructure.Net;
using DataStructure.Serialization;

namespace DataStructure
{
    public static class DbFactoryExtensions
    {
        public static IDatabase CreateStandaloneDatabase( this IDbFactory factory,
            IDataSerializer serializer,
            Restriction restriction,
            string ownerId )
        {
            // Resolves to the extension overload below, so AllowMultipleLogins keeps its default
            // of false.
            return factory.CreateDatabase( DbId.Empty, serializer, restriction, ownerId, null  );
        }
        
        public static IDatabase CreateDummyDatabase( this IDbFactory factory )
        {
            return factory.CreateDatabase( DbId.Empty, null, null, null, null );
        }
        
        public static IDatabase CreateDatabase( this IDbFactory factory,
            DbId shareDbId,
            IDataSerializer serializer,
            Restriction restriction,
            string ownerId,
            INetHelper netHelper,
            bool allowMultipleLogins = false )
        {
            // Each argument maps one-to-one onto a DbCreationParam property, and no checks are
            // made here.
            var param = new DbCreationParam
            {
                ShareDbId = shareDbId,
                Serializer = serializer,
                Restriction = restriction,
                OwnerId = ownerId,
                NetHelper = netHelper,
                AllowMultipleLogins = allowMultipleLogins,
            };
            return factory.CreateDatabase( param );
        }

    }
}
