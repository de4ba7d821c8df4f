/*
 * Turns the prefab JSON of a UI contract into Godot control trees. The constructor first rewrites
 * the contract in place: it swaps skin filenames, fills in option lists and sets skin labels.
 * Build then walks each prefab's ObjList through BuildChildren and BuildField. Every child becomes
 * a step that Schedule runs at once, or on a build queue when one is set. Each built control is
 * registered in Fields under a dotted path, and each failure is added to Missing. Clicks arrive as
 * path strings on Activated, which page groups and dropdowns also subscribe to. Layout followers
 * and growth targets gathered during the build only take effect after BindLayouts.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Linq;

/// <summary>Builds one original Prefab tree generically from its structure/JSON, then delegates only through matched renderers.</summary>
public sealed class OfficialPrefabView : IDisposable
{
    /// <summary>
    /// Asset catalog, looked up by art filename under its "assets" property. Each entry gives
    /// first_frame, resource, width, height, source_key, grid_known and margins_lrtb.
    /// </summary>
    private readonly JsonDocument assets;
    /// <summary>
    /// Font files loaded from a label's FontFile, cached by path so that each file is loaded once
    /// per view.
    /// </summary>
    private readonly Dictionary<string, FontFile> sourceFonts = [];
    /// <summary>
    /// Materials keyed by their gamma value, so labels with the same SourceTextGamma share one
    /// material.
    /// </summary>
    private readonly Dictionary<double, ShaderMaterial> sourceTextMaterials = [];
    private readonly JsonObject prefabs;
    private PanelBuildQueue buildQueue;
    /// <summary>
    /// Builders for pages not yet shown, keyed by prefab name. showSource removes an entry before
    /// running it, so each builder runs at most once.
    /// </summary>
    private readonly Dictionary<string, Action> lazyPages = [];
    /// <summary>
    /// Prefab names whose page build has not finished. An entry is removed only by the final step
    /// of that page's queue.
    /// </summary>
    private readonly HashSet<string> pendingPages = [];
    /// <summary>
    /// Completion tasks of the page queues created so far, so callers can wait for pages that are
    /// still loading.
    /// </summary>
    public readonly List<Task> PageLoads = [];
    private readonly JsonDocument capabilities;
    /// <summary>
    /// Built controls keyed by dotted path: the root prefab id, then one segment per nested key,
    /// for example "Root.Panel.Button". Later wiring looks controls up here and throws
    /// KeyNotFoundException for a path that was never built.
    /// </summary>
    public readonly Dictionary<string, Control> Fields = [];
    /// <summary>
    /// One entry per child whose build threw: its path, whether it would have been visible, and the
    /// exception message.
    /// </summary>
    public readonly List<string> Missing = [];
    public readonly List<(string FieldPath, OfficialItemGridBinding Binding)> ItemGrids = [];
    public event Action PageBuilt;
    /// <summary>
    /// Dropdown handles keyed by dropdown path: Select shows an option index without raising
    /// events, and SetEnabled toggles the arrow.
    /// </summary>
    public readonly Dictionary<string, (Action<int> Select, Action<bool> SetEnabled)> Choices = [];
    /// <summary>
    /// Followers recorded during the build, each with the full path of its target and its axis.
    /// BindLayouts resolves them and then clears this list.
    /// </summary>
    private readonly List<(Control Follower, string Layout, string Axis)> pendingFollowers = [];
    /// <summary>
    /// Children that declared GrowWindow, with their declared Width and Height as the base for
    /// measuring growth.
    /// </summary>
    private readonly List<(Control Node, Vector2 BaseSize)> growthTargets = [];
    // (Node, layered target, target origin, original layered size, axis)
    private readonly List<(Control Node, Control Target, Vector2 Base, Vector2 BaseSize, string Axis)> followers = [];
    /// <summary>
    /// Nodes whose Resized signal is already connected to RefreshLayoutLinks. It prevents double
    /// connection and lets Dispose disconnect them.
    /// </summary>
    private readonly List<Control> layoutSignals = [];
    /// <summary>
    /// Last growth sent through ContentGrowthChanged, so the event fires only when the value
    /// changes.
    /// </summary>
    private Vector2 contentGrowth;
    /// <summary>
    /// Stays false until BindLayouts first runs, so resize signals fired during construction do not
    /// move followers early.
    /// </summary>
    private bool layoutsBound;
    /// <summary>
    /// Labels whose source text contains {font_name}, kept with their raw text so RefreshFontText
    /// can apply a new font name to them.
    /// </summary>
    private readonly List<(RichTextDisplay Label, string Text)> fontTexts = [];
    private readonly Dictionary<string, string> fontLabels = [];
    /// <summary>
    /// One ButtonGroup per parent path and SelectionGroup name, so SelectButtons sharing both are
    /// mutually exclusive.
    /// </summary>
    private readonly Dictionary<string, ButtonGroup> selectionGroups = [];
    /// <summary>
    /// One entry per page group: the initial index, the page count, and the action that shows a
    /// page by index.
    /// </summary>
    public readonly List<(int Initial, int Count, Action<int> Show)> PageGroups = [];
    public readonly List<IReadOnlyList<Control>> PageRoots = [];
    public readonly List<(string Path, Control Field, Action<bool> SetExpanded)> Dropdowns = [];
    /// <summary>
    /// Counter that gives each list item built by CreateListItem its own "__list.N" path prefix.
    /// </summary>
    private int listItemSerial;

    /// <summary>
    /// Carries the path of the field that was clicked. GroupButton paths add ":index" and CScroll
    /// raises the slider's path on every value change.
    /// </summary>
    public event Action<string> Activated;
    /// <summary>
    /// Raised when a dropdown option is chosen, with the dropdown's path and the option index.
    /// The click itself is still reported through Activated.
    /// </summary>
    public event Action<string, int> ChoiceSelected;
    /// <summary>
    /// Raised with the largest growth of the visible GrowWindow controls beyond their declared
    /// size, each axis clamped at zero.
    /// </summary>
    public event Action<Vector2> ContentGrowthChanged;
    public event Action<string> TitleChanged;
    public event Action<string> SkinChanged;
    /// <summary>
    /// True while a lazily built page for this prefab is queued or still building.
    /// </summary>
    public bool HasLazyPage(string prefab) => pendingPages.Contains(prefab);

    /// <summary>
    /// Runs a build step at once, or queues it on the current build queue when one is active.
    /// </summary>
    private void Schedule(Action step)
    {
        // When no queue is set, steps run inline in call order, so a Build returns a complete
        // tree. With a queue, a step goes to the queue reported as current, else to this view's
        // queue, and the returned controls fill in later.
        if (buildQueue == null) step(); else (PanelBuildQueue.Current ?? buildQueue).Add(step);
    }

    /// <summary>
    /// Count of children that built without an exception.
    /// </summary>
    public int Created { get; private set; }
    /// <summary>
    /// Parses the contract text. JsonNode.Parse throws on invalid JSON, and AsObject throws when
    /// the root is not an object.
    /// </summary>
    public OfficialPrefabView(string sourceContract, string globalSkin = null, IReadOnlyDictionary<string, string[]> optionSources = null, PanelBuildQueue queue = null) : this(JsonNode.Parse(sourceContract).AsObject(), globalSkin, optionSources, queue) { }

    /// <summary>Constructs from an already-parsed contract. Callers that keep a cached snapshot must
    /// not pay to serialize the entire tree back into JSON text merely to parse it again.</summary>
    public OfficialPrefabView(JsonObject contract, string globalSkin = null, IReadOnlyDictionary<string, string[]> optionSources = null, PanelBuildQueue queue = null)
    {
        var startupPerfWatch = System.Diagnostics.Stopwatch.StartNew();
        this.buildQueue = queue;
        // The prefab table is kept by reference, so ApplySkinVariants below rewrites the caller's
        // parsed contract and not a copy.
        prefabs = contract["prefabs"].AsObject();
        capabilities = OfficialUiCatalog.Load("res://client/data/ui/official_control_capabilities.json");
        assets = OfficialUiCatalog.Load("res://client/data/ui/official_prefab_assets.json");
        // font_labels maps a font name to the label that DisplayText puts in place of {font_name}.
        if (contract["font_labels"] is JsonObject declaredFonts)
            foreach (var font in declaredFonts) fontLabels[font.Key] = font.Value.GetValue<string>();
        // An explicit globalSkin takes precedence over the contract's global_skin. Text falls back
        // to an empty string when the property is absent.
        var skin = globalSkin ?? Text(contract, "global_skin");
        // With skin_profiles present, First throws when no profile has the selected id. Without
        // them the chain yields null and the fixed fallback label is used.
        var selectedSkin = contract["skin_profiles"]?.AsArray().OfType<JsonObject>().First(x => Text(x, "id") == skin)["label"].GetValue<string>() ?? "经典";
        var aliases = default(JsonElement);
        // Filename replacement by skin is enabled only for a non-empty skin name that has an entry
        // in the catalog's skins table.
        var replaceAssets = skin.Length != 0 && assets.RootElement.GetProperty("skins").TryGetProperty(skin, out aliases);
        var componentAliases = default(JsonElement);
        var themeActive = contract["component_theme"] is JsonObject;
        // The GetProperty chain throws KeyNotFoundException unless the catalog lists the declared
        // theme id and, under it, the selected skin.
        if (themeActive) componentAliases = assets.RootElement.GetProperty("component_themes").GetProperty(Text(contract["component_theme"].AsObject(), "id")).GetProperty("skins").GetProperty(skin);
        var parseMs = startupPerfWatch.Elapsed.TotalMilliseconds;
        // Select the original descriptor's whole-prefab skin when requested, then resolve the
        // original filename through the audited skin->common alias table at construction.
        ApplySkinVariants(prefabs);
        GameLog.I($"[OfficialAdapterPerf] parse_ms={parseMs:F1} skin_ms={startupPerfWatch.Elapsed.TotalMilliseconds - parseMs:F1} prefabs={prefabs.Count}");
        GameLog.D($"[OfficialSkin] selected={skin} label={selectedSkin} same_name_overrides={(replaceAssets ? aliases.EnumerateObject().Count() : 0)}");

        void ApplySkinVariants(JsonNode node)
        {
            // Arrays are walked element by element. Strings directly in an array are not
            // rewritten; only object properties are.
            if (node is JsonArray array) { foreach (var item in array) ApplySkinVariants(item); return; }
            if (node is not JsonObject map) return;
            // Absent StaticStyle values count as zero. An object with either value non-zero keeps
            // its own filenames when skin aliases apply, though component-theme aliases still
            // apply.
            var selectableStaticSkin = Number(map, "StaticStyle") == 0 && Number(map, "StaticStyle2") == 0;
            // ToArray takes a snapshot of the properties, because assigning map[item.Key] while
            // enumerating the live object would throw.
            foreach (var item in map.ToArray())
            {
                if (item.Value is JsonValue value && value.TryGetValue(out string filename))
                {
                    // Component themes are structural text; matching same-name CommonSkin art would
                    // leak the Classic UITemplate chrome into an unrelated imported component theme.
                    if (filename.EndsWith(".tcp") && themeActive && componentAliases.TryGetProperty(filename, out var componentAlias)) map[item.Key] = componentAlias.GetString();
                    else if (replaceAssets && selectableStaticSkin && item.Value is JsonValue candidate && candidate.TryGetValue(out string nativeFilename) && nativeFilename.EndsWith(".tcp") && aliases.TryGetProperty(nativeFilename, out var alias)) map[item.Key] = alias.GetString();
                }
                else if (item.Value is JsonObject || item.Value is JsonArray) ApplySkinVariants(item.Value);
            }
            // When the caller supplied labels for this object's OptionsSource, Options is replaced
            // by one {label} object per string. The dropdown builder prefers Options over its
            // ';'-separated Text.
            if (optionSources is not null && optionSources.TryGetValue(Text(map, "OptionsSource"), out var labels)) map["Options"] = new JsonArray(labels.Select(label => (JsonNode)new JsonObject { ["label"] = label }).ToArray());
            // The skin selector shows the selected skin's label. It is also written into
            // PresentationOverrides, because BuildChildren applies those overrides last and they
            // would otherwise put back the old text.
            if (Text(map, "OptionsSource") == "registered_skins") { map["SelectedText"] = selectedSkin; if (map["PresentationOverrides"] is JsonObject overrides) overrides["SelectedText"] = selectedSkin; }
        }
    }
    /// <summary>
    /// Booleans count as 1 or 0. A missing key or a JSON null gives the fallback. Any other value
    /// must convert to int, or GetValue throws.
    /// </summary>
    private static int Number(JsonObject o, string key, int fallback = 0) => o[key] is { } n ? n.GetValueKind() == JsonValueKind.True ? 1 : n.GetValueKind() == JsonValueKind.False ? 0 : n.GetValue<int>() : fallback;
    private static string Text(JsonObject o, string key, string fallback = "") => (string)o[key] ?? fallback;
    /// <summary>
    /// "#r" becomes a line break. {font_name} becomes the label declared for the current custom
    /// font's name, or the raw name when none is declared. With no custom font, the name used for
    /// the lookup is empty.
    /// </summary>
    private string DisplayText(string text) { var fontName = FontRegistry.CustomFont?.GetFontName() ?? ""; return text.Replace("#r", "\n").Replace("{font_name}", fontLabels.TryGetValue(fontName, out var label) ? label : fontName); }
    /// <summary>
    /// Reads the trailing digits of the Font value, so the default value gives 14. A value with no
    /// trailing digits makes int.Parse throw FormatException, which BuildChildren records in
    /// Missing.
    /// </summary>
    private static int FontSize(JsonObject o) => int.Parse(Regex.Match(Text(o, "Font", "宋体14"), @"(\d+)$").Value);
    /// <summary>
    /// A prefab's document may wrap its content in mhxy_data. Either way MainMap is the root field
    /// map, with ObjList and the per-key "…Map" objects.
    /// </summary>
    private JsonObject Main(string id) { var document = prefabs[id]["document"]; return (document["mhxy_data"] ?? document)["MainMap"].AsObject(); }

    public Control Build(string id, ISet<string> skip = null)
    {
        // Main returns the live contract object. BuildChildren deep-clones each child map before
        // changing it, so building a prefab again sees unchanged data.
        var map = Main(id);
        // LayoutMode is an explicit contract value. Do not infer row/column from the dimensions;
        // original decorative children can fill a narrow layout root and the gap must remain zero.
        var root = ClassicPanelTemplate.MakeOfficialLayout(Text(map, "LayoutMode", "absolute"), Number(map, "GapX"), Number(map, "GapY"), Number(map, "Columns", 1));
        root.Name = id;
        root.MouseFilter = Control.MouseFilterEnum.Ignore;
        root.Size = new Vector2(Number(map, "Width"), Number(map, "Height"));
        // A .tcp Dialog background is added before any child, so it is drawn beneath them. It uses
        // Flag 0 and so keeps its native art size.
        if (Text(map, "Type") == "Dialog" && Text(map, "Filename").EndsWith(".tcp"))
            root.AddChild(Image(new JsonObject(), assets.RootElement.GetProperty("assets").GetProperty(Text(map, "Filename")), 0));
        // The path starts as the bare prefab id, so child paths look like "id.Key".
        // ancestorVisible starts true.
        BuildChildren(root, map, id, true, skip);
        return root;
    }

    /// <summary>Builds a prefab synchronously, bypassing the build queue.</summary>
    public Control BuildImmediate(string id)
    {
        // Clearing the queue makes every Schedule call inside this build run inline. The finally
        // block restores the queue even when the build throws.
        var queue = buildQueue;
        buildQueue = null;
        try { return Build(id); } finally { buildQueue = queue; }
    }

    public void BuildComponents(Control parent, JsonArray components, string rootPrefab)
    {
        // Only the "official_item_grid" factory is supported. Any other factory name throws before
        // the component is placed.
        foreach (var component in components.OfType<JsonObject>())
        {
            Control item = Text(component, "factory") == "official_item_grid" ? ClassicPanelTemplate.MakeOfficialItemGrid((index, button) =>
            {
                GameLog.D($"[OfficialPrefab] empty_slot={index} button={button}");
            }).Item1 : throw new InvalidOperationException("Unregistered component factory: " + Text(component, "factory"));
            // The anchor field must already be in Fields, so call this after the prefab's queued
            // steps have run. The grid goes under the anchor's parent at the anchor's source X/Y.
            var target = Fields[rootPrefab + "." + Text(component, "at")];
            target.GetParent().AddChild(item); item.Position = (Vector2)target.GetMeta("official_position");
            if (Number(component, "replace") != 0) target.Hide();
        }
    }

    /// <summary>Builds each page group under its mount point. A group's initial page is built at
    /// once; the others are built through their own build queue when first shown.</summary>
    public void BuildPages(Control parent, JsonArray groups, string rootPrefab)
    {
        foreach (var group in groups.OfType<JsonObject>())
        {
            var pages = new List<Control>();
            // Each page entry gives a prefab. It may also give flow_at (a flowing mount inside a
            // field), position, at plus offset (placement at a field), clip_rect and title.
            var entries = group["pages"].AsArray().OfType<JsonObject>().ToArray();
            int initial = Number(group, "initial");
            // selector names a GroupButton whose ":index" activations switch pages. buttons lists
            // field names whose order matches the page order.
            string selector = Text(group, "selector"); string[] buttons = group["buttons"]?.AsArray().Select(x => x.GetValue<string>()).ToArray() ?? [];
            for (int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
            {
                var entry = entries[entryIndex];
                var prefab = Text(entry, "prefab");
                var flow = entry["flow_at"] != null;
                // A flow_at mount is a column layout inside the named field, so a taller page
                // pushes its siblings. Any other mount is an absolute node under parent.
                var mount = ClassicPanelTemplate.MakeOfficialLayout(flow ? "column" : "absolute", 0, 0, 1);
                mount.MouseFilter = Control.MouseFilterEnum.Ignore;
                mount.Name = "Page" + entryIndex;
                mount.Visible = entryIndex == initial;
                (flow ? Fields[rootPrefab + "." + Text(entry, "flow_at")] : parent).AddChild(mount);
                pages.Add(mount);
                // Position comes from the entry's position, else from the prefab's own X/Y. An
                // "at" field then overrides both with that field's source position plus any
                // offset.
                void buildPage()
                {
                    var built = Build(prefab);
                    var map = Main(prefab);
                    built.Position = entry["position"] is JsonArray position ? new Vector2(position[0].GetValue<float>(), position[1].GetValue<float>()) : new Vector2(Number(map, "X"), Number(map, "Y"));
                    if (entry["at"] != null)
                    {
                        built.Position = (Vector2)Fields[rootPrefab + "." + Text(entry, "at")].GetMeta("official_position");
                        if (entry["offset"] is JsonArray offset) built.Position += new Vector2(offset[0].GetValue<float>(), offset[1].GetValue<float>());
                    }
                    // The mount becomes the clip rectangle, and the page is moved back by the
                    // mount's origin so it stays where it was on screen. For example, clip
                    // (10,20,100,50) with the page at (30,40) puts the mount at (10,20) and the
                    // page at local (20,20).
                    if (entry["clip_rect"] is JsonArray clip)
                    {
                        mount.Position = new Vector2(clip[0].GetValue<float>(), clip[1].GetValue<float>());
                        mount.Size = new Vector2(clip[2].GetValue<float>(), clip[3].GetValue<float>());
                        mount.ClipContents = true;
                        built.Position -= mount.Position;
                    }
                    mount.AddChild(built);
                }
                // Only the initial page is built now. The others get a pending marker and a
                // builder that runs on first show.
                if (entryIndex == initial) buildPage();
                else
                {
                    pendingPages.Add(prefab);
                    lazyPages[prefab] = () =>
                    {
                        // Each lazy page gets its own queue node under parent. Its Completion is
                        // recorded so callers can wait for it.
                        var pageQueue = new PanelBuildQueue { Name = "PanelPageBuildQueue" };
                        parent.AddChild(pageQueue);
                        PageLoads.Add(pageQueue.Completion);
                        pageQueue.Add(buildPage);
                        // This step is queued after buildPage, so it runs once the page's own
                        // steps have been added. It clears the pending marker, binds the new
                        // page's followers, applies the current font to the page and raises
                        // PageBuilt.
                        pageQueue.Add(() =>
                        {
                            pendingPages.Remove(prefab);
                            BindLayouts();
                            FontRegistry.Instance?.ApplyFontToTree(mount);
                            PageBuilt?.Invoke();
                        });
                    };
                }
            }
            // Shows exactly one page, builds it if still lazy, and keeps the selector group, the
            // toggle buttons and the title in step. It then refreshes layout links, because the
            // set of visible growth targets has changed.
            Action<int> showSource = index =>
            {
                for (int page = 0; page < pages.Count; page++) pages[page].Visible = page == index;
                var prefab = Text(entries[index], "prefab");
                // Remove the lazy marker so a page is never populated a second time.
                if (lazyPages.Remove(prefab, out var build)) build();
                // The selector's group binding is a child node named OfficialGroupBinding.
                // SetSelected updates the highlighted button for an index chosen through code or
                // through a button.
                if (selector.Length != 0) ((OfficialButtonGroupBinding)Fields[rootPrefab + "." + selector].GetNode("OfficialGroupBinding")).SetSelected(index);
                for (int button = 0; button < buttons.Length; button++)
                    if (Fields[rootPrefab + "." + buttons[button]] is Button choice) { choice.ToggleMode = true; choice.ButtonPressed = button == index; }
                if (entries[index]["title"] != null) TitleChanged?.Invoke(Text(entries[index], "title"));
                RefreshLayoutLinks();
            };
            // A selector activation arrives as "root.selector:N" from GroupButton.
            // "root.selector:2" shows page 2, and indexes at or beyond the page count are ignored.
            Activated += path =>
            {
                if (selector.Length != 0 && path.StartsWith(rootPrefab + "." + selector + ":")) { var value = path; int idx = int.Parse(value.Substring(value.LastIndexOf(':') + 1)); if (idx < pages.Count) showSource(idx); }
                // A click on one of the listed buttons shows the page at the same index. Paths
                // outside this root prefab match nothing.
                int button2 = Array.IndexOf(buttons, path.StartsWith(rootPrefab + ".") ? path.Substring(rootPrefab.Length + 1) : ""); if (button2 >= 0) showSource(button2);
            };
            // Shown through Schedule, so with a queue active the selector and button fields exist
            // when showSource looks them up. Without a queue they must already be built.
            Schedule(() => showSource(initial));
            PageGroups.Add((initial, pages.Count, showSource));
            PageRoots.Add(pages.AsReadOnly());
        }
    }

    public void SetGroupItems(string prefab, string fieldName, IReadOnlyList<string> labels, float maxHeight)
    {
        // Rebuilds a GroupButton field with new captions. The original Map template is deep-cloned
        // and its Num and Text are replaced, for example three labels give Num 3 and Text "a;b;c".
        var path = prefab + "." + fieldName;
        var previous = Fields[path];
        var map = Main(prefab)[fieldName + "Map"].DeepClone().AsObject();
        map["Num"] = labels.Count; map["Text"] = string.Join(";", labels);
        // BuildField is called directly, so the X/Y offset that BuildChildren adds is skipped. The
        // old control's position, parent and sibling index are reused instead.
        var rebuilt = BuildField(map, path, true); rebuilt.Name = fieldName;
        var parent = previous.GetParent(); int index = previous.GetIndex(); var position = previous.Position;
        parent.RemoveChild(previous); previous.QueueFree();
        // With a height limit, the group goes into a scroll area as wide as its first button and
        // maxHeight tall. Vertical scrolling has no visible bar and horizontal scrolling is off.
        // MoveChild keeps the original drawing order.
        if (maxHeight > 0) { var scroll = ClassicPanelTemplate.Scroll(); scroll.Position = position; scroll.Size = new Vector2(rebuilt.GetChild<Button>(0).Size.X, maxHeight); scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled; scroll.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever; scroll.AddChild(rebuilt); parent.AddChild(scroll); parent.MoveChild(scroll, index); }
        else { rebuilt.Position = position; parent.AddChild(rebuilt); parent.MoveChild(rebuilt, index); }
        // Fields points at the group itself and not at the scroll wrapper, so later lookups by
        // path still reach the buttons' owner.
        Fields[path] = rebuilt;
        GameLog.I($"[OfficialPrefab] group={path} items={labels.Count} viewport_height={maxHeight}");
    }

    // Builds one item from a list container's retained templates; the returned action
    // unregisters the item's fields again.
    public (Control Template, Dictionary<string, Control> Fields, Action Dispose) CreateListItem(Control container, string template)
    {
        // The item templates are the whole ScrollPanel field JSON stored as metadata when the
        // container was built. template names a "…Map" entry inside it.
        var map = JsonNode.Parse((string)container.GetMeta("official_item_templates"))
            .AsObject()[template + "Map"].DeepClone().AsObject();
        // A new prefix for each call keeps the fields of repeated items from overwriting one
        // another in Fields. For example, the fourth item uses "__list.3".
        var prefix = "__list." + listItemSerial++;
        // The item is built with the queue off, so its fields are registered before the scan below
        // collects them.
        var queue = buildQueue;
        buildQueue = null;
        Control item;
        try { item = BuildField(map, prefix, true); }
        finally { buildQueue = queue; }
        // These registry entries are the template's original fields, not synthetic scene state.
        var keys = Fields.Keys.Where(key => key.StartsWith(prefix + ".")).ToArray();
        // Keys are returned relative to the item, so "__list.3.Icon" becomes "Icon". The Dispose
        // action only unregisters these paths; freeing the nodes is left to the caller.
        var fields = keys.ToDictionary(key => key[(prefix.Length + 1)..], key => Fields[key]);
        return (item, fields, () => { foreach (var key in keys) Fields.Remove(key); });
    }

    /// <summary>
    /// Call this after the custom font changes, so each {font_name} label shows the new font's
    /// label.
    /// </summary>
    public void RefreshFontText() { foreach (var (label, text) in fontTexts) label.SetText(DisplayText(text)); }
    public void BindLayouts()
    {
        // Follower targets are looked up only now, because a target may have been built after its
        // follower. A missing target path throws KeyNotFoundException.
        foreach (var (follower, layout, axis) in pendingFollowers)
        {
            var target = Fields[layout];
            // The follower's current position and the target's declared size are stored as the
            // base that later offsets are measured from.
            followers.Add((follower, target, follower.Position, (Vector2)target.GetMeta("layout_base_size"), axis));
        }
        pendingFollowers.Clear();
        // Followed targets and growth nodes get one Resized connection each, even when they appear
        // in both lists or when this method runs again after a lazy page loads.
        foreach (var node in followers.Select(x => x.Target).Concat(growthTargets.Select(x => x.Node)).Distinct())
            if (!layoutSignals.Contains(node)) { node.Resized += RefreshLayoutLinks; layoutSignals.Add(node); }
        layoutsBound = true;
        RefreshLayoutLinks();
    }

    private void RefreshLayoutLinks()
    {
        if (!layoutsBound) return;
        // Only container growth targets hug their content. A plain node keeps the size its code
        // set.
        foreach (var growth in growthTargets.Where(x => x.Node is Container))
        {
            // Containers that hug their content take their combined minimum size on that axis.
            var wanted = growth.Node.GetCombinedMinimumSize();
            // Each axis is replaced only when its policy is hug. For example, hug width with fixed
            // height takes the minimum width and keeps the current height.
            growth.Node.Size = new Vector2((bool)growth.Node.GetMeta("layout_hug_width") ? wanted.X : growth.Node.Size.X, (bool)growth.Node.GetMeta("layout_hug_height") ? wanted.Y : growth.Node.Size.Y);
        }
        foreach (var link in followers)
        {
            // A follower moves by its target's growth on one axis. With a target base height of
            // 100 now 130 on axis "y", a follower based at (10,200) moves to (10,230).
            var delta = link.Target.Size - link.BaseSize;
            link.Node.Position = link.Base + (link.Axis == "x" ? new Vector2(delta.X, 0) : new Vector2(0, delta.Y));
        }
        // The largest growth per axis over visible targets, starting from zero so shrinking never
        // goes below zero. Growths (0,30) and (20,10) give (20,30).
        var growthSize = Vector2.Zero;
        foreach (var growth in growthTargets)
            if (growth.Node.IsVisibleInTree())
                growthSize = growthSize.Max(growth.Node.Size - growth.BaseSize);
        if (growthSize == contentGrowth) return;
        contentGrowth = growthSize;
        ContentGrowthChanged?.Invoke(growthSize);
        GameLog.D($"[OfficialLayout] content_growth={growthSize}");
    }

    private static void ApplySourceLocator(JsonObject field, Vector2 parentSize)
    {
        static Vector2 Pair(JsonObject source, string key, Vector2 fallback) =>
            source[key] is JsonArray values ? new Vector2(values[0].GetValue<float>(), values[1].GetValue<float>()) : fallback;
        // Only fields with both AnchoredPosition and SizeDelta are converted. Other fields keep
        // their own X, Y, Width and Height.
        if (field["AnchoredPosition"] is not JsonArray position || field["SizeDelta"] is not JsonArray size) return;
        // Anchors and pivot default to (0,1): the left edge and, because source Y grows upward,
        // the top edge.
        var min = Pair(field, "AnchorMin", new Vector2(0, 1));
        var max = Pair(field, "AnchorMax", new Vector2(0, 1));
        var pivot = Pair(field, "Pivot", new Vector2(0, 1));
        var joint = Pair(field, "AnchoredPositionOffset", Vector2.Zero);
        var minOffset = Pair(field, "OffsetMin", Vector2.Zero);
        var maxOffset = Pair(field, "OffsetMax", Vector2.Zero);
        var extent = new Vector2(size[0].GetValue<float>(), size[1].GetValue<float>());
        var type = Text(field, "Type");
        var decorativeStaticImage = (type is "Image" or "Animate") && Number(field, "Flag") == 0;
        // Image/Animate Flag=0 keep their native art rectangle: no pivot shift and no resize.
        // Every other source control uses ordinary pivot locator semantics.
        var decorativeLowerArt = decorativeStaticImage;
        // Converts to a top-left origin: x is measured from the anchor, and y is flipped because
        // source positions grow upward. Parent 200x100, anchors (0,1), position (10,-20) gives x
        // 10 and y 20 before the pivot shift.
        var x = parentSize.X * min.X + position[0].GetValue<float>() + joint.X + minOffset.X;
        var y = parentSize.Y * (1 - max.Y) - position[1].GetValue<float>() - joint.Y - maxOffset.Y;
        if (!decorativeLowerArt)
        {
            // The pivot shift turns the pivot point into the top-left corner. Size 50x30 with
            // pivot (0.5,0.5) moves (10,20) to (-15,5). Width adds the parent span between
            // anchors, so anchors 0 and 1 on a 200 parent with SizeDelta -20 give 180.
            x -= extent.X * pivot.X;
            y -= extent.Y * (1 - pivot.Y);
            field["Width"] = (int)Math.Round(parentSize.X * (max.X - min.X) + extent.X + maxOffset.X - minOffset.X);
            field["Height"] = (int)Math.Round(parentSize.Y * (max.Y - min.Y) + extent.Y + maxOffset.Y - minOffset.Y);
        }
        // X and Y are rounded to whole pixels. BuildChildren then adds them to whatever offset the
        // built control already carries.
        field["X"] = (int)Math.Round(x);
        field["Y"] = (int)Math.Round(y);
    }

    private static void ApplyContainerSizing(Control node, JsonObject field)
    {
        // Width and height policies are fixed (the default), hug or fill. They decide the minimum
        // size a container gives this child.
        var width = Text(field, "WidthPolicy", "fixed");
        var height = Text(field, "HeightPolicy", "fixed");
        // A Flag 0 button is sized from its art during the build, so its built size counts as the
        // declared size. Other fields use Width and Height, falling back to the built size.
        var declared = Text(field, "Type") == "Button" && Number(field, "Flag") == 0 ? node.Size : new Vector2(Number(field, "Width", (int)node.Size.X), Number(field, "Height", (int)node.Size.Y));
        // The hug width of a label is its content width. Any other non-fixed width uses MinWidth.
        // A non-fixed label height is its content height, and other controls use MinHeight.
        node.CustomMinimumSize = new Vector2(
            width == "fixed" ? declared.X : (width == "hug" && node is RichTextDisplay label ? label.ContentWidth : Number(field, "MinWidth")),
            height == "fixed" ? declared.Y : (node is RichTextDisplay labelH ? labelH.ContentHeight : Number(field, "MinHeight")));
        // A value of 0 clears both expand and fill, so a non-fill child stays at its minimum size.
        node.SizeFlagsHorizontal = width == "fill" ? Control.SizeFlags.ExpandFill : 0;
        node.SizeFlagsVertical = height == "fill" ? Control.SizeFlags.ExpandFill : 0;
    }

    private void BuildChildren(Control parent, JsonObject map, string path, bool ancestorVisible, ISet<string> skip = null)
    {
        var list = map["ObjList"] as JsonArray;
        // A field with no ObjList has no children. No steps are scheduled for it, not even the
        // final centering and scrollbar pass.
        if (list == null) return;
        // Containers take children in ObjList order; free composites take them in reverse order.
        foreach (var key in parent is Container ? list.Select(n => n.GetValue<string>()) : list.Select(n => n.GetValue<string>()).Reverse())
            if (skip == null || !skip.Contains(key)) Schedule(() =>
            {
                // The child map is deep-cloned because the overlays below change it, while the
                // contract object is shared by every build of this prefab.
                var field = map[key + "Map"].DeepClone().AsObject();
                // State-keyed overlays from Status3.base apply to the same control instance.
                var status = (map["Status3"]?["base"] as JsonObject)?[Text(field, "Type") + "|" + Text(field, "Name")];
                if (status is JsonObject statusOverride)
                    foreach (var item in statusOverride) field[item.Key] = item.Value?.DeepClone();
                // Only free (non-container) parents use anchor locating. A container places its
                // children by flow instead.
                if (!(parent is Container)) ApplySourceLocator(field, parent.Size);
                // Presentation overrides come after the locator, so an overridden Width, Height, X
                // or Y replaces the computed value.
                if (field["PresentationOverrides"] is JsonObject presentation) foreach (var item in presentation) field[item.Key] = item.Value?.DeepClone();
                // With a BindingName, the last segment of the parent path is replaced. Parent path
                // "Root.A" with BindingName "B" gives "Root.B". Without one, the key is appended,
                // giving "Root.A.Key".
                var childPath = field["BindingName"] is { } binding ? $"{path[..path.LastIndexOf('.')]}.{Text(field, "BindingName")}" : $"{path}.{key}";
                // PresentationVisible, when present, wins over Hided. Hided falls back to Hide,
                // and an absent value means visible.
                var visible = field["PresentationVisible"] is { } presentationVisible ? Number(field, "PresentationVisible") != 0 : Number(field, "Hided", Number(field, "Hide")) == 0;
                try
                {
                    // Visibility passed down combines this field with all its ancestors. A hidden
                    // Animate uses it to delay its animation.
                    var child = BuildField(field, childPath, ancestorVisible && visible);
                    if (child == null) return;
                    child.Name = key;
                    child.SetMeta("official_control_type", Text(field, "Type"));
                    if (field["SourceInfo"] is JsonObject sourceInfo) child.SetMeta("source_info", sourceInfo.ToJsonString());
                    // Stores the final source X/Y, which pages and components use as the place to
                    // put things at this field.
                    child.SetMeta("official_position", new Vector2(Number(field, "X"), Number(field, "Y")));
                    if (parent is Container) ApplyContainerSizing(child, field);
                    else child.Position += new Vector2(Number(field, "X"), Number(field, "Y"));
                    // Native Dock fields select a parent edge/center and interpret Position as inset.
                    if (!(parent is Container) && field["Dock"] is JsonArray dock && field["DockPivot"] is JsonArray pivot)
                        child.Position += new Vector2(parent.Size.X * dock[0].GetValue<float>() - child.Size.X * pivot[0].GetValue<float>(), parent.Size.Y * dock[1].GetValue<float>() - child.Size.Y * pivot[1].GetValue<float>());
                    child.Visible = visible;
                    // Alpha runs 0–255 and defaults to opaque, so 128 gives about half opacity.
                    child.Modulate = new Color(1, 1, 1, Number(field, "Alpha", 255) / 255f);
                    parent.AddChild(child);
                    // A child is registered only after it is added to its parent, so a path in
                    // Fields always leads to a node in the tree.
                    Fields[childPath] = child;
                    // The follow target is a sibling: FollowLayout names a key under the same
                    // parent path. The axis defaults to "y".
                    if (field["FollowLayout"] != null) pendingFollowers.Add((child, childPath[..childPath.LastIndexOf('.')] + "." + Text(field, "FollowLayout"), Text(field, "FollowAxis", "y")));
                    if (Number(field, "GrowWindow") != 0)
                    {
                        growthTargets.Add((child, new Vector2(Number(field, "Width"), Number(field, "Height"))));
                        child.SetMeta("layout_hug_width", Text(field, "WidthPolicy") == "hug");
                        child.SetMeta("layout_hug_height", Text(field, "HeightPolicy") == "hug");
                        // The refresh is deferred because containers finish their layout after the
                        // minimum size changes. Refreshing at once would read stale sizes.
                        child.MinimumSizeChanged += () => Callable.From(RefreshLayoutLinks).CallDeferred();
                    }
                    if (field["FollowLayout"] != null || Number(field, "GrowWindow") != 0) child.SetMeta("layout_constraint", true);
                    // Every child stores its declared size, so any field can be a follow target.
                    // BindLayouts reads this base.
                    child.SetMeta("layout_base_size", new Vector2(Number(field, "Width"), Number(field, "Height")));
                    Created++;
                }
                catch (Exception exception) { Missing.Add(childPath + " [" + (ancestorVisible && visible ? "visible" : "hidden") + "] " + exception.Message); }  // unsupported source bit/type must be visible
            });
        // Queued after the child steps. Both passes look up children that those steps create.
        Schedule(() =>
        {
            CenterReadOnlyText(parent);
            BindSourceScrollbars(map, path);
        });
    }

    private static void CenterReadOnlyText(Control parent)
    {
        // Labels whose origin lies inside an Edit control are centered in that control's rectangle.
        var edits = parent.GetChildren().OfType<Control>().Where(node => node.HasMeta("official_control_type")
            && (string)node.GetMeta("official_control_type") == "Edit").ToArray();
        // Only direct children are checked. A label is placed over the first Edit whose rectangle
        // contains the label's position.
        foreach (var label in parent.GetChildren().OfType<RichTextDisplay>())
        {
            var edit = edits.FirstOrDefault(edit => new Rect2(edit.Position, edit.Size).HasPoint(label.Position));
            if (edit == null) continue;
            label.SetFixedWidth(edit.Size.X); label.CustomMinimumSize = Vector2.Zero;
            // The height is the larger of the edit's height and the text's height. For an edit
            // 120x24 with a content height of 30, the label is 30 tall and starts 3 pixels above
            // the edit.
            var height = Mathf.Max(edit.Size.Y, label.ContentHeight);
            label.SetHeight(height); label.Size = new Vector2(edit.Size.X, height);
            label.Position = edit.Position + new Vector2(0, (edit.Size.Y - height) / 2);
            label.SetHorizontalCenter(true); label.SetVerticalCenter(true);
            GameLog.D($"[OfficialText] centered label={label.Name} field={edit.Name}");
        }
    }

    private void BindSourceScrollbars(JsonObject map, string path)
    {
        var keys = map["ObjList"].AsArray().Select(key => key.GetValue<string>()).ToArray();
        foreach (var key in keys)
        {
            var field = map[key + "Map"].AsObject();
            // Only a ScrollPanel that names a scroll bar is paired. Such a panel was built wrapped
            // in a ScrollContainer, because its Scroll value starts with "srl", so the cast below
            // is valid.
            if (Text(field, "Type") != "ScrollPanel" || Text(field, "Scroll").Length == 0) continue;
            // Pair the ScrollPanel with the VScrollSingle named by its Scroll field ("srl" + Name).
            if (keys.FirstOrDefault(name => Text(map[name + "Map"].AsObject(), "Type") == "VScrollSingle"
                && "srl" + Text(map[name + "Map"].AsObject(), "Name") == Text(field, "Scroll")) is not { } target) continue;
            // Both the panel and the bar's host must have built. A field recorded in Missing makes
            // this lookup throw.
            var scroll = (ScrollContainer)Fields[path + "." + key];
            var host = Fields[path + "." + target];
            var sourceBar = map[target + "Map"].AsObject();
            // The visible bar replaces the native one. It is created at the host's size and uses
            // its own skin's first frame and margins for the thumb.
            var bar = new ClassicScrollBar { Size = host.Size };
            var skin = assets.RootElement.GetProperty("assets").GetProperty(Text(sourceBar, "Filename"));
            var source = ClassicAssetLoader.LoadWas(skin.GetProperty("resource").GetString());
            var thumbMargins = skin.GetProperty("margins_lrtb");
            var thumbInsets = new Vector4I(thumbMargins[0].GetInt32(), thumbMargins[1].GetInt32(), thumbMargins[2].GetInt32(), thumbMargins[3].GetInt32());
            // The wiring waits for Ready, when the bar's first child is looked up as the visual
            // ScrollBar.
            bar.Ready += () =>
            {
                if (bar.GetChild<ScrollBar>(0) is not { } visual || scroll.GetVScrollBar() is not { } native) return;
                void sync()
                {
                    // Copies the native range into the visual bar. The host is hidden when the
                    // content fits, for example MaxValue 100 with Page 120.
                    visual.MaxValue = native.MaxValue; visual.Page = native.Page; visual.Value = native.Value;
                    host.Visible = scroll.Visible && native.MaxValue > native.Page;
                }
                // The thumb frame comes from the bar's own skin.
                bar.ApplySourceThumb(source.Frames[0, 0], thumbInsets);
                scroll.VisibilityChanged += sync;
                native.Changed += sync;
                native.ValueChanged += _ => sync();
                // Dragging the visual bar scrolls the panel. The panel's own changes reach the bar
                // through sync above.
                bar.OnValueChanged += value => scroll.ScrollVertical = (int)value;
                sync();
                GameLog.D($"[OfficialScrollLink] content={path}.{key} bar={target}");
            };
            host.AddChild(bar);
        }
    }
    private Control Image(JsonObject field, JsonElement asset, int flag)
    {
        var source = asset.GetProperty("source_key");
        // A non-zero flag on art without a known nine-slice grid is drawn as a stretched card. So
        // a nine-slice only comes from art with a known grid.
        var regenerateNineSlice = flag != 0 && !asset.GetProperty("grid_known").GetBoolean();
        if (flag == 0 || regenerateNineSlice)
        {
            // Flag=0 is native Size semantics: the first frame is drawn at its own size.
            var panel = ClassicPanelTemplate.MakeCard(0, 0, asset.GetProperty("first_frame").GetString());
            panel.MouseFilter = Control.MouseFilterEnum.Ignore;
            panel.Size = new Vector2(asset.GetProperty("width").GetInt32(), asset.GetProperty("height").GetInt32());
            // SkinStretch, or a stretched card, takes the field's Width and Height instead of the
            // art's native size.
            if (Number(field, "SkinStretch") != 0 || regenerateNineSlice) panel.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            // Native WAS frame origin occupies Size's top-left even for Animate controls.
            panel.Position = new Vector2(-source[0].GetInt32(), -source[1].GetInt32());
            // Pivot y is measured upward. Size 40x20 with pivot (0.5,0.5) moves the art left 20
            // and up 10.
            if (field["Pivot"] is JsonArray pivot) panel.Position -= new Vector2((int)(panel.Size.X * pivot[0].GetValue<float>()), (int)(panel.Size.Y * (1 - pivot[1].GetValue<float>())));
            panel.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
            if (Text(field, "Type") == "Animate")
            {
                panel.Name = Text(field, "Name");
                var animation = new OfficialAnimateBinding();
                panel.AddChild(animation);
                // Animation defaults: speed 3, start frame 0, looping on, mode 0.
                animation.Configure(panel, ClassicAssetLoader.LoadWas(asset.GetProperty("resource").GetString()),
                    Number(field, "AniSpeed", 3), Number(field, "Frame"), Number(field, "PlayLoop", 1) != 0,
                    Number(field, "AniMode"));
            }
            return panel;
        }
        if (!asset.GetProperty("grid_known").GetBoolean())
            // Nine-slice rendering requires a reviewed per-row source border.
            throw new InvalidOperationException("Source nine-slice row missing: " + Text(field, "Filename"));
        // Borders are stored in "left top right bottom" order.
        var border = asset.GetProperty("margins_lrtb");
        // The second and third stored margins are swapped when building the Vector4I for the
        // nine-slice. A non-positive Width or Height falls back to the art's native size.
        return ClassicPanelTemplate.MakeSourceNineSlice(asset.GetProperty("first_frame").GetString(),
            new Vector4I(border[0].GetInt32(), border[2].GetInt32(), border[1].GetInt32(), border[3].GetInt32()),
            new Vector2(Number(field, "Width") > 0 ? Number(field, "Width") : asset.GetProperty("width").GetInt32(),
                Number(field, "Height") > 0 ? Number(field, "Height") : asset.GetProperty("height").GetInt32()));
    }
    private Control ItemGrid(JsonObject field, string path)
    {
        // ItemBox NewType=0 is a fixed 4x5 grid of 50x50 slots with background, hover and
        // selected art plus their declared offsets.
        Func<string, JsonObject> threeState = filename =>
        {
            // Gives one art state's first frame, native size and source key. A filename missing
            // from the catalog throws.
            var asset = assets.RootElement.GetProperty("assets").GetProperty(filename);
            var sourceKey = asset.GetProperty("source_key");
            return new JsonObject {
                ["resource"] = asset.GetProperty("first_frame").GetString(),
                ["width"] = asset.GetProperty("width").GetInt32(), ["height"] = asset.GetProperty("height").GetInt32(),
                ["source_key"] = new JsonArray(sourceKey[0].GetInt32(), sourceKey[1].GetInt32()) };
        };
        var cells = new JsonArray();
        // Cells are 50x50 on a 51 pixel pitch starting at 1, so row 3, column 4 sits at (205,154).
        for (int row = 0; row < 4; row++) for (int column = 0; column < 5; column++) cells.Add(new JsonObject {
            ["position"] = new JsonArray(1 + column * 51, 1 + row * 51), ["size"] = new JsonArray(50, 50) });
        var specification = new JsonObject {
            ["cells"] = cells,
            ["placement_offset"] = new JsonArray(0, 0),
            ["overlay_offset"] = new JsonArray(Number(field, "OffX"), Number(field, "OffY")),
            ["selected_offset"] = new JsonArray(Number(field, "SelOffX"), Number(field, "SelOffY")),
            ["background_offset"] = new JsonArray(Number(field, "BkImgOffX"), Number(field, "BkImgOffY")),
            ["assets"] = new JsonObject {
                ["background"] = threeState(Text(field, "BkImg", "image/item.tcp")),
                ["hover"] = threeState(Text(field, "SelectingFile", "button/itemselecting.tcp")),
                ["selected"] = threeState(Text(field, "SelectedFile", "button/itemselected.tcp")) } };
        // The document is disposed when ItemGrid returns, so its root element is only valid during
        // the factory call.
        using var document = JsonDocument.Parse(specification.ToJsonString());
        var (control, binding) = ClassicPanelTemplate.MakeOfficialItemGrid(document.RootElement, (index, button) =>
            GameLog.D($"[OfficialPrefab] slot={path}:{index} button={button}"));
        // The binding is kept with the field path so callers can fill the grid's slots later.
        ItemGrids.Add((path, binding));
        return control;
    }
    private Control BuildField(JsonObject field, string path, bool visible)
    {
        var type = Text(field, "Type"); var filename = Text(field, "Filename");
        // The capability table is checked before anything else. An unlisted type throws, and
        // BuildChildren records it in Missing.
        if (!capabilities.RootElement.GetProperty("types").TryGetProperty(type, out _)) throw new InvalidOperationException("Unregistered source control capability: " + type);
        // Types with their own layout or empty art are handled before the art lookup near the end.
        // They need no catalog entry for Filename.
        if (type == "Progress")
        {
            // Static zero state: the front image sits in a zero-width clip.
            var host = ClassicPanelTemplate.Node();
            host.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            host.MouseFilter = Control.MouseFilterEnum.Ignore;
            // The clip starts at zero width, so the front image is fully hidden.
            var progress = ClassicPanelTemplate.Node(); progress.Name = "OfficialProgressClip"; progress.Size = new Vector2(0, host.Size.Y);
            progress.ClipContents = true; progress.MouseFilter = Control.MouseFilterEnum.Ignore;
            progress.AddChild(Image(field, assets.RootElement.GetProperty("assets").GetProperty(Text(field, "FrontImg")), 3));
            host.AddChild(progress);
            return host;
        }
        // A Button with neither art nor text also becomes an empty placeholder. This check runs
        // before the Button branch, which would otherwise fail the art lookup.
        if (type is "CharacterAnimate" or "MaskImage" || type == "Button" && filename.Length == 0 && Text(field, "Text").Length == 0)
        {
            // Native CharacterAnimate is an author-filled actor/composite slot and MaskImage
            // receives ImageList frames at runtime. Their empty Filename is not button art.
            var layout = ClassicPanelTemplate.Node(); layout.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            layout.MouseFilter = Control.MouseFilterEnum.Ignore;
            layout.SetMeta("official_empty_presentation", type); return layout;
        }
        if (type == "Layout")
        {
            var layout = ClassicPanelTemplate.Node(); layout.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            layout.ClipContents = true;
            layout.MouseFilter = Control.MouseFilterEnum.Ignore;
            if (Number(field, "NeedBk") != 0)
                layout.AddChild(Image(field, assets.RootElement.GetProperty("assets").GetProperty(filename), 3));
            // The text wraps at the layout's width. Background art is added first, so it is drawn
            // beneath the text.
            var text = DisplayText(Text(field, "Text"));var fontSize = FontSize(field); var wrapWidth = layout.Size.X;
            var label = ClassicText.Rich(text, fontSize, null, 0, false, wrapWidth);
            label.SetVerticalCenter(false); label.SetOutline(Colors.Black, Number(field, "EdgeLen"));
            // The raw text is kept so RefreshFontText can put in a different font name later.
            if (Text(field, "Text").Contains("{font_name}")) fontTexts.Add((label, Text(field, "Text")));
            layout.AddChild(label);
            return layout;
        }
        if (type == "Border")
        {
            // Colors are 0xRRGGBB integers. 0x336699 unpacks to red 0x33, green 0x66 and blue
            // 0x99, each divided by 255.
            var panel = ClassicPanelTemplate.MakeBorderPanel(); int border = Number(field, "BColor"), fill = Number(field, "Color");
            // BColor is the outer edge and Color the inner edge.
            ClassicPanelTemplate.ApplyPanelBg(panel, new Color((border>>16&255)/255f,(border>>8&255)/255f,(border&255)/255f),
                new Color((fill>>16&255)/255f,(fill>>8&255)/255f,(fill&255)/255f), 1);
            panel.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            panel.Position = new Vector2(0, -panel.Size.Y); // NativeY is the edge's bottom-left corner.
            panel.MouseFilter = Control.MouseFilterEnum.Ignore;
            return panel;
        }
        if (type == "Panel" || type == "ShadowPanel" || type == "UserControl")
        {
            var root = ClassicPanelTemplate.MakeOfficialLayout(Text(field, "LayoutMode", "absolute"), Number(field, "GapX"), Number(field, "GapY"), Number(field, "Columns", 1));
            root.MouseFilter = Control.MouseFilterEnum.Ignore;
            // The Alignment integer is cast straight to BoxContainer.AlignmentMode.
            if (root is BoxContainer box) box.Alignment = (BoxContainer.AlignmentMode)Number(field, "Alignment");
            root.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            // Only declared source policy grows a containment root's parent constraint.
            if (root is Container) root.CustomMinimumSize = new Vector2(Text(field, "WidthPolicy") == "fixed" ? root.Size.X : 0, Text(field, "HeightPolicy") == "fixed" ? root.Size.Y : 0);
            // This field is passed as the map, so its own ObjList and "…Map" entries give the
            // children, with paths under this field's path.
            BuildChildren(root, field, path, visible);
            // A declared BackgroundAsset wraps the panel in a card using that art.
            if (Text(field, "BackgroundAsset").Length != 0)
            {
                var image = assets.RootElement.GetProperty("assets").GetProperty(Text(field, "BackgroundAsset"));
                // The card takes Padding and the art's first margin. The returned card, not the
                // inner layout, is what gets registered under this path.
                var padding = Number(field, "Padding");
                var wasPadding = image.GetProperty("margins_lrtb")[0].GetInt32();
                var card = ClassicPanelTemplate.MakeCard(padding, wasPadding, image.GetProperty("resource").GetString());
                card.AddChild(root);
                return card;
            }
            return root;
        }
        if (type == "RefPanel")
        {
            // Only the file name part of UIName is matched, ignoring case, against each prefab's
            // "name". The first match wins, and no match throws.
            var name = Path.GetFileName(Text(field, "UIName"));
            var target = prefabs.FirstOrDefault(p => string.Equals(p.Value["name"].GetValue<string>(), name, StringComparison.OrdinalIgnoreCase));
            if (target.Value == null) throw new InvalidOperationException("Unresolved original reference: " + name);
            var root = ClassicPanelTemplate.Node(); root.MouseFilter = Control.MouseFilterEnum.Ignore;
            // Recursively build the referenced original prefab inside this RefPanel origin.
            var source = Main(target.Key); root.Size = new Vector2(Number(field, "Width", Number(source, "Width")), Number(field, "Height", Number(source, "Height")));
            BuildChildren(root, source, path, visible);
            return root;
        }
        if (type == "DropDownListComp" || type == "SJFDropDownListComp")
        {
            // Options from the contract, which may have come from optionSources, win. Otherwise
            // Text is split on ';' with empty entries dropped, so "a;;b" gives two options.
            var options = field["Options"]?.AsArray().OfType<JsonObject>().ToArray() ?? Text(field, "Text").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(value => new JsonObject { ["label"] = value }).ToArray();
            // The list template is rewritten in this deep-cloned field. When the ScrollPanel is
            // built as a child, it produces one item per option under "….ScrollPanelItem.ItemN".
            if (field["ScrollPanelItemMap"] is JsonObject list && list["PanelITEMMap"] is JsonObject item)
            {
                var width = Number(list, "Width");
                list["PresentationOverrides"] = new JsonObject {
                    ["Width"] = width,
                };
                var items = new JsonArray();
                foreach (var option in options)
                {
                    // Each option gets its own copy of the item template. Its button fills the row
                    // and shows the option's label.
                    var itemField = item.DeepClone().AsObject();
                    itemField["LayoutMode"] = "row"; itemField["WidthPolicy"] = "fill"; itemField["HeightPolicy"] = "fixed";
                    itemField["ButtonElemMap"]["WidthPolicy"] = "fill";
                    itemField["Width"] = width;
                    itemField["ButtonElemMap"]["Text"] = Text(option, "label");
                    itemField["ButtonElemMap"]["PresentationOverrides"] = new JsonObject { ["Width"] = width };
                    items.Add(itemField);
                }
                if (options.Length > 0)
                {
                    // The list shrinks to fit the options. A 200 pixel panel with 3 options of 23
                    // shows 69, and the background shrinks by the same 131.
                    int panelHeight = Number(list, "Height"), visibleHeight = Math.Min(panelHeight, options.Length * Number(list, "ItemHeight", Number(item, "Height")));
                    list["PresentationOverrides"]["Height"] = visibleHeight;
                    // The list background shrinks by the same amount as the visible list.
                    if (field["ImageBkMap"] is JsonObject backgroundField)
                        backgroundField["PresentationOverrides"] = new JsonObject { ["Height"] = Number(backgroundField, "Height") - panelHeight + visibleHeight };
                }
                // ScrollItems makes the ScrollPanel build wrap the list in a ScrollContainer. That
                // is the type the list is cast to later.
                list["ItemsLayout"] = "column"; list["Items"] = items; list["GridColumns"] = 1; list["GridStep"] = new JsonArray(0f, (float)Number(list, "ItemHeight", Number(item, "Height")));
                list["ScrollItems"] = true;
            }
            var root = ClassicPanelTemplate.Node(); root.Size = new Vector2(Number(field, "Width"), Number(field, "Height")); root.MouseFilter = Control.MouseFilterEnum.Ignore;
            BuildChildren(root, field, path, visible);
            // The dropdown is assembled after its children's steps, because it moves children it
            // looks up by path into a header and a popup.
            Schedule(() =>
            {
                var selected = Fields.TryGetValue(path + ".RichLabelSel", out var chosen) ? chosen : null;
                var selectedLabel = selected as RichTextDisplay;
                // If any option carries a font file, the selected text is the {font_name}
                // placeholder and is registered for font refresh. Otherwise it shows SelectedText,
                // then DefaultTxt.
                if (selectedLabel != null) { var proportional = options.Any(option => option["font_file"] != null); var text = proportional ? "{font_name}" : Text(field, "SelectedText", Text(field, "DefaultTxt", "")); selectedLabel.SetText(DisplayText(text)); if (proportional) fontTexts.Add((selectedLabel, text)); }
                root.SetMeta("official_choice_path", path);
                var arrow = (Button)Fields[path + ".ButtonArrow"];
                var header = ClassicPanelTemplate.HBox(0); header.Name = "DropdownHeader"; header.MouseFilter = Control.MouseFilterEnum.Ignore;
                // The header row starts at the arrow's source Y and has the arrow's height.
                header.Position = new Vector2(0, Number(field["ButtonArrowMap"].AsObject(), "Y")); header.Size = new Vector2(root.Size.X, arrow.Size.Y);
                var valuePanel = ClassicPanelTemplate.PanelC(); valuePanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                valuePanel.MouseFilter = Control.MouseFilterEnum.Ignore;
                ClassicPanelTemplate.ApplyStylebox(valuePanel, new StyleBoxEmpty(), "panel");
                root.AddChild(header); header.AddChild(valuePanel);
                MoveUnder(Fields[path + ".ImageLabelBk"], valuePanel);
                // The text inset is the label's X minus the value background's X. Label X 8 and
                // background X 2 give 6 pixels on each side.
                int textPadding = Number(field["RichLabelSelMap"].AsObject(), "X") - Number(field["ImageLabelBkMap"].AsObject(), "X");
                // The selected value keeps its source inset from the value background.
                var valueMargin = ClassicPanelTemplate.Margin(textPadding); valueMargin.AddThemeConstantOverride("margin_top", 0); valueMargin.AddThemeConstantOverride("margin_bottom", 0);
                valueMargin.MouseFilter = Control.MouseFilterEnum.Ignore; valuePanel.AddChild(valueMargin);
                MoveUnder(selected, valueMargin); selected.CustomMinimumSize = Vector2.Zero;
                selected.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; selected.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
                // The fixed text width is the root width minus the arrow and both insets. A 120
                // wide root with a 20 wide arrow and inset 6 gives 88.
                if (selected is RichTextDisplay selectedText) { selectedText.SetAutoHeight(false); selectedText.SetFixedWidth(root.Size.X - arrow.Size.X - textPadding * 2); selectedText.SetHeight(arrow.Size.Y); selectedText.CustomMinimumSize = Vector2.Zero; selectedText.SetVerticalCenter(true); }
                // Keeps the wrap width in step when the margin is resized, but only while there is
                // room left after the insets.
                valueMargin.Resized += () => { if (selected is RichTextDisplay text && valueMargin.Size.X > textPadding * 2) text.SetFixedWidth(valueMargin.Size.X - textPadding * 2); };
                MoveUnder(arrow, header);
                // Fixing the arrow's minimum size keeps the header box from shrinking it.
                arrow.CustomMinimumSize = arrow.Size;
                foreach (var arrow_state in new[] { "ImageArrowUp", "ImageArrowDown" })
                    if (Fields.TryGetValue(path + "." + arrow_state, out var marker)) { MoveUnder(marker, arrow); marker.Position = (arrow.Size - marker.Size) / 2; }
                // The open list lives in a separate top-level panel so it does not change flow dimensions.
                var popup = ClassicPanelTemplate.PanelC(); popup.Name = "DropdownPopup"; popup.TopLevel = true; popup.ZIndex = 20;
                popup.MouseFilter = Control.MouseFilterEnum.Stop;
                ClassicPanelTemplate.ApplyStylebox(popup, new StyleBoxEmpty(), "panel");
                var listSpec = field["ScrollPanelItemMap"].AsObject();
                var backgroundSpec = field["ImageBkMap"].AsObject();
                // The list is inset from the popup background by the source offset difference,
                // clamped at zero. The top inset is used for both the top and bottom margins.
                var listLeft = Math.Max(0, Number(listSpec, "X") - Number(backgroundSpec, "X"));
                var topInset = Math.Max(0, Number(listSpec, "Y") - Number(backgroundSpec, "Y"));
                var listMargin = ClassicPanelTemplate.Margin(listLeft);
                listMargin.AddThemeConstantOverride("margin_top", topInset); listMargin.AddThemeConstantOverride("margin_bottom", topInset);
                listMargin.MouseFilter = Control.MouseFilterEnum.Ignore;
                var contents = ClassicPanelTemplate.HBox(listLeft); contents.MouseFilter = Control.MouseFilterEnum.Ignore;
                root.AddChild(popup); popup.AddChild(listMargin); listMargin.AddChild(contents);
                var list = (ScrollContainer)Fields[path + ".ScrollPanelItem"];
                // Visible list height is the item count times the item height (default 23), capped
                // at the declared height.
                list.CustomMinimumSize = new Vector2(0, Math.Min(Number(listSpec, "Height"), options.Length * Number(listSpec, "ItemHeight", 23)));
                list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                MoveUnder(list, contents);
                // The list's first child is its inner content container. It is set to fill the
                // list's width.
                var canvas = list.GetChild<Control>(0);
                canvas.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; canvas.CustomMinimumSize = Vector2.Zero;
                // SetPressedNoSignal keeps programmatic selection from emitting presses.
                Action<int> show = index => { for (int option = 0; option < options.Length; option++) if (Fields[path + ".ScrollPanelItem.Item" + option + ".ButtonElem"] is Button choice) choice.SetPressedNoSignal(option == index); if (selected is RichTextDisplay text) text.SetText(index >= 0 && index < options.Length ? Text(options[index], "label") : ""); };
                for (int i = 0; i < options.Length; i++)
                {
                    var choice = (Button)Fields[path + ".ScrollPanelItem.Item" + i + ".ButtonElem"];
                    var optionLabel = choice.GetNode<Label>("OfficialCaption");
                    // Each option grows to its caption plus the value inset on both sides.
                    void updateChoiceSize()
                    {
                        // An option's width is its caption plus both insets. A hugging dropdown
                        // then recomputes its own width.
                        choice.CustomMinimumSize = new Vector2(optionLabel.GetCombinedMinimumSize().X + textPadding * 2, Number(listSpec, "ItemHeight", 23));
                        if (Text(field, "WidthPolicy") == "hug") adjustFlow();
                    }
                    optionLabel.MinimumSizeChanged += updateChoiceSize; updateChoiceSize();
                }
                // An optional source scroll bar sits to the right of the list and stretches to the
                // list's height.
                if (Fields.TryGetValue(path + ".VScrollSingleBar", out var bar)) { bar.CustomMinimumSize = new Vector2(bar.Size.X, 0); bar.SizeFlagsVertical = Control.SizeFlags.ExpandFill; MoveUnder(bar, contents); }
                // The background is moved into the popup at child index 0, so it is drawn behind
                // the list.
                MoveUnder(Fields[path + ".ImageBk"], popup); popup.MoveChild(Fields[path + ".ImageBk"], 0);
                header.MinimumSizeChanged += adjustFlow;
                adjustFlow();
                void adjustFlow()
                {
                    // The height always follows the header. The width follows the widest caption
                    // only for the hug policy. Captions of 40 and 60 with inset 6 and arrow 20
                    // give 92.
                    float height = header.GetCombinedMinimumSize().Y;
                    // A hugging dropdown spans its widest option caption plus insets and the arrow.
                    float width = Text(field, "WidthPolicy") == "hug"
                        ? options.Select((_, index) => ((Label)((Button)Fields[path + ".ScrollPanelItem.Item" + index + ".ButtonElem"]).GetNode("OfficialCaption")).GetCombinedMinimumSize().X).DefaultIfEmpty().Max() + textPadding * 2 + arrow.Size.X
                        : root.Size.X;
                    // A fixed-width dropdown keeps its existing minimum width. Only the hug policy
                    // writes the computed width.
                    root.CustomMinimumSize = new Vector2(Text(field, "WidthPolicy") == "hug" ? width : root.CustomMinimumSize.X, height);
                    root.Size = new Vector2(width, height);
                }
                popup.MinimumSizeChanged += placePopup;
                root.Resized += placePopup;
                void placePopup()
                {
                    // ResetSize shrinks the popup to its minimum, which has the root's width, and
                    // the popup then sits below the root plus the top inset.
                    header.Size = new Vector2(root.Size.X, header.Size.Y); popup.CustomMinimumSize = new Vector2(root.Size.X, 0); popup.ResetSize();
                    popup.GlobalPosition = root.GlobalPosition + new Vector2(0, root.Size.Y + topInset);
                }
                placePopup(); root.MouseFilter = Control.MouseFilterEnum.Stop;
                bool expanded = false;
                // A left click anywhere in the root toggles the list unless the arrow is disabled.
                // AcceptEvent stops the click from reaching controls behind it.
                root.GuiInput += e => { if (e is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left && new Rect2(Vector2.Zero, root.Size).HasPoint(mouse.Position) && !arrow.Disabled) { setExpanded(!expanded); root.AcceptEvent(); } };
                // An option click updates the pressed states and the shown text. It may load a
                // font, throwing when loading fails, or raise SkinChanged. It then raises
                // ChoiceSelected and closes the list. The arrow path toggles the list.
                Activated += name => { if (name == path + ".ButtonArrow") setExpanded(!expanded); for (int option = 0; option < options.Length; option++) if (name == path + ".ScrollPanelItem.Item" + option + ".ButtonElem") { for (int clear = 0; clear < options.Length; clear++) if (Fields[path + ".ScrollPanelItem.Item" + clear + ".ButtonElem"] is Button choice) choice.ButtonPressed = clear == option; if (selected is RichTextDisplay text) text.SetText(Text(options[option], "label")); if (options[option]["font_file"] != null) { var (succeeded, reason) = FontRegistry.Instance.ApplyCustomFontFromFile(ProjectSettings.GlobalizePath("res://client/assets/fonts/" + Text(options[option], "font_file"))); if (!succeeded) throw new InvalidOperationException(reason); RefreshFontText(); } if (options[option]["skin_id"] != null) SkinChanged?.Invoke(Text(options[option], "skin_id")); ChoiceSelected?.Invoke(path, option); setExpanded(false); GameLog.D($"[OfficialPrefab] selected={path}:{option} label={Text(options[option], "label")}"); } };
                Choices[path] = (show, enabled => { ((Button)Fields[path + ".ButtonArrow"]).Disabled = !enabled; if (!enabled) setExpanded(false); });
                // The list starts closed, which also hides the list parts that were built visible.
                setExpanded(false);
                // Only dropdowns with options are tracked, so these are the ones another dropdown
                // closes when it opens.
                if (options.Length != 0) Dropdowns.Add((path, root, setExpanded));
                void setExpanded(bool show)
                {
                    // A dropdown without options never opens.
                    expanded = show && options.Length != 0;
                    if (expanded) placePopup();
                    popup.Visible = expanded;
                    foreach (var native in new[] { "ScrollPanelItem", "ImageBk", "ImageBarBg", "PanelBar" })
                        if (Fields.TryGetValue(path + "." + native, out var control)) control.Visible = expanded;
                    // The up-arrow image shows while closed and the down-arrow image while open.
                    if (Fields.TryGetValue(path + ".ImageArrowUp", out var closedArrow)) closedArrow.Visible = !expanded;
                    if (Fields.TryGetValue(path + ".ImageArrowDown", out var openArrow)) openArrow.Visible = expanded;
                    if (expanded)
                    {
                        // Opening one dropdown closes every other registered dropdown.
                        foreach (var tracked in Dropdowns) if (tracked.Path != path) tracked.SetExpanded(false);
                        // The source list opens at the selected row.
                        if (Fields[path + ".ScrollPanelItem"] is ScrollContainer list)
                        {
                            // Finds the first pressed option. With none pressed, the default pair
                            // gives index 0, so the list opens at the top. Index 4 with item
                            // height 22 scrolls to 88.
                            int selectedIndex = options.Select((value, index) => (value, index)).FirstOrDefault(pair => Fields[path + ".ScrollPanelItem.Item" + pair.index + ".ButtonElem"] is Button choice && choice.ButtonPressed).index;
                            list.ScrollVertical = selectedIndex * Number(field["ScrollPanelItemMap"].AsObject(), "ItemHeight", 22);
                        }
                    }
                    // An open dropdown is raised to the popup's z index, so it draws above its
                    // siblings.
                    root.ZIndex = expanded ? 20 : 0;
                    GameLog.D($"[OfficialPrefab] dropdown={path} expanded={expanded}");
                }
            });
            return root;
        }
        if (type == "SelectButton")
        {
            var container = ClassicPanelTemplate.Node();
            var buttonPath = Text(field, "BtnPath");
            var buttonAsset = assets.RootElement.GetProperty("assets").GetProperty(buttonPath);
            // The selector button always uses check mode and raises Activated with this field's
            // path.
            var button = ClassicPanelTemplate.MakeOfficialSpriteButton(buttonPath, true, () => Activated?.Invoke(path));
            if (Number(field, "CompactVerticalText") != 0)
            {
                // Cancel the caption's extra line spacing so a single line stays centered.
                var compact = button.GetNode<Label>("OfficialCaption");
                var compactFontSize = FontSize(field);
                // Line spacing becomes the font size minus the rounded-up font height. Size 14
                // with a font height of 17 gives -3.
                compact.AddThemeConstantOverride("line_spacing", compactFontSize - (int)Mathf.Ceil(compact.GetThemeFont("font").GetHeight(compactFontSize)));
            }
            button.Disabled = Number(field, "Enable", 1) == 0;
            // Buttons sharing a SelectionGroup under the same parent are mutually exclusive.
            if (Text(field, "SelectionGroup") is { Length: > 0 } selectionGroup)
            {
                // The group key is the parent path plus the group name. The same name under two
                // parents gives two separate groups.
                var groupKey = path[..path.LastIndexOf('.')] + ":" + selectionGroup;
                if (!selectionGroups.TryGetValue(groupKey, out var group)) selectionGroups[groupKey] = group = new ButtonGroup();
                button.ButtonGroup = group;
            }
            // Unlike Button, the pressed state is always written, so an absent
            // PresentationSelected means not pressed.
            button.ButtonPressed = Number(field, "PresentationSelected") != 0;
            container.AddChild(button);
            // The label is a separate sibling placed to the right of the selector button.
            var label = ClassicText.Rich(Text(field, "PreText") + Text(field, "Text"), FontSize(field), null, 0, false, 0);
            // The label sits to the right of BtnLeftWidth, or of the button's width when that is
            // zero, plus LabelGap. It is centered vertically and then moved by VGap.
            label.SetVerticalCenter(false);
            var edge = Number(field, "EdgeColor");
            label.SetOutline(new Color((edge>>16&255)/255f,(edge>>8&255)/255f,(edge&255)/255f), Number(field, "EdgeLen"));
            var left = Number(field, "BtnLeftWidth");
            void placeLabel()
            {
                var position = new Vector2((left != 0 ? left : button.Size.X) + Number(field, "LabelGap"),
                    (button.Size.Y - label.GetCombinedMinimumSize().Y) / 2 + Number(field, "VGap"));
                if (label.Position != position)
                {
                    label.Position = position;
                    GameLog.D($"[OfficialSelect] path={path} label_height={label.GetCombinedMinimumSize().Y} position={position}");
                }
            }
            // The label is placed again when its text size or the button's size changes. It is
            // only moved when the position actually differs.
            label.MinimumSizeChanged += placeLabel; button.Resized += placeLabel; placeLabel();
            label.MouseFilter = Control.MouseFilterEnum.Ignore;
            container.AddChild(label);
            // Width and Height fall back to the button art's native size.
            container.Size = new Vector2(Number(field, "Width", buttonAsset.GetProperty("width").GetInt32()), Number(field, "Height", buttonAsset.GetProperty("height").GetInt32()));
            return container;
        }
        if (type == "RichLabel" || type == "ClickableLabel")
        {
            // The tint defaults to white. A PreText starting with "#c" and six hex digits replaces
            // it with that color.
            var tint = Number(field, "Color", 0xFFFFFF); var identified = Regex.Match(Text(field, "PreText"), @"^#c([0-9a-fA-F]{6})"); if (identified.Success) tint = Convert.ToInt32(identified.Groups[1].Value, 16);
            // Numeric preview values and player placeholders are blanked; runtime fills them.
            var caption = Text(field, "Text"); var visiblePreview = Regex.Replace(caption, @"#c[0-9a-fA-F]{6}|#[RGBYKWNrgbyn]", "");
            // Signed integers, decimals and slash forms such as "+12", "1.5" or "3/5" are blanked,
            // with or without one of the listed suffixes, and so are two fixed placeholder
            // captions.
            if (Regex.IsMatch(visiblePreview, @"^[+−-]?\s*[0-9]+(?:[./][0-9]+)*(?:级|%|点)?$") || visiblePreview is "玩家姓名" or "玩家职业") caption = "";
            caption = Text(field, "PreText") + caption;
            var label = ClassicText.Rich(DisplayText(caption), FontSize(field), new Color((tint>>16&255)/255f,(tint>>8&255)/255f,(tint&255)/255f),
                0, Number(field, "Align") == 1, Number(field, "Width"));
            if (Text(field, "FontFile") is { Length: > 0 } custom)
            {
                // Source fonts are cached per view, outside the shared font registry.
                if (!sourceFonts.TryGetValue(custom, out var font)) { font = new FontFile(); var error = font.LoadDynamicFont(AssetPaths.FromRes(custom)); if (error != Error.Ok) throw new InvalidOperationException($"Source font failed: {custom}: {error}"); font.Hinting = TextServer.Hinting.None; sourceFonts[custom] = font; }
                // The font is applied again on Ready, after the label enters the tree, along with
                // the fixed Width and Height and with auto height turned off.
                void applyFont() { label.SetFont(font); label.SetText(DisplayText(caption)); label.SetAutoHeight(false); label.CustomMinimumSize = label.Size = new Vector2(Number(field, "Width"), Number(field, "Height")); }
                applyFont(); label.Ready += applyFont;
            }
            // One shared material per gamma value keeps labels from each owning a material.
            if (field["SourceTextGamma"] is JsonValue sourceGamma)
            {
                // The shader raises alpha to the power 1/gamma. Gamma 2 turns alpha 0.25 into 0.5.
                // The material is created once per gamma value and then shared.
                var gamma = sourceGamma.GetValue<double>(); if (!sourceTextMaterials.TryGetValue(gamma, out var material)) sourceTextMaterials[gamma] = material = new ShaderMaterial { Shader = new Shader { Code = "shader_type canvas_item; uniform float gamma = 2.6; void fragment(){ COLOR.a = pow(COLOR.a, 1.0 / gamma); }" } };
                material.SetShaderParameter("gamma", gamma);
                label.Material = material;
            }
            label.SetVerticalCenter(false);
            label.SetOutline(Colors.Black, Number(field, "EdgeLen"));
            // The label takes input for a ClickableLabel, or when a field sets Clickable.
            label.SetInteractive(type == "ClickableLabel" || Number(field, "Clickable", 0) != 0);
            label.SetMeta("official_pre_text", Text(field, "PreText"));
            // A non-zero Anchor offsets the label by that fraction of its content size,
            // inside a host node that keeps the declared position.
            var anchor = field["Anchor"];
            // An all-zero Anchor needs no host, and the label is returned directly.
            if (anchor is JsonArray fraction && (fraction[0].GetValue<float>() != 0f || fraction[1].GetValue<float>() != 0f))
            {
                void placeByLocator()
                {
                    // The offset is a fraction of the content size. Content 80x16 with anchor
                    // (0.5,1) gives (-40,-16). It is recomputed on every Draw, so changes in
                    // content size move the label.
                    var position = new Vector2(-label.ContentWidth * fraction[0].GetValue<float>(), -label.ContentHeight * fraction[1].GetValue<float>());
                    if (label.Position == position) return;
                    label.Position = position;
                    GameLog.D($"[OfficialTextAnchor] path={path} bounds=({label.ContentWidth},{label.ContentHeight}) offset={position}");
                }
                var box = ClassicPanelTemplate.Node(); box.MouseFilter = Control.MouseFilterEnum.Ignore;
                box.AddChild(label);
                label.Draw += placeByLocator; placeByLocator();
                return box;
            } return label;
        }
        // A NewType 0 ItemBox ignores its own art fields except the state filenames and offsets
        // read by ItemGrid.
        if (type == "ItemBox" && Number(field, "NewType") == 0) return ItemGrid(field, path);
        if (type == "Item" || (type == "ItemBox" && Number(field, "NewType") != 0))
        {
            // A single item cell with an optional offset background image.
            var root = ClassicPanelTemplate.Node(); root.MouseFilter = Control.MouseFilterEnum.Stop;
            root.Size = new Vector2(Number(field, "Width", 50), Number(field, "Height", 50));
            // An Item takes its background from Bck and an ItemBox from BkImg. A cell with neither
            // stays an empty node of its declared size, 50x50 by default.
            var background = Text(field, type == "Item" ? "Bck" : "BkImg");
            if (!string.IsNullOrEmpty(background))
            {
                var backgroundVisual = Image(field, assets.RootElement.GetProperty("assets").GetProperty(background), 0);
                backgroundVisual.Position += new Vector2(Number(field, "BkImgOffX"), Number(field, "BkImgOffY"));
                root.AddChild(backgroundVisual);
                // Retain the measured union if the graphic extends beyond the nominal cell.
                root.Size = root.Size.Max(backgroundVisual.Position + backgroundVisual.Size);
            }
            return root;
        }
        if (type == "ScrollPanel" || type == "UILayoutGrid" || type == "ScrollPanelMobile")
        {
            // ItemsLayout decides whether items flow (row, column) or are placed absolutely.
            // Content is clipped by default.
            var container = ClassicPanelTemplate.MakeOfficialLayout(Text(field, "ItemsLayout", "absolute"), 0, 0, 1);
            container.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            container.ClipContents = Number(field, "ClipContents", 1) != 0;
            container.MouseFilter = Control.MouseFilterEnum.Stop;
            // The full field, templates included, is stored so CreateListItem can build more items
            // from it later.
            container.SetMeta("official_item_templates", field.ToJsonString());
            // Absolute grids place each item by GridStep and GridColumns and grow to fit.
            if (field["Items"] is JsonArray items)
            {
                // GridColumns is read with no fallback and is used as a divisor for absolute
                // placement.
                var step = field["GridStep"].AsArray(); var columns = Number(field, "GridColumns");
                for (int i = 0; i < items.Count; i++)
                {
                    int index = i;
                    Schedule(() =>
                    {
                        var item = BuildField(items[index].AsObject(), path + ".Item" + index, visible);
                        if (container is Container) { item.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; item.CustomMinimumSize = new Vector2(container is HBoxContainer ? item.Size.X : 0, item.Size.Y); }
                        else item.Position += new Vector2(index % columns * step[0].GetValue<float>(), index / columns * step[1].GetValue<float>());
                        container.AddChild(item);
                        // An absolute container grows to cover each item as it is added. Its
                        // minimum size tracks that growth, so an enclosing scroll area can scroll
                        // over it.
                        if (container is not Container) { container.Size = container.Size.Max(item.Position + item.Size); container.CustomMinimumSize = container.Size; }
                    });
                }
            }
            // Scrolling panels wrap the container in a ScrollContainer without visible bars.
            if (type == "ScrollPanelMobile" || Number(field, "ScrollItems") != 0 || Text(field, "Scroll").StartsWith("srl", StringComparison.Ordinal))
            {
                // The scroll area takes the declared size. Bars are never drawn; a paired source
                // bar can be added by BindSourceScrollbars.
                var scroll = ClassicPanelTemplate.Scroll();
                scroll.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
                // Only a ScrollPanelMobile can scroll horizontally, when its Direction is not 1.
                // DisableScroll turns off both axes.
                bool horizontal = type == "ScrollPanelMobile" && Number(field, "Direction", 1) != 1;
                bool disabled = type == "ScrollPanelMobile" && Number(field, "DisableScroll") != 0;
                scroll.HorizontalScrollMode = horizontal && !disabled ? ScrollContainer.ScrollMode.ShowNever : ScrollContainer.ScrollMode.Disabled;
                scroll.VerticalScrollMode = !horizontal && !disabled ? ScrollContainer.ScrollMode.ShowNever : ScrollContainer.ScrollMode.Disabled;
                if (type == "ScrollPanelMobile") scroll.ClipContents = Number(field, "CutMode", 1) != 0;
                // The scroll container clips; the inner container does not.
                container.CustomMinimumSize = container is Container ? Vector2.Zero : container.Size;
                // A flow container's minimum size is zero so that its content decides the scroll
                // extent. An absolute container keeps its grown size, and later item steps keep
                // raising it.
                container.ClipContents = false;
                scroll.AddChild(container);
                if (type == "ScrollPanelMobile") GameLog.D($"[OfficialMobileScroll] path={path} size={scroll.Size} horizontal={horizontal} disabled={disabled} template=retained external_bar=pending");
                return scroll;
            }
            return container;
        }
        // CScroll is a horizontal slider whose grabber uses the first frame of its skin.
        if (type == "CScroll")
        {
            var converted = ClassicPanelTemplate.Node(); converted.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            // The slider factory builds a wrapper. Only its HSlider, at child index 1, is kept; it
            // is moved into this node and the wrapper is freed.
            var (slider, _) = ClassicPanelTemplate.MakeSlider(converted, "", Number(field, "Value"), 0, Number(field, "Max"), "", value =>
            {
                // The slider reports changes through Activated with the path alone. Listeners read
                // the value from the slider named OfficialSlider.
                GameLog.D($"[OfficialScroll] path={path} value={value}"); Activated?.Invoke(path);
            }); var spin = slider.GetChild<HSlider>(1); spin.Name = "OfficialSlider"; slider.RemoveChild(spin); converted.AddChild(spin); slider.QueueFree();
            spin.CustomMinimumSize = converted.Size; spin.Size = converted.Size; spin.FocusMode = Control.FocusModeEnum.None;
            var skinData = assets.RootElement.GetProperty("assets");
            var skin = skinData.GetProperty(filename);
            // All three grabber states use the first frame of the field's art. Track and
            // grabber-area styles are emptied, so only the grabber is drawn.
            var grabber = ClassicAssetLoader.LoadWas(skin.GetProperty("resource").GetString()).Frames[0, 0];
            spin.AddThemeStyleboxOverride("slider", new StyleBoxEmpty());
            spin.AddThemeStyleboxOverride("grabber_area", new StyleBoxEmpty());
            spin.AddThemeStyleboxOverride("grabber_area_highlight", new StyleBoxEmpty());
            foreach (var state in new[] { "grabber", "grabber_highlight", "grabber_disabled" })
                spin.AddThemeIconOverride(state, grabber);
            return converted;
        }
        if (type == "VScrollSingle" || type == "HScrollSingle")
        {
            // Only the track art, if any, is built here. BindSourceScrollbars later adds the
            // working bar to this node.
            var root = ClassicPanelTemplate.Node(); root.Size = new Vector2(Number(field, "Width"), Number(field, "Height"));
            root.MouseFilter = Control.MouseFilterEnum.Ignore;
            // ShowLace draws the bar's track art.
            if (Number(field, "ShowLace") != 0)
                root.AddChild(Image(field, assets.RootElement.GetProperty("assets").GetProperty(filename), 3));
            return root;
        }
        // Every type from here on needs catalog art for Filename. Width and Height default to the
        // art's native size.
        if (!assets.RootElement.GetProperty("assets").TryGetProperty(filename, out var asset)) throw new InvalidOperationException("Unresolved original art: " + filename);
        var size = new Vector2I(Number(field, "Width", asset.GetProperty("width").GetInt32()), Number(field, "Height", asset.GetProperty("height").GetInt32()));
        if (type == "Image" || type == "Animate")
        {
            // A hidden Animate creates its animation only once it first becomes visible.
            if (type == "Animate" && !visible)
            {
                // The placeholder builds the animation on the first visibility change that finds
                // it visible in the tree. It then unsubscribes, so the animation is built once.
                var deferred = ClassicPanelTemplate.Node(); deferred.Size = size; deferred.MouseFilter = Control.MouseFilterEnum.Ignore;
                void show()
                {
                    if (!deferred.IsVisibleInTree()) return;
                    deferred.VisibilityChanged -= show;
                    deferred.AddChild(Image(field, asset, Number(field, "Flag")));
                }
                deferred.VisibilityChanged += show;
                return deferred;
            }
            return Image(field, asset, Number(field, "Flag"));
        }
        if (type == "Button")
        {
            var text = Text(field, "Text");
            // Flag defaults to 1. Flag 0 uses the art's native size. Flag 2 uses the art's width
            // and a height from Height, else from the art when no SizeDelta was given.
            var flag = Number(field, "Flag", 1);
            if (flag == 0)
            {
                // Flag=0 buttons display the source art at its own size.
                size = new Vector2I(asset.GetProperty("width").GetInt32(), asset.GetProperty("height").GetInt32());
            }
            if (flag == 2)
            {
                // Flag=2 buttons take the art's width.
                int step = asset.GetProperty("width").GetInt32(), height;
                // With a SizeDelta, Height was already computed by the locator, so it is used as
                // it is.
                if (field["SizeDelta"] == null) height = Number(field, "Height", asset.GetProperty("height").GetInt32());
                else height = Number(field, "Height", Number(field, "Height"));
                size = new Vector2I(step, height);
            }
            // Blank text gives a sprite button. Any text gives a caption button that also receives
            // font size, offset, alignment and the flag choices.
            var button = string.IsNullOrWhiteSpace(text)
                ? ClassicPanelTemplate.MakeOfficialSpriteButton(filename, Number(field, "CheckMode") != 0, () => Activated?.Invoke(path), size)
                : ClassicPanelTemplate.MakeOfficialCaptionButton(filename, text, size, FontSize(field),
                    new Vector2I(Number(field, "OffsetX"), Number(field, "OffsetY")), Number(field, "Align"), Number(field, "CheckMode") != 0, () => Activated?.Invoke(path),
                    flag != 0, flag == 2);
            button.Disabled = Number(field, "Enable", 1) == 0;
            // The pressed state is set only when PresentationSelected is declared.
            if (field["PresentationSelected"] != null) button.ButtonPressed = Number(field, "PresentationSelected") != 0;
            // Caption controls expose the same outline/color context regardless of factory.
            if (!string.IsNullOrWhiteSpace(text))
            {
                ClassicPanelTemplate.ApplyOfficialCaptionStyle(button, Number(field, "Color", 0xFFFFFF), Number(field, "EdgeColor"),
                    Number(field, "EdgeLen"), Number(field, "ColorEnter"), Number(field, "ColorCheck"), Number(field, "ColorDisable"));
            }
            if (!string.IsNullOrWhiteSpace(text) && Number(field, "CompactVerticalText") != 0)
            {
                // Cancel the caption's extra line spacing so a single line stays centered.
                var compact = button.GetNode<Label>("OfficialCaption");
                var compactFontSize = FontSize(field);
                compact.AddThemeConstantOverride("line_spacing", compactFontSize - (int)Mathf.Ceil(compact.GetThemeFont("font").GetHeight(compactFontSize)));
            }
            return button;
        }
        if (type == "GroupButton")
        {
            // Num captions from the ';'-separated Text become one button group.
            var labels = Text(field, "Text").Split(';').Take(Number(field, "Num")).ToArray();
            // BtnFlag, when set, wins over Flag, which defaults to 1.
            var flag = Number(field, "BtnFlag", Number(field, "Flag", 1));
            // A vertical flag-1 group sized by the locator shares its height between buttons after
            // the gaps. Height 100, 3 labels and Inter 5 give 30 each.
            int height = flag == 1 && Number(field, "Direction") == 1 && field["SizeDelta"] is JsonArray
                ? (size.Y - (labels.Length - 1) * Number(field, "Inter")) / labels.Length : size.Y;
            GameLog.D($"[OfficialGroupSizing] path={path} rectangle={field["SizeDelta"]!=null} native_height={asset.GetProperty("height").GetInt32()} button_height={height} count={labels.Length} gap={Number(field,"Inter")}");
            // Each button activates "path:index", the form BuildPages parses for a selector. The
            // current queue is passed on so the group can build its buttons through it.
            var group = ClassicPanelTemplate.MakeOfficialButtonGroup(filename, labels,
                flag == 2 ? new Vector2I(Number(field,"ButtonWidth",asset.GetProperty("width").GetInt32()),Number(field,"BtnWidth")) : new Vector2I(Number(field,"BtnWidth"), height), Number(field,"Inter"),Number(field,"Direction"),FontSize(field), index => Activated?.Invoke($"{path}:{index}"),
                new Vector2I(Number(field,"OffsetX"),Number(field,"OffsetY")), flag != 0, Number(field,"VerticalText",flag == 2 ? 1 : 0) != 0,
                Text(field,"LayoutMode","source"),Number(field,"LayoutWidth",Number(field,"Width")),Number(field,"Columns",1),
                buildQueue != null ? PanelBuildQueue.Current ?? buildQueue : null);
            // The scheduled step runs after the group's own queued button steps when they share a
            // queue.
            Schedule(() =>
            {
                // Apply caption style, display order and disabled entries once the buttons exist.
                foreach (var button in group.Item1.GetChildren().OfType<Button>())
                    ClassicPanelTemplate.ApplyOfficialCaptionStyle(button, Number(field, "Color", 0xFFFFFF), Number(field, "EdgeColor"), Number(field, "EdgeLen"), 0, 0, 0);
                // DisplayOrder[i] names the button moved to child position i, so [2,0,1] puts
                // button 2 first.
                if (field["DisplayOrder"] is JsonArray order) for (int i=0;i<order.Count;i++) group.Item1.MoveChild(group.Item1.GetNode<OfficialButtonGroupBinding>("OfficialGroupBinding").Buttons[order[i].GetValue<int>()], i);
                if (field["DisabledIndices"] is JsonArray disabled) foreach (var index in disabled) group.Item1.GetNode<OfficialButtonGroupBinding>("OfficialGroupBinding").Buttons[index.GetValue<int>()].Disabled = true;
            });
            return group.Item1;
        }
        if (type == "Edit")
        {
            // An Edit is its frame art plus text metadata for the input that is placed over it.
            var node = Image(field, asset, 3);
            // The Edit keeps its text settings as metadata on the frame. CenterReadOnlyText
            // matches labels to it through the type metadata.
            node.SetMeta("official_font_size", FontSize(field));
            node.SetMeta("official_text_color", Number(field, "Color", 0xFFFFFF));
            node.SetMeta("official_text_offset", new Vector2(Number(field,"OffX"), Number(field,"OffY")));
            return node;
        }
        // Reached by types listed in the capability table but handled by no branch above.
        // BuildChildren records the exception in Missing.
        throw new InvalidOperationException("Unsupported source type: " + type);
    }

    public void Dispose()
    {
        // Disconnects the layout refresh from every resize signal it was connected to. Nodes and
        // other handlers are left in place.
        foreach (var node in layoutSignals) node.Resized -= RefreshLayoutLinks;
    }

    internal static void MoveUnder(Control node, Node parent)
    {
        // Caption and sprite bindings anywhere below the node are asked to run Ready again, since
        // reparenting takes them out of the tree and puts them back.
        foreach (var child in node.FindChildren("*", "", true, false))
            if (child is OfficialSpriteButtonBinding or OfficialButtonCaptionBinding) child.RequestReady();
        // Reparenting with keepGlobalTransform false keeps the local position, so the node takes
        // its place relative to its new parent.
        node.Reparent(parent, false);
    }
}
