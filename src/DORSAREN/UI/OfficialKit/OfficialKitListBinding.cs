using System.Collections.Generic;
using System.Linq;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>
/// Data-driven row renderer. Fields/columns/interaction come from <see cref="OfficialKitListSpec"/>;
/// row identity (key → row) persists across refreshes (incremental reuse, no whole-list rebuild);
/// each row is instantiated from one PackedScene; scroll/size math is the shared grid calibration on
/// the host-supplied viewport size. Per <see cref="OfficialPanelList.Read"/> it diffs (removes
/// rows that left).
/// </summary>
public sealed class OfficialKitListBinding : System.IDisposable
{
    private readonly OfficialPanelShell _shell;
    private readonly OfficialScrollList _scrollList;       // scroll machinery host (content + metrics); null when plain Control host
    private readonly Control _content;                     // where rows are parented (ScrollList ContentRoot / host itself)
    private readonly Vector2 _viewportSize;
    private readonly OfficialKitListSpec _spec;
    private readonly OfficialPanelList _source;
    private readonly PackedScene _rowPacked;
    private readonly float _stepX;                         // grid column pitch
    private readonly Dictionary<string, RowEntry> _rows = new(System.StringComparer.Ordinal);

    public OfficialKitListBinding(OfficialPanelShell shell, Control host, OfficialKitListSpec spec, OfficialPanelList source)
    {
        _shell = shell;
        _spec = spec;
        _source = source;
        _scrollList = host as OfficialScrollList;
        _content = _scrollList != null ? _scrollList.ContentRoot : host;
        // The viewport size is captured once at construction, so later resizes of the host are not
        // reflected in the layout.
        _viewportSize = host.Size;
        // Without a positive CellSize, every column is one viewport wide.
        _stepX = (_scrollList != null && _scrollList.CellSize.X > 0) ? _scrollList.CellSize.X : _viewportSize.X;
        if (_scrollList != null && !string.IsNullOrEmpty(_scrollList.RowTemplateScenePath))
            _rowPacked = ResourceLoader.Load<PackedScene>(_scrollList.RowTemplateScenePath, null, ResourceLoader.CacheMode.Reuse);
    }

    public void Refresh()
    {
        // Without a row template scene, Refresh does nothing.
        if (_content == null || _rowPacked == null) return;
        var items = _source.Read();                        // current items from host data (host-driven)
        var activeKeys = items.Select(i => i.Key).ToHashSet(System.StringComparer.Ordinal);

        // Diff/remove rows that left.
        foreach (var stale in _rows.Keys.Where(k => !activeKeys.Contains(k)).ToArray())
            RemoveRow(stale);

        var selectedKey = _source.Selected?.Invoke();

        // A Columns value of zero or less is treated as a single column.
        int cols = System.Math.Max(1, _spec.Columns);
        float y = 0f, rowH = 0f;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // If two items share a key, they reuse one row, and the later item's fields and
            // position win.
            if (!_rows.TryGetValue(it.Key, out var rec))
            {
                var root = _rowPacked.Instantiate<Control>();
                var parts = new Dictionary<string, Control>(System.StringComparer.Ordinal);
                IndexParts(root, parts);

                rec = new RowEntry { Root = root, Parts = parts, BaseHeight = root.Size.Y };
                root.SetMeta("official_row_key", it.Key);
                bool rowSelectable = _source.Select != null || !string.IsNullOrEmpty(_spec.HoverPart);
                // Ignore lets mouse input pass through rows that have neither hover nor selection.
                root.MouseFilter = rowSelectable ? Control.MouseFilterEnum.Pass : Control.MouseFilterEnum.Ignore;
                _content.AddChild(root);

                // Per-row-type wiring: hide hidden parts; auto-height bottom inset from the
                // auto-height part's design bottom padding; bottom part pinned to row bottom.
                for (int h = 0; h < _spec.HiddenParts.Length; h++)
                    if (parts.TryGetValue(_spec.HiddenParts[h], out var hidden)) hidden.Hide();
                // The hover part starts hidden and is shown only while the mouse is over the row.
                if (!string.IsNullOrEmpty(_spec.HoverPart) && parts.TryGetValue(_spec.HoverPart, out var hoverHidden))
                    hoverHidden.Hide();
                if (!string.IsNullOrEmpty(_spec.AutoHeightPart) && parts.TryGetValue(_spec.AutoHeightPart, out var auto))
                    rec.BottomInset = rec.BaseHeight - auto.Position.Y - ReadContentHeight(auto);
                if (!string.IsNullOrEmpty(_spec.BottomPart) && parts.TryGetValue(_spec.BottomPart, out var bottomPart))
                    rec.BottomOffset = rec.BaseHeight - bottomPart.Position.Y;

                // Per-row interaction state owned by THIS row (persists across refreshes):
                // hover part shown/hidden on mouse enter/exit; selection toggled in the layout pass.
                var captured = rec;
                // The key is copied per row so the click handler selects this row's item.
                string capturedKey = it.Key;
                if (!string.IsNullOrEmpty(_spec.HoverPart) && parts.TryGetValue(_spec.HoverPart, out var hover))
                {
                    // The handlers can outlive the row, so they check that the row root still
                    // exists before touching its hover part.
                    root.MouseEntered += () => { if (GodotObject.IsInstanceValid(captured.Root) && captured.Parts.TryGetValue(_spec.HoverPart, out var h)) h.Show(); };
                    root.MouseExited += () => { if (GodotObject.IsInstanceValid(captured.Root) && captured.Parts.TryGetValue(_spec.HoverPart, out var h)) h.Hide(); };
                }
                if (_source.Select != null)
                {
                    root.GuiInput += ev =>
                    {
                        if (ev is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
                        {
                            _source.Select(capturedKey);
                            // Accepting the event stops the click from also reaching controls
                            // behind the row.
                            captured.Root.AcceptEvent();
                        }
                    };
                }

                _rows.Add(it.Key, rec);
            }

            // Field → part bindings (runtime values re-read every refresh).
            foreach (var fp in _spec.Fields)
            {
                if (!it.Fields.TryGetValue(fp.Key, out var field)) continue;
                if (!rec.Parts.TryGetValue(fp.PartName, out var ctrl)) continue;
                // A colour function, when present, takes precedence over the fixed colour.
                _shell.SetText(ctrl, field.Value(), field.ValueColorFn?.Invoke() ?? field.ValueColor);
            }
            _source.Present?.Invoke(rec.Root, rec.Parts, it);

            float rowHeight = rec.BaseHeight;
            if (!string.IsNullOrEmpty(_spec.AutoHeightPart) && rec.Parts.TryGetValue(_spec.AutoHeightPart, out var card))
                rowHeight = Mathf.Max(rowHeight, card.Position.Y + ReadContentHeight(card) + rec.BottomInset);
            rec.Root.Size = OfficialSkinPresets.Vec(rec.Root.Size.X, rowHeight);
            if (!string.IsNullOrEmpty(_spec.SelectedPart) && rec.Parts.TryGetValue(_spec.SelectedPart, out var sel))
            {
                if (_spec.StretchHighlight)
                    sel.Size = OfficialSkinPresets.Vec(sel.Size.X, rowHeight);   // stretch to card height (ceiling)
                // When nothing is selected (null key), every row's selection part is hidden.
                sel.Visible = string.Equals(selectedKey, it.Key, System.StringComparison.Ordinal);
            }
            if (!string.IsNullOrEmpty(_spec.HoverPart) && rec.Parts.TryGetValue(_spec.HoverPart, out var hov))
            {
                hov.Size = OfficialSkinPresets.Vec(hov.Size.X, rowHeight);
            }
            if (!string.IsNullOrEmpty(_spec.BottomPart) && rec.Parts.TryGetValue(_spec.BottomPart, out var bottom))
                bottom.Position = OfficialSkinPresets.Vec(bottom.Position.X, rowHeight - rec.BottomOffset);

            // Grid calibration (same math as kit grids): column pitch from the scroll
            // surface's measured CellSize; row tops by measured variable row heights.
            if (i % cols == 0 && i > 0) { y += rowH + _spec.GapY; rowH = 0f; }
            rec.Root.Position = OfficialSkinPresets.Vec((i % cols) * _stepX, y);
            rowH = Mathf.Max(rowH, rowHeight);
        }

        float contentHeight = items.Count > 0 ? (y + rowH) : 0f;
        // The content is never smaller than the viewport, even when there are no items.
        float effectiveHeight = Mathf.Max(_viewportSize.Y, contentHeight);
        _content.Size = OfficialSkinPresets.Vec(_viewportSize.X, effectiveHeight);
        if (_scrollList != null)
        {
            // The real content height is passed on, not the viewport-padded one, so the scroll
            // range reflects the rows.
            _scrollList.PrecomputedContentHeight = contentHeight;
            _scrollList.RefreshScrollMetrics();
        }
    }

    private static float ReadContentHeight(Control ctrl)
    {
        if (ctrl is OfficialRichText rich && rich.Display != null)
            return rich.Display.ContentHeight;
        if (ctrl is RichTextDisplay disp)
            return disp.ContentHeight;
        return ctrl.Size.Y;
    }

    private sealed class RowEntry
    {
        public Control Root;
        public Dictionary<string, Control> Parts;
        public float BaseHeight;
        public float BottomInset;     // runtime bottom padding = BaseHeight - autoHeightPart.Position.Y(design) - content height
        public float BottomOffset;    // = BaseHeight - bottomPart.Position.Y (distance from row bottom)
    }

    private static void IndexParts(Node root, Dictionary<string, Control> target)
    {
        foreach (var child in root.GetChildren())
        {
            if (child is Control c)
            {
                // TryAdd keeps the first control found depth-first when names repeat, so later
                // duplicates are unreachable by name.
                target.TryAdd(c.Name, c);
                IndexParts(c, target);
            }
        }
    }

    private void RemoveRow(string key)
    {
        if (!_rows.TryGetValue(key, out var rec)) return;
        if (GodotObject.IsInstanceValid(rec.Root))
        {
            // The row is detached at once so that layout and the next refresh no longer see it.
            // QueueFree only frees it at the end of the frame.
            _content.RemoveChild(rec.Root);
            rec.Root.QueueFree();
        }
        _rows.Remove(key);
    }

    public void Dispose()
    {
        // The keys are copied here for the same reason, since RemoveRow mutates _rows.
        foreach (var key in _rows.Keys.ToArray()) RemoveRow(key);
    }
}
