/*
 * Packs two table options, user control use and presence of record order info, into one int bit
 * flag and decodes such a flag back. One constructor takes the values from a table, the other
 * unpacks a stored flag and rejects any bits outside the known ones with a SerializingException.
 * Equality and hashing rest only on that combined flag.
 */
using System;

using DataStructure.Serialization;

namespace DataStructure.Impl.Simple
{
    /// <summary>
    /// 新型テーブルのメタデータ。これを使用してファイルを開くかどうかを判断する
    /// </summary>
    internal class SimpleFileFormatOption : IEquatable<SimpleFileFormatOption>
    {
        /// <summary>
        /// Each member must remain a distinct single bit, because GetTypeFlag ORs them together and
        /// the int constructor tests them one by one.
        /// </summary>
        [Flags]
        private enum TypeFlags
        {
            /// <summary>
            /// ユーザーコントロールの使用
            /// </summary>
            UserControl = 0x01,
            /// <summary>
            /// レコード順序情報
            /// </summary>
            RecordOrder = 0x02,
        }

        /// <summary>
        /// ユーザーコントロールの使用可否
        /// </summary>
        public bool HasUserControl { get; }
        /// <summary>
        /// レコードの順序テーブルを持つかどうか
        /// </summary>
        public bool HasRecordOrder { get; }
        /// <summary>
        /// ファイルフラグ
        /// </summary>
        public int TypeFlag { get; }

        /// <summary>
        /// テーブルのメタデータをフラグに変換して保持する
        /// </summary>
        /// <param name="hasUserControl">ユーザーコントロールの使用有無</param>
        /// <param name="table">テーブルデータ</param>
        public SimpleFileFormatOption(bool hasUserControl, IImplTable table)
        {
            this.HasUserControl = hasUserControl;
            this.HasRecordOrder = table.RecordOrder.HasOrderInfo;
            this.TypeFlag = GetTypeFlag();
        }

        public SimpleFileFormatOption(int flag)
        {
            this.HasUserControl = (flag & (int)TypeFlags.UserControl) != 0;
            this.HasRecordOrder = (flag & (int)TypeFlags.RecordOrder) != 0;
            this.TypeFlag = GetTypeFlag();
            // Re-encoding keeps only known bits, so any difference means unsupported bits: flag 5
            // decodes to UserControl alone, re-encodes to 1, and 5 != 1 fails the check.
            SerializingException.Check(flag == this.TypeFlag, "未対応bitあり: " + flag);
        }

        /// <summary>
        /// Combines the two booleans into bits; with both set the result is 3.
        /// </summary>
        private int GetTypeFlag()
        {
            int result = 0;

            if (HasUserControl)
            {
                result |= (int)TypeFlags.UserControl;
            }

            if (HasRecordOrder)
            {
                result |= (int)TypeFlags.RecordOrder;
            }

            return result;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a SimpleFileFormatOption becomes null here and compares
            // unequal.
            return this.Equals(obj as SimpleFileFormatOption);
        }

        public bool Equals(SimpleFileFormatOption other)
        {
            if (other == null)
            {
                return false;
            }

            return this.TypeFlag == other.TypeFlag;
        }

        public override int GetHashCode()
        {
            // Returning the flag itself keeps equal options hashing alike.
            return TypeFlag;
        }
    }
}
