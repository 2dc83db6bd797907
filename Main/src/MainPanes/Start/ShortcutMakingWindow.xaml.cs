/*
 * Lets the user name a desktop shortcut that opens a database file and creates it. The constructor
 * cleans the suggested name and binds OK to Make, which rejects an empty name and asks before
 * overwriting an existing shortcut. It then calls MakeInternal, which writes the .lnk through the
 * WSH COM shell. For a shared database, the shortcut runs a launcher from the app folder with the
 * app path and a resident name as arguments; otherwise it points straight at the database file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Main.Data;
using Main.Resident;
using UiSupporting;
using UtilitiesLib;
using UtilitiesLib.Basic;

namespace Main.MainPanes.Start;

public partial class ShortcutMakingWindow
{
    public ShortcutMakingWindow(UiGlobal uiGlobal, string dbPath, string name)
    {
        InitializeComponent();

        name = ValidName(name);
        NameTextBox.Text = name;
        // Caret and focus are set once the window has loaded, so the caret lands after the
        // prefilled name.
        Loaded += (_, _) =>
        {
            NameTextBox.CaretIndex = name.Length;
            NameTextBox.Focus();
        };

        OkButton.Click += (_, _) => Make(uiGlobal, NameTextBox.Text?.Trim(), dbPath);
    }

    /// <summary>
    /// A null name gives an empty name. Characters in AppData.InvalidFileNameChars are converted
    /// with StringUtility.ToZenkaku instead of being dropped, and all other characters are copied
    /// unchanged.
    /// </summary>
    private static string ValidName(string? name)
    {
        if (name == null) return "";

        var invalidChars = new HashSet<char>(AppData.InvalidFileNameChars);
        var sb = new StringBuilder();
        foreach (var c in name)
            if (invalidChars.Contains(c))
                sb.Append(StringUtility.ToZenkaku($"{c}"));
            else
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Makes the shortcut on the desktop and closes the window; a failure is logged and told.
    /// </summary>
    private void Make(UiGlobal uiGlobal, string? name, string dbPath)
    {
        if (string.IsNullOrEmpty(name))
        {
            uiGlobal.ShowMessage("名前を入力して下さい。", Title, MessageBoxButton.OK, this);
            return;
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The name is cleaned again because the user may have typed invalid characters into the
        // text box.
        var shortcutPath = System.IO.Path.Combine(desktop, ValidName(name) + ".lnk");
        // Unless the user answers OK, the window stays open and nothing is written.
        if (System.IO.File.Exists(shortcutPath)
            && uiGlobal.ShowMessage("同じ名前のショートカットがあります。上書きしますか？", Title, MessageBoxButton.OKCancel, this) != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            MakeInternal(shortcutPath, dbPath, AppData.IsShareDbPath(dbPath));
        }
        catch (UnexpectedException e)
        {
            App.WriteErrorLog(e.Operation, e);
            uiGlobal.ShowMessage("ショートカットを作成出来ませんでした。", Title, MessageBoxButton.OK, this);
            return;
        }

        uiGlobal.ShowMessage("デスクトップにショートカットを作成しました。", Title, MessageBoxButton.OK, this);
        Close();
    }

    private static void MakeInternal(string shortcutPath, string dbPath, bool isShareDb)
    {
        var targetPath = isShareDb ? System.IO.Path.Combine(AppData.AppDir, "RunCmdW.exe") : dbPath;
        // The app path is quoted so that a path with spaces stays one argument; the non-shared
        // shortcut has no arguments.
        var arguments = isShareDb ? $"\"{AppData.AppPath}\" {ResidentController.GetResidentName(dbPath)}" : null;

        var shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(
            new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")))!;
        var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
        try
        {
            // The target is set as a plain path; the shortcut keeps a path containing spaces whole.
            shortcut.TargetPath = targetPath;
            shortcut.Arguments = arguments;
            shortcut.WorkingDirectory = AppData.AppDir;
            shortcut.WindowStyle = isShareDb ? 7 : 1;
            var typeName = isShareDb ? "共有" : "";
            shortcut.Description = $"Brirarel {typeName}データベースを開く";
            shortcut.IconLocation = RecentFileManager.GetDbIconPath(isShareDb);
            shortcut.Save();
        }
        catch (Exception e)
        {
            var param = new { targetPath, arguments };
            throw new UnexpectedException("shortcut error", e,
                "起動ショートカットの作成", param);
        }
        finally
        {
            // Both COM objects are released whether Save succeeds or the failure has been wrapped
            // and rethrown.
            Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
