/*
 * Builds a test window that lists every scene known to GameData, lets the user filter and pick
 * one, and takes X/Y coordinates clamped to a per-scene limit. It then either requests a
 * server-side test teleport or starts server-routed auto navigation. _Ready builds the scene
 * entries first, then the layout, and defers sizing. The scene list reports picks as source
 * indices into _allScenes, while _filteredScenes mirrors the current search result so the
 * highlight can be mapped back to a display row. _selected enables both action buttons and sets
 * the bounds used by ClampCoordInput, and both actions close the window before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DORSAREN.Client.Services;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 地图传送测试面板（官服裁切风格） · F12 开关 · ESC / 右键 / X 关闭
/// </summary>
public partial class TeleportTestPanel : BasePanel
{
    /// <summary>
    /// Id under which the window manager tracks this panel; HandleTeleport and HandleAutoNav close
    /// the window by this id.
    /// </summary>
    public const int WINDOW_ID = 30;

    private const float WIN_W = 630.0f;
    private const float WIN_H = 552.0f;
    private const float LEFT_W = 326.0f;
    private const float ROW_H = 28.0f;
    /// <summary>
    /// Upper bound on both axes for scenes with no NPCs, and the clamp limit while no scene is
    /// selected.
    /// </summary>
    private const int DEFAULT_COORD_MAX = 500;

    /// <summary>
    /// One selectable scene with inclusive coordinate upper bounds; the lower bound applied by
    /// ClampCoordInput is 0.
    /// </summary>
    private record SceneEntry(int SceneId, string SceneName, int MaxX, int MaxY);

    /// <summary>
    /// Sorted by SceneId and filled once in BuildSceneEntries; search source indices and resolved
    /// row indices are positions in this list.
    /// </summary>
    private readonly List<SceneEntry> _allScenes = new();
    /// <summary>
    /// Entries currently shown after filtering, in display order; used to find the display row of
    /// the selection.
    /// </summary>
    private List<SceneEntry> _filteredScenes = new();
    /// <summary>
    /// Null until a row is activated; while null both action buttons stay disabled and clamping
    /// uses DEFAULT_COORD_MAX.
    /// </summary>
    private SceneEntry? _selected;

    private OfficialSearchBox? _searchBox;
    private OfficialScrollList? _sceneList;
    private OfficialScrollBar? _sceneScrollBar;
    private OfficialRichText? _selectedLabel;
    private OfficialRichText? _coordLimitLabel;
    private OfficialInput? _xInput;
    private OfficialInput? _yInput;
    private OfficialButton? _teleportBtn;
    private OfficialButton? _autoNavBtn;

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    public override void _Ready()
    {
        HasTitleBar = false;
        Name = "TeleportTestPanel";
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();

        // Entries are built before the layout so the filtered copy and the list captions start
        // from the full set.
        BuildSceneEntries();
        _filteredScenes = new List<SceneEntry>(_allScenes);
        BuildLayout();
        // Deferred to idle time so sizing and centering run after the rest of this frame's setup.
        CallDeferred(nameof(FitAndCenter));
        GameLog.D($"[UI] TeleportTestPanel._Ready · 地图数={_allScenes.Count}");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        GameLog.D("[UI] TeleportTestPanel.OnOpened");
    }

    public override void OnClosed()
    {
        GameLog.D("[UI] TeleportTestPanel.OnClosed");
    }

    private void FitAndCenter()
    {
        // Size is reapplied here before the background is synced and the window centered.
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        SyncBackgroundNow();
        CenterOnGameArea();
        GameLog.D($"[UI] TeleportTestPanel size={Size}");
    }

    /// <summary>坐标上界：各图 NPC 坐标最大值 +20（至少 100），无 NPC 的图取默认值（仅测试工具）。</summary>
    private void BuildSceneEntries()
    {
        var gd = GameData.Instance;
        if (gd == null)
        {
            GameLog.E("[TeleportTest] GameData.Instance null");
            return;
        }

        var maxDict = new Dictionary<int, (int maxX, int maxY)>();
        // NPC positions are truncated to int and the maximum is kept per axis, so the two maxima
        // can come from different NPCs: NPCs at (40,300) and (250,10) give (250,300).
        foreach (var npc in gd.Npcs ?? new List<NpcData>())
        {
            if (!maxDict.TryGetValue(npc.SceneId, out var cur))
                maxDict[npc.SceneId] = ((int)npc.X, (int)npc.Y);
            else
                maxDict[npc.SceneId] = (Math.Max(cur.maxX, (int)npc.X), Math.Max(cur.maxY, (int)npc.Y));
        }

        // Only scenes listed in SceneNames become entries; NPC maxima for scenes missing there are
        // dropped.
        foreach (var kv in gd.SceneNames ?? new Dictionary<int, string>())
        {
            var sceneId = kv.Key;
            var name = kv.Value;
            int maxX = DEFAULT_COORD_MAX, maxY = DEFAULT_COORD_MAX;
            if (maxDict.TryGetValue(sceneId, out var c))
            {
                // A 20 margin is added and the result floored at 100: a max X of 250 gives 270, a
                // max X of 30 gives 100.
                maxX = Math.Max(c.maxX + 20, 100);
                maxY = Math.Max(c.maxY + 20, 100);
            }
            // A null name falls back to a caption built from the id.
            _allScenes.Add(new SceneEntry(sceneId, name ?? $"场景 {sceneId}", maxX, maxY));
        }
        _allScenes.Sort((a, b) => a.SceneId.CompareTo(b.SceneId));
    }

    private void BuildLayout()
    {
        // The close callback routes to OnCloseRequested so the chrome's close control behaves like
        // the panel's own close.
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H, "地图传送测试 (F12)",
            () => OnCloseRequested(), out _, 192.0f);
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        const float PAD = 16.0f;
        const float CONTENT_TOP = 36.0f;
        // Content height is 552 - 36 - 16 = 500.
        float contentH = WIN_H - CONTENT_TOP - PAD;

        BuildLeftSide(PAD, CONTENT_TOP, contentH);
        // The right column starts at 16 + 326 + 12 = 354 and is 630 - 354 - 16 = 260 wide.
        float rightX = PAD + LEFT_W + 12.0f;
        float rightW = WIN_W - rightX - PAD;
        BuildRightSide(rightX, CONTENT_TOP, rightW, contentH);
    }

    private void BuildLeftSide(float x, float y, float h)
    {
        _searchBox = OfficialSkinPresets.EnsureKitChild<OfficialSearchBox>(
            this, "SceneSearchBox", "res://client/scripts/ui/official_kit/OfficialSearchBox.tscn");
        _searchBox.BoxWidth = LEFT_W;
        _searchBox.BoxHeight = ROW_H;
        _searchBox.PlaceholderText = "输入地图名或编号...";
        OfficialSkinPresets.ApplyBox(_searchBox, x, y, LEFT_W, ROW_H);

        // The list sits 6 px below the search box and shrinks by the same amount so both columns
        // end at the same bottom: 500 - 28 - 6 = 466.
        float listY = y + ROW_H + 6.0f;
        float listH = h - ROW_H - 6.0f;
        (_sceneList, _sceneScrollBar) = OfficialModalHelper.CreateScrollListWithBar(this, "Scene",
            x, listY, LEFT_W, listH, ROW_H, 14.0f, true);
        // Filtering moves rows, so the display index is resolved back to a source index;
        // out-of-range results are ignored.
        _sceneList.RowActivated += displayIdx =>
        {
            int src = _sceneList.ResolveSourceIndex(displayIdx);
            if (src >= 0 && src < _allScenes.Count)
                SelectScene(_allScenes[src].SceneId);
        };

        // The search box drives filtering: captions come from BuildSceneCaptions, each row is
        // tested with MatchSceneSearch, and surviving source indices go to OnScenesFiltered.
        _sceneList.AttachSearchBox(_searchBox,
            () => BuildSceneCaptions(),
            (caption, srcIdx, kw) => MatchSceneSearch(caption, srcIdx, kw),
            sourceIndices => OnScenesFiltered(sourceIndices));
    }

    private void BuildRightSide(float x, float y, float w, float h)
    {
        var card = OfficialModalHelper.CreateDarkInset(this, "RightInset", x, y, w, h);
        const float PAD = 10.0f;
        // Positions are relative to the inset card, since the controls below are added to it.
        float cx = PAD;
        float iw = w - PAD * 2.0f;
        float cy = PAD;

        AddSectionHeader(card, "SelHdr", "已选地图", cx, cy, iw);
        cy += 34.0f;
        _selectedLabel = OfficialModalHelper.CreateRichLabel(card, "SelectedLabel", cx, cy, iw, 38.0f,
            "(未选择)", 16, 0, false, 0xFFFFFF, 1);
        cy += 42.0f;
        _coordLimitLabel = OfficialModalHelper.CreateRichLabel(card, "CoordLimitLabel", cx, cy, iw, 26.0f,
            "坐标上限: -", 16, 0, true, 0xFFD966, 1);
        cy += 36.0f;

        AddSectionHeader(card, "CoordHdr", "坐 标", cx, cy, iw);
        cy += 34.0f;

        const float LABEL_W = 36.0f;
        float inputW = iw - LABEL_W - 6.0f;
        OfficialModalHelper.CreateRichLabel(card, "XLabel", cx, cy, LABEL_W, ROW_H, "X:", 16,
            0, true, 0xF5EED8, 1);
        // At most 5 characters, so typed values stay within five digits before clamping.
        _xInput = CreateDarkInput("XInput", cx + LABEL_W + 6.0f, cy, inputW, ROW_H, "0", 5, card);
        // Clamping on focus loss and on submit keeps the field showing a normalized value.
        if (_xInput.SingleLineEditor != null)
            _xInput.SingleLineEditor.FocusExited += () => ClampCoordInput(_xInput, true);
        _xInput.Submitted += _ => ClampCoordInput(_xInput, true);
        cy += 34.0f;

        OfficialModalHelper.CreateRichLabel(card, "YLabel", cx, cy, LABEL_W, ROW_H, "Y:", 16,
            0, true, 0xF5EED8, 1);
        _yInput = CreateDarkInput("YInput", cx + LABEL_W + 6.0f, cy, inputW, ROW_H, "0", 5, card);
        if (_yInput.SingleLineEditor != null)
            _yInput.SingleLineEditor.FocusExited += () => ClampCoordInput(_yInput, false);
        _yInput.Submitted += _ => ClampCoordInput(_yInput, false);
        cy += 44.0f;

        _teleportBtn = OfficialModalHelper.CreatePresetButton(card, "TeleportBtn", "传 送", cx, cy,
            iw, ROW_H, () => HandleTeleport(), true);
        // Stays disabled until SelectScene enables it.
        _teleportBtn.SetDisabledState(true);
        cy += 34.0f;

        _autoNavBtn = OfficialModalHelper.CreatePresetButton(card, "AutoNavBtn", "自动寻路过去", cx, cy,
            iw, ROW_H, () => HandleAutoNav(), false);
        _autoNavBtn.SetDisabledState(true);

        // Anchored to the card's bottom edge, independent of the running cy offset.
        OfficialModalHelper.CreateRichLabel(card, "HintLabel", cx, h - PAD - 26.0f, iw, 26.0f,
            "ESC / 右键关闭", 16, 1, true, 0xF5EED8, 1);
    }

    private OfficialInput CreateDarkInput(string name, float x, float y, float w, float h,
        string placeholder, int maxLen, Node? parent = null)
    {
        var input = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", name);
        OfficialSkinPresets.ApplyBox(input, x, y, w, h);
        input.BgFramePaths = OfficialSkinPresets.Frames(
            "res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        input.BgStretchFlag = 3;
        input.BgPatchMargins = OfficialSkinPresets.DarkInputBgPatch;
        input.Multiline = false;
        input.PlaceholderText = placeholder;
        input.MaxLength = maxLen;
        input.FontSize = 16;
        input.ColorRgb = 0xFFFFFF;
        (parent ?? this).AddChild(input);
        return input;
    }

    private static void AddSectionHeader(Node parent, string name, string title,
        float x, float y, float w)
    {
        var hdr = OfficialSkinPresets.InstantiateKit<OfficialSectionHeader>(
            "res://client/scripts/ui/official_kit/OfficialSectionHeader.tscn", name);
        hdr.ShowWings = false;
        hdr.ShowBottomDivider = true;
        hdr.HeaderWidth = w;
        hdr.HeaderHeight = ROW_H;
        hdr.Configure(title, false, false);
        OfficialSkinPresets.ApplyBox(hdr, x, y, w, ROW_H);
        parent.AddChild(hdr);
    }

    /// <summary>
    /// One caption per entry in _allScenes order, so a caption's index equals its source index.
    /// </summary>
    private string[] BuildSceneCaptions()
        => _allScenes.Select(e => $"{e.SceneId}  {e.SceneName}").ToArray();

    private bool MatchSceneSearch(string caption, int srcIdx, string keyword)
    {
        // An empty keyword matches every row; otherwise a case-insensitive substring of the name
        // or id text matches, so "12" matches scenes 120 and 312.
        if (string.IsNullOrEmpty(keyword))
            return true;
        if (srcIdx < 0 || srcIdx >= _allScenes.Count)
            return false;
        var entry = _allScenes[srcIdx];
        return entry.SceneName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || entry.SceneId.ToString().Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private void OnScenesFiltered(int[] sourceIndices)
    {
        // Invalid indices are dropped, then the highlight is recomputed because the selected row
        // may have moved or been filtered out.
        _filteredScenes = sourceIndices
            .Where(i => i >= 0 && i < _allScenes.Count)
            .Select(i => _allScenes[i])
            .ToList();
        SyncSelectedSceneHighlight();
        _sceneScrollBar?.RefreshVisual();
    }

    private void SyncSelectedSceneHighlight()
    {
        if (_sceneList == null)
            return;
        // -1 when nothing is selected or the selection is absent from the current filter result,
        // which clears the highlight.
        int displayIdx = _selected != null
            ? _filteredScenes.FindIndex(e => e.SceneId == _selected.SceneId)
            : -1;
        _sceneList.SetSelectedIndex(displayIdx);
    }

    private void SelectScene(int sceneId)
    {
        // Lookup by id; if no entry matches, the method returns before updating labels or buttons.
        _selected = _allScenes.FirstOrDefault(e => e.SceneId == sceneId);
        if (_selected == null)
            return;

        SyncSelectedSceneHighlight();
        _selectedLabel!.SetContent($"{_selected.SceneId} · {_selected.SceneName}");
        _coordLimitLabel!.SetContent($"坐标上限: X≤{_selected.MaxX}  Y≤{_selected.MaxY}");
        _teleportBtn!.SetDisabledState(false);
        _autoNavBtn!.SetDisabledState(false);

        // Non-empty inputs are re-clamped to the new scene's limits: X=400 becomes 270 when MaxX
        // is 270.
        if (!string.IsNullOrEmpty(_xInput!.GetText()))
            ClampCoordInput(_xInput, true);
        if (!string.IsNullOrEmpty(_yInput!.GetText()))
            ClampCoordInput(_yInput, false);
        GameLog.D($"[TeleportTest] 选中地图 {_selected.SceneId} {_selected.SceneName} 坐标上限 X≤{_selected.MaxX} Y≤{_selected.MaxY}");
    }

    /// <summary>
    /// Non-numeric, empty or negative text becomes 0 and values above the limit become the limit;
    /// the normalized value is written back and returned: "-5" gives 0, "999" with MaxX 270 gives
    /// 270.
    /// </summary>
    private int ClampCoordInput(OfficialInput input, bool isX)
    {
        if (!int.TryParse(input.GetText(), out var v) || v < 0)
            v = 0;
        int max = _selected != null ? (isX ? _selected.MaxX : _selected.MaxY) : DEFAULT_COORD_MAX;
        if (v > max)
            v = max;
        input.SetText(v.ToString());
        return v;
    }

    // 传送：成功回 TeleportEvent 后本地播放传送，失败回玩家可见文本。
    private async void HandleTeleport()
    {
        if (_selected == null)
        {
            GameLog.D("[TeleportTest] 未选择地图");
            return;
        }

        // Both fields are normalized and written back before the request, so the logged and sent
        // values match the display.
        int x = ClampCoordInput(_xInput!, true);
        int y = ClampCoordInput(_yInput!, false);
        GameLog.D($"[TeleportTest] 传送 → 地图 {_selected.SceneId}({_selected.SceneName}) 坐标 ({x},{y})");

        // The scene manager is needed both for the log line and for playing the teleport after the
        // response.
        var sm = SceneManager.Instance;
        if (sm == null)
        {
            GameLog.E("[TeleportTest] SceneManager.Instance null");
            return;
        }
        // 前置本地资源检查：目标地图当前版本未安装则拒绝，避免客户端/服务端状态分叉。
        if (!AssetPaths.MapExists(_selected.SceneId))
        {
            ToastManager.Instance?.ShowToast("传送", "目标地图资源未安装，保留当前地图", 2.0f, 0.4f, true);
            return;
        }

        // The window is closed before the awaited request, so the response is handled with the
        // panel already closed.
        UIManager.Instance?.GetWindowManager()?.CloseWindow(WINDOW_ID);
        GameLog.D($"[TeleportTestPanel·trigger] from={sm.CurrentSceneId} to={_selected.SceneId} dest=({x},{y}) source=测试工具");

        try
        {
            var resp = await ServiceLocator.Get<ICharacterService>()
                .RequestTestTeleportAsync(_selected.SceneId, x, y);
            // A null Teleport means no usable result; the server's Reason is shown if present,
            // otherwise a default message.
            var tp = resp?.Teleport;
            if (tp == null)
            {
                ToastManager.Instance?.ShowToast("传送", resp?.Reason ?? "未收到传送响应", 2.0f, 0.4f, true);
                return;
            }
            // Any running navigation plan is cancelled before the teleport plays.
            NavPlanExecutor.Cancel();
            await sm.PlayTeleportAsync(tp, true);
        }
        catch (OperationCanceledException)
        {
            // 连接中断早于传送响应
            GameLog.D("[TeleportTest] 连接中断，传送响应未完成");
            ToastManager.Instance?.ShowToast("传送", "连接中断，请重连后重试", 2.0f, 0.4f, true);
        }
        catch (Exception ex)
        {
            // The full exception goes to the log while the user sees a generic message.
            GameLog.E($"[TeleportTest] {ex}");
            ToastManager.Instance?.ShowToast("传送", "传送失败，详情已记录", 2.0f, 0.4f, true);
        }
    }

    // ---------- 自动寻路（服务端门图寻路）----------
    private void HandleAutoNav() {
        // Same guards as HandleTeleport but without the local map-asset check.
        if (_selected == null) { GameLog.D("[TeleportTest] 未选择地图"); return; }
        int destX = ClampCoordInput(_xInput!, true);
        int destY = ClampCoordInput(_yInput!, false);
        var sm = SceneManager.Instance;
        if (sm == null) { GameLog.E("[TeleportTest] SceneManager.Instance null"); return; }
        UIManager.Instance?.GetWindowManager()?.CloseWindow(WINDOW_ID);
        GameLog.D($"[TeleportTestPanel·autonav] from={sm.CurrentSceneId} → final={_selected.SceneId} dest=({destX},{destY}) · 服务端门图寻路");
        // Route planning is left to NavPathClient; nothing is awaited or checked here after the
        // call.
        DORSAREN.Net.NavPathClient.GoTo(_selected.SceneId, destX, destY, "");
    }
}
