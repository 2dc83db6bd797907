/*
 * Holds one card layout's screen arrangement in the form that is saved with the shared layout
 * settings, and serves it as an ICardLayoutContent. Zoom is fixed at 100, there is no panes
 * layout, and the root size comes from PanesAlign. GetContent builds an instance by writing a
 * CardLayoutContent to JSON, reading it back as this type, and then attaching the pane alignment.
 * Window is read-only and is set only by Merge, which copies it in from another ICardLayoutContent
 * when the layout is about to be shown.
 */
using Main.Card.Item;
using UtilitiesLib.Basic;
using System.Collections.Generic;
using System.Windows;
using Main.Card.Item.Layouter;
using Main.LayoutKeeping;

namespace Main.Card.LayoutManagement
{
    /// <summary>伝票 画面関連 （Layout の共有）</summary>
    /// <remarks>画面の位置関係をJson化して保存等する参照Model的なもの</remarks>
    public class CardLayoutSharedContent : ICardLayoutContent
    {
        #region LayoutContent

        /// <summary>伝票レイアウトバージョン</summary>
        public int LayoutVersion { get; set; }

        /// <summary>窓のレイアウト</summary>
        WindowLayoutContent _window;

        /// <summary>窓のレイアウト</summary>
        public WindowLayoutContent Window => _window;

        /// <summary>ペインのレイアウト</summary>
        public string PanesLayout => null;

        /// <summary>アイテムのレイアウト</summary>
        public CardItemsLayoutContent ItemsLayout { get; set; }

        /// <summary>子テーブルレイアウト</summary>
        public Dictionary<long, CardTableLayoutContent> ChildTableLayout { get; set; }

        /// <summary>参照テーブルレイアウト</summary>
        public Dictionary<long, CardTableLayoutContent> RefTableLayout { get; set; }

        /// <summary>保存時の表示倍率</summary>
        public int SavedZoom => 100;

        /// <summary>保存時のエリアサイズ</summary>
        public Size SavedRootSize => PanesAlign.RootNormalSize;

        #endregion

        /// <summary>Layouter 各アイテムメタデータ</summary>
        public CardItemLayouterContent Layouter { get; set; }

        /// <summary>CardPaneAlign 画面関連項目整列Content</summary>
        public CardPanesAlignContent PanesAlign { get; set; }

        #region Merge 処理

        /// <summary>
        /// CardLayoutContent から ShareContent を伝票レイアウトを作成する
        /// </summary>
        /// <param name="content">CardLayoutContent 伝票レイアウト</param>
        /// <param name="alignContent">CardPanesAlignContent</param>
        /// <returns>伝票レイアウトと共に保存するモデル</returns>
        public static CardLayoutSharedContent GetContent(CardLayoutContent content, CardPanesAlignContent alignContent)
        {
            // The content is serialized and then read back as this type, so properties with
            // matching names, such as LayoutVersion and ItemsLayout, are filled from the JSON.
            CardLayoutSharedContent result =
                JsonUtility.Deserialize<CardLayoutSharedContent>(JsonUtility.Serialize(content, false, null), false);
            // PanesAlign is assigned after the copy. SavedRootSize reads RootNormalSize from it,
            // so it must be set before SavedRootSize is used.
            result.PanesAlign = alignContent;
            return result;
        }

        /// <summary>Merge対象の最新のレイアウト情報</summary>
        /// <param name="layoutContent">読み込み元のICardLayoutContent</param>
        /// <returns>情報を追加した自身</returns>
        /// <remarks>_windowがCardLayoutContent読込で記憶されていないため参照先から値をとってくる</remarks>
        public CardLayoutSharedContent Merge(ICardLayoutContent layoutContent)
        {
            // When layoutContent is null, the ?. operator passes null to the clone call.
            _window = JsonUtility.SerializingClone<WindowLayoutContent>(layoutContent?.Window);
            if (_window != null)
            {
                //width,height値はサイズ補正に使用しているが整場に保存した値ではベストな補正が出来ないため
                //整場では使用しない
                _window.Width = 0;
                _window.Height = 0;
            }

            // Returns this instance, so the caller can use the merged object itself as the
            // ICardLayoutContent, as GetCardPropertyLayoutParam does.
            return this;
        }

        #endregion
    }
}
