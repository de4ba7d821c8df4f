/*
 * Loads a dialog scene, instantiates it, prunes listed nodes, sizes both the dialog and its owning
 * panel to a chosen bounds control, and attaches it to that panel. The host then keeps a
 * name-to-Control index of the dialog's subtree. The index is filled at construction and extended
 * when lazy tab pages are located. Field uses it as a cache between path lookup and a recursive
 * FindChild search. The text setters and BindButton all resolve nodes through Field and silently
 * do nothing when the node is missing or of another type.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DORSAREN.UI.OfficialKit;

public sealed class OfficialWholeUiHost : IDisposable
{
    /// <summary>
    /// Static, so every host shares loaded scenes per path; a cached null entry is treated as a
    /// miss and reloaded.
    /// </summary>
    private static readonly Dictionary<string, PackedScene> SceneCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by node name: IndexSubtree keeps the first control seen under a name, while Field
    /// overwrites the entry with whatever FindChild returns.
    /// </summary>
    private readonly Dictionary<string, Control> _fields = new(StringComparer.Ordinal);

    private OfficialWholeUiHost(BasePanel owner, OfficialDialog dialog, Vector2 bounds)
    {
        Owner = owner;
        Dialog = dialog;
        Bounds = bounds;
        IndexSubtree(dialog);
    }

    public BasePanel Owner { get; }
    public OfficialDialog Dialog { get; }
    public OfficialDialog Root => Dialog;
    public Vector2 Bounds { get; }

    /// <summary>
    /// If boundsNodeName is empty, not found, or has a zero width or height, the dialog's own Size
    /// is used as the bounds instead.
    /// </summary>
    public static OfficialWholeUiHost Mount(BasePanel owner, string scenePath, string boundsNodeName = "ImageBg",
        params string[] removeNodePaths)
    {
        PackedScene scene;
        if (!SceneCache.TryGetValue(scenePath, out scene) || scene is null)
        {
            scene = ResourceLoader.Load<PackedScene>(scenePath)
                    ?? throw new InvalidOperationException("Missing compiled whole-ui scene: " + scenePath);
            SceneCache[scenePath] = scene;
        }

        var dialog = scene.Instantiate<OfficialDialog>();
        dialog.Name = "OfficialWholeUiRoot";
        if (removeNodePaths is not null)
        {
            foreach (var nodePath in removeNodePaths)
            {
                if (string.IsNullOrEmpty(nodePath))
                {
                    continue;
                }

                var node = dialog.GetNodeOrNull(nodePath);
                if (node is not null)
                {
                    // The node is detached before QueueFree so it leaves the tree at once. It then
                    // cannot be measured as the bounds node or indexed by the constructor, even
                    // though deletion waits until later.
                    node.GetParent()?.RemoveChild(node);
                    node.QueueFree();
                }
            }
        }

        var bounds = dialog.Size;
        if (!string.IsNullOrEmpty(boundsNodeName))
        {
            var boundsNode = dialog.GetNodeOrNull<Control>(boundsNodeName);
            if (boundsNode is not null && boundsNode.Size.X > 0 && boundsNode.Size.Y > 0)
            {
                bounds = boundsNode.Size;
            }
        }

        dialog.Position = Vector2.Zero;
        dialog.CustomMinimumSize = bounds;
        dialog.Size = bounds;

        // Binding happens before the dialog enters the owner's tree, with the owner's RequestClose
        // as the close callback.
        dialog.BindHostPanel(owner, owner.RequestClose);

        // An empty stylebox replaces the owner's "panel" style, so only the dialog's own visuals
        // are drawn within the bounds.
        ClassicPanelTemplate.ApplyStylebox(owner, new StyleBoxEmpty(), "panel");
        owner.CustomMinimumSize = bounds;
        owner.Size = bounds;
        owner.AddChild(dialog);

        return new OfficialWholeUiHost(owner, dialog, bounds);
    }

    public void Reindex()
    {
        _fields.Clear();
        if (GodotObject.IsInstanceValid(Dialog))
        {
            IndexSubtree(Dialog);
        }
    }

    /// <summary>
    /// Walks depth-first in pre-order. With duplicate names, the first control reached wins,
    /// because TryAdd never replaces an entry.
    /// </summary>
    public void IndexSubtree(Node root)
    {
        if (root is Control rootControl && !string.IsNullOrEmpty(rootControl.Name))
        {
            _fields.TryAdd(rootControl.Name, rootControl);
        }

        var childCount = root.GetChildCount();
        for (var index = 0; index < childCount; index++)
        {
            IndexSubtree(root.GetChild(index));
        }
    }

    /// <summary>
    /// Selects each tab in turn and relies on that selection to show its page. It then scans the
    /// page scope from the last child to the first for a visible control built from that tab's
    /// scene, which is not the tab group and not already claimed.
    /// </summary>
    public Dictionary<int, Control> PreloadLazySubpages(OfficialTabGroup tabs, int defaultTab = 0)
    {
        var loaded = new Dictionary<int, Control>();
        if (tabs is null || tabs.LazyPageScenes is null || tabs.LazyPageScenes.Length == 0)
        {
            return loaded;
        }

        var scope = string.IsNullOrEmpty(tabs.PageScopePath) ? tabs.GetParent() : tabs.GetNodeOrNull(tabs.PageScopePath);
        if (scope is null)
        {
            return loaded;
        }

        // Only tabs that have both a button and a scene entry are visited; with 4 buttons and 3
        // scenes, tabs 0 to 2 are tried.
        var count = Math.Min(tabs.Buttons.Count, tabs.LazyPageScenes.Length);
        for (var index = 0; index < count; index++)
        {
            tabs.SelectTab(index);
            for (var childIndex = scope.GetChildCount() - 1; childIndex >= 0; childIndex--)
            {
                if (scope.GetChild(childIndex) is not Control control || !control.Visible || loaded.ContainsValue(control) || ReferenceEquals(control, tabs) || control.SceneFilePath != tabs.LazyPageScenes[index])
                {
                    continue;
                }

                loaded[index] = control;
                IndexSubtree(control);
                break;
            }
        }

        // Restores the default selection clamped to the visited range: with count 3 and defaultTab
        // 5 this selects 2, and with count 0 it selects 0.
        tabs.SelectTab(Math.Clamp(defaultTab, 0, Math.Max(0, count - 1)));
        return loaded;
    }

    /// <summary>
    /// Unlike PreloadLazySubpages, this neither selects the tab nor requires visibility. It returns
    /// the first scope child, scanning forward, whose scene path matches.
    /// </summary>
    public Control? FindPageRoot(OfficialTabGroup tabs, int tabIndex)
    {
        if (tabs is null || tabs.LazyPageScenes is null || tabIndex < 0 || tabIndex >= tabs.LazyPageScenes.Length)
        {
            return null;
        }

        var scenePath = tabs.LazyPageScenes[tabIndex];
        if (string.IsNullOrEmpty(scenePath))
        {
            return null;
        }

        var scope = string.IsNullOrEmpty(tabs.PageScopePath)
                ? tabs.GetParent()
                : tabs.GetNodeOrNull(tabs.PageScopePath);
        if (scope is null)
        {
            return null;
        }

        var childCount = scope.GetChildCount();
        for (var index = 0; index < childCount; index++)
        {
            if (scope.GetChild(index) is not Control candidate || candidate.SceneFilePath != scenePath)
            {
                continue;
            }

            IndexSubtree(candidate);
            return candidate;
        }

        return null;
    }

    /// <summary>
    /// Resolution order: a string containing '/' is tried as a path relative to Dialog. Next comes
    /// a cached entry that is still a valid instance of T. Last, a recursive FindChild by name that
    /// also matches unowned nodes and caches any Control it finds.
    /// </summary>
    public T? Field<T>(string nameOrPath) where T : Node
    {
        if (string.IsNullOrEmpty(nameOrPath) || !GodotObject.IsInstanceValid(Dialog))
        {
            return null;
        }

        // If the path resolves to a node of another type, the full string falls through to the
        // name lookups below.
        if (nameOrPath.Contains('/') && Dialog.GetNodeOrNull(nameOrPath) is T byPath)
        {
            return byPath;
        }

        if (_fields.TryGetValue(nameOrPath, out var cached))
        {
            if (GodotObject.IsInstanceValid(cached) && cached is T typedCached)
            {
                return typedCached;
            }
        }

        if (Dialog.FindChild(nameOrPath, true, false) is T found)
        {
            if (found is Control control)
            {
                _fields[nameOrPath] = control;
            }

            return found;
        }

        return null;
    }

    public void HideNodes(params string[] namesOrPaths)
    {
        if (namesOrPaths is null)
        {
            return;
        }
        foreach (var name in namesOrPaths)
        {
            var node = Field<CanvasItem>(name);
            if (node is not null)
            {
                node.Visible = false;
            }
        }
    }

    /// <summary>
    /// An explicit edge length wins. Otherwise, a non-white colour override on a control whose edge
    /// colour is white switches the edge off: overrideColorRgb 0xFF0000 with EdgeColorRgb 0xFFFFFF
    /// sets EdgeLen to 0. Content is set last and null becomes empty text.
    /// </summary>
    public void SetRichText(string nameOrPath, string content, int? overrideColorRgb = null, int? overrideEdgeLen = null,
        int? overrideEdgeColorRgb = null)
    {
        var richText = Field<OfficialRichText>(nameOrPath);
        if (richText is null)
        {
            return;
        }

        if (overrideEdgeLen.HasValue)
        {
            richText.EdgeLen = overrideEdgeLen.Value;
        }
        else if (overrideColorRgb.HasValue && overrideColorRgb.Value != 0xFFFFFF && richText.EdgeColorRgb == 0xFFFFFF)
        {
            richText.EdgeLen = 0;
        }

        if (overrideEdgeColorRgb.HasValue)
        {
            richText.EdgeColorRgb = overrideEdgeColorRgb.Value;
        }

        if (overrideColorRgb.HasValue)
        {
            richText.DefaultColorRgb = overrideColorRgb.Value;
        }

        richText.SetContent(content ?? string.Empty);
    }

    public void SetInputText(string nameOrPath, string value, bool readOnly = true, int? colorRgb = null,
        Vector2? textOffset = null)
    {
        var input = Field<OfficialInput>(nameOrPath);
        if (input is null)
        {
            return;
        }

        // Editable is reset on every call, so omitting readOnly makes the field read-only again.
        input.Editable = !readOnly;
        if (colorRgb is not null)
        {
            input.TextColorRgb = colorRgb.Value;
        }

        if (textOffset is not null)
        {
            input.TextOffset = textOffset.Value;
            // RefreshVisual runs only when the offset changes; a colour change alone does not call
            // it.
            input.RefreshVisual();
        }

        input.SetText(value ?? string.Empty);
    }

    public OfficialButton? BindButton(string nameOrPath, System.Action? onActivated = null, string? captionOverride = null)
    {
        var button = Field<OfficialButton>(nameOrPath);
        if (button is null)
        {
            return null;
        }

        if (captionOverride is not null)
        {
            button.CaptionText = captionOverride;
        }

        if (onActivated is not null)
        {
            // Each call subscribes another handler, so binding the same button twice with
            // callbacks runs both on activation.
            button.Activated += () => onActivated();
        }

        return button;
    }

    /// <summary>
    /// Only the name index is cleared; the mounted dialog stays attached to the owner.
    /// </summary>
    public void Dispose()
    {
        _fields.Clear();
    }
}
