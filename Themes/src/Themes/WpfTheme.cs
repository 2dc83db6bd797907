using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Themes
{
    /// <summary>
    /// リソースディクショナリに適用するテーマの切り替え
    /// </summary>
    public sealed class WpfTheme
    {
        /// <summary>
        /// Entries are keyed by reference and do not keep the dictionary alive, so there is one
        /// WpfTheme per dictionary, dropped with it.
        /// </summary>
        private static readonly ConditionalWeakTable<ResourceDictionary, WpfTheme> Instances = new ConditionalWeakTable<ResourceDictionary, WpfTheme>();

        /// <summary>選べるテーマの一覧</summary>
        public static IReadOnlyList<ThemeInfo> InfoList { get; } = new[]
        {
            new ThemeInfo("Standard", Color.FromRgb(0xDD, 0xEE, 0xFF)),
            new ThemeInfo("Silver", Color.FromRgb(0xE4, 0xE4, 0xE4)),
            new ThemeInfo("Green", Color.FromRgb(0xDD, 0xF2, 0xDD)),
            new ThemeInfo("Orange", Color.FromRgb(0xFF, 0xEB, 0xD2)),
            new ThemeInfo("Blue", Color.FromRgb(0xCC, 0xE4, 0xF7)),
        };

        private readonly ResourceDictionary _resources;
        private ResourceDictionary _applied;

        private WpfTheme(ResourceDictionary resources)
        {
            _resources = resources;
        }

        /// <summary>適用中のテーマ（未適用なら null）</summary>
        public ThemeInfo Current { get; private set; }

        /// <summary>
        /// The same dictionary always gets the same instance, so _applied still refers to what was
        /// merged before.
        /// </summary>
        public static WpfTheme GetInstance(ResourceDictionary resources) => Instances.GetValue(resources, r => new WpfTheme(r));

        /// <summary>前のテーマを外し、共通のスタイルと指定テーマの色を適用する</summary>
        public void Change(ThemeInfo info)
        {
            var theme = new ThemeDictionary();
            var hoverBrush = new SolidColorBrush(info.BaseColor);
            // Frozen, so the brush is read-only and can be shared.
            hoverBrush.Freeze();
            theme["ButtonHoverBackgroundBrush"] = hoverBrush;

            // Only the dictionary this instance merged is removed; merged dictionaries added
            // elsewhere stay, and exactly one theme remains merged.
            if (_applied != null)
            {
                _resources.MergedDictionaries.Remove(_applied);
            }
            _resources.MergedDictionaries.Add(theme);
            _applied = theme;
            this.Current = info;
        }
    }
}
