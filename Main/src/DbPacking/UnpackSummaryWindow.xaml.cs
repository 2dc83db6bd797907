/*
 * Dialog shown when unpacking: it lists a PackingSummaryContent in two read-only grids and lets
 * the user pick the target database path and whether to open it. Version and edition compatibility
 * are checked once in the constructor, and the resulting message blocks OK. OK then validates the
 * path, forces the database extension and confirms any overwrite. It sets DialogResult to true,
 * after which the caller reads DbPath and OpenDb.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using Main.Data;
using Main.DbCreation;
using UiSupporting;
using UiSupporting.Dialogs;
using UtilitiesLib.Basic;

namespace Main.DbPacking
{
    /// <summary>
    /// 開梱時のデータベース作成ダイアログ
    /// </summary>
    public partial class UnpackSummaryWindow
    {
        private readonly UiGlobal _uiGlobal;
        /// <summary>
        /// Stays null when unpacking is allowed; OkButtonClick checks it before anything else.
        /// </summary>
        private readonly string _errorMsg;

        // パス
        public string DbPath
        {
            get => PathTextBox.Text;
            set => PathTextBox.Text = value;
        }
        
        // データベースを開くかどうか
        public bool OpenDb
        {
            get => OpenDbCheckBox.IsChecked.GetValueOrDefault();
            set => OpenDbCheckBox.IsChecked = value;
        }

        public UnpackSummaryWindow(UiGlobal uiGlobal, PackingSummaryContent content)
        {
            InitializeComponent();

            _uiGlobal = uiGlobal;

            UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.docs-site.example/_packing/"));

            // データベース情報

            int i = 0, j = 0;

            void AddItem(string name, string text, string help = null)
            {
                AddItemReal(Content1Grid, name, text, i++, help);
            }

            void AddCountItem(string name, string text, string help = null)
            {
                AddItemReal(Content2Grid, name, text, j++, help);
            }

            AddItem("データベース名", content.DbName);
            AddItem("必要バージョン", content.AppVer + " 以上");
            AddItem("Brirarel PRO 必要性", content.NeedPro() ? "PRO が必要" : "不要");
            // A null Owner shows "なし"; otherwise the owner is shown in parentheses after "あり".
            AddItem("PCとの関連づけ", content.Owner == null ? "なし" : "あり (" + content.Owner + ")",
                "PCとの関連づけがある場合、関連づけられたPC以外では閲覧のみ可能となります。\n" +
                "この場合、編集を行うには Brirarel PRO が必要です。");

            AddCountItem("テーブル数", content.Tables.ToCommaString());
            AddCountItem("レコード総数", content.AllRecords.ToCommaString());
            AddCountItem("最大フィールド数", content.BandFields.ToCommaString());
            AddCountItem("出力テンプレート数", content.OutputTemplates.ToCommaString());


            // バージョン指定エラー
            if (AppData.ProductVersion.IsLessThan(content.GetVersionInfo())) {
                _errorMsg = "このデータベースを開梱するには Brirarel をバージョンアップして下さい。";
            }
            else if (content.NeedPro() && uiGlobal.Restriction.IsStandard) // StandardなのにPRO用梱包ファイルである
                _errorMsg = "このデータベースを開梱するには Brirarel PRO が必要です。";

            // The folder is checked whenever the path box loses focus, and again after a path is
            // picked in DetailButtonClick.
            PathTextBox.LostFocus += (_, _) => CheckDbPath(DbPath);
            DetailButton.Click += DetailButtonClick;
            OkButton.Click += OkButtonClick;
        }

        /// <summary>
        /// Puts the label in column 0, the read-only value in column 1 and an optional help link in
        /// column 2 of row i, then appends a RowDefinition. Rows line up only if i equals the
        /// grid's row count at the time of the call.
        /// </summary>
        private static void AddItemReal(Grid grid, string name, string text, int i, string help)
        {
            var textBlock = new TextBlock {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center
            };
            textBlock.SetValue(Grid.ColumnProperty, 0);
            textBlock.SetValue(Grid.RowProperty, i);
            grid.Children.Add(textBlock);

            var textBox = new TextBox {
                Text = text,
                IsReadOnly = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 1, 0, 1)
            };
            textBox.SetValue(Grid.ColumnProperty, 1);
            textBox.SetValue(Grid.RowProperty, i);
            grid.Children.Add(textBox);

            // ヘルプリンク追加
            if (!string.IsNullOrEmpty(help)) {
                var link = new UiSupporting.UserControls.HelpLink {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3, 1, 0, 1)
                };
                link.SetHelp(help);
                link.SetValue(Grid.ColumnProperty, 2);
                link.SetValue(Grid.RowProperty, i);
                grid.Children.Add(link);
            }

            grid.RowDefinitions.Add(new RowDefinition());
        }

        private void DetailButtonClick(object sender, RoutedEventArgs e)
        {
            var helper = SaveFileDialogHelper.GetDbDialog(_uiGlobal, "データベースのパス指定");
            var dialog = helper.Dialog;
            dialog.OverwritePrompt = false;
            helper.SetPath(DbPath);
            if (!helper.ShowDialog())
                return;
            DbPath = dialog.FileName;
            CheckDbPath(DbPath);
        }

        // パスの作成可能性を調べ、エラーメッセージを表示
        private void CheckDbPath(string dbPath)
        {
            // GetDirectoryName can throw for invalid or over-long paths; those exceptions are
            // caught, so no message appears for such input.
            try {
                string folderPath = System.IO.Path.GetDirectoryName(dbPath);
                DbCreationWindow.CheckBaseFolder(_uiGlobal, folderPath, Title);
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_errorMsg)) {
                _uiGlobal.ShowMessage(_errorMsg, Title);
                return;
            }

            string path = DbPath;
            if (string.IsNullOrEmpty(path)) {
                _uiGlobal.ShowMessage(PathTextBlock.Text + "を入力して下さい。", Title);
                return;
            }
            // The check is case-sensitive; "sales" becomes "sales.ffdb".
            if (!path.EndsWith(".ffdb"))
                DbPath = path = System.IO.Path.ChangeExtension(path, ".ffdb");

            // Any answer other than OK cancels without closing the dialog.
            if (File.Exists(path) &&
                _uiGlobal.ShowMessage("既にデータベースが存在します。上書きしてよろしいですか？", Title, MessageBoxButton.OKCancel) !=
                MessageBoxResult.OK)
                return;

            // A true DialogResult tells the ShowDialog caller the user accepted the dialog.
            DialogResult = true;
            Close();
        }
    }
}
