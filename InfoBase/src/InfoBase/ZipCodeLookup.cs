/*
 * Maps seven-digit postal codes to two tab-joined address fields through a digit trie that works
 * in one of two modes. A writable instance from New() gathers entries through SetInfo into
 * ZipElement nodes, one tree level per digit. Save then moves shared leading text up the tree,
 * registers every node string in a ConstantPool, and writes a flat byte image of the tree next to
 * the pool. A read-only instance from Load keeps that image and pool, and GetAddress walks the
 * records from offset 0, joining the string pieces found along the path. After Save the instance
 * is read-only but has no byte image, so it can neither be saved again nor queried.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using UtilitiesLib.Basic;
using UtilitiesLib.IO;

namespace InfoBase
{
    public class ZipCodeLookup
    {
        #region 定数＆フィールド

        /// <summary>
        /// Passed to FileUtility with DataType on both write and read, so the file header names
        /// this kind of content.
        /// </summary>
        private static readonly string DataTypeName = typeof(ZipCodeLookup).FullName;

        /// <summary>
        /// DataType tags the file kind for FileUtility; DataVersion is stored with the content, and
        /// Load rejects any other value.
        /// </summary>
        private const short DataType = 0x0102;
        private const short DataVersion = 0x1010;

        /// <summary>
        /// Joins the two address fields inside each stored string; SetInfo rejects fields that
        /// contain it, so GetAddress can split on it.
        /// </summary>
        private const char ItemSpliter = '\t';

        public const char SuffixSeparator = '.';
        public const char SuffixSplitter = ',';

        /// <summary>
        /// SetInfo needs exactly seven digits, while GetAddress accepts any run of 0-9, including
        /// an empty string.
        /// </summary>
        private static readonly Regex ZipRegex = new Regex(@"^\d{7}$", RegexOptions.Compiled);
        private static readonly Regex NumRegex = new Regex(@"^[0-9]*$", RegexOptions.Compiled);

        /// <summary>
        /// A loaded instance has only _constantPool and _data; a New() instance has only _root.
        /// </summary>
        private readonly ConstantPool _constantPool;
        private readonly byte[] _data;
        private readonly ZipElement _root;

        #endregion

        public bool IsReadOnly { get; private set; }

        #region コンストラクタ等

        /// <summary>
        /// A non-null data array selects read-only lookup mode; null selects writable building mode
        /// with an empty root node.
        /// </summary>
        private ZipCodeLookup(ConstantPool constantPool, byte[] data)
        {
            if (data != null)
            {
                this.IsReadOnly = true;

                this._constantPool = constantPool;
                this._data = data;
            }
            else
            {
                this.IsReadOnly = false;

                this._root = new ZipElement();
            }
        }

        public static ZipCodeLookup New()
        {
            return new ZipCodeLookup(null, null);
        }

        public static ZipCodeLookup Load(string path)
        {
            FileContent fileContent = FileUtility.ReadContent(path, DataType, DataTypeName);
            if (fileContent.Version != DataVersion)
            {
                throw new IOException("郵便番号辞書のバージョンが不適切です。");
            }
            // Slot 0 holds the tree image and slot 1 the constant pool, the same order Save writes
            // them in.
            if ((fileContent.DataArray.Length < 2))
            {
                throw new IOException("データが不正か読み込みに失敗しました。");
            }

            byte[] data = fileContent.DataArray[0];
            byte[] cp = fileContent.DataArray[1];
            // A pool with an odd byte count is rejected before any lookup uses it.
            if ((cp.Length % 2 > 0))
            {
                throw new IOException("コンスタントプールが不正です。");
            }

            return new ZipCodeLookup(new ConstantPool(cp), data);
        }

        public void Save(string path)
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("Save()");
            }
            // Set before any work is done, so even if a later step throws, the instance stays
            // read-only and SetInfo and Save both refuse to run again.
            this.IsReadOnly = true;

            // Compaction runs first so the pool receives the shortened node strings rather than
            // the full addresses.
            this._root.CompactElements();

            ConstantPool constantPool = new ConstantPool();
            // Every node string must be registered before Serialize asks the pool for its
            // position, and the pool is built before that lookup.
            this._root.Build(constantPool);

            byte[] cp = constantPool.BuildPool();
            byte[] data = this._root.Serialize(constantPool);

            FileContent fileContent = new FileContent(DataVersion, new byte[][] { data, cp });
            FileUtility.WriteContent(path, DataType, DataTypeName, fileContent);
        }

        #endregion

        #region チェック, 取得, 挿入, ダンプ.

        /// <summary>
        /// Returns ZipAddress.Empty for non-digit input or a null result; otherwise the joined path
        /// text is split at the first tabs into the two fields.
        /// </summary>
        public ZipAddress GetAddress(string zipCode)
        {
            if (this._data == null)
            {
                throw new InvalidOperationException("GetAddress()");
            }
            if (!NumRegex.IsMatch(zipCode))
            {
                return ZipAddress.Empty;
            }
            // A path that ends early, because digits run out or no child matches, still returns
            // the text gathered so far, so a short digit string such as "10" yields only the
            // shared leading part of the codes under it.
            string raw = ZipElement.FindAddress(zipCode, this._constantPool, this._data, 0);
            if (raw == null)
            {
                return ZipAddress.Empty;
            }
            string[] items = raw.Split(ItemSpliter);
            switch (items.Length)
            {
                case 0:
                    return ZipAddress.Empty;
                // With no tab in the joined text, the whole string becomes the first field and the
                // second is empty; any fields past the second are ignored.
                case 1:
                    return ZipAddress.Create(items[0], "");
                default:
                    return ZipAddress.Create(items[0], items[1]);
            }
        }

        /// <summary>
        /// Stores "addressKen\taddressDetail" under the seven-digit code; calling it again with the
        /// same code replaces the earlier value.
        /// </summary>
        public void SetInfo(string zipCode, string addressKen, string addressDetail)
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("SetInfo()");
            }

            if (zipCode == null)
            {
                throw new ArgumentNullException("zipCode");
            }
            if (addressKen == null || addressKen.Contains(ItemSpliter))
            {
                throw new ArgumentNullException("addressKen");
            }
            if (addressDetail == null || addressDetail.Contains(ItemSpliter))
            {
                throw new ArgumentNullException("addressDetail");
            }
            if (!ZipRegex.IsMatch(zipCode))
            {
                throw new ArgumentException("zipCode");
            }
            string info = string.Format("{0}\t{1}", addressKen, addressDetail);

            this._root.AddInfo(zipCode, info);
        }

        /// <summary>
        /// Lists the in-memory tree, so it only has entries for a writable instance that has not
        /// yet been saved.
        /// </summary>
        private void DumpElements(string path, string separator = "")
        {
            using (TextWriter writer = FileUtility.OpenTextWriter(path, null))
            {
                if (this._root == null)
                {
                    writer.WriteLine("_root == null.");
                    return;
                }

                this._root.Dump(writer, separator);
            }
        }

        /// <summary>
        /// Walks the loaded byte image and writes one "zip&lt;TAB&gt;address" line per leaf, with
        /// separator placed between non-empty pieces.
        /// </summary>
        public void DumpData(string path, string separator = "")
        {
            using (TextWriter writer = FileUtility.OpenTextWriter(path, null))
            {
                if (this._constantPool == null || this._data == null)
                {
                    writer.WriteLine("_constantPool, _data == null.");
                    return;
                }

                ZipElement.DumpAll(writer, separator, this._constantPool, this._data);
            }
        }

        #endregion
    }

    /// <summary>
    /// One trie node: Address is this node's piece of the text, and the ten child slots are indexed
    /// by the next digit.
    /// </summary>
    internal class ZipElement
    {
        /// <summary>
        /// A node record is five address bytes, followed, when the node has children, by one
        /// child-header byte and the child position slots.
        /// </summary>
        private const int MainItemLength = 5;
        private const int ChildHeaderLength = 1;

        private ZipElement[] _children;

        private string Address { get; set; }

        public ZipElement()
        {
            this.Address = null;
        }

        #region 構築（SetInfo）

        /// <summary>
        /// Consumes one digit per level, so a seven-digit code puts its text on a node seven levels
        /// below the root.
        /// </summary>
        public void AddInfo(string zipCode, string address)
        {
            if (zipCode.Length == 0)
            {
                this.Address = address;
                return;
            }
            if (this._children == null)
            {
                this._children = new ZipElement[10];
            }

            // A single digit character parses to 0-9, which indexes the ten-slot array.
            int i = int.Parse(zipCode[0].ToString());
            ZipElement child = this._children[i];
            if (child == null)
            {
                child = new ZipElement();
                this._children[i] = child;
            }

            child.AddInfo(zipCode.Substring(1), address);
        }

        #endregion

        #region 構築（Save）

        /// <summary>
        /// Recursively moves the longest common prefix of all children's text up into this node.
        /// For example, children holding "Tokyo\tChiyoda A" and "Tokyo\tChiyoda B" leave
        /// "Tokyo\tChiyoda " here and keep "A" and "B". Children are compacted first, so prefixes
        /// rise level by level toward the root.
        /// </summary>
        public void CompactElements()
        {
            if (this._children == null)
            {
                return;
            }
            List<string> addresses = new List<string>();
            foreach (ZipElement child in this._children)
            {
                if (child != null)
                {
                    child.CompactElements();
                    addresses.Add(child.Address);
                }
            }

            string commonPrefix = StringUtility.GetCommonPrefix(addresses);

            // An inner node starts with a null Address, and appending to null gives just the
            // prefix.
            this.Address += commonPrefix;

            int len = commonPrefix.Length;
            foreach (ZipElement child in this._children)
            {
                if (child != null)
                {
                    child.Address = child.Address.Substring(len);
                }
            }
        }

        /// <summary>
        /// Registers this node's text and then, depth-first, the text of every existing child.
        /// </summary>
        public void Build(ConstantPool constantPool)
        {
            constantPool.Set(this.Address);

            if (this._children == null)
            {
                return;
            }

            foreach (ZipElement child in this._children)
            {
                if (child != null)
                {
                    child.Build(constantPool);
                }
            }
        }

        #endregion

        public void Dump(TextWriter writer, string separator)
        {
            DumpInternal(writer, "", "", separator);
        }

        /// <summary>
        /// Builds each node's full text by joining pieces top-down and writes one line only at
        /// nodes without children.
        /// </summary>
        private void DumpInternal(TextWriter writer, string zip, string address, string separator)
        {
            string newAddress = GetNewAddress(address, separator);

            if (this._children == null)
            {
                writer.WriteLine("{0}\t{1}", zip, newAddress);
                return;
            }

            for (int i = 0; i < this._children.Length; i++)
            {
                ZipElement child = this._children[i];
                if (child != null)
                {
                    child.DumpInternal(writer, zip + i.ToString(), newAddress, separator);
                }
            }
        }

        private string GetNewAddress(string parentAddress, string separator)
        {
            // The separator is inserted only when both sides have text, so empty pieces add no
            // stray separators.
            if (!string.IsNullOrEmpty(parentAddress) && !string.IsNullOrEmpty(this.Address))
            {
                return string.Format("{0}{1}{2}", parentAddress, separator, this.Address);
            }
            else
            {
                return parentAddress + this.Address;
            }
        }

        #region Serialize, Deserialize

        public byte[] Serialize(ConstantPool constantPool)
        {
            List<byte> byteList = new List<byte>();

            ArrayPosition ap = new ArrayPosition();
            this.SerializeInternal(byteList, constantPool, ap);

            return byteList.ToArray();
        }

        /// <summary>
        /// Writes this node's record and then its child records, depth-first. Because child offsets
        /// are unknown until the children are written, zero-valued position slots are written first
        /// and overwritten afterwards.
        /// </summary>
        private void SerializeInternal(List<byte> byteList, ConstantPool constantPool, ArrayPosition arrayPosition)
        {
            // Stores this record's start offset in the slot object the parent is holding for it;
            // the root's record starts at offset 0.
            arrayPosition.Position = byteList.Count;

            StartAndLen address = constantPool.GetPosition(this.Address);
            byte[] addressBytes = SerializeAddress(address);
            byteList.AddRange(addressBytes);

            if (this._children != null)
            {
                StartAndLen childHeader = GetChildHeader();
                byteList.Add(childHeader.Serialize());

                int arrayPositionsStartPos = byteList.Count;

                // One slot for each index in the header's range; slots for gaps between existing
                // children stay unset, and readers skip them because of IsZero.
                ArrayPosition[] arrayPositions = new ArrayPosition[childHeader.Len];
                for (int i = 0; i < arrayPositions.Length; i++)
                {
                    ArrayPosition ap = new ArrayPosition();
                    arrayPositions[i] = ap;
                    byteList.AddRange(ap.Serialize());
                }

                for (int i = 0; i < childHeader.Len; i++)
                {
                    int childIndex = childHeader.Start + i;
                    ZipElement child = this._children[childIndex];
                    if (child != null)
                    {
                        child.SerializeInternal(byteList, constantPool, arrayPositions[i]);
                    }
                }

                // Patching in place needs each ArrayPosition to serialize to the same byte count
                // as the placeholder written earlier.
                int pos = arrayPositionsStartPos;

                foreach (ArrayPosition ap in arrayPositions)
                {
                    byte[] bytes = ap.Serialize();
                    CopyBytes(bytes, byteList, pos);
                    pos += bytes.Length;
                }
            }
        }

        /// <summary>
        /// Covers the first through the last existing child; children at 2, 5 and 7 give Start 2
        /// and Len 6. AddInfo never creates the array without filling a slot, so start is at least
        /// 0.
        /// </summary>
        private StartAndLen GetChildHeader()
        {
            int start = -1;
            int end = -1;
            for (int i = 0; i < this._children.Length; i++)
            {
                if (this._children[i] != null)
                {
                    if (start < 0)
                    {
                        start = i;
                    }
                    end = i + 1;
                }
            }

            return new StartAndLen(start, end - start);
        }

        private static void CopyBytes(IEnumerable<byte> srcBytes, IList<byte> destList, int destPos)
        {
            foreach (byte srcByte in srcBytes)
            {
                destList[destPos++] = srcByte;
            }
        }

        /// <summary>
        /// Byte 0 has bit 7 set when children follow and holds Len bits 8-14, byte 1 holds Len's
        /// low byte, and bytes 2-4 hold Start little-endian. For example, Start 0x012345 and Len
        /// 0x0203 with children give 82 03 45 23 01.
        /// </summary>
        private byte[] SerializeAddress(StartAndLen startAndLen)
        {
            return new[] {
                (byte)((this._children == null ? 0 : 0x80) | (startAndLen.Len >> 8) & 0x7f),
                (byte)(startAndLen.Len & 0xff),
                (byte)(startAndLen.Start & 0xff),
                (byte)((startAndLen.Start >> 8) & 0xff),
                (byte)((startAndLen.Start >> 16) & 0xff)
            };
        }

        private static StartAndLen DeserializeAddress(out bool hasChild, byte[] data, int dataPos)
        {
            // A position outside the array gives an empty piece with no children, so a walk stops
            // there instead of indexing past the end.
            if ((dataPos < 0) || (data.Length < dataPos + MainItemLength))
            {
                hasChild = false;
                return StartAndLen.Empty;
            }

            byte l0 = data[dataPos];
            byte l1 = data[dataPos + 1];
            byte s0 = data[dataPos + 2];
            byte s1 = data[dataPos + 3];
            byte s2 = data[dataPos + 4];

            hasChild = ((l0 & 0x80) != 0);

            StartAndLen address = new StartAndLen(s0 | (s1 << 8) | (s2 << 16), ((l0 & 0x7f) << 8) | l1);
            return address;
        }

        #endregion

        #region find, dump

        /// <summary>
        /// Returns this record's text followed by the text found under the child for the next
        /// digit, recursing with one digit fewer each level.
        /// </summary>
        public static string FindAddress(string zipCode, ConstantPool constantPool, byte[] data, int dataPos)
        {
            bool hasChild;

            StartAndLen address = DeserializeAddress(out hasChild, data, dataPos);
            dataPos += MainItemLength;
            string partialData = constantPool.GetString(address);

            string additionalData = "";

            if (hasChild && zipCode.Length > 0)
            {
                StartAndLen childHeader = StartAndLen.Deserialize(data[dataPos]);
                dataPos += ChildHeaderLength;
                // Digit minus the header's Start picks the slot; for example, digit 5 with Start 2
                // reads slot 3.
                int childIndex = int.Parse(zipCode[0].ToString()) - childHeader.Start;
                if (0 <= childIndex && childIndex < childHeader.Len)
                {
                    ArrayPosition ap = ArrayPosition.Deserialize(data, dataPos, childIndex);
                    if (!ap.IsZero)
                    {
                        additionalData = FindAddress(zipCode.Substring(1), constantPool, data, ap.Position);
                    }
                }
            }

            return partialData + additionalData;
        }

        public static void DumpAll(TextWriter writer, string separator, ConstantPool constantPool, byte[] data)
        {
            DumpTraverse(writer, separator, constantPool, data, 0, "", "");
        }

        /// <summary>
        /// Visits every non-zero child slot in digit order, rebuilding each code from the header's
        /// Start plus the slot index.
        /// </summary>
        private static void DumpTraverse(
            TextWriter writer, string separator, ConstantPool constantPool, byte[] data,
            int dataPos, string zipCode, string parentAddress)
        {
            bool hasChild;

            StartAndLen address = DeserializeAddress(out hasChild, data, dataPos);
            dataPos += MainItemLength;
            string partialAddress = constantPool.GetString(address);

            string fullAddress = parentAddress + (string.IsNullOrEmpty(parentAddress) || string.IsNullOrEmpty(partialAddress) ? "" : separator) + partialAddress;
            if (hasChild)
            {
                StartAndLen childHeader = StartAndLen.Deserialize(data[dataPos]);
                dataPos += ChildHeaderLength;

                for (int i = 0; i < childHeader.Len; i++)
                {
                    ArrayPosition ap = ArrayPosition.Deserialize(data, dataPos, i);
                    if (!ap.IsZero)
                    {
                        string nextZipCode = zipCode + (childHeader.Start + i).ToString();

                        DumpTraverse(writer, separator, constantPool, data, ap.Position, nextZipCode, fullAddress);
                    }
                }
            }
            else
            {
                writer.WriteLine("{0}\t{1}", zipCode, fullAddress);
            }
        }

        #endregion
    }
}
