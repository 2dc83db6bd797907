/*
 * Packs client statistics into a string in one of two forms and parses them back. The compact
 * form, used by default, is an underscore followed by a URL-path-encoded byte stream of tagged
 * fields: an int tag from 0x01 to 0x0C, then that field's ints or long. The plain form is
 * 'key,value' pairs joined by ';' and carries only six fields. Decode picks the form by the
 * leading underscore, fills a fresh instance whose constructor marks unknown counts with -1, and
 * rejects results lacking PcIdCode, Version or a non-negative CtiMonthCount. The encoder leaves
 * out most fields that still hold a negative value.
 */
using CommonData;
using System;
using System.Diagnostics;
using System.IO;

namespace WebApiCommon.VerInfo
{
    public class ClientInfoSimple : IClientInfoCore
    {
        /// <summary>
        /// These are the plain-form separators. A value containing ';' or ',' splits into the wrong
        /// number of pieces, and PlaneDecode then fails.
        /// </summary>
        private const char PartDelimiter = ';';
        private const char KeyValueDelimiter = ',';
        /// <summary>
        /// Sentinel for an unknown count: the constructor sets it, GetIntOrError returns it for
        /// unparsable plain values, and CompactEncodeInternal skips most fields that are negative.
        /// </summary>
        private const int ErrorInt = -1;

        #region Definition 0x01～0x1f

        /// <summary>
        /// Each tag is written before its field, and the tag fixes how many values follow it. For
        /// example, 0x07 is followed by two ints, 0x0C by three, and 0x01 by one long. The decoder
        /// must therefore read exactly what the encoder wrote for each tag.
        /// </summary>
        private const int DefPcIdCode = 0x01;
        private const int DefVersion = 0x02;
        private const int DefCtiMonthCount = 0x03;
        private const int DefTableCount = 0x04;
        private const int DefRecordTotalCount = 0x05;
        private const int DefUsageHours = 0x06;
        private const int DefCtiMaxDeviceTypeAndTotal = 0x07;
        private const int DefOsVer = 0x08;
        private const int DefSourceId = 0x09;
        private const int DefFlags = 0x0A;
        private const int DefOutputCount = 0x0B;
        private const int DefOsVerEx = 0x0C;

        #endregion

        #region プロパティ

        public string PcIdCode { get; set; }

        public string Version { get; set; }
        public int CtiMonthCount { get; set; }
        public int TableCount { get; set; }
        public int RecordTotalCount { get; set; }
        /// <summary>
        /// Nullable so that an absent value differs from false. GetFlags spends two bits on each of
        /// IsShareDb and IsPro to keep that third state.
        /// </summary>
        public bool? IsShareDb { get; set; }
        public bool? IsPro { get; set; }
        public int UsageHours { get; set; }
        public int CtiMaxDeviceType { get; set; }
        public int CtiMaxDeviceTotal { get; set; }
        public int[] OsVer { get; set; }
        public int SourceId { get; set; }

        public int OutputCount { get; set; }

        #endregion

        #region 公開メソッド

        /// <summary>
        /// CtiMonthCount and CtiMaxDeviceTotal keep their default 0, and the strings stay null. A
        /// decode that never sees 'c' or tag 0x03 therefore still passes the CtiMonthCount check.
        /// </summary>
        public ClientInfoSimple()
        {
            TableCount = ErrorInt;
            RecordTotalCount = ErrorInt;
            IsShareDb = null;
            IsPro = null;
            UsageHours = ErrorInt;
            CtiMaxDeviceType = ErrorInt;
            SourceId = ErrorInt;
            OutputCount = 0;
        }

        public void SetCurrentOsVer()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT)
            {
                Version osVer = os.Version;
                bool is64bit = Environment.Is64BitOperatingSystem;
                // On 64-bit systems the major number is negated, which packs the bitness into the
                // same int, and the build is integer-divided by 1000. For example, a 64-bit 10.0
                // build 19045 gives {-10, 0, 19}. On other platforms OsVer keeps its previous
                // value.
                OsVer = new[] { osVer.Major * (is64bit ? -1 : 1), osVer.Minor, (osVer.Build / 1000) };
            }
        }

        #endregion

        #region 静的公開メソッド

        public static bool IsCompact(string str)
        {
            // Null counts as not compact, and only the first character is checked.
            return str != null && str.StartsWith("_");
        }

        /// <summary>
        /// クライアント情報をデコードして新規インスタンスを取得する。
        /// 失敗した場合は null が返る。
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static ClientInfoSimple Decode(string str)
        {
            if (string.IsNullOrEmpty(str)) return null;

            ClientInfoSimple info = new ClientInfoSimple();
            bool succeeded;
            if (IsCompact(str))
            {
                // The underscore marker is stripped before the remaining text is decoded to bytes.
                succeeded = CompactDecode(info, str.Substring(1));
            }
            else
            {
                succeeded = PlaneDecode(info, str);
            }
            // A parse failure returns null before the required-field check. That check rejects a
            // compact stream without tags 0x01 or 0x02, a plain string without a non-empty 'p' or
            // 'v', and any negative CtiMonthCount.
            if (!succeeded) return null;

            // 最低限必要な項目のチェック
            if (string.IsNullOrEmpty(info.PcIdCode) ||
                string.IsNullOrEmpty(info.Version) ||
                info.CtiMonthCount < 0)
            {
                return null;
            }

            return info;
        }

        #region Decode基本

        private static bool CompactDecode(ClientInfoSimple clientInfoSimple, string str)
        {
            try
            {
                // EndOfStreamException derives from IOException, so running out of bytes in the
                // middle of a field lands in the catch below and fails the whole decode. Running
                // out exactly at a tag boundary is caught in GetDef instead and counts as success.
                return CompactDecodeInternal(new UtilitiesLib.IO.BinaryEncoder(new MemoryStream(UtilitiesLib.Basic.StringUtility.UrlPathDecode(str))), clientInfoSimple);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            return false;
        }

        private static bool CompactDecodeInternal(UtilitiesLib.IO.BinaryEncoder encoder, ClientInfoSimple clientInfoSimple)
        {
            while (true)
            {
                // A negative tag ends the loop successfully and keeps every field read so far.
                // GetDef also returns a negative value at end of stream.
                int def = GetDef(encoder);
                if (def < 0) return true;
                switch (def)
                {
                    case DefPcIdCode:
                        {
                            long value = encoder.ReadLong();
                            // Formatted as 16 lowercase hex digits. A PcIdCode that was 'FF'
                            // before encoding comes back as '00000000000000ff', and a negative
                            // long comes back as its two's-complement hex.
                            clientInfoSimple.PcIdCode = $"{value:x16}";
                            break;
                        }

                    case DefVersion:
                        {
                            int major = encoder.ReadInt();
                            int minor = encoder.ReadInt();
                            int revision = encoder.ReadInt();
                            // Any negative version part fails the whole decode, not only this
                            // field.
                            if (major < 0 || minor < 0 || revision < 0)
                            {
                                return false;
                            }
                            VersionInfo version = new VersionInfo(major, minor, revision);
                            clientInfoSimple.Version = version.ToString();
                            break;
                        }

                    case DefCtiMonthCount:
                        // Stored as read even when negative, and Decode then rejects the result.
                        clientInfoSimple.CtiMonthCount = encoder.ReadInt();
                        break;

                    case DefTableCount:
                        clientInfoSimple.TableCount = encoder.ReadInt();
                        break;

                    case DefRecordTotalCount:
                        clientInfoSimple.RecordTotalCount = encoder.ReadInt();
                        break;

                    case DefUsageHours:
                        clientInfoSimple.UsageHours = encoder.ReadInt();
                        break;

                    case DefCtiMaxDeviceTypeAndTotal:
                        clientInfoSimple.CtiMaxDeviceType = encoder.ReadInt();
                        clientInfoSimple.CtiMaxDeviceTotal = encoder.ReadInt();
                        break;

                    case DefOsVer:
                        // Tag 0x08 carries two OS version ints and 0x0C carries three; whichever
                        // tag appears later overwrites OsVer.
                        clientInfoSimple.OsVer = new[] {
                                        encoder.ReadInt(),
                                        encoder.ReadInt(),
                                    };
                        break;

                    case DefSourceId:
                        clientInfoSimple.SourceId = encoder.ReadInt();
                        break;

                    case DefFlags:
                        SetFlags(clientInfoSimple, encoder.ReadInt());
                        break;

                    case DefOutputCount:
                        clientInfoSimple.OutputCount = encoder.ReadInt();
                        break;

                    case DefOsVerEx:
                        clientInfoSimple.OsVer = new[]
                        {
                                encoder.ReadInt(),
                                encoder.ReadInt(),
                                encoder.ReadInt(),
                        };
                        break;

                    default:
                        // An unknown tag's value count cannot be known, so nothing after it can be
                        // read in step. Decoding stops here and reports success with the fields
                        // gathered up to this point.
                        Debug.WriteLine("Invalid Def.");
                        // 読めない情報があった場合を考慮して到達した部分までの情報を使う。
                        return true;
                }
            }
        }

        /// <summary>
        /// Maps end of stream to -1, which lets the loop tell a clean end from a field cut short.
        /// </summary>
        private static int GetDef(UtilitiesLib.IO.BinaryEncoder encoder)
        {
            try
            {
                return encoder.ReadInt();
            }
            catch (EndOfStreamException)
            {
                return -1;
            }
        }

        private static bool PlaneDecode(ClientInfoSimple clientInfoSimple, string str)
        {
            // Each part must split into exactly two pieces. An empty part from a trailing ';', or
            // a value containing ',', fails the whole string.
            string[] parts = str.Split(PartDelimiter);
            foreach (string part in parts)
            {
                string[] keyValue = part.Split(KeyValueDelimiter);
                if (keyValue.Length != 2) return false;

                string key = keyValue[0];
                string value = keyValue[1];
                switch (key)
                {
                    case "p":
                        clientInfoSimple.PcIdCode = value;
                        break;

                    case "v":
                        // Reverses the '.'-to-'_' swap done by PlaneEncode, so '1_2_3' becomes
                        // '1.2.3'.
                        clientInfoSimple.Version = value?.Replace('_', '.');
                        break;

                    case "c":
                        // 'c' is the only key whose value must parse. Values for t, r and u fall
                        // back to -1 through GetIntOrError, unknown keys are ignored, and a key
                        // seen twice keeps its last value.
                        if (int.TryParse(value, out int count))
                        {
                            clientInfoSimple.CtiMonthCount = count;
                        }
                        else
                        {
                            return false;
                        }
                        break;

                    case "t":
                        clientInfoSimple.TableCount = GetIntOrError(value);
                        break;

                    case "r":
                        clientInfoSimple.RecordTotalCount = GetIntOrError(value);
                        break;

                    case "u":
                        clientInfoSimple.UsageHours = GetIntOrError(value);
                        break;

                    default:
                        // No Operation
                        break;
                }
            }
            return true;
        }

        private static int GetIntOrError(string value)
        {
            return int.TryParse(value, out int v) ? v : ErrorInt;
        }

        #endregion

        #endregion

        #region IClientInfoCore

        public string Encode(bool compact = true)
        {
            // Compact is the default. Passing false gives the plain form, which drops every field
            // except p, v, c, t, r and u.
            if (!compact) return PlaneEncode();

            return CompactEncode();
        }

        #endregion

        #region 内部専用メソッド

        #region Encode基本

        private string CompactEncode()
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                var encoder = new UtilitiesLib.IO.BinaryEncoder(ms);
                CompactEncodeInternal(encoder);
                // MemoryStream.ToArray still works after Close, so the bytes can be read after the
                // stream is closed.
                ms.Close();
                return "_" + UtilitiesLib.Basic.StringUtility.UrlPathEncode(ms.ToArray());
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            // After an I/O failure only the bare prefix is returned, with no fields after it.
            return "_";
        }

        private void CompactEncodeInternal(UtilitiesLib.IO.BinaryEncoder encoder)
        {
            // PcIdCode must parse as a hex long. A code longer than 16 hex digits, or with non-hex
            // characters, is left out, and Decode then rejects the string for lacking it.
            if (long.TryParse(
                PcIdCode,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out long pcIdCode))
            {
                encoder.WriteInt(DefPcIdCode);
                encoder.WriteLong(pcIdCode);
            }

            VersionInfo version = VersionInfo.Parse(Version);
            if (version != null)
            {
                encoder.WriteInt(DefVersion);
                encoder.WriteInt(version.Major);
                encoder.WriteInt(version.Minor);
                encoder.WriteInt(version.Revision);
            }

            // CtiMonthCount and UsageHours are written unconditionally, so a UsageHours of -1
            // survives a round trip; the other counts are skipped when negative.
            encoder.WriteInt(DefCtiMonthCount);
            encoder.WriteInt(CtiMonthCount);

            if (TableCount >= 0)
            {
                encoder.WriteInt(DefTableCount);
                encoder.WriteInt(TableCount);
            }

            if (RecordTotalCount >= 0)
            {
                encoder.WriteInt(DefRecordTotalCount);
                encoder.WriteInt(RecordTotalCount);
            }

            encoder.WriteInt(DefUsageHours);
            encoder.WriteInt(UsageHours);

            if (CtiMaxDeviceType >= 0)
            {
                encoder.WriteInt(DefCtiMaxDeviceTypeAndTotal);
                encoder.WriteInt(CtiMaxDeviceType);
                encoder.WriteInt(CtiMaxDeviceTotal);
            }

            // An OsVer of three or more entries uses tag 0x0C with its first three values. Exactly
            // two entries use tag 0x08, and fewer than two are not written.
            if (OsVer != null)
            {
                if (OsVer.Length >= 3)
                {
                    encoder.WriteInt(DefOsVerEx);
                    encoder.WriteInt(OsVer[0]);
                    encoder.WriteInt(OsVer[1]);
                    encoder.WriteInt(OsVer[2]);
                }
                else if (OsVer.Length >= 2)
                {
                    encoder.WriteInt(DefOsVer);
                    encoder.WriteInt(OsVer[0]);
                    encoder.WriteInt(OsVer[1]);
                }
            }

            if (SourceId >= 0)
            {
                encoder.WriteInt(DefSourceId);
                encoder.WriteInt(SourceId);
            }

            // Always written; a value of 0 tells the decoder that both nullable flags are unknown.
            encoder.WriteInt(DefFlags);
            encoder.WriteInt(GetFlags());

            // Written only when positive, which matches the default of 0 that a decoded instance
            // starts with.
            if (OutputCount > 0)
            {
                encoder.WriteInt(DefOutputCount);
                encoder.WriteInt(OutputCount);
            }
        }

        /// <summary>
        /// Each nullable bool takes two bits, with false in the lower one: IsShareDb false is 0x01
        /// and true is 0x02, IsPro false is 0x04 and true is 0x08. For example, IsShareDb true with
        /// IsPro false gives 0x06.
        /// </summary>
        private int GetFlags()
        {
            int flags = 0;
            if (IsShareDb != null)
            {
                if (!IsShareDb.Value)
                {
                    flags |= 0x01;
                }
                else
                {
                    flags |= 0x02;
                }
            }
            if (IsPro != null)
            {
                if (!IsPro.Value)
                {
                    flags |= 0x04;
                }
                else
                {
                    flags |= 0x08;
                }
            }
            return flags;
        }

        private static void SetFlags(ClientInfoSimple info, int flags)
        {
            bool IsOn(int bit)
            {
                return (flags & bit) != 0;
            }

            // The bits are applied in this order, so when both bits of a pair are on, the true bit
            // wins. A pair with neither bit on leaves its property null.
            if (IsOn(0x01))
            {
                info.IsShareDb = false;
            }
            if (IsOn(0x02))
            {
                info.IsShareDb = true;
            }
            if (IsOn(0x04))
            {
                info.IsPro = false;
            }
            if (IsOn(0x08))
            {
                info.IsPro = true;
            }
        }

        private string PlaneEncode()
        {
            // A null PcIdCode or Version becomes an empty value such as 'p,'. PlaneDecode accepts
            // that as two pieces, but Decode then rejects it as empty.
            string[] parts =
                {
                    Part("p", PcIdCode),
                    Part("v", Version?.Replace('.', '_')),
                    Part("c", CtiMonthCount),
                    Part("t", TableCount),
                    Part("r", RecordTotalCount),
                    Part("u", UsageHours),
                };
            return string.Join(PartDelimiter.ToString(), parts);
        }

        private static string Part(string key, object value)
        {
            return $"{key}{KeyValueDelimiter}{value}";
        }

        #endregion

        #endregion
    }
}
