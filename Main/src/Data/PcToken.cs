using System;
using System.Collections.Generic;
using System.Linq;
using WebApiCommon.License;

namespace Main.Data
{
    /// <summary>
    /// ProgramData\pc_token.json: the last PC token issued for each terminal.
    /// </summary>
    public class PcToken
    {
        public PcTokenEntry[] Items { get; set; }

        public PcTokenItem GetItem(TerminalId terminalId)
        {
            // Null when Items is missing or holds no entry for the terminal.
            return Items?.FirstOrDefault(entry => entry?.Terminal == terminalId.Id)?.Item;
        }

        public void SetItem(TerminalId terminalId, PcTokenItem item)
        {
            // Any older entry of the terminal is replaced, so each terminal has at most one; null
            // entries are dropped along the way.
            var items = (Items ?? new PcTokenEntry[0]).Where(entry => entry != null && entry.Terminal != terminalId.Id).ToList();
            items.Add(new PcTokenEntry {Terminal = terminalId.Id, Item = item});
            Items = items.ToArray();
        }
    }

    public class PcTokenEntry
    {
        public long Terminal { get; set; }

        public PcTokenItem Item { get; set; }
    }

    public class PcTokenItem
    {
        public string Token { get; set; }

        /// <summary>Issue time of the token (UTC ticks).</summary>
        public long UtcTicks { get; set; }

        /// <summary>Lifetime in hours, counted from UtcTicks.</summary>
        public int LimitHours { get; set; }

        public bool IsValid()
        {
            if (string.IsNullOrEmpty(Token))
                return false;

            // Example: issued at 09:00 UTC with LimitHours 24, the token is valid until just
            // before 09:00 UTC the next day.
            var limit = new DateTime(UtcTicks, DateTimeKind.Utc).AddHours(LimitHours);
            return DateTime.UtcNow < limit;
        }
    }
}
