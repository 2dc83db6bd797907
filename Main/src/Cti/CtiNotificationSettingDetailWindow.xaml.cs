/*
 * Two CTI notification enums: how a result is delivered, from none through clipboard, file,
 * browser or program, and whether it fires always or only when a search finds or misses.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CommonData;
using DataStructure;
using Microsoft.Win32;

namespace Main.Cti
{
    public enum NotificationMethod
    {
        [Name("なし（VBAなどからの取得のみ）")] None,
        [Name("クリップボードにコピー")] Clipboard,
        [Name("ファイルに書き出し")] File,
        [Name("ブラウザで開く")] Browser,
        [Name("プログラムを実行")] Program,
    }

    public enum NotificationConditionDetail
    {
        [Name("常に")]
        Always = 0,
        [Name("検索で見つかった時")]
        Found = 1,
        [Name("検索で見つからなかった時")]
        NotFound = 2,
    }
}
