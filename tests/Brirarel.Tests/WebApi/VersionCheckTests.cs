using WebApiCommon.VerInfo;
using Xunit;

namespace Brirarel.Tests.WebApi
{
    public class VersionCheckTests
    {
        [Fact]
        public void CompactClientInfoComesBackFromTheUrlForm()
        {
            var info = new ClientInfoSimple
            {
                PcIdCode = "00000000deadbeef", Version = "6.10.2", CtiMonthCount = 3, TableCount = 4,
                IsShareDb = true, IsPro = false, OsVer = new[] { -10, 0, 19 },
            };
            var encoded = info.Encode();
            // Encode gives the compact URL form that IsCompact recognises.
            Assert.True(ClientInfoSimple.IsCompact(encoded));

            var decoded = ClientInfoSimple.Decode(encoded);
            Assert.Equal("00000000deadbeef", decoded.PcIdCode);
            Assert.Equal("6.10.2", decoded.Version);
            Assert.Equal(4, decoded.TableCount);
            // RecordTotalCount was never set and comes back as -1.
            Assert.Equal(-1, decoded.RecordTotalCount);
            Assert.Equal(true, decoded.IsShareDb);
            Assert.Equal(false, decoded.IsPro);
            // Negative OsVer parts survive the round trip.
            Assert.Equal(new[] { -10, 0, 19 }, decoded.OsVer);

            info.PcIdCode = "not hex";
            // A PcIdCode that is not hexadecimal is expected to make Decode give null.
            Assert.Null(ClientInfoSimple.Decode(info.Encode()));
        }
    }
}
