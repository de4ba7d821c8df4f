/*
 * Applies named UI states to controls under this node's parent. The four exported arrays form a
 * table: entry i is a state name, a node path relative to the parent, a property key and a string
 * value. ApplyState walks the table, resolves each matching entry's target and passes the key and
 * value to ApplyProperty. ApplyProperty converts the string and sets it either through plain
 * Control members or through the setter of a specific Official control type. _Ready applies
 * DefaultState once, waiting for the parent's Ready signal if the parent is not ready yet.
 */
using Godot;
using System;
using System.Globalization;

namespace DORSAREN.UI.OfficialKit
{
    /// <summary>状态映射的极简运行期绑定：按状态名把条目（目标/属性/值）施加到父节点下的控件。
    /// OfficialButton/OfficialInput 等类型按各自接口处理；其他控件
    /// （GridContainer/Label 等，visible/pos/size/alpha 通用）由同一份 ApplyProperty 处理。</summary>
    [GlobalClass]
    public partial class OfficialStateBinding : Node
    {
        [Export]
        public string DefaultState { get; set; } = "";

        /// <summary>
        /// The four Entry arrays are read in parallel by index, so entry i uses element i of each
        /// array.
        /// </summary>
        [Export]
        public string[] EntryStates { get; set; } = Array.Empty<string>();

        [Export]
        public string[] EntryTargets { get; set; } = Array.Empty<string>();

        [Export]
        public string[] EntryProperties { get; set; } = Array.Empty<string>();

        [Export]
        public string[] EntryValues { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Set at the end of every ApplyState call that has a non-empty name and a parent, even
        /// when no entry matched that name.
        /// </summary>
        public string CurrentState { get; private set; } = "";

        /// <summary>DefaultState 非空 → 施加一次；父节点尚未就绪时等其 Ready 后再施加。</summary>
        public override void _Ready()
        {
            if (string.IsNullOrEmpty(DefaultState)) return;
            var scope = GetParent();
            if (scope != null && !scope.IsNodeReady())
            {
                // The handler detaches itself before applying, so this path applies the default
                // state at most once.
                void OnScopeReady()
                {
                    scope.Ready -= OnScopeReady;
                    ApplyState(DefaultState);
                }
                scope.Ready += OnScopeReady;
            }
            else
            {
                ApplyState(DefaultState);
            }
        }

        /// <summary>逐条施加 stateName 命中的条目。</summary>
        public void ApplyState(string stateName)
        {
            if (string.IsNullOrEmpty(stateName)) return;
            var scope = GetParent();
            if (scope == null) return;
            // Only the shortest array's length counts. For example, with 3 states but 2 values,
            // only the first two entries are ever used.
            var n = Math.Min(
                Math.Min(EntryStates.Length, EntryTargets.Length),
                Math.Min(EntryProperties.Length, EntryValues.Length));
            for (var i = 0; i < n; i++)
            {
                if (!string.Equals(EntryStates[i], stateName, StringComparison.Ordinal)) continue;
                // An empty path or "." targets the parent itself. A path that resolves to nothing,
                // or to a node that is not a Control, skips the entry silently.
                var target = string.IsNullOrEmpty(EntryTargets[i]) || EntryTargets[i] == "."
                    ? scope
                    : scope.GetNodeOrNull(EntryTargets[i]);
                if (target is not Control ctrl) continue;
                ApplyProperty(ctrl, EntryProperties[i], EntryValues[i]);
            }
            CurrentState = stateName;
        }

        /// <summary>单个 set 的实际应用。</summary>
        private static void ApplyProperty(Control ctrl, string prop, string rawVal)
        {
            // Unknown property keys match no case and have no effect.
            switch (prop)
            {
                case "visible":
                    // Only "1" or "true" (in any case) gives true; any other value, such as "yes",
                    // gives false.
                    ctrl.Visible = rawVal == "1" || string.Equals(rawVal, "true", StringComparison.OrdinalIgnoreCase);
                    break;
                case "pos":
                    // If the "x,y" value can't be parsed, the position is left unchanged; "size"
                    // works the same way.
                    if (TryParsePair(rawVal, out var px, out var py))
                        ctrl.Position = new Vector2(px, py);
                    break;
                case "size":
                    if (TryParsePair(rawVal, out var sw, out var sh))
                        ctrl.Size = new Vector2(sw, sh);
                    break;
                case "alpha":
                    if (int.TryParse(rawVal, out var alpha))
                    {
                        var c = ctrl.Modulate;
                        // Alpha is an integer from 0 to 255 mapped to 0–1. For example, 128 →
                        // 128/255 ≈ 0.502, and 300 clamps to 1. A non-integer leaves Modulate as
                        // it was.
                        c.A = Math.Clamp(alpha, 0, 255) / 255f;
                        ctrl.Modulate = c;
                    }
                    break;
                case "text":
                    // Only these three types take "text"; other Controls ignore it.
                    if (ctrl is OfficialRichText rt) rt.SetContent(rawVal);
                    else if (ctrl is OfficialButton b) b.SetCaption(rawVal);
                    else if (ctrl is OfficialInput inp) inp.SetValue(rawVal);
                    break;
                case "disabled":
                {
                    var dv = rawVal == "1" || string.Equals(rawVal, "true", StringComparison.OrdinalIgnoreCase);
                    if (ctrl is OfficialButton ob) ob.SetDisabledState(dv);
                    else if (ctrl is OfficialSelectButton osb) osb.SetDisabledState(dv);
                    break;
                }
                case "selected":
                {
                    var sv = rawVal == "1" || string.Equals(rawVal, "true", StringComparison.OrdinalIgnoreCase);
                    if (ctrl is OfficialButton ob) ob.SetSelectedState(sv);
                    else if (ctrl is OfficialSelectButton osb) osb.SetSelectedState(sv);
                    break;
                }
                case "frames":
                {
                    // Pieces are split on '|' and empty ones are dropped, so "a||b" → ["a","b"].
                    // An empty value still passes an empty array on.
                    var frames = string.IsNullOrEmpty(rawVal)
                        ? Array.Empty<string>()
                        : rawVal.Split('|', StringSplitOptions.RemoveEmptyEntries);
                    if (ctrl is OfficialNineSlice ns) ns.SetFrames(frames);
                    else if (ctrl is OfficialButton b) b.SetFrames(frames);
                    break;
                }
            }
        }

        /// <summary>"x,y" → 浮点对。</summary>
        private static bool TryParsePair(string raw, out float a, out float b)
        {
            // The outputs are zeroed first so they are defined on every failure path.
            a = 0f;
            b = 0f;
            if (string.IsNullOrEmpty(raw)) return false;
            var sep = raw.IndexOf(',');
            // sep <= 0 rejects a value with no comma or with nothing before it. "10,20" gives 10
            // and 20, while "10,20,30" fails because "20,30" does not parse.
            if (sep <= 0) return false;
            // Parsing uses the invariant culture, so the decimal separator is always a dot
            // whatever the locale.
            return float.TryParse(raw.Substring(0, sep), NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && float.TryParse(raw.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        }
    }
}
