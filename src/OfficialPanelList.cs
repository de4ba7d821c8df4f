/*
 * Builds, fills and lays out the rows of a Godot list control from a JSON mapping and a data
 * source. The constructor reads the part names, the field-to-part map, hidden parts, column count
 * and spacing once. Refresh then matches live rows to the source by key: it frees rows whose keys
 * vanished and creates a row from the template for each new key. It then writes field text into
 * every row, sizes it, and places it on a grid that wraps every `columns` items. Rows persist
 * across refreshes, so their input handlers are wired only once, and Dispose releases every
 * remaining row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

/// <summary>One list row: its key and its fields.</summary>
public sealed record OfficialListItem(string Key, IReadOnlyDictionary<string, StatField> Fields);

/// <summary>
/// The rows a list control shows. Selection is explicit on both ends: Selected yields the marked row and
/// Select marks one on a left click; a display that leaves Select unset ignores the mouse on its rows.
/// </summary>
public sealed record OfficialPanelList(
    Func<IReadOnlyList<OfficialListItem>> Read,
    Func<string> Selected = null,
    Action<string> Select = null,
    Action<Control, IReadOnlyDictionary<string, Control>, OfficialListItem> Present = null);

/// <summary>Drives one list control: creates, fills, sizes and places its rows.</summary>
public sealed class OfficialListBinding : IDisposable
{
    private readonly OfficialPanelView view;
    private readonly Control content;
    private readonly Vector2 viewport;
    private readonly OfficialPanelList source;
    private readonly string template, selected, hover, autoHeight, bottom;
    private readonly Dictionary<string, string> fieldMap;
    private readonly string[] hidden;
    private readonly Dictionary<string, Row> rows = new();
    private readonly int columns;
    private readonly bool stretchHighlight;
    private readonly float stepX, gapY;

    public OfficialListBinding(OfficialPanelView view, Control host, JsonElement mapping, OfficialPanelList source)
    {
        this.view = view;
        this.source = source;
        // A ScrollContainer host scrolls its first child, so rows go into that child; any other
        // host holds the rows itself.
        content = host is ScrollContainer scroll ? scroll.GetChild<Control>(0) : host;
        // The host size is taken once, so later resizes of the host do not change the row width or
        // the minimum extent.
        viewport = host.Size;
        template = mapping.GetProperty("template").GetString();
        selected = Slot("selected", mapping);
        hover = Slot("hover", mapping);
        autoHeight = Slot("auto_height", mapping);
        bottom = Slot("bottom", mapping);
        fieldMap = mapping.GetProperty("fields").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetString());
        hidden = mapping.TryGetProperty("hidden", out var h)
            ? h.EnumerateArray().Select(v => v.GetString()).ToArray() : Array.Empty<string>();
        // When stretch_highlight is absent the highlight is stretched by default.
        stretchHighlight = !mapping.TryGetProperty("stretch_highlight", out var sh) || sh.GetBoolean();
        columns = mapping.TryGetProperty("columns", out var c) ? c.GetInt32() : 1;
        using var templates = JsonDocument.Parse(content.GetMeta("official_item_templates").AsString());
        // This is the horizontal step between columns. For example, an ItemWidth of 200 with 3
        // columns places rows at x 0, 200 and 400; without ItemWidth each column steps by the full
        // viewport width.
        stepX = templates.RootElement.TryGetProperty("ItemWidth", out var w) ? w.GetSingle() : viewport.X;
        gapY = mapping.TryGetProperty("gap_y", out var g) ? g.GetSingle() : 0;
    }

    public void Refresh()
    {
        var items = source.Read();
        var keys = items.Select(i => i.Key).ToHashSet();
        // The keys are copied to an array first, because Remove changes the dictionary that is
        // being enumerated.
        foreach (var key in rows.Keys.Where(key => !keys.Contains(key)).ToArray())
        {
            Remove(key);
        }
        var selectedKey = source.Selected?.Invoke();
        float y = 0, rowHeight = 0;
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            if (!rows.TryGetValue(item.Key, out var row))
            {
                var root = view.Controls.CreateListItem(content, template);
                // BaseHeight is the template's starting height, and Refresh never makes a row
                // shorter than this.
                row = new Row { Root = root.Item1, Parts = root.Item2, Release = root.Item3, BaseHeight = root.Item1.Size.Y };
                row.Root.SetMeta("official_row_key", item.Key);
                row.Root.MouseFilter = source.Select != null ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
                foreach (var name in hidden)
                {
                    row.Parts[name].Hide();
                }
                if (autoHeight.Length > 0)
                {
                    // This is the space the template leaves below the growing part's content. For
                    // example, BaseHeight 80 with the part at Y 20 holding 40 of content gives an
                    // inset of 20.
                    row.BottomInset = row.BaseHeight - row.Parts[autoHeight].Position.Y - ((RichTextDisplay)row.Parts[autoHeight]).ContentHeight;
                }
                if (bottom.Length > 0)
                {
                    row.BottomOffset = row.BaseHeight - row.Parts[bottom].Position.Y;
                }
                // The row and key are copied into locals so each handler keeps its own row rather
                // than the loop's.
                var captured = row;
                var key = item.Key;
                if (hover.Length > 0)
                {
                    row.Root.MouseEntered += () => captured.Parts[hover].Show();
                    row.Root.MouseExited += () => captured.Parts[hover].Hide();
                }
                if (source.Select != null)
                {
                    row.Root.GuiInput += e =>
                    {
                        if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left)
                        {
                            source.Select(key);
                            // Accepting the event keeps the click from reaching other controls.
                            captured.Root.AcceptEvent();
                        }
                    };
                }
                rows.Add(item.Key, row);
                content.AddChild(row.Root);
            }
            foreach (var (field, partName) in fieldMap)
            {
                // An item without a mapped field throws KeyNotFoundException here.
                var stat = item.Fields[field];
                view.SetText(row.Parts[partName], stat.Value(), stat.ValueColorFn?.Invoke() ?? stat.ValueColor);
            }
            // Present runs after the text is written but before the height is measured, so changes
            // it makes to content count toward the row height.
            source.Present?.Invoke(row.Root, row.Parts, item);
            var height = row.BaseHeight;
            if (autoHeight.Length > 0)
            {
                // The grown part's own bottom edge, plus what the row holds below it.
                height = Mathf.Max(height, row.Parts[autoHeight].Position.Y + ((RichTextDisplay)row.Parts[autoHeight]).ContentHeight + row.BottomInset);
            }
            row.Root.Size = new Vector2(row.Root.Size.X, height);
            if (selected.Length > 0)
            {
                if (stretchHighlight)
                {
                    row.Parts[selected].Size = new Vector2(row.Parts[selected].Size.X, height);
                }
                // Only the row whose key matches is highlighted; a null selection hides every
                // highlight.
                row.Parts[selected].Visible = selectedKey == item.Key;
            }
            if (hover.Length > 0)
            {
                row.Parts[hover].Size = new Vector2(row.Parts[hover].Size.X, height);
            }
            if (bottom.Length > 0)
            {
                // The bottom part keeps its template distance from the row's bottom edge as the
                // row grows.
                row.Parts[bottom].Position = new Vector2(row.Parts[bottom].Position.X, height - row.BottomOffset);
            }
            // Trace with 2 columns, gapY 10 and heights 50, 70, 60: rows 0 and 1 sit at y 0 and
            // the line height becomes 70; row 2 wraps to y 80; the final extent is 80 + 60 = 140.
            if (index % columns == 0 && index > 0)
            {
                // A finished wrapped line advances by its own height.
                y += rowHeight + gapY;
                rowHeight = 0;
            }
            row.Root.Position = new Vector2(index % columns * stepX, y);
            rowHeight = Mathf.Max(rowHeight, height);
        }
        // The minimum size is set as well so a scroll container can see the full extent, which
        // never drops below the viewport height.
        content.CustomMinimumSize = content.Size = new Vector2(viewport.X, Mathf.Max(viewport.Y, y + rowHeight));
        GameLog.D($"[OfficialList] source_template={template} rows={items.Count} selected={selectedKey} extent={content.Size}");
    }

    private void Remove(string key)
    {
        var row = rows[key];
        // The row's own cleanup runs before its root leaves the tree.
        row.Release();
        content.RemoveChild(row.Root);
        row.Root.QueueFree();
        rows.Remove(key);
    }

    public void Dispose()
    {
        foreach (var key in rows.Keys.ToArray())
        {
            Remove(key);
        }
    }

    /// <summary>
    /// A missing slot yields an empty string, and Refresh treats an empty name as that feature
    /// being off.
    /// </summary>
    private static string Slot(string name, JsonElement mapping) =>
        mapping.TryGetProperty(name, out var value) ? value.GetString() : "";

    private sealed class Row
    {
        public Control Root;
        public Dictionary<string, Control> Parts;
        public Action Release;
        /// <summary>
        /// BottomInset is used only with auto_height, and BottomOffset only with bottom.
        /// </summary>
        public float BaseHeight, BottomInset, BottomOffset;
    }
}
