/*
 * Mounts a precompiled Godot scene under a panel, builds lookup tables of its controls, wires page
 * switching and keeps the panel sized to its content. Mount looks up the panel spec and loads the
 * scene. The private constructor then reads the auxiliary-scene list, adds the canvas to the
 * owner, registers the spec's pages and binds grow containers. Root controls and each page's
 * controls go into separate tables, and the root table skips page nodes. Size lives in _baseSize,
 * _growthDelta and _extensionSize, and later changes are pushed out through ApplyTotalSize. Signal
 * handlers attached along the way are kept in _disconnect so that Dispose can detach them, and
 * handlers check _disposed first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;

namespace DORSAREN.UI.OfficialKit;

/// <summary>预编译 <c>.tscn</c> 面板的官服墙体壳（挂载 + 索引 + 交互）：实例化场景挂到面板下，
/// 按 meta 与节点名建控件索引，接管分页组切页，并按内容伸展面板尺寸。</summary>
public sealed class OfficialPanelShell : IDisposable
{
    /// <summary>记录富文本初始颜色的 meta 键名。</summary>
    private const string InitialColorMeta = "OfficialInitColorRgb";

    /// <summary>记录富文本初始前缀文本的 meta 键名。</summary>
    private const string InitialPreMeta = "OfficialInitPreText";

    /// <summary>
    /// Bit offsets and channel mask used by ColorToRgb to pack channels as 0xRRGGBB.
    /// </summary>
    private const int ColorShiftR = 16;
    private const int ColorShiftG = 8;
    private const int ByteMask = 255;

    private readonly BasePanel _owner;
    private readonly OfficialKitPanelSpec _spec;
    private readonly Control _canvas;
    /// <summary>
    /// Null unless the instantiated canvas itself is an OfficialDialog.
    /// </summary>
    private readonly OfficialDialog? _dialog;

    public BasePanel Owner => _owner;
    public OfficialKitPanelSpec Spec => _spec;
    /// <summary>墙体图顶层节点（已挂在面板下）。</summary>
    public Control Canvas => _canvas;
    /// <summary>整档弹窗专用；刷新尺寸时同步其 Size 并刷新外壳。</summary>
    public OfficialDialog? Dialog => _dialog;
    /// <summary>
    /// Combined panel size: starts at the scene's own size and is rewritten only by ApplyTotalSize.
    /// </summary>
    public Vector2 Size { get; private set; }

    /// <summary>
    /// Root lookup table, keyed by BindingName meta and by node name with ordinal comparison; the
    /// first control registered under a key keeps it, and page subtrees are excluded.
    /// </summary>
    private readonly Dictionary<string, Control> _rootFields = new(StringComparer.Ordinal);
    /// <summary>
    /// Page root nodes keyed by (group index, page index); a key being present is what makes
    /// IsPagePending false.
    /// </summary>
    private readonly Dictionary<(int, int), Control> _pageRoots = new();
    /// <summary>
    /// One lookup table per registered page, built the same way as the root table but limited to
    /// that page's subtree.
    /// </summary>
    private readonly Dictionary<(int, int), Dictionary<string, Control>> _pageFields = new();
    /// <summary>(group,page) 实体化后要执行的回调，见 <see cref="WhenPageReady"/>。</summary>
    private readonly Dictionary<(int, int), List<Action>> _whenPageReady = new();
    /// <summary>
    /// Prefab id to scene path, filled from the canvas's AuxScenes meta; InstantiateAuxiliary(int)
    /// counts positions in this dictionary's enumeration.
    /// </summary>
    private readonly Dictionary<string, string> _auxScenes = new(StringComparer.Ordinal);
    private readonly IReadOnlyDictionary<string, string[]>? _optionSources;
    /// <summary>释放时断开的信号连接。</summary>
    private readonly List<Action> _disconnect = new();
    /// <summary>
    /// Canvas size as instantiated; it never changes, and growth and the right extension are added
    /// on top of it.
    /// </summary>
    private readonly Vector2 _baseSize;
    /// <summary>
    /// Per-axis maximum of all entries in _containerGrowth, which is the amount the main area is
    /// enlarged.
    /// </summary>
    private Vector2 _growthDelta = Vector2.Zero;
    private readonly Dictionary<Control, Vector2> _containerGrowth = new();
    /// <summary>
    /// Size of the column added by AppendRight; it stays zero until that method is called.
    /// </summary>
    private Vector2 _extensionSize = Vector2.Zero;
    private bool _disposed;

    /// <summary>分页组或页签组切换时触发：(<c>group</c>, <c>page</c>, <c>控件名</c>, <c>下标</c>)。</summary>
    public event Action<int, int, string, int>? TabSelected;

    private OfficialPanelShell(
        BasePanel owner,
        OfficialKitPanelSpec spec,
        Control canvas,
        IReadOnlyDictionary<string, string[]>? optionSources,
        string? titleOverride)
    {
        // Timing is used only for the mount log line.
        var fastMount = Stopwatch.StartNew();
        _owner = owner;
        _spec = spec;
        _canvas = canvas;
        _dialog = canvas as OfficialDialog;
        _optionSources = optionSources;
        _canvas.Name = "OfficialPanelCanvas";
        // The base size is captured before anything can grow the canvas.
        _baseSize = _canvas.Size;
        Size = _baseSize;

        // The dialog gets the owner and its RequestClose as the host callback.
        if (Dialog != null)
            Dialog.BindHostPanel(owner, owner.RequestClose);

        // Reads only meta, so it can run before the canvas joins the owner.
        ParseAuxScenes(_canvas);

        owner.AttachOfficialShell(this);
        // The owner takes the scene's size before the canvas is added.
        owner.CustomMinimumSize = owner.Size = Size;

        owner.AddChild(_canvas);

        // Page registration and grow-container binding run after the canvas has been added to the
        // owner.
        MountPagesAndIndex();
        BindGrowContainers(_canvas);

        // Applied after pages are registered, so it replaces any initial page title that
        // RegisterMountedPage set.
        if (!string.IsNullOrEmpty(titleOverride))
            SetTitle(titleOverride);

        owner.SyncBackgroundNow();

        GameLog.I($"[OfficialPanelShell] panel={spec.PanelId} mounted_sync_ms={fastMount.Elapsed.TotalMilliseconds:F2} size={Size}");
    }

    /// <summary>把 <paramref name="panelId"/> 的预编译 .tscn 实例化成官服墙体图挂到 <paramref name="owner"/>。返回壳对象。</summary>
    public static OfficialPanelShell? Mount(
        BasePanel owner,
        string panelId,
        IReadOnlyDictionary<string, string[]>? optionSources = null,
        string? titleOverride = null)
    {
        // An unknown panel id throws instead of returning null.
        if (!OfficialProjectSpecs.Panels.TryGetValue(panelId, out var spec))
            throw new InvalidOperationException($"[OfficialPanelShell] 未找到预编译面板规格: '{panelId}'");

        // With Reuse cache mode, repeated mounts of the same panel share the loaded PackedScene.
        var packed = ResourceLoader.Load<PackedScene>(spec.ScenePath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (packed == null)
            throw new InvalidOperationException($"[OfficialPanelShell] 预编译场景加载失败: '{spec.ScenePath}'");

        // Each mount gets a fresh canvas instance, which the constructor attaches to the owner.
        var canvas = packed.Instantiate<Control>(PackedScene.GenEditState.Disabled);
        return new OfficialPanelShell(owner, spec, canvas, optionSources, titleOverride);
    }

    /// <summary>设置面板下拉框的选项表：键为下拉框 <c>OptionsSource</c> meta，值为显示文案。
    /// 字体表由字体文件名推出显示名，重名时按文件名追加区分后缀。</summary>
    public static Dictionary<string, string[]> BuildSettingsOptionSources(string[]? fontFiles = null)
    {
        // When no list is passed, the font file list comes from OfficialSettingsOptions.
        fontFiles ??= OfficialSettingsOptions.FontFiles();
        // The display label comes from FontFamilies when the file is listed there, otherwise from
        // the file name without its extension.
        var labels = fontFiles.Select(file =>
            OfficialProjectSpecs.FontFamilies.TryGetValue(file, out var label) ? label : Path.GetFileNameWithoutExtension(file)).ToArray();
        // Labels shared by more than one file get a suffix. A file whose name contains client0
        // (any case) gets the first suffix and any other file gets the second, so two files both
        // labelled X become X（畅玩） and X（主服）.
        var collided = labels.GroupBy(label => label, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < labels.Length; i++)
        {
            if (collided.Contains(labels[i]))
                labels[i] += fontFiles[i].Contains("client0", StringComparison.OrdinalIgnoreCase) ? "（畅玩）" : "（主服）";
        }

        // Keys must match the dropdowns' OptionsSource meta, because ApplySubtreePostMount looks
        // the options up by that value.
        var byName = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["project_resolution"] = ResolutionPresets.All.Select(preset => preset.ToString()).ToArray(),
            ["project_camera_zoom"] = OfficialSettingsOptions.CameraZoom.Select(v => $"{v}%").ToArray(),
            ["project_ui_scale"] = UIManager.UI_SCALE_PCTS.Select(v => v <= 0 ? "自动（推荐）" : $"{v}%").ToArray(),
            ["project_formation_scale"] = OfficialSettingsOptions.FormationScale.Select(v => $"{v}%").ToArray(),
            ["directory_fonts"] = labels,
            ["project_cosmetic_scope"] = ["不看", "只看自己", "看所有人"],
        };
        return byName;
    }

    /// <summary>子页场景清单：<c>meta 'AuxScenes'="prefab_id=res://path"</c>，供 <see cref="InstantiateAuxiliary(string)"/> 使用。</summary>
    private void ParseAuxScenes(Control root)
    {
        // Without the meta the auxiliary table stays empty, and InstantiateAuxiliary(string) falls
        // back to the conventional path.
        if (!root.HasMeta("AuxScenes")) return;
        foreach (var line in root.GetMeta("AuxScenes").AsStringArray())
        {
            var cut = line.IndexOf('=');
            if (cut <= 0) continue;
            _auxScenes[line[..cut]] = line[(cut + 1)..];
        }
    }

    /// <summary>按 <c>.tscn</c> 结构挂载子页并建立控件索引，再接管各分页组的切页（页签组或按钮组）。</summary>
    private void MountPagesAndIndex()
    {
        // First pass: collect every page node named in the spec so the root index and root
        // post-mount skip them, leaving page controls only in their own page tables.
        var skip = new HashSet<Node>();
        for (var i = 0; i < Spec.PageGroups.Length; i++)
        {
            var pageGroup = Spec.PageGroups[i];
            for (var p = 0; p < pageGroup.Pages.Length; p++)
            {
                var name = pageGroup.Pages[p].NodeName;
                if (string.IsNullOrEmpty(name)) continue;
                var pageNode = _canvas.GetNodeOrNull<Control>(name);
                if (pageNode != null) skip.Add(pageNode);
            }
        }

        IndexSubtree(_canvas, _rootFields, skip);
        ApplySubtreePostMount(_canvas, -1, -1, skip);

        for (var g = 0; g < Spec.PageGroups.Length; g++)
        {
            var pageGroupSpec = Spec.PageGroups[g];
            // Per-group copies captured by the closures below.
            var groupIdx = g;
            var pg = pageGroupSpec;

            for (var i = 0; i < pg.Pages.Length; i++)
            {
                var name = pg.Pages[i].NodeName;
                if (string.IsNullOrEmpty(name)) continue;
                var pageNode = _canvas.GetNodeOrNull<Control>(name);
                if (pageNode == null) continue;
                // Every page found in the scene is registered now, so it stops being pending. Only
                // the InitialIndex page passes isInitial, so only its title is applied.
                RegisterMountedPage(groupIdx, i, pageNode, pg.Pages[i].Title, isInitial: i == pg.InitialIndex);
            }

            // A tab-group selector is found only by exact key in the root table, and a group that
            // has one skips the button wiring.
            if (!string.IsNullOrEmpty(pg.SelectorControl) && _rootFields.TryGetValue(pg.SelectorControl, out var selector)
                && selector is OfficialTabGroup tabGroup)
            {
                OfficialTabGroup.TabSelectedEventHandler onTab = pageIdx =>
                {
                    // Selecting a tab calls RegisterMountedPage with isInitial true. For a page
                    // that is already registered this only applies the page title, because that
                    // method returns right after setting it.
                    if (_disposed || pageIdx < 0 || pageIdx >= pg.Pages.Length) return;
                    var name = pg.Pages[pageIdx].NodeName;
                    if (string.IsNullOrEmpty(name)) return;
                    var pageNode = _canvas.GetNodeOrNull<Control>(name);
                    if (pageNode == null) return;
                    RegisterMountedPage(groupIdx, pageIdx, pageNode, pg.Pages[pageIdx].Title, isInitial: true);
                };
                tabGroup.TabSelected += onTab;
                _disconnect.Add(() =>
                {
                    if (GodotObject.IsInstanceValid(tabGroup)) tabGroup.TabSelected -= onTab;
                });
                // Page visibility is not changed here for tab-driven groups.
                continue;
            }

            // Button-driven groups: at first only the InitialIndex page is visible, and all pages
            // are hidden if that index is out of range.
            if (pg.ButtonControls.Length > 0)
            {
                for (var i = 0; i < pg.Pages.Length; i++)
                {
                    if (_pageRoots.TryGetValue((groupIdx, i), out var root) && GodotObject.IsInstanceValid(root))
                        root.Visible = i == pg.InitialIndex;
                }

                // Button b selects page b. A button past the page count hides every page, sets no
                // title and still raises TabSelected.
                for (var b = 0; b < pg.ButtonControls.Length; b++)
                {
                    var btnPageIdx = b;
                    var btnName = pg.ButtonControls[b];
                    // LookupInMap also accepts dotted names, unlike the selector lookup above.
                    var control = LookupInMap(_rootFields, _canvas, btnName);
                    if (control == null) continue;
                    Action onActivate = () =>
                    {
                        for (var p = 0; p < pg.Pages.Length; p++)
                        {
                            if (!_pageRoots.TryGetValue((groupIdx, p), out var root) || !GodotObject.IsInstanceValid(root)) continue;
                            root.Visible = p == btnPageIdx;
                        }
                        if (btnPageIdx < pg.Pages.Length && !string.IsNullOrEmpty(pg.Pages[btnPageIdx].Title))
                            SetTitle(pg.Pages[btnPageIdx].Title);
                        // Button switches report page -1 together with the button's own name and
                        // index.
                        TabSelected?.Invoke(groupIdx, -1, btnName, btnPageIdx);
                    };
                    // Only select buttons and plain buttons are wired; a control of any other type
                    // is silently ignored.
                    switch (control)
                    {
                        case OfficialSelectButton sb:
                            // Only the change to selected triggers a switch; deselection does
                            // nothing.
                            OfficialSelectButton.SelectionChangedEventHandler h = on => { if (on) onActivate(); };
                            sb.SelectionChanged += h;
                            _disconnect.Add(() => { if (GodotObject.IsInstanceValid(sb)) sb.SelectionChanged -= h; });
                            break;
                        case OfficialButton ob:
                            OfficialButton.ActivatedEventHandler buttonActivated = () => onActivate();
                            ob.Activated += buttonActivated;
                            _disconnect.Add(() =>
                            {
                                if (GodotObject.IsInstanceValid(ob)) ob.Activated -= buttonActivated;
                            });
                            break;
                    }
                }
            }
        }
    }

    /// <summary>把子页挂进索引（幂等：同 (group,page) 只挂一次）；<c>isInitial</c> 为真时先套用页标题。
    /// 挂上后执行该页登记的等待回调。</summary>
    private void RegisterMountedPage(int groupIdx, int pageIdx, Control pageNode, string pageTitle, bool isInitial)
    {
        // The title is applied before the duplicate check, so repeated calls for a registered page
        // still update the title.
        if (isInitial && !string.IsNullOrEmpty(pageTitle)) SetTitle(pageTitle);
        if (_pageRoots.ContainsKey((groupIdx, pageIdx))) return;
        _pageRoots[(groupIdx, pageIdx)] = pageNode;
        var fields = new Dictionary<string, Control>(StringComparer.Ordinal);
        // The page's own table is built without a skip set.
        IndexSubtree(pageNode, fields, null);
        _pageFields[(groupIdx, pageIdx)] = fields;
        // Dropdowns and tab groups inside the page report this page's (group, page) in
        // TabSelected.
        ApplySubtreePostMount(pageNode, groupIdx, pageIdx, null);
        BindGrowContainers(pageNode);
        // Waiters are removed before they run. The page is already recorded, so a waiter that
        // calls WhenPageReady for the same page runs at once instead of being queued again.
        if (!_whenPageReady.TryGetValue((groupIdx, pageIdx), out var waiters)) return;
        _whenPageReady.Remove((groupIdx, pageIdx));
        for (var i = 0; i < waiters.Count; i++)
            waiters[i]();
    }

    /// <summary>把子树控件按 <c>BindingName</c> meta 与节点名建表（先登记者优先）。</summary>
    private static void IndexSubtree(Node root, Dictionary<string, Control> target, HashSet<Node>? stopAt)
    {
        foreach (var child in root.GetChildren())
        {
            if (stopAt != null && stopAt.Contains(child)) continue;
            // Nodes that are not Controls are not recorded, but the walk still goes into their
            // children.
            if (child is Control control)
            {
                // A control can be recorded under two keys. Example: a node named Ok with
                // BindingName confirm is found by either name.
                var key = control.HasMeta("BindingName") ? control.GetMeta("BindingName").AsString() : "";
                if (!string.IsNullOrEmpty(key))
                {
                    // TryAdd keeps the first control in depth-first order when names repeat.
                    target.TryAdd(key, control);
                }
                target.TryAdd(control.Name.ToString(), control);
            }
            // Kit widgets are leaves: their internal parts are not indexed.
            if (child is not OfficialButton and not OfficialTabGroup and not OfficialSelectButton
                and not OfficialDropdown and not OfficialInput and not OfficialProgressBar
                and not OfficialSlider and not OfficialRichText and not OfficialItemSlot
                and not OfficialScrollList and not OfficialScrollBar and not OfficialNineSlice)
                IndexSubtree(child, target, stopAt);
        }
    }

    /// <summary>
    /// Lists the same widget types as the inline check in IndexSubtree; it stops the post-mount,
    /// grow-binding walks at kit widgets.
    /// </summary>
    private static bool IsLeafKitWidget(Node node) =>
        node is OfficialButton or OfficialTabGroup or OfficialSelectButton
            or OfficialDropdown or OfficialInput or OfficialProgressBar
            or OfficialSlider or OfficialRichText or OfficialItemSlot
            or OfficialScrollList or OfficialScrollBar or OfficialNineSlice;

    /// <summary>挂载后加工：下拉框按 <c>OptionsSource</c> meta 填选项，页签组做后挂载配置并转发切换事件。</summary>
    private void ApplySubtreePostMount(Node root, int groupIdx, int pageIdx, HashSet<Node>? stopAt)
    {
        foreach (var child in root.GetChildren())
        {
            if (stopAt != null && stopAt.Contains(child)) continue;
            // A dropdown whose source key is missing from the table, or a shell with no option
            // table, keeps its current labels.
            if (child is OfficialDropdown dd && dd.HasMeta("OptionsSource") && _optionSources != null)
            {
                var sourceKey = dd.GetMeta("OptionsSource").AsString();
                if (_optionSources.TryGetValue(sourceKey, out var options))
                    dd.OptionLabels = options;
            }
            else if (child is OfficialTabGroup tg)
            {
                // Every tab group is configured and forwarded. That includes a page selector,
                // which therefore also raises TabSelected with the indexes of the level it sits
                // on, (-1, -1) at root level.
                ConfigureTabGroupPostMount(tg);
                var ctrlName = tg.Name.ToString();
                OfficialTabGroup.TabSelectedEventHandler onSelected = idx => TabSelected?.Invoke(groupIdx, pageIdx, ctrlName, idx);
                tg.TabSelected += onSelected;
                _disconnect.Add(() =>
                {
                    if (GodotObject.IsInstanceValid(tg)) tg.TabSelected -= onSelected;
                });
            }
            // The walk does not go inside kit widgets.
            if (!IsLeafKitWidget(child)) ApplySubtreePostMount(child, groupIdx, pageIdx, stopAt);
        }
    }

    /// <summary>页签组的后挂载配置：皮肤、<c>DisabledIndices</c> 禁用、<c>DisplayOrder</c> 显示顺序、
    /// <c>WrapColumns</c>/<c>RowGap</c> 换行排布。</summary>
    public static void ConfigureTabGroupPostMount(OfficialTabGroup tg)
    {
        // A null group or a group with no buttons is left as it is.
        if (tg == null || tg.Buttons.Count == 0) return;
        var frames = tg.FramePaths;
        // When the first frame is this exact resource, the group is restyled with a second frame
        // and SubHorizTabPatch. Other groups that have frames and a ColorCheckRgb of zero get the
        // default style.
        if (frames is { Length: > 0 } && string.Equals(tg.FramePaths[0],
                "res://client/assets/官服原始/625a88fdf74909906187631daf0ae43d3527281ade108507995d116881ba5bd3.tp@官服原始_20261027_62:0x000008D9:2472",
                StringComparison.Ordinal))
        {
            OfficialSkinPresets.StyleOfficialTabGroup(
                tg,
                "res://client/assets/官服原始/d14784e08fa34e6360f691efdbcf70fcb5ec16fba5c095994b26657033ce3248.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000004:3384",
                OfficialSkinPresets.SubHorizTabPatch);
        }
        else if (frames is { Length: > 0 } && tg.ColorCheckRgb == 0)
        {
            OfficialSkinPresets.StyleOfficialTabGroup(tg, null);
        }
        if (tg.HasMeta("DisabledIndices"))
        {
            foreach (var item in tg.GetMeta("DisabledIndices").AsStringArray())
            {
                // Entries that do not parse or are out of range are skipped. Example:
                // ["1","x","9"] on three buttons disables only button 1.
                if (int.TryParse(item, out var idx) && idx >= 0 && idx < tg.Buttons.Count)
                    tg.Buttons[idx].SetDisabledState(true);
            }
        }

        int[]? displayOrderIndex = null;
        if (tg.HasMeta("DisplayOrder"))
        {
            // Valid indexes keep their listed order and duplicates are kept. If none are valid, no
            // display order is used.
            var list = new List<int>();
            foreach (var item in tg.GetMeta("DisplayOrder").AsStringArray())
            {
                if (int.TryParse(item, out var idx) && idx >= 0 && idx < tg.Buttons.Count)
                    list.Add(idx);
            }
            if (list.Count > 0) displayOrderIndex = list.ToArray();
        }
        var wrapCols = tg.HasMeta("WrapColumns") ? tg.GetMeta("WrapColumns").AsInt32() : 0;
        // With no RowGap meta, the vertical gap equals the horizontal InterGap.
        var rowGap = tg.HasMeta("RowGap") ? tg.GetMeta("RowGap").AsInt32() : tg.InterGap;
        // Grid layout is used only when there is more than one column and more buttons than
        // columns. Visibility is not changed here, and buttons left out of a display order keep
        // their old position.
        if (wrapCols > 1 && tg.Buttons.Count > wrapCols)
        {
            var n = displayOrderIndex?.Length ?? tg.Buttons.Count;
            for (var i = 0; i < n; i++)
            {
                var bi = displayOrderIndex != null ? displayOrderIndex[i] : i;
                var col = i % wrapCols;
                // Example: ButtonSize (100,40), InterGap 4, rowGap 6, two columns; the fourth
                // entry (i=3) gets column 1, row 1, at position (104, 46).
                var row = i / wrapCols;
                tg.Buttons[bi].Position = OfficialSkinPresets.Vec(
                    col * (tg.ButtonSize.X + tg.InterGap),
                    row * (tg.ButtonSize.Y + rowGap));
            }
        }
        else if (displayOrderIndex != null)
        {
            // Buttons not in the display order are hidden.
            var visible = displayOrderIndex.ToHashSet();
            for (var i = 0; i < tg.Buttons.Count; i++)
                tg.Buttons[i].Visible = visible.Contains(i);
            for (var i = 0; i < displayOrderIndex.Length; i++)
            {
                var bi = displayOrderIndex[i];
                // Direction 1 stacks buttons vertically and any other value lays them out
                // horizontally. Example: order [2,0] with width 100 and gap 4 puts button 2 at x 0
                // and button 0 at x 104.
                tg.Buttons[bi].Position = tg.Direction == 1
                    ? OfficialSkinPresets.Vec(0, i * (tg.ButtonSize.Y + tg.InterGap))
                    : OfficialSkinPresets.Vec(i * (tg.ButtonSize.X + tg.InterGap), 0);
            }
        }
    }

    /// <summary>登记带 <c>GrowWindow</c> meta 的生长容器：其最小尺寸超出基准尺寸时面板随之伸展。</summary>
    private void BindGrowContainers(Node root)
    {
        foreach (var child in root.GetChildren())
        {
            if (child is Control ctrl && ctrl.HasMeta("GrowWindow") && ctrl.GetMeta("GrowWindow").AsBool())
            {
                // Without LayoutBaseSize meta, the control's size at binding time is the baseline.
                var baseLayoutSize = ctrl.HasMeta("LayoutBaseSize") ? ctrl.GetMeta("LayoutBaseSize").AsVector2() : ctrl.Size;
                // Only axes marked as hugging can grow; with neither set the container always
                // reports zero growth.
                var hugW = ctrl.HasMeta("LayoutHugWidth") && ctrl.GetMeta("LayoutHugWidth").AsBool();
                var hugH = ctrl.HasMeta("LayoutHugHeight") && ctrl.GetMeta("LayoutHugHeight").AsBool();
                // Each container gets its own local handler, which captures that container's
                // baseline and hug flags.
                ctrl.MinimumSizeChanged += ProcessLayoutGrowthChange;
                _disconnect.Add(() =>
                {
                    if (GodotObject.IsInstanceValid(ctrl)) ctrl.MinimumSizeChanged -= ProcessLayoutGrowthChange;
                });

                void ProcessLayoutGrowthChange()
                {
                    if (_disposed || !GodotObject.IsInstanceValid(ctrl)) return;
                    var min = ctrl.GetCombinedMinimumSize();
                    // Growth is how far the minimum size exceeds the baseline, floored at 0.
                    // Example: baseline (300,200), minimum (280,260), hugging height only, gives
                    // (0,60).
                    var deltaX = hugW ? System.Math.Max(0f, min.X - baseLayoutSize.X) : 0f;
                    var deltaY = hugH ? System.Math.Max(0f, min.Y - baseLayoutSize.Y) : 0f;
                    _containerGrowth[ctrl] = OfficialSkinPresets.Vec(deltaX, deltaY);
                    // Containers combine by per-axis maximum, not by sum: (0,60) and (40,10) give
                    // (40,60).
                    var nextGrowthDelta = Vector2.Zero;
                    foreach (var growth in _containerGrowth.Values)
                        nextGrowthDelta = OfficialSkinPresets.Vec(
                            Math.Max(nextGrowthDelta.X, growth.X), Math.Max(nextGrowthDelta.Y, growth.Y));
                    // When the total is unchanged, no sizes are touched.
                    if (nextGrowthDelta == _growthDelta) return;
                    _growthDelta = nextGrowthDelta;
                    ApplyTotalSize();
                }
            }
            if (!IsLeafKitWidget(child)) BindGrowContainers(child);
        }
    }

    /// <summary>把拼合总尺寸（基准 + 生长量 + 右侧扩展栏）推到弹窗、墙体图与面板自身。</summary>
    private void ApplyTotalSize()
    {
        // The main area is the base size plus growth; only this part goes to the dialog.
        var mainWidth = _baseSize.X + _growthDelta.X;
        var mainHeight = _baseSize.Y + _growthDelta.Y;
        var mainSize = OfficialSkinPresets.Vec(mainWidth, mainHeight);
        if (Dialog != null)
        {
            Dialog.Size = mainSize;
            Dialog.RefreshShell();
        }
        // The right extension adds to the width, and the height is the taller of the two. Example:
        // base (400,300), growth (0,60), extension (200,420) give the dialog (400,360) and the
        // panel (600,420).
        var totalWidth = mainWidth + _extensionSize.X;
        var totalHeight = Math.Max(mainHeight, _extensionSize.Y);
        Size = OfficialSkinPresets.Vec(totalWidth, totalHeight);
        _canvas.Size = Size;
        Owner.CustomMinimumSize = Owner.Size = Size;
        Owner.SyncBackgroundNow();
    }

    /// <summary>该 (group,page) 尚未挂载？</summary>
    public bool IsPagePending(int group, int page) => !_pageRoots.ContainsKey((group, page));

    /// <summary>页已挂载则立即执行，否则登记到该页挂载时执行。</summary>
    public void WhenPageReady(int group, int page, Action bind)
    {
        // A registered page runs the callback synchronously. Otherwise callbacks queue in call
        // order until the page registers, or until Dispose drops them.
        if (!IsPagePending(group, page)) { bind(); return; }
        if (!_whenPageReady.TryGetValue((group, page), out var list))
            _whenPageReady[(group, page)] = list = new List<Action>();
        list.Add(bind);
    }

    /// <summary>按绑定名解析控件：①顶层表 ②<c>parent.child.sub</c> 路径 ③默认子页回落。找不到则抛异常。</summary>
    public Control Field(string name) =>
        TryField(name) ?? throw new KeyNotFoundException($"[OfficialPanelShell] 面板 '{Spec.PanelId}' 未找到控件 '{name}'");

    /// <summary>在指定 (group,page) 内解析控件，找不到则抛异常。</summary>
    public Control Field(int group, int page, string name) =>
        TryField(group, page, name) ?? throw new KeyNotFoundException($"[OfficialPanelShell] 面板 '{Spec.PanelId}' 子页 ({group},{page}) 未找到控件 '{name}'");

    /// <summary>可选读取：找不到返回 null。解析顺序同 <see cref="Field(string)"/>。</summary>
    public Control? TryField(string name)
    {
        // The root table and dotted paths are tried before the default page, which is used only
        // when both default indexes are non-negative.
        var direct = LookupInMap(_rootFields, _canvas, name);
        if (direct != null) return direct;
        return Spec.DefaultGroupIndex >= 0 && Spec.DefaultPageIndex >= 0
            ? TryField(Spec.DefaultGroupIndex, Spec.DefaultPageIndex, name)
            : null;
    }

    /// <summary>可选读取：指定 (group,page)。</summary>
    public Control? TryField(int group, int page, string name)
    {
        // Both the page table and the page root must exist; pending pages yield null.
        if (!_pageFields.TryGetValue((group, page), out var map) || !_pageRoots.TryGetValue((group, page), out var root))
            return null;
        return LookupInMap(map, root, name);
    }

    private static Control? LookupInMap(Dictionary<string, Control> map, Control scopeRoot, string name)
    {
        // An empty name never matches.
        if (string.IsNullOrEmpty(name)) return null;
        if (map.TryGetValue(name, out var direct)) return direct;
        // Dotted names: the first segment is looked up in the table and the rest is resolved as a
        // node path under it. Example: Header.Title.Icon means Header, then Title/Icon.
        var dot = name.IndexOf('.');
        if (dot > 0)
        {
            var head = name[..dot];
            var rest = name[(dot + 1)..].Replace('.', '/');
            if (map.TryGetValue(head, out var headControl))
            {
                var nested = headControl.GetNodeOrNull<Control>(rest);
                if (nested != null) return nested;
            }
        }
        // Last resort: the whole name, with dots turned into slashes, as a path from the scope
        // root.
        var asPath = name.Replace('.', '/');
        return scopeRoot?.GetNodeOrNull<Control>(asPath);
    }

    /// <summary>页标题：有 <c>OfficialTitleLabel</c> 富文本时写入它，否则写弹窗标题。</summary>
    public void SetTitle(string text)
    {
        // The title label is looked up only at that path under the canvas, and null text becomes
        // empty.
        if (_canvas.GetNodeOrNull<OfficialRichText>("OfficialTitleLabel") is { } titleDisplay)
        {
            titleDisplay.SetContent(text ?? "");
        }
        else if (Dialog != null) Dialog.WindowTitle = text ?? "";
    }

    /// <summary>实例化面板清单中第 <paramref name="index"/> 个辅助场景（<c>meta 'AuxScenes'</c>，有序）。</summary>
    public Control? InstantiateAuxiliary(int index)
    {
        // Counts through the auxiliary table's enumeration; a negative or too-large index returns
        // null.
        var i = 0;
        foreach (var kv in _auxScenes)
        {
            if (i == index) return InstantiateAuxiliary(kv.Key);
            i++;
        }
        return null;
    }

    /// <summary>按 prefab-id 实例化辅助场景：清单优先，缺失时回落到 <c>official_compiled/subpages/project-sub-{id}.tscn</c>。</summary>
    public Control? InstantiateAuxiliary(string prefabId)
    {
        // An id missing from the table falls back to the conventional subpage path.
        if (!_auxScenes.TryGetValue(prefabId, out var path))
            path = "res://client/scenes/ui/official_compiled/subpages/project-sub-" + prefabId + ".tscn";
        var packed = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        // A scene that fails to load gives null. Each call returns a new instance that is not yet
        // in any tree.
        return packed?.Instantiate<Control>();
    }

    /// <summary>在墙体图右侧追加一栏带边框的内容，面板随内容最小尺寸伸展。</summary>
    public void AppendRight(Control content, float minimumWidth)
    {
        // The dialog's shell margins and frames are reused when they are set and non-zero;
        // otherwise the preset patch and a fixed frame are used.
        var rightMargins = _dialog?.ShellBgMargins is { } shellMargins && shellMargins != Vector4I.Zero ? shellMargins : OfficialSkinPresets.DialogShellPatch;
        var framePaths = _dialog?.ShellBgFrames is { Length: > 0 } shellFrames
            ? shellFrames
            : ["res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008"];
        var marginLeft = rightMargins.X;
        var marginTop = rightMargins.Y;
        var marginRight = rightMargins.Z;
        var marginBottom = rightMargins.W;

        var minimumContentSize = content.GetCombinedMinimumSize();
        // Example: content minimum (150,380), minimumWidth 200, margins (20,30,20,10) give an
        // extension of (240,420).
        var extensionWidth = Math.Max(minimumContentSize.X, minimumWidth) + marginLeft + marginRight;
        var extensionHeight = minimumContentSize.Y + marginTop + marginBottom;
        _extensionSize = OfficialSkinPresets.Vec(extensionWidth, extensionHeight);

        var frame = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        // The frame is placed at the right edge of the main area as it is at this call.
        frame.Position = OfficialSkinPresets.Vec(_baseSize.X + _growthDelta.X, 0);
        frame.Size = _extensionSize;
        frame.StretchFlag = 3;
        frame.PatchMargins = rightMargins;
        frame.TileCenter = true;
        frame.SetFrames(framePaths);
        _canvas.AddChild(frame);

        // An inset container with the same margins as the frame patch keeps the content inside the
        // frame border.
        var inset = ClassicPanelTemplate.Margin(0);
        inset.Position = frame.Position;
        inset.Size = _extensionSize;
        ClassicPanelTemplate.ApplyConstant(inset, "margin_left", marginLeft);
        ClassicPanelTemplate.ApplyConstant(inset, "margin_right", marginRight);
        ClassicPanelTemplate.ApplyConstant(inset, "margin_top", marginTop);
        ClassicPanelTemplate.ApplyConstant(inset, "margin_bottom", marginBottom);
        inset.AddChild(content);
        _canvas.AddChild(inset);

        ApplyTotalSize();

        // Later changes to the content's minimum size re-measure the extension and resize the
        // panel again.
        content.MinimumSizeChanged += RecalcRightExtension;
        _disconnect.Add(() =>
        {
            if (GodotObject.IsInstanceValid(content)) content.MinimumSizeChanged -= RecalcRightExtension;
        });

        void RecalcRightExtension()
        {
            if (_disposed || !GodotObject.IsInstanceValid(content)) return;
            var min = content.GetCombinedMinimumSize();
            var newExtension = OfficialSkinPresets.Vec(
                Math.Max(min.X, minimumWidth) + marginLeft + marginRight,
                min.Y + marginTop + marginBottom);
            // An unchanged extension size returns without resizing anything.
            if (newExtension == _extensionSize) return;
            _extensionSize = newExtension;
            frame.Size = inset.Size = newExtension;
            ApplyTotalSize();
        }
    }

    /// <summary>重设页签组的按钮文案并选中指定项。</summary>
    public void SetGroupItems(Control groupControl, string[]? items, int selectedIndex = 0)
    {
        // Controls other than tab groups are ignored.
        if (groupControl is not OfficialTabGroup tabGroup) return;
        tabGroup.Captions = items ?? Array.Empty<string>();
        tabGroup.RebuildButtons();
        // Configuration is applied again because it works on the button list that was just
        // rebuilt.
        ConfigureTabGroupPostMount(tabGroup);
        // An out-of-range index, for example with an empty caption list, leaves selection alone.
        if (selectedIndex >= 0 && selectedIndex < tabGroup.Buttons.Count)
            tabGroup.SelectTab(selectedIndex);
    }

    /// <summary>写指定 (group,page) 控件的文本。</summary>
    public void SetText(int group, int page, string name, string? value, Color? color = null) =>
        SetText(Field(group, page, name), value, color);

    /// <summary>按控件类型写文本；给出颜色时覆盖文本颜色，否则富文本恢复初始颜色与前缀。</summary>
    public void SetText(Control? @field, string? value, Color? color = null)
    {
        // A null control is ignored and a null value is written as empty text.
        if (@field == null) return;
        var text = value ?? "";
        if (@field is OfficialRichText rich)
        {
            // The first write to a rich text records its starting color and prefix, preferring
            // OfficialPreText meta over PreText, so that later calls without a color can restore
            // them.
            if (!rich.HasMeta(InitialColorMeta))
            {
                rich.SetMeta(InitialColorMeta, rich.DefaultColorRgb);
                var pre = rich.HasMeta("OfficialPreText") ? rich.GetMeta("OfficialPreText").AsString() : rich.PreText;
                rich.SetMeta(InitialPreMeta, pre ?? "");
            }
            // An explicit color drops the prefix and strips any leading color markup, so the given
            // color is the one shown.
            if (color.HasValue)
            {
                rich.PreText = "";
                rich.DefaultColorRgb = ColorToRgb(color.Value);
                rich.SetContent(StripLeadingColorMarkup(text));
                return;
            }
            var initialColor = rich.GetMeta(InitialColorMeta).AsInt32();
            var initialPre = rich.GetMeta(InitialPreMeta).AsString();
            rich.DefaultColorRgb = initialColor;
            rich.PreText = "";
            // The prefix is written into the content instead of PreText. Example: prefix HP: and
            // value 12 give the content HP: 12.
            rich.SetContent(string.IsNullOrEmpty(initialPre) ? text : initialPre + text);
            return;
        }
        if (@field is RichTextDisplay display)
        {
            if (color.HasValue) display.SetDefaultColor(color.Value);
            display.SetText(text);
            return;
        }
        if (@field is OfficialInput input)
        {
            // Read-only inputs show the value through the overlay in SetReadOnlyValue instead of
            // the editor.
            if (input.IsReadOnly)
            {
                SetReadOnlyValue(input, text, color);
                return;
            }
            input.SetValue(text);
            return;
        }
        if (@field is ValueChip chip)
        {
            chip.Text = text;
            if (color.HasValue) chip.TextColor = color.Value;
            return;
        }
        // Controls of an unmatched type receive nothing.
        if (@field is Label label)
        {
            label.Text = text;
            if (color.HasValue) ClassicPanelTemplate.ApplyColor(label, "font_color", color.Value);
        }
    }

    /// <summary>只读输入框：隐藏编辑器，改用叠加的富文本显示值；非输入框则走 <see cref="SetText(Control, string, Color?)"/>。</summary>
    public void SetReadOnlyValue(Control? @field, string? text, Color? textColor = null)
    {
        if (@field is not OfficialInput input)
        {
            SetText(@field, text, textColor);
            return;
        }
        if (input.SingleLineEditor != null) input.SingleLineEditor.Visible = false;
        if (input.MultiLineEditor != null) input.MultiLineEditor.Visible = false;
        // The overlay is created once per input and found again by its node name.
        var display = input.GetNodeOrNull<OfficialRichText>("ReadOnlyRichValue");
        if (display == null)
        {
            display = OfficialSkinPresets.InstantiateKit<OfficialRichText>("res://client/scripts/ui/official_kit/OfficialRichText.tscn");
            display.Name = "ReadOnlyRichValue";
            display.Interactive = false;
            display.SingleLine = true;
            display.AlignMode = 1;
            display.VerticalBoundAlign = 1;
            display.FontPath = input.FontPath;
            display.FontSize = input.FontSize;
            input.AddChild(display);
        }
        // The overlay is resized on every call so it follows the input's current size.
        display.Position = Vector2.Zero;
        display.Size = input.Size;
        display.BoundHeight = input.Size.Y;
        // Without an explicit color, the overlay uses the input's own ColorRgb.
        display.DefaultColorRgb = textColor.HasValue ? ColorToRgb(textColor.Value) : input.ColorRgb;
        display.SetContent(text ?? "");
    }

    /// <summary>设置指定 (group,page) 进度条。</summary>
    public void SetProgress(int group, int page, string name, long value, long maximum) =>
        SetProgress(Field(group, page, name), value, maximum);

    /// <summary>按 value/maximum 设置进度；非进度条控件则缩放其 <c>OfficialProgressClip</c> 子节点宽度。</summary>
    public void SetProgress(Control? progress, long value, long maximum)
    {
        // A non-positive maximum gives 0, and the ratio is clamped to 0..1. Example: 30 of 120
        // gives 0.25.
        var ratio = maximum > 0 ? Mathf.Clamp((float)value / maximum, 0f, 1f) : 0f;
        if (progress is OfficialProgressBar bar)
        {
            bar.SetRatio(ratio);
            return;
        }
        // For any other control, a child clip's width is set to the control's width times the
        // ratio; a null control does nothing.
        var clip = progress?.GetNodeOrNull<Control>("OfficialProgressClip");
        if (clip != null)
            clip.Size = OfficialSkinPresets.Vec(progress!.Size.X * ratio, progress.Size.Y);
    }

    /// <summary>按当前自定义字体刷新面板内所有文字控件。</summary>
    public void RefreshFontText() => RefreshFontSubtree(_canvas);

    private static void RefreshFontSubtree(Node root)
    {
        // The font path is read again at every level of the recursion: the custom font if one is
        // set, otherwise a fixed default.
        var customFont = FontRegistry.Instance?.CurrentCustomFontName();
        var fontPath = !string.IsNullOrEmpty(customFont)
            ? AssetPaths.ClientAsset("fonts/" + customFont)
            : "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
        foreach (var child in root.GetChildren())
        {
            if (child is OfficialRichText rich)
            {
                rich.FontPath = fontPath;
                rich.RefreshText();
            }
            else if (child is OfficialDropdown dropdown)
            {
                dropdown.RefreshVisual();
            }
            else if (child is OfficialTabGroup tabGroup)
            {
                tabGroup.FontPath = fontPath;
                tabGroup.RebuildButtons();
                ConfigureTabGroupPostMount(tabGroup);
            }
            else if (child is OfficialSelectButton selectButton)
            {
                selectButton.FontPath = fontPath;
                selectButton.RefreshAll();
            }
            else if (child is OfficialButton button && !string.IsNullOrEmpty(button.CaptionText))
            {
                button.FontPath = fontPath;
                button.RefreshVisual();
            }
            // This walk also goes inside kit widgets, unlike the indexing walks.
            RefreshFontSubtree(child);
        }
    }

    /// <summary>
    /// These three entry points each reapply the stored size state without re-measuring any
    /// container.
    /// </summary>
    public void ResetSizeCache() => ApplyTotalSize();

    public void RequestRefit() => ApplyTotalSize();

    public void RequestRefitSizeOnly() => ApplyTotalSize();

    /// <summary>颜色转 0xRRGGBB 整数。</summary>
    public static int ColorToRgb(Color c)
    {
        // Example: Color(1, 0.5, 0) gives 255, 128 and 0, which packs to 0xFF8000.
        var r = Mathf.Clamp(Mathf.RoundToInt(c.R * 255f), 0, ByteMask);
        var g = Mathf.Clamp(Mathf.RoundToInt(c.G * 255f), 0, ByteMask);
        var b = Mathf.Clamp(Mathf.RoundToInt(c.B * 255f), 0, ByteMask);
        // Shifts bind tighter than |, so each channel lands in its own byte.
        return r << ColorShiftR | g << ColorShiftG | b;
    }

    /// <summary>去掉开头的 <c>#cRRGGBB</c> 颜色标记。</summary>
    private static string StripLeadingColorMarkup(string s)
    {
        // Drops the first 8 characters, #c plus six digits, without checking that they are hex.
        // Example: #cFF0000Hello becomes Hello.
        if (s.Length >= 8 && s[0] == '#' && (s[1] == 'c' || s[1] == 'C'))
            return s[8..];
        return s;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Detaches every handler attached by this shell; each detach checks that its node is still
        // valid.
        for (var i = 0; i < _disconnect.Count; i++)
            _disconnect[i]();
        _disconnect.Clear();
        // Callbacks for pages that never registered are dropped and never run.
        _whenPageReady.Clear();
    }
}
