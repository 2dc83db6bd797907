/*
 * Settings record with IME auto mode on, long-text hiding off, and a custom map URL that stays
 * null until set.
 */
namespace Main.Settings
{
    public class GlobalSettingData
    {
        public const string MapUrlTextKeyword = "{Text}";

        public bool UseImeAutoMode { get; set; } = true;
        public bool IsDefaultLongTextHidden { get; set; }
        public MapType MapType { get; set; } = MapType.Google;
        public string MapUrl { get; set; }
    }
}
