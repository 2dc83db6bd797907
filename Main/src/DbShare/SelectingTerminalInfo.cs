/*
 * Represents one terminal as a list item for selection, with colours, visibility and labels for
 * binding. Terminals that have already joined are drawn in gray and show a "joined" marker. The
 * terminal matching the caller's own ID shows a "this PC" marker, which is dark orange unless the
 * terminal has joined.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;

namespace Main.DbShare
{
    public class SelectingTerminalInfo
    {
        private static readonly Brush DefaultJoinedBrush = Brushes.Gray;

        public TerminalId TerminalId { get; }
        public string Name { get; }
        public bool IsJoined { get; }
        public bool IsMyPc { get; }
        
        public string DisplayName => Name;

        /// <summary>
        /// Joined terminals are gray and all others are black.
        /// </summary>
        public Brush TextBrush => IsJoined ? DefaultJoinedBrush : Brushes.Black;

        public Visibility MyPcVisibility => IsMyPc ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Joined takes priority, so the user's own PC turns gray once it has joined.
        /// </summary>
        public Brush MyPcBrush => IsJoined ? DefaultJoinedBrush : Brushes.DarkOrange;
        public string MyPcName => "自PC";

        public Visibility JoinedVisibility => IsJoined ? Visibility.Visible : Visibility.Collapsed;
        public Brush JoinedBrush => DefaultJoinedBrush;
        public string JoinedName => "参加済み";

        public SelectingTerminalInfo(TerminalProperty terminalProperty, bool isJoined, TerminalId myTerminalId)
        {
            TerminalId = terminalProperty.GetTerminalId();
            Name = terminalProperty.Name;
            IsJoined = isJoined;
            IsMyPc = TerminalId == myTerminalId;
        }

        /// <summary>
        /// Each terminal counts as joined when its ID is in joinedTerminalSet. The results are
        /// sorted by Name using the default string comparer.
        /// </summary>
        public static SelectingTerminalInfo[] GetArray(List<TerminalProperty> proTerminalList, HashSet<TerminalId> joinedTerminalSet, TerminalId myTerminalId)
        {
            return proTerminalList
                .Select(t => new SelectingTerminalInfo(t, joinedTerminalSet.Contains(t.GetTerminalId()), myTerminalId))
                .OrderBy(info => info.Name)
                .ToArray();
        }
    }
}
