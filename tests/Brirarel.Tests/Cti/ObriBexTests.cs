using System;
using System.Reflection;
using ObriBex;
using ObriBex.Internal;
using Xunit;

namespace Brirarel.Tests.Cti
{
    /// <summary>
    /// ObriBex hands calls to other processes over IPC, which Mono cannot run (secured IPC
    /// channels, per-process named maps); what crosses the channel is the serialised call info.
    /// </summary>
    public class ObriBexTests
    {
        [Fact]
        public void CallInfoSurvivesSerialisation()
        {
            var info = new CtiCallInfo
            {
                Tel = "0312345678",
                TelFormed = "03-1234-5678",
                Called = new DateTime(2024, 5, 1, 9, 30, 15),
                HistoryCount = 3,
                LatestHistory = new DateTime(2024, 4, 2, 18, 0, 0),
                DbName = "顧客",
                GroupName = "本社",
                PcName = "PC-1",
                Device = "アロハND5/6",
                LineInfo = "COM3/TEL1"
            };
            var sender = new CtiSystemCore.SenderInfo {ResellerKey = "key", IsDevelopingMode = true};

            // Serialize and Deserialize are not public, so they are reached by reflection.
            // Renaming either fails this test only when it runs.
            var bytes = (byte[])typeof(CtiCallInfo).GetMethod("Serialize", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(info, new object[] {sender});
            // The second slot is Deserialize's out parameter. Invoke writes the rebuilt SenderInfo
            // back into args.
            var args = new object[] {bytes, null};
            var copy = (CtiCallInfo)typeof(CtiCallInfo).GetMethod("Deserialize", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, args);

            Assert.Equal(info.Tel, copy.Tel);
            Assert.Equal(info.TelFormed, copy.TelFormed);
            Assert.Equal(info.Called, copy.Called);
            Assert.Equal(info.HistoryCount, copy.HistoryCount);
            Assert.Equal(info.LatestHistory, copy.LatestHistory);
            Assert.Equal(info.DbName, copy.DbName);
            Assert.Equal(info.GroupName, copy.GroupName);
            Assert.Equal(info.PcName, copy.PcName);
            Assert.Equal(info.Device, copy.Device);
            Assert.Equal(info.LineInfo, copy.LineInfo);
            var copiedSender = (CtiSystemCore.SenderInfo)args[1];
            Assert.Equal("key", copiedSender.ResellerKey);
            Assert.True(copiedSender.IsDevelopingMode);
        }
    }
}
