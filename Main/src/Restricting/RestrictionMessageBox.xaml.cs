/*
 * Shows a modal dialog when a restriction is hit. The title comes from the restriction type and
 * the message comes from the exception or a custom text. A help link for record counts and an
 * upgrade link are shown or hidden depending on the exception. Every instance shares one private
 * constructor that wires up the links, the OK button and a Ctrl+C handler that copies the dialog's
 * content.
 */
using DataStructure.Config;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UiSupporting;
using UiSupporting.UserControls;

namespace Main.Restricting
{
    public partial class RestrictionMessageBox : Window
    {
        public static void Show(UiGlobal uiGlobal, RestrictionException exception, Window owner = null, string customMessage = null)
        {
            var restrictionMessageBox = new RestrictionMessageBox(uiGlobal, exception, customMessage);

            // An owner is assigned only if it is currently visible. WPF rejects an owner window
            // that has not been shown.
            if (owner != null && owner.IsVisible)
            {
                restrictionMessageBox.Owner = owner;
            }

            restrictionMessageBox.ShowDialog();
        }

        private readonly UiGlobal _uiGlobal;

        /// <summary>
        /// Wiring shared by both public paths. The upgrade link keeps its XAML visibility unless
        /// the exception constructor changes it.
        /// </summary>
        private RestrictionMessageBox(UiGlobal uiGlobal)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;
            this.KeyDown += WindowKeyDown;

            this.RecordCountHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.brirarel.example/_record_count/#records"));
            this.UpgradeHelpLink.SetAction(() => uiGlobal.GetWebPage().OpenUpgrade());
            this.OkButton.Click += (a, b) => this.Close();
        }

        /// <summary>
        /// Plain message and title with no restriction attached, so the record-count help link is
        /// hidden.
        /// </summary>
        public RestrictionMessageBox(UiGlobal uiGlobal, string message, string title) : this(uiGlobal)
        {
            this.Title = title;
            this.MessageTextBlock.Text = message;
            this.RecordCountHelpLink.Visibility = Visibility.Collapsed;
        }

        public RestrictionMessageBox(UiGlobal uiGlobal, RestrictionException exception) : this(uiGlobal, exception, null)
        {
        }

        private RestrictionMessageBox(UiGlobal uiGlobal, RestrictionException exception, string customMessage) : this(uiGlobal)
        {
            this.Title = GetTitle(exception.RestrictionType);
            this.MessageTextBlock.Text = customMessage ?? exception.Message;

            // The record-count link appears only for TotalRecordCount. The upgrade link appears
            // only when the exception carries advanced info.
            this.RecordCountHelpLink.Visibility = (exception.RestrictionType == Restriction.Type.TotalRecordCount) ? Visibility.Visible : Visibility.Collapsed;
            this.UpgradeHelpLink.Visibility = exception.HasAdvancedInfo ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// TotalRecordCount and OutputTemplateCount share the same title. Any type not listed falls
        /// back to a generic error title.
        /// </summary>
        private static string GetTitle(Restriction.Type restrictionType)
        {
            switch(restrictionType)
            {
                case Restriction.Type.TotalRecordCount:
                    return "容量オーバー";

                case Restriction.Type.BandFieldCount:
                    return "定義エラー";

                case Restriction.Type.ChildRecordCount:
                    return "レコードエラー";

                case Restriction.Type.CtiPopupCount:
                    return "月間使用オーバー";

                case Restriction.Type.CanUpdateData:
                    return "使用エラー";

                case Restriction.Type.OutputTemplateCount:
                    return "容量オーバー";

                default:
                    return "エラー";
            }
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Matches only Ctrl alone with C, so Ctrl+Shift+C is ignored. The upgrade text is
            // copied only while that link is visible.
            if(e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                var infoText = this.UpgradeHelpLink.Visibility == Visibility.Visible ? this.UpgradeHelpLink.Text : null;
                _uiGlobal.SetClipboardForMessageDialog(Title, this.MessageTextBlock.Text, infoText, this.OkButton.Content?.ToString());
            }
        }
    }
}
