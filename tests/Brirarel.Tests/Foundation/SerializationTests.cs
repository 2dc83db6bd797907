using System;
using System.IO;
using System.Runtime.Serialization;
using DataStructure.Serialization;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using Xunit;

namespace Brirarel.Tests.Foundation
{
    /// <summary>
    /// xUnit makes an instance per test and disposes it, which removes that test's directory.
    /// </summary>
    public class SerializationTests : IDisposable
    {
        [DataContract]
        public class Sample
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public int[] Values { get; set; }
        }

        /// <summary>
        /// Each instance has its own directory, so tests running in parallel share no files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "foundation-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => FileUtility.SafeDeleteDirectory(_dir);

        private static Sample NewSample() => new Sample { Name = "顧客", Values = new[] { 1, -2, 3 } };

        [Fact]
        public void JsonSaveAndLoadRoundTrip()
        {
            // "sub" does not exist yet, so SaveObject has to create it.
            var path = Path.Combine(_dir, "sub", "a.json");
            Assert.True(JsonUtility.SaveObject(NewSample(), path, true));
            var loaded = JsonUtility.LoadObject<Sample>(path, true);
            Assert.True(loaded.SerializingCompare(NewSample()));
            // A missing file gives null rather than an exception.
            Assert.Null(JsonUtility.LoadObject<Sample>(Path.Combine(_dir, "none.json")));
        }

        [Fact]
        public void NetSerializeRefusesAChangedByte()
        {
            // A changed byte must give null both with scrambling and without it.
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
        public void BinaryEncoderChecksRefuseOtherValues()
        {
            var ms = new MemoryStream();
            var encoder = new BinaryEncoder(ms);
            // The decoder reads in the order the values were written. Each check that does not
            // hold (-1 is not ≥ 0, 7 is not 8) throws IOException.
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
            // The format version 3 and the name "Sample" must match on read. The content version 9
            // is kept apart from them, and an empty array survives.
            FileUtility.WriteContent(path, 3, "Sample", new FileContent(9, new[] { new byte[] { 1, 2, 3 }, new byte[0] }));
            var content = FileUtility.ReadContent(path, 3, "Sample");
            Assert.Equal(9, content.Version);
            Assert.Equal(new byte[] { 1, 2, 3 }, content.DataArray[0]);
            Assert.Empty(content.DataArray[1]);

            // A different format version is refused.
            Assert.Throws<IOException>(() => FileUtility.ReadContent(path, 4, "Sample"));
            var bytes = File.ReadAllBytes(path);
            // A high bit flipped near the end of the file must be caught on read.
            bytes[bytes.Length - 6] ^= 0x80;
            File.WriteAllBytes(path, bytes);
            Assert.Throws<IOException>(() => FileUtility.ReadContent(path, 3, "Sample"));
        }

        /// <summary>A database file (DataSerializer, as the database load reads it) with a changed byte is refused.</summary>
        [Fact]
        public void DatabaseFileRefusesAChangedByte()
        {
            var serializer = new DataSerializer(_dir);
            serializer.WriteBytes("a", DataSerializer.FileTypeRecords, new byte[] { 1, 2, 3, 4 }, false);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, serializer.ReadBytes("a", DataSerializer.FileTypeRecords));

            var bytes = File.ReadAllBytes(serializer.GetFilePath("a"));
            bytes[bytes.Length - 6] ^= 0x01;
            File.WriteAllBytes(serializer.GetFilePath("a"), bytes);
            Assert.Throws<IOException>(() => serializer.ReadBytes("a", DataSerializer.FileTypeRecords));
        }
    }
}
