/*
 * Shows a list of saved positions for one bag slot, where the player can save, overwrite and
 * teleport. The static Open asks the server for the slot's records first and stores the reply in
 * static fields. It then shows the window, and OnOpened copies that context into instance fields
 * and fills the list. _Ready builds every control in code, moving a vertical cursor down the
 * window. The record and teleport handlers send their requests through SuperFlagClient. On success
 * the list is rebuilt from the returned records, or the window is closed. _recordCount separates
 * real records from empty rows for the row colouring, the teleport button state and both handlers.
 */
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;

/// <summary>
/// 超级合成旗「记录传送」面板.
/// 面板 UI: 费用行 / 备注输入 / 记录&传送按钮 / 表头+记录滚动列表.
/// 通过静态入口 Open(bagIdx, slotIdx) 打开.
/// </summary>
public partial class SuperFlagPanel : BasePanel
{
    /// <summary>
    /// Passed to WindowManager to test, close and toggle this window, and assigned to WindowId in
    /// _Ready.
    /// </summary>
    public const int WINDOW_ID = 41;

    // 窗口尺寸: 398x480
    private const float WIN_W    = 398f;
    private const float WIN_H    = 480f;
    private const float LIST_ROW_H = 30f;   // 记录行高

    // 打开前由静态方法塞入的上下文
    private static int _pendingBag = -1, _pendingSlot = -1;
    /// <summary>
    /// Open writes these before it shows the window, and OnOpened reads them, so they carry the
    /// context across that call.
    /// </summary>
    private static SuperFlagRecordsResponseDto? _pendingResp;
    private int _bagIdx = -1, _slotIdx = -1;
    /// <summary>
    /// Defaults that stay in use until OnOpened overwrites them from the server reply.
    /// </summary>
    private long _silverCost = 1;
    private int _vitalityCost = 1;
    private int _maxRecords = 20;

    // 控件引用 (_Ready 中代码创建)
    private OfficialRichText  _costLabel = null!;
    private OfficialInput     _noteEdit = null!;
    private OfficialScrollList _list = null!;
    private OfficialScrollBar  _scrollBar = null!;
    private OfficialButton    _teleportBtn = null!;
    private int _recordCount;   // 实际记录数 (列表行 = _maxRecords 个序号格, >= _recordCount 为空位)

    protected override bool ShowTierBorder => false;
    protected override bool ShowTierBackground => false;

    /// <summary>
    /// 静态入口: 先向服务器重查保证数据新鲜再弹窗.
    /// </summary>
    public static async void Open(int bagIdx, int slotIdx)
    {
        // A null or unsuccessful reply returns without touching the pending fields or the window.
        var resp = await SuperFlagClient.QueryRecordsAsync(bagIdx, slotIdx);
        if (resp is null || !resp.Success) return;

        _pendingBag = bagIdx;
        _pendingSlot = slotIdx;
        _pendingResp = resp;
        var wm = WindowManager.Instance;
        if (wm is null) { GameLog.E("[SuperFlagPanel] WindowManager null"); return; }
        // A visible window is closed first, so the toggle that follows shows it again instead of
        // hiding it.
        if (wm.IsWindowVisible(WINDOW_ID)) wm.CloseWindow(WINDOW_ID);
        wm.ToggleWindow(WINDOW_ID);
    }

    // ======================== 生命周期 ========================

    public override void _Ready()
    {
        HasTitleBar = false;
        Name = "SuperFlagPanel";
        WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = true;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;

        base._Ready();

        // 1) 窗口外壳
        OfficialModalHelper.BuildWindowChrome(this, WIN_W, WIN_H,
            "超级合成旗 · 记录传送", OnCloseRequested, out _, 192f);
        CustomMinimumSize = OfficialSkinPresets.Vec(WIN_W, WIN_H);
        Size = OfficialSkinPresets.Vec(WIN_W, WIN_H);

        // Layout cursor: 16px side margin and content starting 36px down, so cw = 398 - 32 = 366.
        // Each row moves cy down by its height plus a gap.
        var cx = 16f; var cy = 36f;
        var cw = WIN_W - cx * 2;

        // 费用行: "传送消耗: 银两 X · 活力 Y   (记录 X/Y)"
        _costLabel = OfficialModalHelper.CreateRichLabel(this, "CostLabel",
            cx, cy, cw, 26f, "", 16, 0, true, 0xFFD966, 1);
        cy += 26f + 4f;

        // 备注行: [备注] [输入框]
        const float labW = 44f;
        OfficialModalHelper.CreateRichLabel(this, "NoteLabel",
            cx, cy, labW, 28f, "备注", 16, 1, true, 0xF5EED8);
        // The input starts at 16 + 44 + 6 = 66 and is 366 - 50 = 316 wide.
        var noteX = cx + labW + 6f;
        _noteEdit = OfficialSkinPresets.InstantiateKit<OfficialInput>(
            "res://client/scripts/ui/official_kit/OfficialInput.tscn", "NoteInput");
        OfficialSkinPresets.ApplyBox(_noteEdit, noteX, cy, cw - labW - 6f, 28f);
        _noteEdit.BgFramePaths            = OfficialSkinPresets.Frames("res://client/assets/官服原始/b27f7c7fb1c7c952b1af5f69ce3f4c06a75c3f19a75dc903f37ecc3fcf678f0e.tp@官服原始_client0_UI_1487ab583d4944c5b655133244c53de0dd972f4be2b753201b62ba83764971b3:0x0000002D:1332");
        _noteEdit.BgStretchFlag           = 3; // NinePatch
        _noteEdit.BgPatchMargins          = OfficialSkinPresets.DarkInputBgPatch;

        _noteEdit.Multiline      = false;
        _noteEdit.PlaceholderText = "选填";
        _noteEdit.MaxLength      = 16;
        _noteEdit.FontSize       = 16;
        _noteEdit.ColorRgb       = 0xFFFFFF;
        AddChild(_noteEdit);
        cy += 28f + 8f;

        // 按钮行: [记录 / 覆盖] [传 送]
        var btnW = (cw - 10f) * 0.5f;
        OfficialModalHelper.CreatePresetButton(this, "RecordBtn", "记录 / 覆盖",
            cx, cy, btnW, 28f, OnRecordOrOverwrite, true);
        _teleportBtn = OfficialModalHelper.CreatePresetButton(this, "TeleportBtn", "传 送",
            cx + btnW + 10f, cy, btnW, 28f, OnTeleportPressed, false);
        cy += 28f + 8f;

        // 表头: 先铺浅色条底, 再写列名
        OfficialModalHelper.CreateLightSlotBar(this, "ListHeaderBg", cx, cy, cw, 26f);
        OfficialModalHelper.CreateRichLabel(this, "ListHeaderLabel",
            cx + 6f, cy, cw - 12f, 26f, "序号    备注                 坐标", 16, 0, true, 0x121423, 0);
        cy += 26f + 4f;

        // 记录列表 (OfficialScrollList 虚拟列表 + OfficialScrollBar 右侧滚动条)
        var listAreaH = WIN_H - cy - 16f;
        var listARow = OfficialModalHelper.CreateScrollListWithBar(this, "Record",
            cx, cy, cw, listAreaH, LIST_ROW_H, 14f, true);
        _list = listARow.Item1;
        _scrollBar = listARow.Item2;
        // 行底色交给 OfficialScrollList: 可用记录行不铺底色, 空位行浅灰 #9AA4B2
        _list.RowColorRgbResolver = idx =>
            idx >= _recordCount ? 0x9AA4B2 : 0;
        // 选中行变化后刷新传送按钮状态
        _list.RowActivated += _ => UpdateTeleportState();

        SyncBackgroundNow();

        GameLog.D("[SuperFlagPanel] _Ready");
    }

    public override void OnOpened()
    {
        base.OnOpened();
        _bagIdx = _pendingBag;
        _slotIdx = _pendingSlot;
        var resp = _pendingResp;
        // Without a pending reply the list stays unbuilt and the default costs remain.
        if (resp is null) return;

        _silverCost = resp.SilverCost;
        _vitalityCost = resp.VitalityCost;
        _maxRecords = resp.MaxRecords;

        BuildList(resp.Records);

        // 打开时停靠页面左侧中间
        CallDeferred(MethodName.DockLeftCenter);

        GameLog.D($"[SuperFlagPanel] OnOpened · 旗格 bag={_bagIdx} slot={_slotIdx} 记录{resp.Records.Count}/{_maxRecords}");
    }

    /// <summary>窗口停靠页面左侧中间 (左侧 24px 边距, 垂直居中).</summary>
    private void DockLeftCenter()
    {
        const float margin = 24f; // 左侧留白
        // Y is half the space left over; with the 480px height it is (GAME_H - 480) / 2.
        Position = OfficialSkinPresets.Vec(margin, (UIManager.GAME_H - Size.Y) * 0.5f);
    }

    public override void OnClosed()
    {
        GameLog.D("[SuperFlagPanel] OnClosed");
    }

    // ======================== 列表刷新 ========================

    private void BuildList(System.Collections.Generic.List<SuperFlagRecordDto> records)
    {
        // Set first, because the row colour resolver and UpdateTeleportState, both reached below,
        // read it.
        _recordCount = records.Count;
        _costLabel.SetContent(
            $"传送消耗: 银两 {_silverCost} · 活力 {_vitalityCost}   (记录 {_recordCount}/{_maxRecords})");

        // 固定 _maxRecords 行: 有记录显示「序号 / 备注 / 名称(坐标)」, 无记录显示「序号 / 空位」
        var sceneNames = GameData.Instance?.SceneNames;
        // Always exactly _maxRecords rows; records beyond that index are not listed.
        var rows = new string[_maxRecords];
        for (int i = 0; i < _maxRecords; i++)
        {
            // Two-digit, one-based label: index 0 gives "01" and index 9 gives "10".
            var idx = (i + 1).ToString("D2");
            if (i < records.Count)
            {
                var r = records[i];
                // Falls back to a label built from the scene id when the name table is missing or
                // lacks the id.
                var name = sceneNames != null && sceneNames.TryGetValue(r.Scene, out var sn) ? sn : $"场景{r.Scene}";
                var note = string.IsNullOrEmpty(r.Note) ? "—" : r.Note;
                rows[i] = $"{idx}   {note}   {name} ({r.X},{r.Y})";
            }
            else
            {
                rows[i] = $"{idx}   (空位)";
            }
        }

        // The previous selection is kept if it is still inside the row range; otherwise -1 clears
        // it. A kept selection can land on an empty row, which leaves teleport disabled.
        var prev = _list.SelectedItemIndex;
        var rowBg = OfficialSkinPresets.Frames("res://client/assets/官服原始/ca28b344053276b690e8ceb96db64d2f5603768492d84730149c21e6ff1030e9.tp@官服原始_20261027_ca:0x000003B9:1724");
        _list.SetVirtualOptions(rows, rowBg, prev is >= 0 && prev < _maxRecords ? prev : -1);
        _scrollBar?.RefreshVisual();
        UpdateTeleportState();
    }

    private void UpdateTeleportState()
    {
        // A null list counts as no selection, so the button is disabled.
        var idx = _list?.SelectedItemIndex ?? -1;
        var valid = idx >= 0 && idx < _recordCount;
        _teleportBtn?.SetDisabledState(!valid);
    }

    // ======================== 当前位置 ========================

    private static (int Scene, int X, int Y) CurrentPos()
    {
        // A missing scene manager gives scene 0, and a missing leader gives (0,0).
        var scene = SceneManager.Instance?.CurrentSceneId ?? 0;
        var leader = PartyLeader.Instance;
        // Pixel position divided by 20 and truncated: 415.7 becomes 20.785, then 20.
        var x = leader is not null ? (int)(leader.GlobalPosition.X / 20f) : 0;
        var y = leader is not null ? (int)(leader.GlobalPosition.Y / 20f) : 0;
        return (scene, x, y);
    }

    // ======================== 交互 ========================

    /// <summary>记录: 选中已有记录则覆盖该格, 否则新增一条记录. 备注可选.</summary>
    private async void OnRecordOrOverwrite()
    {
        // Nothing is saved until OnOpened has supplied a slot.
        if (_bagIdx < 0) return;
        var selected = _list?.SelectedItemIndex ?? -1;
        var (scene, x, y) = CurrentPos();
        var note = _noteEdit?.GetText() ?? "";

        SuperFlagAddResponseDto? resp;
        // A selected real record is overwritten at its index; an empty row or no selection adds a
        // new record.
        if (selected >= 0 && selected < _recordCount)
            resp = await SuperFlagClient.OverwriteAsync(_bagIdx, _slotIdx, selected, scene, x, y, note);
        else
            resp = await SuperFlagClient.AddRecordAsync(_bagIdx, _slotIdx, scene, x, y, note);

        // On failure the note text and the list are left as they were.
        if (resp is not null && resp.Success)
        {
            _noteEdit?.SetText("");
            BuildList(resp.Records);
        }
    }

    /// <summary>传送: 未选中/空位不处理, 传完关窗.</summary>
    private async void OnTeleportPressed()
    {
        var idx = _list?.SelectedItemIndex ?? -1;
        // Same validity rule as UpdateTeleportState, checked again at press time.
        if (idx < 0 || idx >= _recordCount) return;

        var ok = await SuperFlagClient.TeleportAsync(_bagIdx, _slotIdx, idx);
        // The window closes only when the teleport call reports success.
        if (ok) WindowManager.Instance?.CloseWindow(WINDOW_ID);
    }
}
