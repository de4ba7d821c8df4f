/*
 * Positions a host's listed children in lines, reading layout values from the JSON "fields" object
 * and treating "Orientation" as a Vector2 axis index (0 or 1). The constructor resolves each child
 * name through find, subscribes Refresh to the host's resize and to each child's visibility and
 * resize signals, and then runs Refresh once. Refresh can first resize and move the host through
 * OfficialSourceTrialLocator, then places every visible child and reports each position through
 * the optional callback. Dispose detaches the same handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;

// 把源界面的线性/网格布局规则绑定到 Godot 节点，Dispose 时解除所有订阅。
public sealed class OfficialSourceFixedLayoutBinding : IDisposable
{
    private readonly Control host;
    private readonly (Control Control, bool IgnoreLayout)[] children;
    private readonly JsonObject fields;
    private readonly JsonObject specification;
    private readonly Action<Control, Vector2> positionChanged;

    public OfficialSourceFixedLayoutBinding(Control owner, JsonObject specification, Func<string, Control> find,
        Action<Control, Vector2> onPositionChanged = null)
    {
        host = owner;
        fields = specification["fields"].AsObject();
        this.specification = specification;
        positionChanged = onPositionChanged;
        // Each entry keeps its ignore_layout flag; children that ignore layout stay subscribed but
        // are skipped by Refresh.
        children = specification["children"].AsArray().OfType<JsonObject>()
            .Select(child => (find(child["name"].GetValue<string>()), child["ignore_layout"].GetValue<bool>())).ToArray();
        host.Resized += Refresh;
        foreach (var child in children) { child.Control.VisibilityChanged += Refresh; child.Control.Resized += Refresh; }
        Refresh();
    }

    private float Number(string name) => fields[name].GetValue<float>();
    private float Padding(int index) => fields["Padding"][index].GetValue<float>();

    private void Refresh()
    {
        // Hidden children take no space, so toggling visibility reflows the rest.
        var active = children.Where(child => !child.IgnoreLayout && child.Control.Visible).ToArray();
        bool grid = fields["Type"].GetValue<string>() == "MUIGridLayout";
        int orientation = (int)Number("Orientation");
        // A linear layout is a grid of one column, so every line holds a single child.
        int columns = grid ? (int)Number("GridCount") : 1;
        // Lines stack along the orientation axis, and children inside a line advance along the
        // other (cross) axis.
        int cross = 1 - orientation;
        var spacing = grid
            ? new Vector2(fields["Spacing"][0].GetValue<float>(), fields["Spacing"][1].GetValue<float>())
            : new Vector2(Number("Spacing"), Number("Spacing"));
        var align = new Vector2(Number("ChildHAlign"), Number("ChildVAlign"));
        var topLeft = new Vector2(Padding(0), Padding(1));
        // Holds the total padding per axis: left plus right, top plus bottom.
        var padding = topLeft + new Vector2(Padding(2), Padding(3));
        var lines = new List<(Control Control, Vector2 Size)[]>();
        // Splits active children into lines of GridCount; 5 children with GridCount 2 give lines
        // of 2, 2 and 1.
        for (int start = 0; start < active.Length; start += columns)
            lines.Add(active.Skip(start).Take(columns).Select(child => (child.Control, child.Control.Size)).ToArray());
        // Content length on the main axis: for line extents 30 and 40, spacing 5 and padding 10,
        // this is 10 + 70 + 5 = 85.
        float mainSize = padding[orientation] + lines.Sum(line => line.Max(child => child.Size[orientation]))
            + Math.Max(0, lines.Count - 1) * spacing[orientation];
        if (specification["host_size_modes"] is JsonArray modes && modes.Any(mode => mode.GetValue<int>() == 1))
        {
            var hostDelta = padding;
            hostDelta[orientation] = mainSize;
            // Uses the widest line's cross extent; DefaultIfEmpty keeps Max from throwing when no
            // child is visible.
            hostDelta[cross] += lines.Select(line =>
                line.Sum(child => child.Size[cross]) + (line.Length - 1) * spacing[cross]).DefaultIfEmpty(0f).Max();
            var measured = new Vector2(specification["host_locator"]["SizeDelta"][0].GetValue<float>(),
                specification["host_locator"]["SizeDelta"][1].GetValue<float>());
            // Only axes whose mode is 1 take the measured content size; other axes keep the
            // locator's own SizeDelta.
            for (int axis = 0; axis < 2; axis++)
                if (modes[axis].GetValue<int>() == 1) measured[axis] = hostDelta[axis];
            var rect = OfficialSourceTrialLocator.Calculate(specification["host_locator"],
                host.GetParent<Control>().Size, measured);
            // The host's Resized signal runs Refresh, so the size is only assigned when it
            // differs.
            if (host.Size != rect.Size) host.Size = rect.Size;
            host.Position = rect.Position;
            positionChanged?.Invoke(host, host.Position);
        }
        // Align 0 starts at the top/left padding; with host 100, mainSize 85 and align 0.5,
        // content starts at topLeft + 7.5.
        float mainStart = topLeft[orientation] + (host.Size[orientation] - mainSize) * align[orientation];
        foreach (var line in lines)
        {
            float lineMain = line.Max(child => child.Size[orientation]);
            float lineCross = line.Sum(child => child.Size[cross]) + (line.Length - 1) * spacing[cross];
            // Spreads the line's free cross space after padding by the cross-axis alignment
            // factor.
            float crossPosition = topLeft[cross] + (host.Size[cross] - padding[cross] - lineCross) * align[cross];
            foreach (var child in line)
            {
                var position = Vector2.Zero;
                position[cross] = crossPosition;
                // A child shorter than its line's main extent is shifted inside the line by the
                // same alignment.
                position[orientation] = mainStart + (lineMain - child.Size[orientation]) * align[orientation];
                // Positions are rounded to whole pixels before being applied and reported.
                child.Control.Position = new Vector2(Mathf.Round(position.X), Mathf.Round(position.Y));
                positionChanged?.Invoke(child.Control, child.Control.Position);
                crossPosition += child.Size[cross] + spacing[cross];
            }
            mainStart += lineMain + spacing[orientation];
        }
        GameLog.I($"[OfficialTranslation.TRIAL_LAYOUT] path={host.GetPath()} type={fields["Type"]} "
            + $"children={active.Length} size={host.Size}");
    }

    public void Dispose()
    {
        // Must mirror the constructor's subscriptions, or disposed bindings keep refreshing.
        host.Resized -= Refresh;
        foreach (var child in children) { child.Control.VisibilityChanged -= Refresh; child.Control.Resized -= Refresh; }
    }
}
