using System.Collections.Generic;
using System.Linq;
using CommonData;
using WebApiCommon.News;

namespace Main.Data
{
    /// <summary>
    /// UserData\news_user.json: on how many days each status-bar news message has been shown to this user.
    /// </summary>
    public class NewsUserInfo
    {
        public NewsUserItem[] Items { get; set; }

        public NewsUserItem GetUserItem(string message)
        {
            return Items?.FirstOrDefault(item => item.Msg == message);
        }

        /// <summary>
        /// Keeps one item per current message and drops those of messages no longer sent.
        /// </summary>
        public void Update(StatusItem[] statuses)
        {
            var items = new List<NewsUserItem>();
            foreach (var status in statuses.Where(s => s != null && !string.IsNullOrEmpty(s.Msg)))
            {
                if (items.Any(item => item.Msg == status.Msg))
                    continue;

                items.Add(GetUserItem(status.Msg) ?? new NewsUserItem {Msg = status.Msg});
            }

            Items = items.ToArray();
        }

        /// <summary>
        /// The first message for this version that was shown today or has days left to be shown.
        /// </summary>
        public StatusItem FindTarget(StatusItem[] statuses, VersionInfo version, int dateSerial)
        {
            foreach (var status in statuses.Where(s => s != null && !string.IsNullOrEmpty(s.Msg)))
            {
                var ver = status.GetVer();
                if (ver != null && version != null && !version.IsLessThan(ver))
                    continue;

                var item = GetUserItem(status.Msg);
                if (item == null)
                    continue;

                // DayCountMax marks a message the user closed.
                if (item.DayCount < StatusItem.DayCountMax && (item.LastDay == dateSerial || item.DayCount < status.Days))
                    return status;
            }

            return null;
        }
    }

    public class NewsUserItem
    {
        public string Msg { get; set; }

        public int DayCount { get; set; }

        public int LastDay { get; set; }
    }
}
