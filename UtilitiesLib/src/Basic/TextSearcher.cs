/*
 * Splits a query into words on half-width and full-width spaces. When fuzzy, both the words and
 * the searched texts pass through StringUtility.Normalize. IsMatch then succeeds only if every
 * word occurs in at least one of the given texts. A null query, or one with no words left, matches
 * everything.
 */
using System;
using System.Linq;

namespace UtilitiesLib.Basic
{
    /// <summary>
    /// テキスト検索器。
    /// </summary>
    public class TextSearcher
    {
        /// <summary>
        /// コンストラクタ。自然文を分析して検索器を構成します。
        /// </summary>
        /// <param name="searchWords">自然文</param>
        /// <param name="isFuzzy">半角・全角文字を区別しないならtrue</param>
        public TextSearcher(string searchWords, bool isFuzzy = true)
        {
            if (searchWords == null)
            {
                _isHitAll = true;
                return;
            }
            _isFuzzy = isFuzzy;
            // Turning the full-width space into an ASCII space lets either one separate words.
            // Consecutive spaces yield empty entries, which are dropped after normalizing.
            var texts = searchWords.Replace("　", " ").Split(' ');
            if (isFuzzy)
            {
                texts = texts.Select(w => StringUtility.Normalize(w)).ToArray();
            }
            _searchWords = texts.Where(w => w.Length > 0).ToArray();
            if (_searchWords.Length == 0)
            {
                _isHitAll = true;
            }
        }
        /// <summary>
        /// ヒットならtrueを返します。
        /// </summary>
        /// <param name="texts">検索対象の文字列列</param>
        /// <returns>ヒットならtrue</returns>
        public bool IsMatch(params string[] texts)
        {
            if (_isHitAll)
            {
                return true;
            }
            if (_isFuzzy)
            {
                texts = texts.Select(t=>StringUtility.Normalize(t)).ToArray();
            }
            // Words are combined with AND and texts with OR: for the words abc and def, the texts
            // ("xabc", "def") match and so does ("abcdef"), but ("abc") does not.
            foreach (var w in _searchWords)
            {
                bool isHit = false;
                foreach(var t in texts)
                {
                    // Null or empty texts are skipped, and Contains compares ordinally, so case
                    // matters.
                    if( !string.IsNullOrEmpty(t) && t.Contains(w) )
                    {
                        isHit = true;
                        break;
                    }
                }
                if( !isHit )
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 常にヒットさせる際にtrue
        /// </summary>
        private readonly bool _isHitAll;
        /// <summary>
        /// 検索ワードの配列
        /// </summary>
        private readonly string[] _searchWords;
        /// <summary>
        /// あいまい指定か
        /// </summary>
        private readonly bool _isFuzzy;
    }
}
