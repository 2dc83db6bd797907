/*
 * Inserts hyphens into a leading-zero digit string. It finds the lengths of the first two groups
 * in a table of one-byte slots keyed by the five digits after the zero. A writable instance comes
 * from New, is filled by SetInfo, and is finished by Save, which fills empty slots from the
 * recorded prefixes and writes the table. Load and CreateDummy give read-only instances, and Split
 * runs only in that state. Each slot packs shigaiLen in its high four bits and shinaiLen in its
 * low four.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using UtilitiesLib.Format;
using UtilitiesLib.IO;

namespace InfoBase
{
    public class TelNoSplitter : ITelNoSplitter
    {
        private const bool DebugLog = false;

        private static readonly string DataTypeName
            = typeof(TelNoSplitter).FullName;

        /// <summary>
        /// 10^5 = 100,000 slots, one for each possible five-digit key.
        /// </summary>
        private static readonly int ArraySize
            = (int)Math.Pow(10, KeyLen);
        private const short DataType = 257;
        private const short DataVersion = 4096;

        private const char SplitChar = '-';
        private const int ShigaiLenMax = 5; // 00999
        private const int KeyLen = 5; // 00000
        private const byte EmptyInfo = 0;

        private static readonly Regex NumRegex
            = new Regex("^[0-9]*$", RegexOptions.Compiled);

        private readonly byte[] _data;
        /// <summary>
        /// Maps each shigaiNo given to SetInfo to its shinaiNo length. It is created only in write
        /// mode and is read by CompleteData during Save.
        /// </summary>
        private readonly Dictionary<string, int> _shinaiLenDic;

        public bool IsReadOnly { get; private set; }

        private TelNoSplitter(byte[] data)
        {
            // A null argument selects write mode with every slot empty. A non-null array must hold
            // exactly ArraySize bytes and is used as it is, in read-only mode.
            if (data == null)
            {
                this.IsReadOnly = false;
                this._data = new byte[ArraySize];
                for (var i = 0; i < ArraySize; ++i)
                {
                    this._data[i] = EmptyInfo;
                }

                this._shinaiLenDic = new Dictionary<string, int>();
            }
            else
            {
                if (data.Length != ArraySize)
                {
                    throw new ArgumentException("data");
                }

                this.IsReadOnly = true;
                this._data = data;
            }
        }

        public static TelNoSplitter New()
        {
            return new TelNoSplitter(null);
        }

        public static TelNoSplitter Load(string path)
        {
            var data = FileUtility.ReadContent(path, DataType, DataTypeName);
            if (data.DataArray.Length < 1)
            {
                throw new System.IO.IOException("データが不正か読み込みに失敗しました。");
            }

            // Only the first data array of the file is used as the table.
            return new TelNoSplitter(data.DataArray[0]);
        }

        /// <summary>
        /// Every slot is empty, so Split on this instance returns each input unchanged.
        /// </summary>
        public static TelNoSplitter CreateDummy()
        {
            var data = new byte[ArraySize];
            for (var i = 0; i < ArraySize; ++i)
            {
                data[i] = EmptyInfo;
            }

            return new TelNoSplitter(data);
        }

        public void Save(string path)
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("Save()");
            }

            // Set before writing, so afterwards this instance accepts Split and rejects SetInfo
            // and Save.
            this.IsReadOnly = true;

            this.CompleteData(this._data, this._shinaiLenDic);
            var content = new FileContent(DataVersion, new[] { this._data });

            FileUtility.WriteContent(path, DataType, DataTypeName, content);
        }

        /// <summary>
        /// データ内で局番情報が存在しないスロットを探し、そのスロットの番号に前方一致する局番の情報を設定する
        /// （002の局番を、002995などのスロットのデータとして設定するイメージ。局番だけで判断する都合上、先頭にゼロ必須）
        /// </summary>
        /// <param name="data">データ</param>
        /// <param name="shinaiLenDic">局番の枝番のLen</param>
        private void CompleteData(byte[] data, Dictionary<string, int> shinaiLenDic)
        {
            for (int i = 0; i < ArraySize; ++i)
            {
                if (data[i] != EmptyInfo)
                {
                    continue;
                }

                // For slot i, the candidate is a zero followed by i padded to five digits. For
                // example, slot 2995 gives "002995".
                var address = string.Format("0{0:d" + KeyLen.ToString() + "}", i);

                // 後方を徐々に短くしていきながら情報を探る
                while (true)
                {
                    int shinaiLen;
                    if (shinaiLenDic.TryGetValue(address, out shinaiLen))
                    {
                        data[i] = Serialize(address.Length, shinaiLen);
                        break;
                    }

                    // Tries ever shorter prefixes: "00299", "0029", "002", "00". The lone "0" is
                    // never looked up. The matched prefix length becomes shigaiLen, so if "002"
                    // was recorded, slot 2995 gets shigaiLen 3.
                    address = address.Substring(0, address.Length - 1);
                    if (address.Length <= 1)
                    {
                        break;
                    }
                } // ... while (true)
            } // ... for (int i = 0; i < ArraySize; ++i)

            return;
        }

        public string Split(string telNo)
        {
            if (!this.IsReadOnly)
            {
                throw new InvalidOperationException("Split()");
            }

            if (telNo == null)
            {
                return "";
            }

            var telNoLen = telNo.Length;
            // Returned unchanged: inputs shorter than six characters, inputs not starting with
            // '0', inputs with non-digits, and numbers whose slot is empty.
            if (telNoLen < 6)
            {
                return telNo;
            }

            if (telNo[0] != '0')
            {
                return telNo;
            }

            if (!NumRegex.IsMatch(telNo))
            {
                return telNo;
            }

            // Characters 1 to 5 form the key, so "0312345678" looks up slot 31234.
            var key = int.Parse(telNo.Substring(1, KeyLen));
            var info = this._data[key];

            if (info == EmptyInfo)
            {
                return telNo;
            }

            int[] localLengths = Deserialize(info);
            int shigaiLen = localLengths[0];
            int shinaiLen = localLengths[1];

            // The capacity leaves room for two hyphens. One goes before index shigaiLen and one
            // before index shigaiLen + shinaiLen, so with 2 and 4, "0312345678" becomes
            // "03-1234-5678". If the second index is at or past the end, only one hyphen is added.
            var resultChars = new List<char>(telNoLen + 2);
            for (var i = 0; i < telNoLen; ++i)
            {
                if (i == shigaiLen)
                {
                    resultChars.Add(SplitChar);
                }
                else if (i == shigaiLen + shinaiLen)
                {
                    resultChars.Add(SplitChar);
                }

                resultChars.Add(telNo[i]);
            }

            return new string(resultChars.ToArray());
        }

        private static byte Serialize(int shigaiLen, int shinaiLen)
        {
            // Both lengths must be 1 to 9, so the packed byte is at least 0x11 and never equals
            // EmptyInfo. For example, (2, 4) packs to 0x24.
            if (shigaiLen <= 0 || 9 < shigaiLen)
            {
                throw new ArgumentException("shigaiLen");
            }

            const int localLenMax = 9;
            if (shinaiLen <= 0 || localLenMax < shinaiLen)
            {
                throw new ArgumentException("shinaiLen");
            }

            return (byte)((shigaiLen << 4) | shinaiLen);
        }

        private static int[] Deserialize(byte b)
        {
            return new[]
            {
                (b >> 4) & 15, // ShigaiLen
                b & 15, // ShinaiLen
            };
        }

        public void SetInfo(string shigaiNo, string shinaiNo)
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("SetInfo()");
            }

            // shigaiNo must be one to ShigaiLenMax characters and start with '0', like the
            // addresses Split and CompleteData build.
            if (string.IsNullOrEmpty(shigaiNo) || ShigaiLenMax < shigaiNo.Length)
            {
                throw new ArgumentException("shigaiNo");
            }

            if (shigaiNo[0] != '0')
            {
                throw new ArgumentException("shigaiNo");
            }

            if (string.IsNullOrEmpty(shinaiNo))
            {
                throw new ArgumentException("shinaiNo");
            }

            int oldShinaiLen;
            // Every call for the same shigaiNo must give the same shinaiNo length. The first call
            // records it, before the length check below, so the length stays recorded even if that
            // check throws.
            if (this._shinaiLenDic.TryGetValue(shigaiNo, out oldShinaiLen))
            {
                if (oldShinaiLen != shinaiNo.Length)
                {
                    throw new ArgumentException("shinaiLen");
                }
            }
            else
            {
                this._shinaiLenDic[shigaiNo] = shinaiNo.Length;
            }

            var address = shigaiNo + shinaiNo;
            if (address.Length < 6)
            {
                throw new ArgumentException("shigaiNo + shinaiNo is too short.");
            }

            // For "03" and "1234", the address "031234" gives key 31234 and info 0x24.
            var key = int.Parse(address.Substring(1, KeyLen));
            var info = Serialize(shigaiNo.Length, shinaiNo.Length);

            // 既存スロットの上書きを避ける
            if (this._data[key] == EmptyInfo)
            {
                this._data[key] = info;
            }
        }

        [Conditional("DEBUG")]
        private void LogoutData(byte[] data, string path)
        {
        }
    }
}
