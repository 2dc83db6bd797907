/*
 * Display item kinds for the CTI popup, each with a Japanese name; values are explicit and not in
 * declaration order, as SearchResultDisplayField is 5 and DateTime is 4.
 */
using System;
using System.Windows;
using CommonData;
using DataStructure;
using Main.Cti.Popup;
using UiSupporting;

namespace Main.Cti
{
    public enum CtiDisplayKind
    {
        [Name("着信先")]
        Device = 0,
        [Name("電話番号")]
        TelNumber = 1,
        [Name("検索結果(検索テーブル)")]
        SearchResult = 2,
        [Name("検索結果(表示フィールド)")]
        SearchResultDisplayField = 5,
        [Name("操作ボタン(関連テーブル)")]
        OperationButton = 3,
        [Name("カスタム通知ボタン")]
        CustomNoticeButton = 6,
        [Name("日時")]
        DateTime = 4
    }
}
