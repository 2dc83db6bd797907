/*
 * Handles the second step of turning on user control for a space. It shows the address the code
 * went to, reads the confirmation code and resends the EnableUserControl request that the
 * first-step EnableUserControlWindow builds, now with that code. A null result from RunCommand
 * leaves the dialog open; otherwise it closes with DialogResult true.
 */
using System.Windows;
using DataStructure;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;

namespace Main.DbShare.UserControl {
  public partial class DetermineUserControlWindow {
    readonly UiGlobal _uiGlobal;
    readonly ShareDbManagement _management;
    readonly EnableUserControlWindow _enableWindow;
    readonly UiLocker _uiLocker;

    public int Code => GetInt(CodeTextBox.Text);

    public DetermineUserControlWindow(UiGlobal uiGlobal, ShareDbManagement management, EnableUserControlWindow enableWindow) {
      InitializeComponent();
      _uiGlobal = uiGlobal;
      _management = management;
      _enableWindow = enableWindow;
      _uiLocker = new UiLocker(MainPanel, null, this);
      EmailTextBox.Text = enableWindow.Email;
      Loaded += (o, s) => CodeTextBox.Focus();
      OkButton.Click += OkButtonClick;
    }

    /// <summary>
    /// Null gives 0; any other text is passed through StringUtility.ToHankaku and trimmed before
    /// StringUtility.GetInt parses it.
    /// </summary>
    static int GetInt(string str) {
      if (str == null) {
        return 0;
      }
      return StringUtility.GetInt(StringUtility.ToHankaku(str).Trim());
    }

    async void OkButtonClick(object sender, RoutedEventArgs e) {
      if (string.IsNullOrEmpty(CodeTextBox.Text)) {
        _uiGlobal.ShowMessage("確認コードを入力して下さい。", Title);
        return;
      }

      using (_uiLocker.Lock()) {
        // The first window must have completed its OK step, because its Result supplies the Id and
        // Pass for the code check.
        var request = _enableWindow.GetRequest(Code);
        var res = await _management.RunCommand("EnableUserControl", request);
        if (res == null) {
          return;
        }
      }
      DialogResult = true;
      Close();
    }
  }
}
