/*
 * Computes how many logical columns of name plus editor width fit into a base width, and caches
 * the result in one of two slots chosen by whether the window is maximized. A slot is reused while
 * all four input widths match the stored ones within UiDefs.LengthEquals. Calls made for a
 * specific item group always compute anew and touch no slot. The content is cloned on the way in
 * and on the way out, so outside code never shares the cache objects.
 */
using System;
using UiSupporting;
using UtilitiesLib.Log;

namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// カードグループの最大列数を計算。
    /// </summary>
    internal class ColumnCountCalculator
    {
        private static readonly Logger Log = Logger.Get("ColumnCountCalculator", false);
        private readonly ColumnCountCalculatorContent _content;

        public ColumnCountCalculator(ColumnCountCalculatorContent content)
        {
            // A null content starts with an empty cache; otherwise a clone keeps the caller's
            // object separate from the cache.
            _content = content?.Clone() ?? new ColumnCountCalculatorContent();
        }

        /// <summary>現在の UI データを取得</summary>
        /// <returns>現在の UI データ</returns>
        public ColumnCountCalculatorContent GetContent()
        {
            return _content.Clone();
        }


        /// <summary>
        /// Drops both slots, so the next call for either window state creates a new slot and
        /// computes again.
        /// </summary>
        public void ClearItemData()
        {
            _content.Normal = null;
            _content.Maximized = null;
        }

        /// <summary>現在の設定による最大列数の計算</summary>
        public int CalculateLogicalColumnCount(
            CardItemGroup itemGroup,
            double baseWidth, double nameWidth, double editorWidth, double gapMarginWidth,
            bool isWindowMaximized, bool isInitialized)
        {
            // アイテムグループごとの場合には、その都度計算。
            if (itemGroup != null)
            {
                // アイテムグループボタンで隠れの場合がある。
                return GetLogicalColumnCount(baseWidth, nameWidth, editorWidth, gapMarginWidth);
            }

            // On first use of a slot it is created and stored, and control falls through to a full
            // computation with no isInitialized check.
            var unitData = isWindowMaximized ? _content.Maximized : _content.Normal;
            if (unitData == null)
            {
                unitData = new ColumnCountCalculatorUnitContent();
                if (isWindowMaximized)
                {
                    _content.Maximized = unitData;
                }
                else
                {
                    _content.Normal = unitData;
                }
            }
            else
            {
                // Cache hit: all four widths match the stored ones within the UiDefs tolerance.
                if (LengthEquals(unitData.BaseWidth, baseWidth) &&
                    LengthEquals(unitData.NameWidth, nameWidth) &&
                    LengthEquals(unitData.EditorWidth, editorWidth) &&
                    LengthEquals(unitData.GapMarginWidth, gapMarginWidth))
                {
                    // 共通で最大列数が得られている場合。
                    return unitData.ColumnCount;
                }

                // Before initialization the new widths are recorded but the previous count is kept
                // and returned; a later call with the same widths is then a cache hit and returns
                // that same count.
                if (!isInitialized)
                {
                    // 未初期化でデフォルト値を計算できないケースでは無視する。
                    unitData.BaseWidth = baseWidth;
                    unitData.NameWidth = nameWidth;
                    unitData.EditorWidth = editorWidth;
                    unitData.GapMarginWidth = gapMarginWidth;
                    return unitData.ColumnCount;
                }
            }

            // INI の nameWidth, editorWidth, gapMarginWidth で最大列数を算出して、格納
            var logicalColumnCount = GetLogicalColumnCount(baseWidth, nameWidth, editorWidth, gapMarginWidth);
            // The slot is updated only after the count is computed, so it always pairs widths with
            // the count derived from them.
            unitData.BaseWidth = baseWidth;
            unitData.NameWidth = nameWidth;
            unitData.EditorWidth = editorWidth;
            unitData.GapMarginWidth = gapMarginWidth;
            unitData.ColumnCount = logicalColumnCount;

            return logicalColumnCount;
        }

        private static int GetLogicalColumnCount(double baseWidth, double nameWidth, double editorWidth, double gapMarginWidth)
        {
            // n columns need n*(name+editor) + (n-1)*gap, which fits when n ≤
            // (base+gap)/(name+editor+gap). With base 1000, name 100, editor 200 and gap 20:
            // 1020/320 = 3.18, truncated to 3 (3 columns use 940; 4 would use 1260). The result is
            // never less than 1.
            return Math.Max((int)((baseWidth + gapMarginWidth) / (nameWidth + editorWidth + gapMarginWidth)), 1);
        }


        /// <summary>BaseWidth のみ変更</summary>
        public void UpdateBaseWidth(double baseWidth, bool isWindowMaximized)
        {
            // Only an existing slot is changed; its ColumnCount stays as it was, so a later call
            // with this base width and the old other widths returns the old count.
            var unitData = isWindowMaximized ? _content.Maximized : _content.Normal;
            if (unitData == null)
            {
                return;
            }
            unitData.BaseWidth = baseWidth;
        }

        private static bool LengthEquals(double len1, double len2)
        {
            return UiDefs.LengthEquals(len1, len2);
        }
    }
}
