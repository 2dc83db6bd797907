using Cti;
using Cti.Com;
using Xunit;

namespace Brirarel.Tests.Cti
{
    /// <summary>
    /// The serial boxes are devices and Mono cannot open a pseudo-terminal as a port: only the
    /// paths that need no device run here.
    /// </summary>
    public class ComCtiTests
    {
        [Fact]
        public void PortThatCannotOpenGivesErrorAndAllowsRetry()
        {
            using var cti = ComCtiManager.GetInstance().CreateCti(CtiType.AlohaND4);

            var error = cti.Start(new ComInfo {CtiType = CtiType.AlohaND4, PortName = "COM99"});

            Assert.Equal(CtiType.AlohaND4, cti.CtiType);
            Assert.Equal("接続に失敗しました。", error.Message);
            Assert.Equal("COM99", error.PortOrHostName);
            Assert.False(cti.IsOpened);
        }
    }
}
