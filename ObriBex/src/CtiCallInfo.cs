/*
 * Carries one incoming phone call's details and turns them into JSON bytes and back so that a call
 * can pass between processes. Serialize copies the properties into a CtiSystemCore.CallInfoContent
 * together with the sender info, storing the dates as tick counts. Deserialize reverses this and
 * returns the sender through an out parameter.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;

using ObriBex.Internal;

namespace ObriBex
{
    [Guid("6C51E42E-93C9-4E79-BD5D-3D592BC26102")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ICtiCallInfo))]
    [ComVisible(true)]
    [Description("電話着信の情報です。")]
    public class CtiCallInfo : ICtiCallInfo
    {
        [Description("電話番号")]
        public string Tel { get; set; }

        [Description("ハイフン(-)付きの電話番号 (表示用)")]
        public string TelFormed { get; set; }

        [Description("着信日時")]
        public DateTime Called { get; set; }

        [Description("同じ電話番号での過去の着信回数")]
        public int HistoryCount { get; set; }

        [Description("同じ電話番号での最後の着信日時")]
        public DateTime LatestHistory { get; set; }

        [Description("通知元のデータベース名")]
        public string DbName { get; set; }

        [Description("着信グループ名 (複数の電話番号を扱う場合のみ有効) [Lib.1.1]")]
        public string GroupName { get; set; }

        [Description("着信PC名 (データ共有機能利用時のみ有効) [Lib.1.1]")]
        public string PcName { get; set; }

        [Description("着信機器 [Lib.1.1]")]
        public string Device { get; set; }

        [Description("回線情報 (電話番号/COM) [Lib.1.1]")]
        public string LineInfo { get; set; }

        /// <summary>
        /// Both methods share this one serializer, which is built for the CallInfoContent shape
        /// rather than for this class.
        /// </summary>
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(CtiSystemCore.CallInfoContent));

        internal byte[] Serialize(CtiSystemCore.SenderInfo sender)
        {
            using (var stream = new MemoryStream())
            {
                // DateTime values travel as Ticks, so their Kind is not carried. Deserialize
                // rebuilds them with Kind unspecified.
                var content = new CtiSystemCore.CallInfoContent
                {
                    Tel = Tel,
                    TelFormed = TelFormed,
                    CalledTicks = Called.Ticks,
                    HistoryCount = HistoryCount,
                    LatestHistoryTicks = LatestHistory.Ticks,
                    DbName = DbName,
                    GroupName = GroupName,
                    PcName = PcName,
                    Device = Device,
                    LineInfo = LineInfo,
                    Sender = sender
                };
                Serializer.WriteObject(stream, content);
                // ToArray still returns the written bytes after a MemoryStream is closed.
                stream.Close();
                return stream.ToArray();
            }
        }

        internal static CtiCallInfo Deserialize(byte[] bytes, out CtiSystemCore.SenderInfo sender)
        {
            // This is set before the try so that the out parameter is null on every failure path.
            sender = null;
            try
            {
                using (var stream = new MemoryStream(bytes))
                {
                    // A payload that is valid JSON but not a CallInfoContent gives null here
                    // instead of throwing.
                    var content = Serializer.ReadObject(stream) as CtiSystemCore.CallInfoContent;
                    if (content == null)
                        return null;
                    sender = content.Sender;
                    return new CtiCallInfo
                    {
                        Tel = content.Tel,
                        TelFormed = content.TelFormed,
                        Called = new DateTime(content.CalledTicks),
                        HistoryCount = content.HistoryCount,
                        LatestHistory = new DateTime(content.LatestHistoryTicks),
                        DbName = content.DbName,
                        GroupName = content.GroupName,
                        PcName = content.PcName,
                        Device = content.Device,
                        LineInfo = content.LineInfo
                    };
                }
            }
            catch (Exception)
            {
                // Malformed JSON and tick counts outside the DateTime range end here. The caller
                // gets null and sender stays null, and SharedInfo.InvokePhoneCalled still raises
                // its event with that null Info.
                return null;
            }
        }
    }
}
