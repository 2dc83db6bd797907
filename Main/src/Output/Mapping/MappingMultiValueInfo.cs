/*
 * Describes how the values of one mapped item are spread over cells: how many, in which direction,
 * from which value index, and how far apart. GetText builds the short summary shown to users.
 */
using System.Collections.Generic;
using System.Linq;
using UiSupporting;

namespace Main.Output.Mapping
{
    /// <summary>
    /// マッピング対象の値の並びを定義する
    /// </summary>
    public class MappingMultiValueInfo
    {
        public const RepeatOrientation DefaultRepeatOrientation = RepeatOrientation.Vertical;

        /// <summary>並びの数 (0は1個並んで非表示)</summary>
        public int CountMax { get; set; } = 1;

        /// <summary>縦方向/横方向の印字かいなか</summary>
        public RepeatOrientation RepeatOrientation { get; set; } = RepeatOrientation.Vertical;

        /// <summary>印字先の並び開始要素 (０から始まる)</summary>
        public int StartIndex { get; set; }

        /// <summary>並びで要素を配置する間隔 (1:詰める)</summary>
        public int RepeatDistance { get; set; } = 1;

        /// <summary>
        /// 表示用の文字列
        /// </summary>
        public string GetText()
        {
            // Zero or a negative count gives an empty label.
            if (CountMax <= 0)
                return "";

            var parts = new List<string>();

            string sAll = RepeatOrientation == RepeatOrientation.Horizontal ? "→" : "↓";
            // For example, CountMax 3 horizontal gives "3個(→)", while CountMax 1 gives just "1個".
            parts.Add($"{this.CountMax}個" + (CountMax <= 1 ? null : "(" + sAll + ")"));

            // StartIndex counts from zero but is shown from one, so 2 is shown as "開始:3要素目".
            if (StartIndex > 0)
                parts.Add($"開始:{this.StartIndex + 1}要素目");

            // Spacing is shown only when it matters: a gap over 1 with more than one value.
            if (RepeatDistance > 1 && CountMax > 1)
                parts.Add($"間隔:{this.RepeatDistance}セル");

            return string.Join(", ", parts);
        }
    }
}
