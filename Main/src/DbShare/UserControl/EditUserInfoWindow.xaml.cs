/*
 * Shows who created and who last updated an item, and when, but only for spaces that use user
 * control. For other spaces the content is disabled and dimmed, and the help link opens a web
 * page. When user control is on and editor is null, the fields stay blank.
 */
using System;
using System.Windows;
using DataStructure;
using Main.Data;
using UiSupporting;
using UiSupporting.UiUtilities;
using WebApiCommon.ShareSpace;

namespace Main.DbShare.UserControl {
  public partial class EditUserInfoWindow {
    public EditUserInfoWindow(UiGlobal uiGlobal, SpaceId spaceId, EditUser editor) {
      InitializeComponent();

      if (AppData.UserLoginManager.UseUserControl(spaceId)) {
        HelpBorder.Visibility = Visibility.Collapsed;
      } else {
        HelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.sample-db.example/_users/"));
        ContentGrid.IsEnabled = false;
        ContentGrid.Opacity = 0.5;
        // Returning here skips filling the fields, so they stay empty under the dimmed panel.
        return;
      }

      if (editor == null) {
        return;
      }
      CreationUserTextBox.Text = GetDisplayUserName(spaceId, editor.CreationUserId);
      CreationTimeTextBox.Text = GetDateTimeString(editor.CreationDateTime);
      UpdateUserTextBox.Text = GetDisplayUserName(spaceId, editor.LastUpdateUserId);
      UpdateTimeTextBox.Text = GetDateTimeString(editor.LastUpdateDateTime);
    }

    static string GetDisplayUserName(SpaceId spaceId, WebApiCommon.ShareSpace.UserControl.SpaceUserId userId) {
      // An empty id gives a blank; an id that the login manager cannot resolve to a name (null)
      // gives the placeholder text.
      if (userId.IsEmpty) {
        return "";
      }
      return AppData.UserLoginManager.GetDisplayUserName(spaceId, userId) ?? "(不明)";
    }

    static string GetDateTimeString(DateTime? dateTime) {
      // A null time gives an empty string; hours use the zero-padded 24-hour clock, so half past
      // two in the afternoon shows as 14:30:00.
      return dateTime?.ToString("yyyy/MM/dd HH:mm:ss") ?? "";
    }
  }
}
