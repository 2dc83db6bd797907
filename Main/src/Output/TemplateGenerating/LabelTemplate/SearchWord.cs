/*
 * Pairs each keyword with its synonym from a dictionary and tests text for either one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    internal class SearchWord
    {
        public string Word { get; }
        public string Synonym { get; }

        SearchWord(string word, IDictionary<string, string> synonymsDic)
        {
            Word = word;
            // A word with no entry leaves Synonym null.
            synonymsDic.TryGetValue(word, out var synonym);
            Synonym = synonym;
        }

        public static SearchWord[] GetSearchWords(string[] keywords, IDictionary<string, string> synonymsDic) =>
            keywords.Select(k => new SearchWord(k, synonymsDic)).ToArray();

        /// <summary>
        /// A hit needs Word, or Synonym when one exists, as a case-sensitive substring of the text.
        /// </summary>
        public bool IsHit(string text) =>
            text.Contains(Word) || Synonym != null && text.Contains(Synonym);
    }
}
