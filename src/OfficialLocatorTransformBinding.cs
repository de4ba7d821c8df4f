/*
 * Lays prefab controls out from a JSON definition using anchor, offset and pivot fields, and lays
 * them out again whenever their parent resizes. For each operation it finds the target control in
 * `view.Fields` under the key "prefab.target" and saves its position, pivot, scale and rotation.
 * It then hooks a local `apply` closure to the parent's `Resized` event and runs it once.
 * `Dispose` unhooks each closure and writes the saved values back.
 */
using Godot;
using System.Collections.Generic;
using System.Text.Json.Nodes;

public sealed class OfficialLocatorTransformBinding : System.IDisposable
{
  readonly List<(Control node, Control parent, System.Action handler, Vector2 position, Vector2 pivot, Vector2 scale, float rotation)> bindings = new();
  public OfficialLocatorTransformBinding(OfficialPrefabView view, string prefab, JsonObject definition) { foreach (var operation in definition["operations"].AsArray())
    {
      var field = operation["fields"].AsObject();
      var node = view.Fields[prefab + "." + operation["target"].GetValue<string>()];
      var parent = (Control)node.GetParent();
      Vector2 fieldVector(string name) => new(field[name][0].GetValue<float>(), field[name][1].GetValue<float>());
      var original = (node.Position, node.PivotOffset, node.Scale, node.Rotation);
      void apply()
      {
        var anchorMin = fieldVector("AnchorMin"); var anchorMax = fieldVector("AnchorMax");
        var position = fieldVector("AnchoredPosition"); var offset = fieldVector("AnchoredPositionOffset");
        var offsetMin = fieldVector("OffsetMin"); var offsetMax = fieldVector("OffsetMax");
        var pivot = fieldVector("Pivot");
        // Pivot Y is counted from the bottom, so it is flipped; pivot (0.5, 0) on a 100x40 node
        // gives a pivot offset of (50, 40).
        var pivotOffset = new Vector2((int)(pivot.X * node.Size.X), (int)((1 - pivot.Y) * node.Size.Y));
        // X is measured from the left edge at `AnchorMin.X`. Y is measured from the top using the
        // flipped `AnchorMax.Y`, and the offsets are subtracted; a parent 200 high with
        // `AnchorMax.Y` 0.5 and `AnchoredPosition.Y` 10 gives Y 90.
        var anchorPoint = new Vector2((float)System.Math.Round(parent.Size.X * anchorMin.X + position.X + offset.X + offsetMin.X), (float)System.Math.Round(parent.Size.Y * (1 - anchorMax.Y) - position.Y - offset.Y - offsetMax.Y));
        node.PivotOffset = pivotOffset;
        // `Position` is the top-left corner, so the pivot offset is subtracted to put the pivot on
        // the anchor point.
        node.Position = anchorPoint - pivotOffset;
        var scale = fieldVector("LocalScale");
        // Scale and rotation are truncated to three decimals.
        node.Scale = new Vector2((int)(scale.X * 1000) / 1000f, (int)(scale.Y * 1000) / 1000f);
        node.Rotation = (int)(Mathf.DegToRad(field["LocalRotation"][2].GetValue<float>()) * 1000) / 1000f;
      }
      parent.Resized += apply;
      apply();
      bindings.Add((node, parent, apply, original.Position, original.PivotOffset, original.Scale, original.Rotation));
    }
  }
  public void Dispose() { foreach (var (node, parent, handler, position, pivot, scale, rotation) in bindings) { parent.Resized -= handler; node.Position = position; node.PivotOffset = pivot; node.Scale = scale; node.Rotation = rotation; } bindings.Clear(); }
}
