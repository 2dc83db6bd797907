using System;
using Main.Data;
using WebApiCommon.License;
using Xunit;

namespace Brirarel.Tests.MainStart
{
    /// <summary>
    /// pc_token.json: ShareDbManagement.GetPcTokenItem reuses a kept PC token only while it is valid.
    /// </summary>
    public class PcTokenTests
    {
        [Fact]
        public void KeptTokenIsReusedOnlyUntilItsLimit()
        {
            var terminal = TerminalId.Get(5);
            var token = new PcToken();
            // This token was issued 3 hours ago with a 2-hour limit, so it has expired.
            token.SetItem(terminal, new PcTokenItem {Token = "old", UtcTicks = DateTime.UtcNow.AddHours(-3).Ticks, LimitHours = 2});
            Assert.False(token.GetItem(terminal).IsValid());

            // SetItem on the same terminal replaces the earlier item.
            token.SetItem(terminal, new PcTokenItem {Token = "new", UtcTicks = DateTime.UtcNow.Ticks, LimitHours = 2});
            Assert.Equal("new", token.GetItem(terminal).Token);
            Assert.True(token.GetItem(terminal).IsValid());
            // A terminal that has no item gets null.
            Assert.Null(token.GetItem(TerminalId.Get(6)));
        }
    }
}
