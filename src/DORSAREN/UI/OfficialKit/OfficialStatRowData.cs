/*
 * Holds the text for one stat row: a label, a current value, a target value and a change value,
 * plus a flag that highlights the row. All fields are init-only, so a row cannot change after it
 * is built. The Single factory builds a row with one value. The Diff factory builds a
 * before-and-after comparison row. Both factories turn null arguments into empty strings, so
 * readers never get null.
 */
using Godot;

namespace DORSAREN.UI.OfficialKit
{
    /// <summary>官服属性差异格数据（蓝白盆 + 金星预览）。</summary>
    public sealed class OfficialStatRowData
    {
        /// <summary>属性名</summary>
        public string Label { get; init; } = "";

        /// <summary>当前值（支持 BBCode 自行传入；金星行留空）</summary>
        public string CurrentValueMarkup { get; init; } = "";

        /// <summary>目标/预览值（支持 BBCode）</summary>
        public string TargetValueMarkup { get; init; } = "";

        /// <summary>差异文字（如 -1209 / +2）</summary>
        public string DeltaMarkup { get; init; } = "";

        /// <summary>变亮（如免千、蛊惑）</summary>
        public bool HighlightRow { get; init; }

        /// <summary>
        /// Leaves TargetValueMarkup and DeltaMarkup empty.
        /// </summary>
        public static OfficialStatRowData Single(string label, string valueMarkup, bool highlight = false)
        {
            return new OfficialStatRowData
            {
                Label = label ?? "",
                CurrentValueMarkup = valueMarkup ?? "",
                HighlightRow = highlight,
            };
        }

        /// <summary>
        /// Fills all four strings. An omitted deltaMarkup stays empty.
        /// </summary>
        public static OfficialStatRowData Diff(string label, string currentMarkup, string targetMarkup,
            string deltaMarkup = "", bool highlight = false)
        {
            return new OfficialStatRowData
            {
                Label = label ?? "",
                CurrentValueMarkup = currentMarkup ?? "",
                TargetValueMarkup = targetMarkup ?? "",
                DeltaMarkup = deltaMarkup ?? "",
                HighlightRow = highlight,
            };
        }
    }
}
