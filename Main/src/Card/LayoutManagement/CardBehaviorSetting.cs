/*
 * Holds a card window's behavior options: whether its width and height adjust automatically, and a
 * saved record position for each tab name. It is built from a serializable
 * CardBehaviorSettingContent and turned back into one by GetContent, so the content type is the
 * stored form and this class is the read-only form used at runtime. Missing content gives
 * auto-adjust on for both dimensions and no tab entries.
 */
using System.Collections.Generic;
using System.Linq;
using UiSupporting.DataGrid;

namespace Main.Card.LayoutManagement
{
    public class CardBehaviorSetting
    {
        /// <summary>
        /// default(RecordPosition) means "no saved position": lookups fall back to it, and
        /// GetCardTabBehaviorSettingContent makes no entry for it.
        /// </summary>
        private const RecordPosition DefaultRecordPosition = default(RecordPosition);

        public bool WindowWidthAutoAdjust { get; }
        public bool WindowHeightAutoAdjust { get; }

        private readonly Dictionary<string, CardTabBehaviorSetting> _tabDic;


        public CardBehaviorSetting(CardBehaviorSettingContent content)
        {
            // A null content turns auto-adjust on for both dimensions.
            WindowWidthAutoAdjust = content?.WindowWidthAutoAdjust ?? true;
            WindowHeightAutoAdjust = content?.WindowHeightAutoAdjust ?? true;
            _tabDic = GetDictionary(content?.Tabs);
        }

        private static Dictionary<string, CardTabBehaviorSetting> GetDictionary(CardTabBehaviorSettingContent[] contents)
        {
            if (contents == null)
            {
                return new Dictionary<string, CardTabBehaviorSetting>();
            }
            
            // ToDictionary throws on a duplicate or null Name, so content listing two tabs with
            // the same name fails construction.
            return contents.ToDictionary(
                c => c.Name,
                c => new CardTabBehaviorSetting(c));
        }

        public CardBehaviorSettingContent GetContent()
        {
            return new CardBehaviorSettingContent
            {
                WindowWidthAutoAdjust = WindowWidthAutoAdjust,
                WindowHeightAutoAdjust = WindowHeightAutoAdjust,
                Tabs = GetContent(_tabDic)
            };
        }

        private static CardTabBehaviorSettingContent[] GetContent(Dictionary<string, CardTabBehaviorSetting> tabDic)
        {
            return tabDic
                .Select(t => new CardTabBehaviorSettingContent
                {
                    Name = t.Key,
                    Position = t.Value.Position
                })
                .ToArray();
        }

        public RecordPosition GetRecordPosition(string name)
        {
            // An unknown name leaves setting null, which the next line turns into the default
            // position; a null name throws from TryGetValue.
            _tabDic.TryGetValue(name, out var setting);

            return setting?.Position ?? DefaultRecordPosition;
        }

        public static CardTabBehaviorSettingContent GetCardTabBehaviorSettingContent(string name, RecordPosition position)
        {
            // Returns null when the position equals the default, because GetRecordPosition already
            // returns that for a tab with no entry.
            if (position == DefaultRecordPosition)
            {
                return null;
            }

            return new CardTabBehaviorSettingContent
            {
                Name = name,
                Position = position
            };
        }
    }

    public class CardTabBehaviorSetting
    {
        public RecordPosition Position { get; }

        public CardTabBehaviorSetting(CardTabBehaviorSettingContent content)
        {
            Position = content.Position;
        }
    }
}
