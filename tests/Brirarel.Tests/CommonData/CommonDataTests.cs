using CommonData;
using Xunit;

namespace Brirarel.Tests.CommonData
{
    public class CommonDataTests
    {
        private enum Sample
        {
            [Name("顧客名（カナ）")] FullWidth,
            [Name("Abc (x)")] HalfWidth,
            [Name("番号")] Plain,
            NoName
        }

        /// <summary>
        /// The body name is the text before the first bracket, full-width or half-width, with the
        /// space before it dropped: "Abc (x)" gives "Abc".
        /// </summary>
        [Fact]
        public void BodyNameCutsAtEitherBracket()
        {
            Assert.Equal("顧客名", NameAttribute.GetBodyName(Sample.FullWidth));
            Assert.Equal("Abc", NameAttribute.GetBodyName(Sample.HalfWidth));
            Assert.Equal("番号", NameAttribute.GetBodyName(Sample.Plain));
            // A member with no Name attribute gives null, not its member name.
            Assert.Null(NameAttribute.GetBodyName(Sample.NoName));
        }

        [Fact]
        public void VersionParsesAndCompares()
        {
            // Surrounding spaces are trimmed. Exactly three parts are needed, and a part too large
            // to parse gives null instead of an exception.
            var v = VersionInfo.Parse(" 6.10.2 ");
            Assert.Equal("6.10.2", v.ToString());
            Assert.Null(VersionInfo.Parse("6.10"));
            Assert.Null(VersionInfo.Parse("99999999999.0.0"));
            // Parts compare as numbers, so 6.5.0 is less than 6.10.0, which text order would
            // reverse.
            Assert.True(VersionInfo.Ver6_5_0.IsLessThan(VersionInfo.Parse("6.10.0")));
            Assert.False(v.IsLessThan(VersionInfo.Parse("6.10.2")));
            Assert.True(v.Equals(VersionInfo.Parse("6.10.2")));
        }
    }
}
