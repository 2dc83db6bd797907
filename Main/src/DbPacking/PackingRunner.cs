/*
 * Runs packing and unpacking of databases. Pack checks demo mode, edition limits and permissions,
 * then shows PackSettingWindow with PackDb as its callback. PackDb runs db.Pack on a worker
 * thread. Through GetSummaryAsyncFunc, db.Pack calls OpenDbAndGetSummary, which opens the copy in
 * a separate batch container, applies PackingDataProcessor, commits or unlocks, saves, and fills
 * the summary. Unpack reads a pack file's summary, lets the user choose a target, clears old files
 * with retries, and extracts into a "_files" folder. It then writes a setting file beside that
 * folder, removing the files again on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DataStructure;
using DataStructure.EditLock;
using JetBrains.Annotations;
using Main.Data;
using Main.DbCreation;
using Main.DbShare;
using Microsoft.Win32;
using UiSupporting;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbPacking
{
    /// <summary>梱包・開梱の実行を担うクラス</summary>
    internal class PackingRunner
    {
        public static readonly string PackFileFilter = "Brirarel DB梱包(*.ffpd)|*.ffpd";
        private readonly UiGlobal _uiGlobal;
        private MainWindow MainWindow => _uiGlobal.GetWindow<MainWindow>(true);
        private MainContainer Main => _uiGlobal.Container<MainContainer>();
        private DataStructure.Permissions.DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        /// <summary>
        /// Defaults to OpenDbFile in the constructor and is public so another action can replace
        /// it.
        /// </summary>
        public Action<string> OpenDbFileAction { get; set; }


        public PackingRunner(UiSupporting.UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
            OpenDbFileAction = OpenDbFile;
        }

        public void Pack([NotNull] IDatabase db, string dbName, Window ownerWindow)
        {
            if (AppData.IsDemo)
            {
                _uiGlobal.ShowMessage("デモデータは梱包できません。");
                return;
            }

            // The checks run in order, and the first one that fails shows its message and stops
            // the pack.
            if (db.IsShare() && db.Restriction.IsStandard)
            {
                _uiGlobal.ShowMessage($"共有DBを梱包するには、Brirarel PRO にアップグレードして下さい。");
                return;
            }

            if (db.Restriction.CanUpdateData == false)
            {
                _uiGlobal.ShowMessage($"他のPCで作成したDBを梱包するには、Brirarel PRO にアップグレードして下さい。");
                return;
            }

            if (DbPermissions.CanUseDbFunction(DataStructure.Permissions.DbFunctionType.Packing) == false)
            {
                _uiGlobal.ShowNotPermittedMessage("DBの梱包");
                return;
            }

            dbName = ShareSpaceWindow.GetSimpleDbName(dbName);

            // ShowDialog blocks, and the window calls PackDb with its chosen settings.
            new PackSettingWindow(_uiGlobal, db, dbName, PackDb)
            {
                Owner = ownerWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Path = GetDefaultPackFilePath(dbName)
            }.ShowDialog();
        }

        private async Task PackDb([NotNull] IDatabase db, [NotNull] string dbName, PackSettingWindow settingWindow)
        {
            var settingNodes = settingWindow.SettingNodes;
            // When the packed DB may be edited by others, the owner name is dropped from the
            // summary and SaveForPack is told to remove owner info.
            var removeOwnerInfo = settingWindow.AllowEditPackedDb;

            var tempDirPath = AppData.TempDirInfo.TempDir;
            var args = new PackArgs
            {
                AppVer = AppData.ProductVersion,
                DbName = dbName,
                TempBaseDir = tempDirPath,
                DbDirSubName = "db",
                BinaryDataInfo = Main.GetBinaryDataInfo(),
                GetSummaryAsyncFunc = (dbBasePath, summaryContent) =>
                    OpenDbAndGetSummary(dbBasePath, summaryContent, settingNodes, removeOwnerInfo, db.ShareDbId),
                PackFilePath = settingWindow.Path
            };

            // Only PackingException is caught and shown; any other exception propagates to the
            // caller.
            try
            {
                // The layout and external data are saved to disk before db.Pack starts.
                MainWindow.SaveMainLayout();
                Main.SaveExternalData();
                await Task.Run(async () =>
                {
                    await db.Pack(args);
                });
            }
            catch (DataStructure.Util.PackingException ex)
            {
                App.WriteErrorLog("Pack error", ex);
                _uiGlobal.ShowMessage(ex.UserMsg);
            }
        }

        [NotNull]
        private async Task OpenDbAndGetSummary([NotNull] string dbBasePath,
            [NotNull] PackingSummaryContent summaryContent, IList<PackingItemViewNode> settingNodes,
            bool removeOwnerInfo, DbId shareDbId)
        {
            // A separate container is opened on the copied database under dbBasePath, so deletions
            // here affect the copy and not the open DB. It is disposed when the summary is done.
            using (var container = new MainContainer(dbBasePath, _uiGlobal.Restriction,
                       _uiGlobal.TelNoSplitter, true, shareDbId, null))
            {
                container.SetupBatch();
                var db = container.Db;
                // Errors raised while processing the copy are only logged and do not abort the
                // pack.
                db.ErrorOccurred += (sender, arg) =>
                {
                    App.WriteErrorLog($"ErrorOccurred in {nameof(OpenDbAndGetSummary)}: " + arg.Message, null);
                };
                db.CompleteLoad(false);
                db.ChangeToStandalone();

                //処理
                var processor = new PackingDataProcessor(db, container);
                var transaction = await processor.Process(settingNodes);
                // ロック解除
                if (transaction.HasContents) { await db.CommitAsync(transaction); }
                else
                {
                    foreach (EditLockNo number in transaction.GetLockNos())
                    {
                        await db.EditUnlockAsync(number);
                    }
                }
                // サマリー
                var ownerName = removeOwnerInfo ? null : db.OwnerName;

                container.SaveExternalData();
                db.SaveForPack(removeOwnerInfo);

                // All counts are read under one access lock, after the deletions have been saved.
                using (db.BeginAccessLock())
                {
                    summaryContent.Tables = db.TableIds.Length;
                    summaryContent.AllRecords = db.GetRecordCount();
                    summaryContent.BandFields = GetMaxBandFields(db);
                    summaryContent.OutputTemplates = container.OutputManager.GetTemplateCount();
                    summaryContent.Owner = ownerName;
                }

                db.Abort();
            }
        }

        /// <summary>
        /// Returns the largest field count of any single band across all tables, or 0 when there
        /// are none. Example: bands with 3 and 5 fields give 5.
        /// </summary>
        private static int GetMaxBandFields([NotNull] IDatabase db)
        {
            var maxCount = 0;
            foreach (var table in db.GetTables())
            {
                foreach (var band in table.Schema.GetAllBands())
                {
                    var count = band.FieldIds.Length;
                    if (count > maxCount) { maxCount = count; }
                }
            }

            return maxCount;
        }

        /// <summary>開梱実行（ひとまず同期処理として実行）</summary>
        public void Unpack(Window ownerWindow, string packFilePath = null)
        {
            //開梱ファイル指定
            if (string.IsNullOrEmpty(packFilePath))
            {
                // A cancelled file dialog returns null and ends the unpack.
                packFilePath = GetPackFilePath();
                if (string.IsNullOrEmpty(packFilePath)) { return; }
            }

            var helper = new DataStructure.Util.PackingHelper();
            PackingSummaryContent summary;
            try
            {
                // A file whose summary cannot be read shows the exception's user message and
                // stops.
                summary = helper.GetSummary(packFilePath);
            }
            catch (DataStructure.Util.PackingException ex)
            {
                _uiGlobal.ShowMessage(ex.UserMsg);
                return;
            }

            //開梱処理、DB指定
            var window = new UnpackSummaryWindow(_uiGlobal, summary)
            {
                Owner = ownerWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                DbPath = GetDefaultDbPath(summary.DbName)
            };
            // A cancelled window or a null result stops here.
            if (!(window.ShowDialog() ?? false)) return;
            var settingPath = window.DbPath;
            // Example: "C:\Db\Sales.ffdb" becomes "C:\Db\Sales_files" for the extracted data.
            var dbDirPath = Path.ChangeExtension(settingPath, null) + "_files";
            //ここから結果が false なら処理中断

            //既存DBファイルが残っている場合削除（確認ずみ）
            if (!DeleteDbFiles(settingPath, dbDirPath))
            {
                // This is shown when existing files stayed in place after every retry.
                _uiGlobal.ShowMessage("既存のファイルが削除出来ませんでした。");
                return;
            }

            //開梱
            try
            {
                helper.Unpack(packFilePath, dbDirPath);
            }
            catch (DataStructure.Util.PackingException ex)
            {
                App.WriteErrorLog("Unpack error", ex);
                // A failed extraction removes whatever was partly written before the message.
                DeleteDbFiles(settingPath, dbDirPath);
                _uiGlobal.ShowMessage(ex.UserMsg);
                return;
            }

            //データベース設定ファイル作成
            var setting = DbSettingFile.Create(false);
            //保存
            if (!XmlUtility.SaveObject(setting, settingPath))
            {
                // If the setting file cannot be saved, the extracted folder is removed too, so no
                // orphaned files remain.
                DeleteDbFiles(settingPath, dbDirPath);
                _uiGlobal.ShowMessage($"ファイルの作成に失敗しました。\n{settingPath}");
                return;
            }

            //開梱後は開くか、終了メッセージ
            if (window.OpenDb)
                OpenDbFileAction(settingPath);
            else
                _uiGlobal.ShowMessage($"開梱が完了しました。\n{settingPath}");
        }

        private void OpenDbFile(string settingPath)
        {
            MainWindow.OpenDbFile(settingPath);
        }

        public static string GetPackFilePath()
        {
            var dialog = new OpenFileDialog()
            {
                Title = "DB梱包ファイルの選択",
                Filter = PackFileFilter
            };
            return dialog.ShowDialog() != true ? null : dialog.FileName;
        }

        private static bool DeleteDbFiles(string settingPath, string filesDir)
        {
            // Deletion is tried up to three times, with pauses of 500 ms and then 1000 ms between
            // tries.
            for (int i = 1; i <= 3; i++)
            {
                if (DeleteDbFilesInternal(settingPath, filesDir)) { break; }
                if (i == 3) { return false; }

                Thread.Sleep(500 * i);
            }

            // Even after a successful call, the check waits, with the same pauses, until neither
            // path is reported as existing. It returns false if they still exist after three
            // checks.
            for (int i = 1; i <= 3; i++)
            {
                if (File.Exists(settingPath) == false && Directory.Exists(filesDir) == false) { break; }
                if (i == 3) { return false; }

                Thread.Sleep(500 * i);
            }

            return true;
        }

        /// <summary>
        /// Any exception from either delete is turned into false so the caller can retry; paths
        /// that do not exist count as success.
        /// </summary>
        private static bool DeleteDbFilesInternal(string settingPath, string filesDir)
        {
            try
            {
                if (File.Exists(settingPath)) { File.Delete(settingPath); }
                if (Directory.Exists(filesDir)) { Directory.Delete(filesDir, true); }
                return true;
            }
            catch
            {
                return false;
            }
        }

        [NotNull]
        private static string GetDefaultPackFilePath(string dbName)
        {
            // An empty name falls back to a fixed default file name on the desktop.
            if (string.IsNullOrEmpty(dbName)) { dbName = "DB梱包"; }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                dbName + ".ffpd");
        }

        [NotNull]
        private static string GetDefaultDbPath([CanBeNull] string dbName)
        {
            if (string.IsNullOrEmpty(dbName)) { dbName = "データベース"; }
            // Example: if "Sales.ffdb" exists, "Sales (2).ffdb" is tried, then "Sales (3).ffdb",
            // and so on. Only the .ffdb file is checked, not the "_files" folder.
            var dir = DbCreator.GetOrCreateDefaultLocalDbFolder();
            int no = 1;
            while (true)
            {
                var path = Path.Combine(dir, dbName + (no > 1 ? $" ({no})" : null) + ".ffdb");
                if (File.Exists(path) == false) { return path; }
                no++;
            }
        }
    }
}
