/*
 * Help window for undo: one link opens the history help web page, and one button closes this
 * window and then opens the database history for the main container's shared database.
 */
using System.Windows;
using Main.Data;
using WebApiCommon.ShareSpace;

namespace Main.DbHistory
{
    /// <summary>
    /// UndoDescriptionWindow.xaml にコード ビハインドを指定します。
    /// </summary>
    public partial class UndoDescriptionWindow : Window
    {
        public UndoDescriptionWindow(UiSupporting.UiGlobal uiGlobal)
        {
            InitializeComponent();
            BackupHelpLink.SetAction(() => uiGlobal.JumpWebPage(@"https://help.example/_db_history/"));
            OpenHistoryButton.Click += (a, b) =>
            {
                Close();   //ヘルプを閉じてから履歴画面を開く
                var mainContainer = uiGlobal.Container<MainContainer>();
                // The history opens with null and an empty SpaceId for its last two arguments.
                DbHistoryManager.GetInstance().OpenHistory(uiGlobal, mainContainer.Db.ShareDbId, null, new SpaceId?());
            };
        }

    }
}
