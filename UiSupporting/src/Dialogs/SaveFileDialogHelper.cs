/*
 * Wraps a WPF SaveFileDialog so that callers can preset its title, filter, folder and file name
 * and then show it without handling exceptions themselves. The static factories build a helper
 * from the constructor and add a file filter. SetPath splits a full path and passes each part to
 * setters that ignore empty values and swallow the argument and I/O exceptions those setters
 * raise. ShowDialog returns true only when the user confirms; if showing the dialog throws, it
 * reports the failure through UiGlobal and returns false.
 */
using System;
using System.IO;
using System.Windows;

using Microsoft.Win32;

namespace UiSupporting.Dialogs
{
    public class SaveFileDialogHelper
    {
        public SaveFileDialog Dialog { get; }

        public string FileName => Dialog.FileName;

        private readonly UiGlobal _uiGlobal;

        public static SaveFileDialogHelper GetDownloadDbDialog(UiGlobal uiGlobal)
        {
            return GetDbDialog(uiGlobal, "ダウンロードするファイルの指定");
        }

        public static SaveFileDialogHelper GetDbDialog(UiGlobal uiGlobal, string title)
        {
            return GetFilterDialog(uiGlobal, title, "Brirarelデータベース(*.ffdb)|*.ffdb", "ffdb");
        }

        /// <summary>
        /// With AddExtension on, a name the user types without an extension gets defaultExt
        /// appended, for example "data" becomes "data.ffdb".
        /// </summary>
        public static SaveFileDialogHelper GetFilterDialog(UiGlobal uiGlobal, string title, string filter, string defaultExt)
        {
            var helper = new SaveFileDialogHelper(uiGlobal, title);
            var dialog = helper.Dialog;
            dialog.Filter = filter;
            dialog.DefaultExt = defaultExt;
            dialog.AddExtension = true;
            return helper;
        }

        public SaveFileDialogHelper(UiGlobal uiGlobal, string title)
        {
            Dialog = new SaveFileDialog()
            {
                Title = title,
            };

            _uiGlobal = uiGlobal;
        }

        public void SetPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // For example, "C:\work\a.ffdb" gives the folder "C:\work" and the name "a.ffdb". A
            // root such as "C:\" yields a null folder, which SetInitialDirectory skips.
            SetInitialDirectory(Path.GetDirectoryName(path));
            SetFileName(Path.GetFileName(path));
        }

        public void SetInitialDirectory(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }

            try
            {
                Dialog.InitialDirectory = dir;
            }
            catch (ArgumentException)
            {
            }
            catch (IOException)
            {
            }
        }

        public void SetFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            try
            {
                Dialog.FileName = fileName;
            }
            catch (ArgumentException)
            {
            }
            catch (IOException)
            {
            }
        }

        public bool ShowDialog()
        {
            try
            {
                // The WPF ShowDialog returns a nullable bool, and a null result is treated like a
                // cancel.
                return Dialog.ShowDialog() ?? false;
            }
            catch (Exception ex)
            {
                string? msg = ex.Message;
                // The detail line is appended only when the exception carries a non-empty message;
                // the dialog title is reused as the message box caption.
                _uiGlobal.ShowMessage(
                    $"ダイアログのオープンに失敗しました。{(string.IsNullOrEmpty(msg) ? null : "\n詳細：" + msg)}",
                    Dialog.Title, MessageBoxButton.OK, null);
                return false;
            }
        }
    }
}
