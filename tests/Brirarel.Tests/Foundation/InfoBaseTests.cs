using System;
using System.IO;
using InfoBase;
using Xunit;

namespace Brirarel.Tests.Foundation
{
    /// <summary>Reads the data files that ship under Main/Contents, as Main's Starter does.</summary>
    public class InfoBaseTests
    {
        private static string GetContentsPath(string name)
        {
            // This walks up from the test output directory until it finds Main/Contents holding
            // the file, so the output depth does not matter.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var path = Path.Combine(dir.FullName, "Main", "Contents", name);
                if (File.Exists(path)) return path;
            }
            // Reaching the root without finding the file fails the test.
            throw new FileNotFoundException(name);
        }

        [Fact]
        public void TelNoSplitterHyphenatesShippedAreaCodes()
        {
            var splitter = TelNoSplitter.Load(GetContentsPath("TelNo.dat"));
            Assert.Equal("03-1234-5678", splitter.Split("0312345678"));
            Assert.Equal("0422-12-3456", splitter.Split("0422123456"));
            Assert.Equal("042-612-3456", splitter.Split("0426123456"));
            Assert.Equal("090-1234-5678", splitter.Split("09012345678"));
            Assert.Equal("0120-123-456", splitter.Split("0120123456"));
            // Text with a hyphen or a letter is returned unchanged.
            Assert.Equal("03-12a4", splitter.Split("03-12a4"));
            // A number that does not start with 0 is returned unchanged.
            Assert.Equal("12345678", splitter.Split("12345678"));
        }

        [Fact]
        public void ZipCodeLookupFindsShippedAddresses()
        {
            var lookup = ZipCodeLookup.Load(GetContentsPath("ZipCode.dat"));
            var address = lookup.GetAddress("1000005");
            Assert.Equal("東京都", address.Ken);
            Assert.Equal("千代田区丸の内", address.Detail);
            Assert.Equal("大阪府大阪市北区梅田", lookup.GetAddress("5300001").ToString());
            // Non-digit input gives the shared Empty instance, not null.
            Assert.Same(ZipAddress.Empty, lookup.GetAddress("53a0001"));
        }

        [Fact]
        public void ZipCodeLookupFindsNothingForFullWidthDigits()
        {
            var lookup = ZipCodeLookup.Load(GetContentsPath("ZipCode.dat"));
            // Full-width digits are not converted, so they find nothing.
            Assert.Same(ZipAddress.Empty, lookup.GetAddress("１０００００５"));
        }

        [Fact]
        public void DamagedDataFileIsRefused()
        {
            var path = Path.GetTempFileName();
            try
            {
                var bytes = File.ReadAllBytes(GetContentsPath("ZipCode.dat"));
                // One bit in the middle is flipped. Both loaders must refuse the file with
                // IOException.
                bytes[bytes.Length / 2] ^= 0x01;
                File.WriteAllBytes(path, bytes);
                Assert.Throws<IOException>(() => ZipCodeLookup.Load(path));
                Assert.Throws<IOException>(() => TelNoSplitter.Load(path));
            }
            finally
            {
                // The temp file is removed even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
