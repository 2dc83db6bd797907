/*
 * Lets work report progress as a fraction and check whether it was canceled.
 */
using System;

namespace UtilitiesLib.Basic
{
    public interface IProgress
    {
        /// <summary>
        /// 0～1の範囲で進捗を指定
        /// 進捗表示をクリアするには、-1以下を指定
        /// </summary>
        void SetValue(double value);

        bool IsCanceled { get; }
    }
}
