/*
 * Drives a small state machine over one prefab's controls using a JSON definition. The constructor
 * applies the "initialize" steps once, then the steps of the "initial" state, and from then on an
 * activation under this prefab's prefix may switch the state through "transitions". Each state
 * change or viewport resize reapplies the current state's steps, which set visibility, mouse
 * filter and position on named fields. Dispose removes both event handlers.
 */
using System;
using System.Text.Json.Nodes;
using Godot;

public sealed class OfficialUiStateBinding : IDisposable {
    readonly OfficialPrefabView view; readonly JsonObject definition; readonly string prefix; readonly Viewport viewport; readonly Func<Vector2> areaSize; bool disposed;
    public string State { get; private set; }
    public OfficialUiStateBinding(OfficialPrefabView view, Control root, string prefab, JsonObject definition, Func<Vector2> areaSize = null) {
        // Without a given size function, viewport anchors scale by the viewport's visible
        // rectangle, which is read again on every Apply.
        this.view = view; this.definition = definition; prefix = prefab + "."; viewport = root.GetViewport(); this.areaSize = areaSize ?? (() => viewport.GetVisibleRect().Size);
        // Handlers are attached before the first Refresh, and the initialize steps run before the
        // state's steps, so a state step can override an initialize step.
        State = definition["initial"].GetValue<string>(); Apply(definition["initialize"].AsArray()); view.Activated += OnActivated; viewport.SizeChanged += Refresh; Refresh();
    }
    /// <summary>
    /// Only paths starting with the prefab name and a dot count; the rest is the key into
    /// transitions, and a key with no entry leaves the state unchanged.
    /// </summary>
    void OnActivated(string path) { if (!path.StartsWith(prefix, StringComparison.Ordinal)) return; var next = definition["transitions"][path[prefix.Length..]]; if (next == null) return; State = next.GetValue<string>(); Refresh(); }
    /// <summary>
    /// Steps are applied again in full, so anchored positions follow the current area size after a
    /// resize.
    /// </summary>
    public void Refresh() { Apply(definition["states"][State].AsArray()); GD.Print($"[OfficialUiState] controller={definition["id"]} state={State} viewport={viewport.GetVisibleRect().Size}"); }
    void Apply(JsonArray steps) {
        foreach (var node in steps) {
            var step = node.AsObject(); var target = view.Fields[prefix + step["target"].GetValue<string>()];
            if (step["visible"] != null) target.Visible = step["visible"].GetValue<bool>();
            // Any value other than ignore, pass or stop throws, which stops the remaining steps of
            // this Apply.
            if (step["mouse_filter"] != null) target.MouseFilter = step["mouse_filter"].GetValue<string>() switch { "ignore" => Control.MouseFilterEnum.Ignore, "pass" => Control.MouseFilterEnum.Pass, "stop" => Control.MouseFilterEnum.Stop, _ => throw new InvalidOperationException("Unknown source mouse filter") };
            if (step["position"] is JsonArray position) {
                var origin = new Vector2(position[0].GetValue<float>(), position[1].GetValue<float>());
                // The anchor is a fraction of the area: position (10, 20) with anchor (0.5, 1) in
                // an 800 by 600 area gives (410, 620).
                if (step["viewport_anchor"] is JsonArray anchor) origin += areaSize() * new Vector2(anchor[0].GetValue<float>(), anchor[1].GetValue<float>());
                target.Position = origin;
            }
            // Copies another field's current position and then overrides x or y if given; it runs
            // after a plain position, so it wins when a step has both.
            if (step["position_from"] != null) {
                var source = view.Fields[prefix + step["position_from"].GetValue<string>()].Position;
                if (step["x"] != null) source.X = step["x"].GetValue<float>();
                if (step["y"] != null) source.Y = step["y"].GetValue<float>();
                target.Position = source;
            }
        }
    }
    /// <summary>
    /// The flag makes repeated calls do nothing, so handlers are detached only once.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; view.Activated -= OnActivated; viewport.SizeChanged -= Refresh; }
}
