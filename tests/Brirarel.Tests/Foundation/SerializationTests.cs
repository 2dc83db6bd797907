using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using Xunit;

namespace Brirarel.Tests.Foundation
{
    public class SerializationTests : IDisposable
    {
        [DataContract]
        public class Sample
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public int[] Values { get; set; }
        }

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "foundation-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => FileUtility.SafeDeleteDirectory(_dir);

        private static Sample NewSample() => new Sample { Name = "顧客", Values = new[] { 1, -2, 3 } };

        [Fact]
        public void JsonSaveAndLoadRoundTrip()
        {
            var path = Path.Combine(_dir, "sub", "a.json");
            Assert.True(JsonUtility.SaveObject(NewSample(), path, true));
            var loaded = JsonUtility.LoadObject<Sample>(path, true);
            Assert.True(loaded.SerializingCompare(NewSample()));
            Assert.Null(JsonUtility.LoadObject<Sample>(Path.Combine(_dir, "none.json")));
        }

        [Fact]
        public void NetSerializeRefusesAChangedByte()
        {
            foreach (var scramble in new[] { true, false })
            {
                var bytes = JsonUtility.NetSerialize(NewSample(), scramble);
                Assert.Equal("顧客", JsonUtility.NetDeserialize<Sample>(bytes, scramble).Name);
                bytes[bytes.Length / 2] ^= 0x01;
                Assert.Null(JsonUtility.NetDeserialize<Sample>(bytes, scramble));
            }
        }

        [Fact]
        public void XmlSaveAndLoadRoundTrip()
        {
            var path = Path.Combine(_dir, "a.xml");
            Assert.True(XmlUtility.SaveObject(NewSample(), path));
            var loaded = XmlUtility.LoadObject<Sample>(path);
            Assert.Equal("顧客", loaded.Name);
            Assert.Equal(new[] { 1, -2, 3 }, loaded.Values);
        }

        [Fact]
        public void BinaryEncoderRoundTrip()
        {
            var ms = new MemoryStream();
            var encoder = new BinaryEncoder(ms);
            encoder.WriteInt(-5);
            encoder.WriteLong(long.MinValue);
            encoder.WriteObject("東京", typeof(string), false);
            encoder.WriteObject(new[] { 1.5, -0.25 }, typeof(double), true);
            encoder.WriteTypeAndObject(new DateTime(2024, 3, 5, 9, 30, 0));
            encoder.WriteTypeAndObject(new[] { "a", null });
            encoder.WriteTypeAndObject(null);
            encoder.WriteTypeAndObject(true);

            var decoder = new BinaryEncoder(new MemoryStream(ms.ToArray()));
            Assert.Equal(-5, decoder.ReadInt(v => v < 0));
            Assert.Equal(long.MinValue, decoder.ReadLong());
            Assert.Equal("東京", decoder.ReadObject(typeof(string), false));
            Assert.Equal(new[] { 1.5, -0.25 }, decoder.ReadObject(typeof(double), true));
            Assert.Equal(new DateTime(2024, 3, 5, 9, 30, 0), decoder.ReadTypeAndObject());
            Assert.Equal(new[] { "a", null }, decoder.ReadTypeAndObject());
            Assert.Null(decoder.ReadTypeAndObject());
            Assert.Equal(true, decoder.ReadTypeAndObject());
            Assert.Throws<EndOfStreamException>(() => decoder.ReadInt());
        }

        [Fact]
        public void BinaryEncoderChecksRefuseOtherValues()
        {
            var ms = new MemoryStream();
            var encoder = new BinaryEncoder(ms);
            encoder.WriteInt(-1);
            encoder.WriteLong(7);
            var decoder = new BinaryEncoder(new MemoryStream(ms.ToArray()));
            Assert.Throws<IOException>(() => decoder.ReadInt(v => v >= 0));
            Assert.Throws<IOException>(() => decoder.CheckLong(8, "age"));
        }

        [Fact]
        public void FileContentRoundTripAndDamage()
        {
            var path = Path.Combine(_dir, "c.dat");
            FileUtility.WriteContent(path, 3, "Sample", new FileContent(9, new[] { new byte[] { 1, 2, 3 }, new byte[0] }));
            var content = FileUtility.ReadContent(path, 3, "Sample");
            Assert.Equal(9, content.Version);
            Assert.Equal(new byte[] { 1, 2, 3 }, content.DataArray[0]);
            Assert.Empty(content.DataArray[1]);

            Assert.Throws<IOException>(() => FileUtility.ReadContent(path, 4, "Sample"));
            var bytes = File.ReadAllBytes(path);
            bytes[bytes.Length - 6] ^= 0x80;
            File.WriteAllBytes(path, bytes);
            Assert.Throws<IOException>(() => FileUtility.ReadContent(path, 3, "Sample"));
        }

        /// <summary>The database file layering: encrypted, deflated, checksummed.</summary>
        [Fact]
        public void DatabaseStreamsRoundTripAndDetectDamage()
        {
            var file = new MemoryStream();
            using (var sum = new ChecksumStream(new DeflateStream(new EncryptedStream(file, true), CompressionMode.Compress)))
            {
                var encoder = new BinaryEncoder(sum);
                for (var i = 0; i < 100; i++) encoder.WriteInt(i * 1000);
                sum.WriteChecksum();
            }
            var bytes = file.ToArray();

            ReadBack(bytes);
            bytes[bytes.Length / 2] ^= 0x10;
            Assert.ThrowsAny<Exception>(() => ReadBack(bytes));

            static void ReadBack(byte[] data)
            {
                using var sum = new ChecksumStream(new DeflateStream(new EncryptedStream(new MemoryStream(data), false), CompressionMode.Decompress));
                var decoder = new BinaryEncoder(sum);
                for (var i = 0; i < 100; i++) Assert.Equal(i * 1000, decoder.ReadInt());
                sum.VerifyChecksum();
                Assert.Equal(-1, sum.ReadByte());
            }
        }
    }
}
