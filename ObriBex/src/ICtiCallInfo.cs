/*
 * Read-only COM view of a call's details as event handlers receive it. CtiCallInfo implements it
 * with settable properties.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ObriBex
{
    [Guid("7BA0D8C0-1043-45E9-88AD-98AA38C4D141")]
    [ComVisible(true)]
    [Description("電話着信の情報です。")]
    public interface ICtiCallInfo
    {
        [Description("電話番号")]
        string Tel { get; }

        [Description("ハイフン(-)付きの電話番号 (表示用)")]
        string TelFormed { get; }

        [Description("着信日時")]
        DateTime Called { get; }

        [Description("同じ電話番号での過去の着信回数")]
        int HistoryCount { get; }

        /// <summary>
        /// After a call crosses processes this is rebuilt from ticks, so its Kind is unspecified.
        /// </summary>
        [Description("同じ電話番号での最後の着信日時")]
        DateTime LatestHistory { get; }

        [Description("通知元のデータベース名")]
        string DbName { get; }

        [Description("着信グループ名 (複数の電話番号を扱う場合のみ有効) [Lib.1.1]")]
        string GroupName { get; }

        [Description("着信PC名 (データ共有機能利用時のみ有効) [Lib.1.1]")]
        string PcName { get; }

        [Description("着信機器 [Lib.1.1]")]
        string Device { get; }

        [Description("回線情報 (電話番号/COM) [Lib.1.1]")]
        string LineInfo { get; }
    }
}
