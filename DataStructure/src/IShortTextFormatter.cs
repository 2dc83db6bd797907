using System;

namespace DataStructure
{
    /// <summary>
    /// 短いテキストを書式に従って整形するためのインターフェース
    /// </summary>
    public interface IShortTextFormatter
    {
        /// <summary>
        /// 表示書式に従って表示用テキストを整形する関数を返す
        /// </summary>
        Func<string, string> GetDisplayShortTextFunc(DataFormat format);

        /// <summary>
        /// 表示書式に従って正規化されたテキストを取得する関数を返す
        /// </summary>
        Func<string, string> GetNormalizeShortTextFunc(DataFormat format);
    }
}
