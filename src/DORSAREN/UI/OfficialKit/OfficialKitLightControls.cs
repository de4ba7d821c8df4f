/*
 * Keeps a static registry of live overlays so callers can ask whether any overlay is visible, and
 * turns an Escape press on a visible overlay into a cancel callback. Overlays join on entering the
 * tree and leave on exit or MarkClosing. The clip class only carries action data, at 8 fps by
 * default.
 */
using System;
using System.Collections.Generic;
using DORSAREN;
using Godot;

namespace DORSAREN.UI.OfficialKit;

internal sealed partial class OfficialSelectOverlayHost : Control
{
    internal Action? OnEscapeCancel { get; set; }

    private static readonly HashSet<OfficialSelectOverlayHost> LiveOverlays = new();

    public static bool AnyActive
    {
        get
        {
            // Drops freed instances first so IsVisibleInTree is only called on live objects.
            LiveOverlays.RemoveWhere(static o => !GodotObject.IsInstanceValid(o));
            foreach (var o in LiveOverlays)
            {
                if (o.IsVisibleInTree())
                    return true;
            }

            return false;
        }
    }

    internal void MarkClosing()
    {
        // Hiding here makes AnyActive false at once, before the node leaves the tree.
        Visible = false;
        LiveOverlays.Remove(this);
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        LiveOverlays.Add(this);
    }

    public override void _ExitTree()
    {
        LiveOverlays.Remove(this);
        base._ExitTree();
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        if (!IsVisibleInTree())
            return;

        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            // Marks Escape handled so later input handlers don't also act on it.
            GetViewport()?.SetInputAsHandled();
            OnEscapeCancel?.Invoke();
        }
    }
}

public sealed class OfficialStageActionClip
{
    public string ActionName { get; init; } = "";
    public string WasSpec { get; init; } = "";
    public float Fps { get; init; } = 8f;
    public string BubbleMarkup { get; init; } = "";
}
