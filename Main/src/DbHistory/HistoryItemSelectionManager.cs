/*
 * Opens selection popups for the history filter kinds, keeping one ItemSelectionWindow per kind.
 * Each window is made on first use, titled from the kind's Name attribute and told whether its
 * items may be deleted, then reused on later calls.
 */
using System;
using System.Windows;
using CommonData;
using Main.Parts.ItemSelection;

namespace Main.DbHistory
{
    public class HistoryItemSelectionManager
    {
        public enum ItemType
        {
            [Name("ユーザー")]
            User,
            [Name("PC")]
            Terminal,
            [Name("操作")]
            EditType,
            [Name("テーブル")]
            Table,
            [Name("レコード")]
            Record,
            [Name("値リスト")]
            ValueList,
            [Name("設定")]
            Setting,
        }

        /// <summary>
        /// Any value not listed, such as a cast integer, throws ArgumentOutOfRangeException.
        /// </summary>
        public static bool CanDeleteItem(ItemType itemType)
        {
            switch(itemType)
            {
                case ItemType.Terminal:
                case ItemType.EditType:
                case ItemType.Setting:
                    return false;
                case ItemType.User:
                case ItemType.Table:
                case ItemType.Record:
                case ItemType.ValueList:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(nameof(itemType), itemType, null);
            }
        }

        /// <summary>
        /// ウィンドウのdictionary
        /// </summary>
        readonly System.Collections.Generic.Dictionary<ItemType, ItemSelectionWindow> _historyItemSelectionWindowDic =
            new System.Collections.Generic.Dictionary<ItemType, ItemSelectionWindow>();

        /// <summary>
        /// リストを表示します
        /// </summary>
        /// <param name="historyWindow"></param>
        /// <param name="targetElement">対象</param>
        /// <param name="itemType">リスト</param>
        /// <param name="viewTable"></param>
        public void ShowPopup(DbHistoryWindow historyWindow, UIElement targetElement, ItemType itemType, IItemSelectionView viewTable)
        {
            // The window is created only once per item type; later calls reuse it and pass only
            // the new target and view.
            if(!_historyItemSelectionWindowDic.TryGetValue(itemType, out var itemSelectionWindow))
            {
                var name = CommonData.NameAttribute.GetName(itemType);
                var canDeleteItem = CanDeleteItem(itemType);

                _historyItemSelectionWindowDic[itemType] =
                    itemSelectionWindow = new ItemSelectionWindow(name, canDeleteItem);
            }

            itemSelectionWindow.ShowPopup(historyWindow, targetElement, viewTable);
        }
    }
}
