/*
 * Downloads database blobs described by an age-check response and applies them to a
 * SimpleDatabase, while holding the age arbiter and suppressing data-changed notifications.
 * Cancellation through the progress sink, or a downloader that is not done, makes the method
 * return false. Shared settings are updated only after a successful pass.
 */
using DataStructure.Impl;
using DataStructure.Impl.Simple;
using DataStructure.Net;
using System.Linq;
using UtilitiesLib.Basic;
using UtilitiesLib.IO;
using WebApiCommon.Db;

namespace DataStructure.Tools
{
	public class DbDlTool
	{
		public DbDlTool(INetHelper netHelper, IProgress progress)
		{
			_dbApiHelper = new DbApiHelper(netHelper, null, false);
			_progress = progress;
		}

		public bool DownloadAndApply(IDatabase database, AgeCheckResponse ageCheckResponse)
		{
			var db = database.GetImplDatabase();
			var dbAgeArbiter = ((SimpleDatabase)db).DbAgeArbiter;
			string[] filePaths = null;
			using (dbAgeArbiter.Begin())
			using (db.Common.BeginToSuppressDataChanged())
			{
				db.Common.SkipVerifyApplyAge = true;
				try
				{
					db.Common.SetUniqueProperties(ageCheckResponse.UniqueProperties);
					if (ageCheckResponse.HasData())
					{
						var updateProgress = new DbUpdateProgress(ageCheckResponse.DataNames.Length);
						if (NotifyProgress(updateProgress.GetInitProgress()))
							return false;

						var downloader = new DbBlobDownloader(db.GetImplDatabase(), _dbApiHelper, ageCheckResponse, updateProgress)
						{
							NotifyProgress = NotifyProgress,
							ApplyCommittedData = (bytes, newAge) => DbConnectionThread.ApplyCommittedData(db, bytes, newAge)
						};

						downloader.RunDownloadBlobs();
						downloader.RunApplyBlobs();
						downloader.WaitForComplete();

						//一時ファイル削除はfinallyでやる
						filePaths = downloader.DownloadedFilePaths;

						if (!downloader.Done())
							return false;
					}
				}
				finally
				{
					if (filePaths != null)
						foreach (string path in filePaths.Where(path => !string.IsNullOrEmpty(path)))
							FileUtility.SafeDeleteFile(path);

					// Runs on every exit, so progress reaches 1.0 even after cancellation or an
					// exception.
					NotifyProgress(1.0);
				}
			}

			var sharedSettings = ageCheckResponse.Settings;
			db.UpdateShareSetting(sharedSettings);
			return true;
		}

		private readonly DbApiHelper _dbApiHelper;
		private readonly IProgress _progress;

		/// <summary>
		/// Reports progress and returns true when the sink reports cancellation; with no sink it
		/// always returns false.
		/// </summary>
		private bool NotifyProgress(double progress)
		{
			_progress?.SetValue(progress);
			return _progress?.IsCanceled ?? false;
		}
	}
}
