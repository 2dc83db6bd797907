using System.Windows;
using System.Windows.Controls;

namespace Themes
{
    /// <summary>
    /// キーからアイコン等のスタイルを引く（アプリケーションのリソースに無ければ共通ディクショナリから）
    /// </summary>
    public static class IconDictionary
    {
        private static ThemeDictionary _shared;

        public static Style GetStyle(string key)
        {
            // Without a running Application (Current is null), the lookup goes straight to the
            // shared dictionary.
            if (Application.Current?.TryFindResource(key) is Style style)
            {
                return style;
            }
            // The shared dictionary is built on the first fallback and reused; a key missing there
            // too yields null.
            return (_shared ??= new ThemeDictionary())[key] as Style;
        }

        /// <summary>メニュー項目のアイコンをキーのスタイルで設定する</summary>
        public static void SetIcon(MenuItem menuItem, string key)
        {
            menuItem.Icon = new Control { Style = GetStyle(key) };
        }
    }
}
