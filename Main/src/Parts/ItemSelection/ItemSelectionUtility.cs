/*
 * Builds a short comma-separated summary text and passes it to a combo editor, together with the
 * set of the records' values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UiSupporting.ComboEditor;

namespace Main.Parts.ItemSelection
{
    public static class ItemSelectionUtility
    {
        /// <summary>
        /// ＵＩに表示するテキストを取得する。
        /// </summary>
        public static string GetDisplayText<TElement>(TElement[] arr, Func<TElement, string> getTextFunc)
        {
            var textList = new List<string>();
            foreach (var r in arr)
            {
                // Only five texts are kept; a sixth element adds "..." and stops the loop. Seven
                // names a to g give "a, b, c, d, e, ...", and an empty array gives "".
                if (textList.Count >= 5)
                {
                    textList.Add("...");
                    break;
                }

                textList.Add(getTextFunc.Invoke(r));
            }

            return string.Join(", ", textList);
        }

        /// <summary>
        /// コンボエディターの値を設定する。
        /// </summary>
        public static void SetComboValue<T>(ComboContainer<T> combo, ItemSelectionViewRecord<T>[] records)
        {
            // 登録された値からComboの値をセットする。
            var displayText = GetDisplayText(records, r => r.Name);
            // The HashSet drops duplicate values. The display text still comes from the first five
            // names of all the records.
            var hashSetValues = new HashSet<T>(records.Select(r => r.Value));
            combo.SetValueSet(hashSetValues, displayText);
        }
    }
}
