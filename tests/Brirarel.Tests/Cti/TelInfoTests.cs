using Cti;
using Xunit;

namespace Brirarel.Tests.Cti
{
    public class TelInfoTests
    {
        /// <summary>
        /// Devices give a letter or a SIP name in place of a number that is not offered; only a
        /// number is a normal call (the popup searches and keeps history only for those).
        /// </summary>
        [Theory]
        [InlineData("0312345678", CallType.Normal)]
        [InlineData(null, CallType.PrivateCall)]
        [InlineData("anonymous", CallType.PrivateCall)]
        [InlineData("Coin line/payphone", CallType.CoinBox)]
        [InlineData("O", CallType.OfferIncapable)]
        [InlineData("S", CallType.ServiceConflict)]
        [InlineData("X9", CallType.Unknown)]
        public void CallTypeFollowsTheNumber(string telNo, CallType expected)
        {
            var info = new TelInfo(CtiType.AlohaND5, telNo);

            Assert.Equal(expected, info.CallType);
            Assert.Equal(expected == CallType.Normal, info.IsNormalCall);
        }

        [Fact]
        public void InsMateLineNameGivesThePort()
        {
            var info = new TelInfo(CtiType.InsMate, "0312345678", "TEL2", null, "COM4");

            Assert.Equal(global::Cti.Com.TelPort.Tel2, info.TelPort);
            Assert.Equal("TEL2", info.GetTelPortString());
        }
    }
}
