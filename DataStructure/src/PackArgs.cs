/*
 * Bundles the inputs for packing or unpacking an app: version, name, temporary directories, binary
 * data info, a file path, and an async callback that receives a string and a
 * PackingSummaryContent.
 */
using CommonData;
using DataStructure.Util;
using System;
using System.Threading.Tasks;

namespace DataStructure
{
    /// <summary>
    /// アプリのパッキング及びアンパックのための引数クラス。
    /// </summary>
    public class PackArgs
    {
        public VersionInfo AppVer { get; set; }

        public string DbName { get; set; }

        public string TempBaseDir { get; set; }

        public string DbDirSubName { get; set; }

        public BinaryDataInfo BinaryDataInfo { get; set; }

        /// <summary>
        /// An async callback that takes a string and a PackingSummaryContent and returns a Task.
        /// </summary>
        public Func<string, PackingSummaryContent, Task> GetSummaryAsyncFunc { get; set; }

        /// <summary>
        /// バイナリ情報用一時ファイルのパスを設定します。
        /// </summary>
        /// <remarks>
        /// Unpack でしか使わないので、
        /// 継承して Unpack 用のコンストラクタで設定するのも良かったかも。
        /// </remarks>
        public string PackFilePath { get; set; }
    }
}
