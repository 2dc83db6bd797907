/*
 * Lets the user edit the width and height auto-adjust flags of a card behavior setting. OK builds
 * a new setting from the edited content, stores it in Result and closes the window; closing any
 * other way leaves Result null.
 */
using System.Windows;
using JetBrains.Annotations;

namespace Main.Card.LayoutManagement
{
    public partial class CardBehaviorSettingWindow
    {


        #region Properties

        public CardBehaviorSetting Result { get; private set; }

        private readonly CardBehaviorSettingContent _content;


        #endregion


        public CardBehaviorSettingWindow(CardBehaviorSetting behaviorSetting)
        {
            InitializeComponent();

            // Starting from GetContent output keeps the original tab positions in the result;
            // GetResult overwrites only the two flags.
            _content = behaviorSetting?.GetContent() ?? new CardBehaviorSettingContent();
            UpdateControls(behaviorSetting ?? new CardBehaviorSetting(null));

            OkButton.Click += (_, _) =>
            {
                Result = GetResult();
                Close();
            };
        }

        private void UpdateControls(CardBehaviorSetting behaviorSetting)
        {
            AutoWidthCheckBox.IsChecked = behaviorSetting.WindowWidthAutoAdjust;
            AutoHeightCheckBox.IsChecked = behaviorSetting.WindowHeightAutoAdjust;
        }

        private CardBehaviorSetting GetResult()
        {
            // An indeterminate checkbox (null) counts as off.
            _content.WindowWidthAutoAdjust = AutoWidthCheckBox.IsChecked ?? false;
            _content.WindowHeightAutoAdjust = AutoHeightCheckBox.IsChecked ?? false;
            return new CardBehaviorSetting(_content);
        }
    }
}
