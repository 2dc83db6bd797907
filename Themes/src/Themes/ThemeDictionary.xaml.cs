using System.Windows;

namespace Themes
{
    /// <summary>
    /// 共通のスタイルとブラシ。KeyDef のアイコンキーごとに空白アイコンのスタイルを加える
    /// </summary>
    public partial class ThemeDictionary : ResourceDictionary
    {
        public ThemeDictionary()
        {
            this.InitializeComponent();

            var blankIconStyle = (Style)this["BlankIconStyle"];
            foreach (var field in typeof(KeyDef).GetFields())
            {
                // Only string constants ending in IconStyle count, so the double size constants in
                // KeyDef are skipped.
                if (field.FieldType == typeof(string) && field.Name.EndsWith("IconStyle"))
                {
                    // Each icon key gets its own style based on BlankIconStyle, replacing any
                    // same-key entry from this dictionary's XAML.
                    this[field.GetValue(null)] = new Style(blankIconStyle.TargetType, blankIconStyle);
                }
            }
        }
    }
}
