/*
 * Turns the phases of a database update (init, one download per step, one apply per step) into a
 * progress fraction between 0 and 1. The weights fix the scale: init counts 2, each download step
 * 0 and each apply step 1, so the total is 2 + totalStep. The download counter is the only state
 * that changes, and it is guarded by a lock.
 */
namespace DataStructure.Impl
{
    /// <summary>
    /// データベース更新の進捗計算クラス
    /// </summary>
    internal class DbUpdateProgress
    {
        private const int InitWeight = 2;
        private const int DownloadWeight = 0; // ダウンロードの重みは0
        private const int ApplyWeight = 1;

        private readonly int _totalStep;
        private readonly double _progressMax;

        private int _downloadStep = 0;
        private readonly object _downloadStepLock = new object();

        public DbUpdateProgress(int totalStep)
        {
            _totalStep = totalStep;
            // Example: totalStep 8 gives 0*8 + 2 + 1*8 = 10, so init reports 2/10 = 0.2.
            _progressMax = DownloadWeight * totalStep + InitWeight + ApplyWeight * totalStep;
        }

        public double GetInitProgress()
        {
            return Adjust(InitWeight / _progressMax);
        }

        public double GetDownloadProgress()
        {
            // The counter stops at totalStep, so extra calls do not push it past the last step;
            // because the download weight is 0 the result equals the init progress.
            lock (_downloadStepLock)
            {
                if (_downloadStep < _totalStep)
                {
                    _downloadStep++;
                }
            }
            return Adjust((InitWeight + DownloadWeight * _downloadStep) / _progressMax);
        }

        public double GetApplyProgress(int i)
        {
            // Example with totalStep 8: i = 3 gives (2 + 0 + 4)/10 = 0.6, times 0.99 = 0.594, and
            // the last step i = 7 gives 0.99.
            return Adjust((InitWeight + DownloadWeight * _totalStep + ApplyWeight * (i + 1)) / _progressMax) * 0.99;
            //・Apply完了時に 1.0 を渡す必要はない
            //・終了時にダイアログを自動終了させる際は、1.0未満であることで判断する
        }

        /// <summary>
        /// Clamps the ratio into 0..1.
        /// </summary>
        private static double Adjust(double progress)
        {
            if (progress < 0)
            {
                return 0;
            }
            if (progress > 1)
            {
                return 1;
            }
            return progress;
        }
    }
}
