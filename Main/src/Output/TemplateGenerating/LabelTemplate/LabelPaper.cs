/*
 * Backs a label-paper picker and the label-template error display. A row record filters itself
 * against search words using a normalized form of the paper's display name. An error holder shows
 * one pending message in a text block and hides its host element when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UtilitiesLib.Basic;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
    internal class LabelPaperViewRecord
    {
        [System.ComponentModel.DisplayName("ラベル用紙")]
        public string Title { get; }
        /// <summary>
        /// Set once in the constructor from Title; search words are matched against this form, not
        /// the raw title.
        /// </summary>
        public string NormalizedTitle { get; }

        public LabelPaperInfo PaperInfo { get; }

        public bool IsVisible { get; private set; } = true;

        public LabelPaperViewRecord(LabelPaperInfo info)
        {
            PaperInfo = info;

            Title = info.GetDisplayName();
            NormalizedTitle = UtilitiesLib.Basic.StringUtility.Normalize(Title);
        }

        /// <summary>
        /// Recomputes IsVisible from the given words on each call before converting it to a
        /// Visibility.
        /// </summary>
        public Visibility GetVisibility(SearchWord[] searchWords)
        {
            SetVisible(searchWords);
            if (!IsVisible)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        private void SetVisible(SearchWord[] searchWords)
        {
            // An empty word list shows the paper; otherwise every word must hit, so the words
            // combine as AND.
            IsVisible = searchWords.Length == 0 ||
                        searchWords.All(s =>
                                        {
                                            return s.IsHit(NormalizedTitle);
                                        });
        }

    }

    class LabelTemplateError
    {
        private readonly UIElement _baseElement;
        private readonly TextBlock _textBlock;

        public IList<string> PaperError { get; } = new List<string>();
        public IList<string> ColumnsError { get; } = new List<string>();
        public IList<string> RowsError { get; } = new List<string>();


        public LabelTemplateError(UIElement baseElement, TextBlock textBlock)
        {
            _baseElement = baseElement;
            _textBlock = textBlock;
        }

        /// <summary>
        /// Paper errors win over column errors, which win over row errors; an empty list yields
        /// null and falls through, and null means no error.
        /// </summary>
        public string GetError()
        {
            return
                PaperError.FirstOrDefault()
                ?? ColumnsError.FirstOrDefault()
                ?? RowsError?.FirstOrDefault();
        }

        /// <summary>
        /// Call after changing any of the lists; the base element is collapsed when there is no
        /// message.
        /// </summary>
        public void Update()
        {
            var text = GetError();
            _textBlock.Text = text ?? "";
            _baseElement.Visibility =  text != null
                                        ? Visibility.Visible
                                        : Visibility.Collapsed;
        }
    }
}
