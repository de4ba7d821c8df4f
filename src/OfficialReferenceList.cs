/*
 * Shows JSON records as a virtualised grid inside a `ScrollContainer`. Cells are built from a
 * template only as far as the visible rows plus one spare row need them. After each scroll,
 * resize, `Populate` or `Select`, the cells are refilled with the records at the current scroll
 * offset. Cells are reused and never freed, and spare ones are hidden. Clicking a cell passes its
 * stored record index to the callback given to `Populate`. A positive `tree_wheel_lines` makes the
 * wheel scroll by whole rows.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
sealed class OfficialReferenceList
{
  /// <summary>
  /// The icon panel, its stylebox and its base point stay null or zero when the spec has no "icon".
  /// </summary>
  sealed record Cell(Control Root, Dictionary<string, Control> Parts, PanelContainer Icon, StyleBoxTexture IconStyle, Vector2 IconPoint);
  readonly ScrollContainer scroll;
  readonly Control content;
  readonly OfficialPrefabView view;
  readonly JsonObject spec;
  readonly int columns;
  readonly Vector2 pitch;
  readonly int treeWheelLines;
  readonly List<Cell> cells = new();
  /// <summary>
  /// Stays empty until `Populate` is called, so `Draw` shows nothing.
  /// </summary>
  IList<JsonNode> records = Array.Empty<JsonNode>();
  Action<int> choose;
  int selected;
  public OfficialReferenceList(ScrollContainer scroll, OfficialPrefabView view, JsonObject spec)
  {
    this.scroll = scroll;
    this.view = view;
    this.spec = spec;
    content = scroll.GetChild<Control>(0);
    columns = spec["columns"].GetValue<int>();
    pitch = new Vector2(spec["pitch"][0].GetValue<float>(), spec["pitch"][1].GetValue<float>());
    treeWheelLines = spec["tree_wheel_lines"]?.GetValue<int>() ?? 0;
    scroll.GetVScrollBar().ValueChanged += _ => Draw();
    scroll.Resized += () => { UpdateContentHeight(); Draw(); };
    if (treeWheelLines > 0)
    {
      content.MouseFilter = Control.MouseFilterEnum.Pass;
      content.GuiInput += input => ScrollTree(input, content);
      scroll.GuiInput += input => ScrollTree(input, scroll);
    }
  }
  public void Populate(IList<JsonNode> rows, int current, Action<int> onChoose, bool resetScroll = true)
  {
    records = rows;
    selected = current;
    choose = onChoose;
    UpdateContentHeight();
    if (resetScroll)
      scroll.ScrollVertical = 0;
    Draw();
  }
  public void Select(int index) { selected = index; Draw(); }
  void UpdateContentHeight()
  {
    // Ceiling division: 7 records in 3 columns make 3 rows.
    var rowCount = (records.Count + columns - 1) / columns;
    var height = rowCount * pitch.Y;
    // In tree mode, once the rows overflow, the leftover part of the viewport is added to the
    // height. With a viewport of 250 and a pitch of 40, 10 is added, so the maximum scroll, (rows
    // - 6) * 40, is a whole number of rows.
    if (treeWheelLines > 0 && rowCount > MathF.Floor(scroll.Size.Y / pitch.Y))
      height += scroll.Size.Y % pitch.Y;
    content.CustomMinimumSize = new Vector2(0, height);
  }
  void ScrollTree(InputEvent input, Control target)
  {
    if (input is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
      return;
    var delta = wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1;
    // Snaps to whole rows and clamps at zero: `ScrollVertical` 130 with pitch 40 is row 3, and
    // wheeling down with 2 lines sets it to 200. Accepting the event stops the container's own
    // scrolling.
    var current = (int)(scroll.ScrollVertical / pitch.Y);
    scroll.ScrollVertical = (int)(Math.Max(0, current + delta * treeWheelLines) * pitch.Y);
    target.AcceptEvent();
  }
  Cell CreateCell()
  {
    var (row, parts, _) = view.CreateListItem(content, spec["template"].GetValue<string>());
    row.Name = "OfficialReferenceCell" + cells.Count;
    row.MouseFilter = Control.MouseFilterEnum.Pass;
    // Descendants ignore the mouse so clicks reach the row's handler.
    foreach (var child in row.FindChildren("*", recursive: true, owned: false).OfType<Control>()) child.MouseFilter = Control.MouseFilterEnum.Ignore;
    PanelContainer icon = null; StyleBoxTexture iconStyle = null; var iconPoint = Vector2.Zero;
    if (spec["icon"] is JsonValue iconValue)
    {
      icon = (PanelContainer)parts[iconValue.GetValue<string>()];
      // Duplicated so that setting one cell's texture leaves other cells unchanged.
      iconStyle = (StyleBoxTexture)icon.GetThemeStylebox("panel").Duplicate();
      ClassicPanelTemplate.ApplyStylebox(icon, iconStyle, "panel");
      iconPoint = icon.GetMeta("official_position").AsVector2();
    }
    row.GuiInput += input =>
    {
      if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
      {
        // The index is read from metadata at click time because each cell shows different records
        // as the list scrolls.
        choose?.Invoke(row.GetMeta("official_reference_index").AsInt32());
        row.AcceptEvent();
      }
    };
    content.AddChild(row);
    return new(row, parts, icon, iconStyle, iconPoint);
  }
  void Draw()
  {
    // Index of the first shown record: whole rows scrolled times `columns`.
    var offset = Math.Max(0, (int)(scroll.GetVScrollBar().Value / pitch.Y)) * columns;
    // Rows that fit, rounded up, plus one spare row, capped by the records left. A height of 250,
    // pitch 40 and 2 columns give 7 * 2 + 2 = 16.
    var visibleCount = Math.Max(0, Math.Min(records.Count - offset, (int)Math.Ceiling(scroll.Size.Y / pitch.Y) * columns + columns));
    while (cells.Count < visibleCount) cells.Add(CreateCell());
    var icons = OfficialUiCatalog.Load("res://client/data/ui/official_prefab_assets.json").RootElement.GetProperty("assets");
    for (var cellIndex = 0; cellIndex < cells.Count; cellIndex++)
    {
      var (row, parts, icon, iconStyle, iconPoint) = cells[cellIndex];
      row.Visible = cellIndex < visibleCount;
      if (!row.Visible) continue;
      var recordIndex = offset + cellIndex;
      var record = records[recordIndex];
      row.SetMeta("official_reference_index", recordIndex);
      row.SetMeta("official_reference_key", record["key"].GetValue<string>());
      // Placed by record index, not cell index, so cells sit at their content position and scroll
      // with it.
      row.Position = new Vector2(recordIndex % columns * pitch.X, recordIndex / columns * pitch.Y);
      var captionHeight = 0f;
      if (spec["caption"] is JsonValue captionPart)
      {
        var caption = parts[captionPart.GetValue<string>()];
        var display = caption as RichTextDisplay ?? caption.GetChildren(false).OfType<RichTextDisplay>().Single();
        // `row_caption` is used before `label`; empty text hides the caption and its background.
        var text = record["row_caption"]?.GetValue<string>() ?? record["label"].GetValue<string>();
        display.SetText(text);
        captionHeight = display.ContentHeight;
        display.Visible = text.Length > 0;
        if (spec["caption_background"] is JsonValue background)
          parts[background.GetValue<string>()].Visible = display.Visible;
      }
      if (spec["selected"] is JsonValue selectedPart)
        parts[selectedPart.GetValue<string>()].Visible = recordIndex == selected;
      if (spec["tree_header_parts"] is JsonObject treeParts)
      {
        var hasHeader = record["tree_header"] is not null;
        var expanded = record["tree_header"]?.GetValue<bool>() ?? false;
        foreach (var (name, value) in treeParts)
        {
          var part = parts[value.GetValue<string>()];
          // Only header records show these parts. "background" always shows; "expanded" shows when
          // expanded, and any other name shows when collapsed.
          part.Visible = hasHeader && (name == "background" || name == "expanded" == expanded);
          if (!part.Visible || name == "background" || spec["tree_arrow_layout"] is not JsonObject arrowLayout)
            continue;
          // Pitch 40, caption height 16 and `up_height` 8 give 40 - 8 - 12 = 20, from which that
          // part's `key_y` value is subtracted.
          var arrowTop = pitch.Y - arrowLayout["up_height"].GetValue<int>() - MathF.Truncate((pitch.Y - captionHeight) / 2);
          part.Position = new Vector2(part.Position.X, arrowTop - arrowLayout["key_y"][name].GetValue<int>());
        }
      }
      if (icon is not null)
      {
        var iconKey = record["row_icon"]?.GetValue<string>();
        // Shown only when the record names an icon that is in the asset catalog.
        icon.Visible = iconKey != null && icons.TryGetProperty(iconKey, out _);
        if (icon.Visible)
        {
          var asset = icons.GetProperty(iconKey);
          var frame = ClassicAssetLoader.LoadWas(asset.GetProperty("first_frame").GetString()).Frames[0, 0];
          iconStyle.Texture = frame;
          icon.Size = frame.GetSize();
          var source = asset.GetProperty("source_key");
          // The record's own point is used before the template point. `row_icon_center_in`
          // overrides both by centring the icon in the named part.
          var position = record["row_icon_point"] is JsonArray point ? new Vector2(point[0].GetValue<float>(), point[1].GetValue<float>()) : iconPoint;
          if (record["row_icon_center_in"] is JsonValue host)
          {
            var hostPosition = parts[host.GetValue<string>()];
            position = hostPosition.GetMeta("official_position").AsVector2() + (hostPosition.Size - icon.Size) / 2;
          }
          // The asset's `source_key` values are subtracted from the final point.
          icon.Position = position - new Vector2(source[0].GetInt32(), source[1].GetInt32());
          row.SetMeta("official_reference_icon", iconKey);
        }
        else
          row.RemoveMeta("official_reference_icon");
      }
    }
  }
}
