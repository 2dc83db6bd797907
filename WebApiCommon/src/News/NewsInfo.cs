/*
 * Carries news items and status messages and trims them to the ones meant for a given client
 * version. Filter replaces Items and Statuses with arrays holding only the entries whose Ver
 * passes CheckVer. HasContents and the count helpers treat a null array as empty. NewsRequest
 * wraps a NewsInfo, and NewsResult reports the two counts.
 */
using System.Linq;
using CommonData;
using UtilitiesLib.Basic;

namespace WebApiCommon.News
{
    public class NewsInfo
    {
        public NewsItem[] Items { get; set; }
        public StatusItem[] Statuses { get; set; }

        public bool HasContents()
        {
            return GetItemCount() > 0 || GetStatusCount() > 0;
        }

        public int GetItemCount()
        {
            return Items?.Length ?? 0;
        }

        public int GetStatusCount()
        {
            return Statuses?.Length ?? 0;
        }

        /// <summary>
        /// クライアントの版数と各アイテムの版数条件を比較してアイテムを選別する。
        /// </summary>
        /// <param name="clientVer">クライアント側の版数が知らされていなければ null</param>
        public void Filter(VersionInfo clientVer)
        {
            // The null-conditional keeps a null array null rather than making it empty;
            // GetItemCount still reports 0 for it.
            Items = Items?
                .Where(item => CheckVer(item.Ver, clientVer))
                .ToArray();

            Statuses = Statuses?
                .Where(status => CheckVer(status.Ver, clientVer))
                .ToArray();
        }

        /// <summary>
        /// アイテムの版数条件 stringVer とクライアントの版数を比較して、
        /// どちらかが無いか、クライアントの版数が条件より小さければ true。
        /// </summary>
        /// <param name="clientVer">クライアント側の版数が分からなければ null</param>
        /// <returns></returns>
        private static bool CheckVer(string stringVer, VersionInfo clientVer)
        {
            var filterVer = VersionInfo.Parse(stringVer);
            // An entry is kept when its Ver parses to null or the client version is unknown.
            // Otherwise it is kept only when the client is below Ver. For example, Ver 2.0 shows
            // to a 1.5 client but not to a 2.0 client.
            return filterVer == null ||
                clientVer == null ||
                clientVer.IsLessThan(filterVer);
        }
    }

    public class NewsItem
    {
        public string Label { get; set; }
        public string Url { get; set; }
        public string Ver { get; set; }
    }

    public class StatusItem
    {
        public const int DayCountMax = 1000;

        /// <summary>
        /// 表示するメッセージ。
        /// </summary>
        public string Msg { get; set; }

        /// <summary>
        /// 外部アドレス。
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 表示する有効日数。
        /// </summary>
        public int Days { get; set; }

        /// <summary>
        /// 版数の条件。
        /// </summary>
        public string Ver { get; set; }

        public VersionInfo GetVer()
        {
            return VersionInfo.Parse(Ver);
        }

        public void SetVer(VersionInfo ver)
        {
            // A null version clears the condition, which CheckVer then treats as matching every
            // client.
            Ver = ver?.ToString();
        }
    }

    public class NewsRequest : WebApiRequest
    {
        public NewsInfo NewsInfo { get; set; }
    }

    public class NewsResult : WebApiResponse
    {
        public int ItemCount { get; set; }
        public int StatusCount { get; set; }

        public override string ToString()
        {
            // Formats through an anonymous type, giving text like "{ ItemCount = 3, StatusCount =
            // 1 }".
            return new { ItemCount, StatusCount }.ToString();
        }
    }
}
