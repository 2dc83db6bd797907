using Xunit;
namespace Brirarel.Tests.UiSupporting
{
    public class ZzProbe
    {
        [Fact]
        public void Probe()
        {
            var r = new global::UiSupporting.DataGrid.ViewRootRecord();
            Assert.True(r.IsNewRecord);
            var m = typeof(global::UiSupporting.DataGrid.TablePage).GetMethods();
            Assert.NotEmpty(m);
        }
    }
}
