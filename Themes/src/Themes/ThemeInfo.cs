using System.Windows.Media;

namespace Themes
{
    /// <summary>
    /// テーマ情報：名前と基調色
    /// </summary>
    public class ThemeInfo
    {
        public ThemeInfo(string name, Color baseColor)
        {
            this.Name = name;
            this.BaseColor = baseColor;
        }

        /// <summary>テーマ名</summary>
        public string Name { get; }

        /// <summary>基調色（ボタンのホバー背景など）</summary>
        public Color BaseColor { get; }

        /// <summary>
        /// Returns the name, so a list bound to InfoList shows theme names.
        /// </summary>
        public override string ToString() => this.Name;
    }
}
