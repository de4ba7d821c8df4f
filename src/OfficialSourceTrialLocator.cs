/*
 * Turns anchor, pivot, offset and size-delta fields into a size and top-left position inside a
 * parent of the given size. The Y position is measured from the top, which is why it uses 1 -
 * anchorMax.y and subtracts the anchored offset. Both results are rounded.
 */
using System;
using System.Text.Json.Nodes;
using Godot;

// 定位公式：
// pos.y = parentH * (1-anchorMax.y) - anchoredPosition.y - offsetMax.y -
//         sizeDelta.y * (1-pivot.y)
public static class OfficialSourceTrialLocator
{
    public static (Vector2 Size, Vector2 Position) Calculate(JsonNode fields, Vector2 parent,
        Vector2? measuredDelta = null)
    {
        Vector2 Read(string name) => new(fields[name][0].GetValue<float>(), fields[name][1].GetValue<float>());
        var anchorMin = Read("AnchorMin");
        var anchorMax = Read("AnchorMax");
        // A measured delta replaces SizeDelta; the fixed layout binding passes its content size
        // here.
        var delta = measuredDelta ?? Read("SizeDelta");
        var pivot = Read("Pivot");
        var moved = Read("AnchoredPosition") + Read("AnchoredPositionOffset");
        var offsetMin = Read("OffsetMin");
        var offsetMax = Read("OffsetMax");
        // Example: parent width 200, anchors 0 to 1, delta -20 and zero offsets give width 180.
        var size = parent * (anchorMax - anchorMin) + delta + offsetMax - offsetMin;
        var pos = new Vector2(
            parent.X * anchorMin.X + moved.X + offsetMin.X - delta.X * pivot.X,
            parent.Y * (1 - anchorMax.Y) - moved.Y - offsetMax.Y - delta.Y * (1 - pivot.Y));
        return (RoundVector(size), RoundVector(pos));
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    internal static Vector2 RoundVector(Vector2 value) => new((float)Math.Round(value.X), (float)Math.Round(value.Y));
}
