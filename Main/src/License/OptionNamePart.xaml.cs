/*
 * Shows an option label with an edit button that passes that label and its OptionResult back to
 * the caller's editAction.
 */
using System;
using WebApiCommon.License;

namespace Main.License
{
    public partial class OptionNamePart
    {
        public OptionNamePart(string label, OptionResult optionResult, Action<string, OptionResult> editAction)
        {
            InitializeComponent();

            OptionTextBlock.Text = label;

            OptionEditButton.Click += (a, b) => editAction(label, optionResult);
        }
    }
}
