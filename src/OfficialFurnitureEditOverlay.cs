/*
 * Runs a furniture-arranging mode for the player's own home. It shows a top action bar, a left
 * list of every furniture entry, and a semi-transparent ghost sprite that follows the mouse in
 * 20px grid cells. The hand holds either a bag item name or an index into FurnitureManager.All.
 * WorldClickHandler feeds ground clicks into HandleWorldClick, which picks up, puts down, rotates
 * or collects. Putting down or collecting sends an async IFurnitureService request, and on an Ok
 * response the inventory and house furniture are applied and redrawn. SetActive empties the hand
 * on every toggle, and _Process leaves the mode once the scene stops being an owned house layer.
 */
using DORSAREN.Client.Services;
using DORSAREN.Net;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>多人自由摆放 · 布置模式（自己的家内）。
public partial class OfficialFurnitureEditOverlay : CanvasLayer
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this overlay, so a
    /// later overlay is not nulled when an older one exits.
    /// </summary>
    public static OfficialFurnitureEditOverlay Instance { get; private set; }

    /// <summary>布置模式开关（ESC 退出）。
    public bool Active { get; private set; }

    // 手上握的东西：name!=null=背包 · index>=0=地上平铺 · 都 null/-1=空手。
    private string _heldName;
    /// <summary>
    /// Index into FurnitureManager.All of a placed item being moved, or -1. BeginPlace resets it to
    /// -1 and PickUpPlaced sets _heldName to null, so at most one of the two hand fields is in use.
    /// </summary>
    private int _heldIndex = -1;
    /// <summary>
    /// Direction sent with place or move requests. It starts at 1 for bag items, and PickUpPlaced
    /// raises a stored Dir below 1 up to 1.
    /// </summary>
    private int _heldDir = 1;
    private bool Held => _heldName != null || _heldIndex >= 0;

    // UI 引用
    private OfficialNineSlice _actionBarBg;
    private OfficialButton _rotateBtn;
    private OfficialButton _cancelHoldBtn;
    private OfficialRichText _statusLabel;
    private OfficialNineSlice _pickerPanelBg;
    private OfficialScrollList _pickerScroll;
    /// <summary>按住状态下跟随鼠标的纯展示残影（Sprite2D · 透明度 0.6 · 不参与碰撞/寻路）。
    private Sprite2D _ghost;

    // ---- 顶部操作条 / 左侧物品栏 布局常量（OfficialBagWindow 风格）----
    private const float GridStep = 20f;          // 格子单位 px（20/格）
    private const float GhostAlpha = 0.6f;       // 布置残影透明度
    private const float BarX = 20f;
    private const float BarY = 58f;
    private const float BarW = 760f;
    private const float BarH = 38f;
    private const float BarBtnY = 6f;
    private const float BarBtnH = 26f;
    private const float FinishBtnX = 8f;
    private const float FinishBtnW = 84f;
    private const float RotateBtnX = FinishBtnX + FinishBtnW + 6f; // 98
    private const float RotateBtnW = 62f;
    private const float CancelHoldBtnX = RotateBtnX + RotateBtnW + 6f; // 166
    private const float CancelHoldBtnW = 80f;
    /// <summary>
    /// The idle status label starts after the finish button, and the held variant starts after the
    /// cancel button. RefreshHeldControls swaps between the two boxes.
    /// </summary>
    private const float StatusIdleX = FinishBtnX + FinishBtnW + 8f; // 100
    private const float StatusIdleW = BarW - StatusIdleX - 8f; // 652
    private const float StatusHeldX = CancelHoldBtnX + CancelHoldBtnW + 8f; // 254
    private const float StatusHeldW = BarW - StatusHeldX - 8f; // 498
    private const float StatusY = 7f;
    private const float StatusH = 24f;

    // 左侧物品栏（背包家具列表）
    private const float PickerX = 20f;
    private const float PickerY = 102f;
    private const float PickerW = 208f;
    private const float PickerH = 392f;
    private const float PickerPad = 8f;
    private const float PickerHeaderW = PickerW - PickerPad * 2f; // 192
    private const float PickerHeaderH = 28f;
    private const float PickerListY = PickerPad + PickerHeaderH + 4f; // 40
    private const float PickerListH = PickerH - PickerListY - PickerPad; // 344
    private const float PickerRowH = 26f;
    private const float PickerRowGap = 4f;
    /// <summary>
    /// Byte alpha out of 255, so unowned rows draw at about half opacity.
    /// </summary>
    private const int PickerUnownedAlpha = 120; // 背包里没有 → 按钮半透明（OfficialBagWindow 同款）
    private const int PickerOwnedAlpha = 255;

    private const string IdleHintMarkup = "右击背包/左击地上拿起 · 左键放下 · 右键转向 · 右击地上收回 · ESC/双击空白退出";

    public override void _Ready()
    {
        Instance = this;
        Layer = 80; // 高于 WorldClickHandler 所在的 GameUi FullScreen(50)：家具布置抢先收鼠标，不漏给走路/拿物品
        BuildUi();
        // Called after BuildUi so the layer starts hidden with an empty hand. DropHeld inside it
        // is harmless because nothing is held yet.
        SetActive(false);
    }

    public override void _ExitTree()
    {
        ClearGhost();
        if (Instance == this) Instance = null;
    }

    private void BuildUi()
    {
        // ===== 顶部操作条（对齐老版 DecorateOverlay 顶部 Bar，538.933-112.387 · 复用 OfficialBagWindow 的 NineSlice / Button / RichText）=====
        _actionBarBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "TopActionBarBg", OfficialSkinPresets.NineSliceScenePath);
        // Both the action bar and the picker panel use the same frame set and dialog-shell patch
        // margins. BlockInput keeps clicks on them from reaching the world.
        _actionBarBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        _actionBarBg.StretchFlag = 3;
        _actionBarBg.PatchMargins = OfficialSkinPresets.DialogShellPatch;
        _actionBarBg.TileCenter = true;
        _actionBarBg.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_actionBarBg, BarX, BarY, BarW, BarH);
        _actionBarBg.RefreshVisual();

        // 「完成布置」按钮（对齐老版深绿 Bar 里的完成按钮）
        OfficialModalHelper.CreatePresetButton(_actionBarBg, "FinishEditBtn", "完成布置", FinishBtnX, BarBtnY, FinishBtnW, BarBtnH, () => SetActive(false), primaryRed: true);

        // 「转向」按钮：手上拿着东西时亮，对齐老版 rotInfBtn
        _rotateBtn = OfficialModalHelper.CreatePresetButton(_actionBarBg, "RotateHeldBtn", "转向", RotateBtnX, BarBtnY, RotateBtnW, BarBtnH, RotateHeld, primaryRed: false);
        // 「取消拿起」按钮：手上拿着东西时显示
        _cancelHoldBtn = OfficialModalHelper.CreatePresetButton(_actionBarBg, "CancelHeldBtn", "取消拿起", CancelHoldBtnX, BarBtnY, CancelHoldBtnW, BarBtnH, OnCancelHeldPressed, primaryRed: false);

        // 当前状态文案：随模式切换切换主体（不拿东西时是操作引导语 · 拿东西时是「按住中」提示）
        _statusLabel = OfficialModalHelper.CreateRichLabel(_actionBarBg, "StatusLabel", StatusIdleX, StatusY, StatusIdleW, StatusH, IdleHintMarkup, fontSize: 14, alignMode: 0, colorRgb: 0xF5EED8);

        // ===== 左侧物品栏（对齐老版 wp.xml #5.1.8）=====
        _pickerPanelBg = OfficialSkinPresets.EnsureKitChild<OfficialNineSlice>(this, "PickerPanelBg", OfficialSkinPresets.NineSliceScenePath);
        _pickerPanelBg.FramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/659c653f72b0d32d8ecc29a8b1dbbbce7b57b9e787dd911a19a8e647b50db5fa.tp@官服原始_20261027_65:0x00000E47:2008");
        _pickerPanelBg.StretchFlag = 3;
        _pickerPanelBg.PatchMargins = OfficialSkinPresets.DialogShellPatch;
        _pickerPanelBg.TileCenter = true;
        _pickerPanelBg.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_pickerPanelBg, PickerX, PickerY, PickerW, PickerH);
        _pickerPanelBg.RefreshVisual();

        // 标题（官服 section title 装饰条）
        var pickerHeader = OfficialSkinPresets.EnsureKitChild<OfficialSectionHeader>(_pickerPanelBg, "PickerHeader", OfficialSkinPresets.SectionHeaderScenePath);
        pickerHeader.HeaderWidth = PickerHeaderW;
        pickerHeader.HeaderHeight = PickerHeaderH;
        pickerHeader.ShowWings = true;
        pickerHeader.ShowBottomDivider = true;
        pickerHeader.Configure("家具布置");
        OfficialSkinPresets.ApplyBox(pickerHeader, PickerPad, PickerPad, PickerHeaderW, PickerHeaderH);

        var listSlot = OfficialModalHelper.CreateScrollListWithBar(_pickerPanelBg, "Furniture", PickerPad, PickerListY, PickerHeaderW, PickerListH, PickerRowH, 14f);
        _pickerScroll = listSlot.list;

        // Nothing is held yet, so this hides rotate and cancel and gives the status label the wide
        // idle box.
        RefreshHeldControls();
        RefreshPicker();
    }

    /// <summary>开窗刷新物品栏：列出 FurnitureAssets.Dirs 里全部家具配置（道具名 · 对齐老版全量可选）；
    /// 背包里有的（<see cref="OwnedCount"/>&gt;0）按钮亮、数量与可选，没有的灰、点了提示「没有这件家具」（老版 Decorate list_show / vItem_clicked）。</summary>
    private void RefreshPicker()
    {
        // Null when the scroll list was not created; there is then nothing to fill.
        var content = _pickerScroll?.ContentRoot;
        if (content == null) return;
        foreach (var child in content.GetChildren())
        {
            // Detached right away because QueueFree only frees at frame end. Without this, the old
            // rows would still sit in the content root beside the new FurnBtn_k buttons.
            content.RemoveChild(child);
            child.QueueFree();
        }

        // 有的排在前面，其余（背包里没有）排后，各组内按字母序
        var ordered = new System.Collections.Generic.List<(string Name, int Count)>(FurnitureAssets.Dirs.Count);
        foreach (var name in FurnitureAssets.Dirs.Keys)
            ordered.Add((name, OwnedCount(name)));
        // Owned entries (group 0) come before unowned ones (group 1), with ordinal name order
        // inside each group. For example, owned B plus unowned C and A sort to B, A, C.
        ordered.Sort((a, b) =>
        {
            int ha = a.Count > 0 ? 0 : 1;
            int hb = b.Count > 0 ? 0 : 1;
            if (ha != hb) return ha.CompareTo(hb);
            return string.CompareOrdinal(a.Name, b.Name);
        });

        // Row width is the list width minus 4px, never narrower than 80px.
        float rowW = System.Math.Max(CancelHoldBtnW, _pickerScroll.Size.X - 4f);
        float rowY = 2f;
        for (int k = 0; k < ordered.Count; k++)
        {
            string nm = ordered[k].Name;
            int count = ordered[k].Count;
            string label = count > 0 ? $"{nm}（{count}）" : nm;
            // nm is a fresh local each iteration, so each button's lambda picks its own name.
            var btn = OfficialModalHelper.CreatePresetButton(content, $"FurnBtn_{k}", label, 2f, rowY, rowW, PickerRowH, () => OnPickerPick(nm), primaryRed: false);
            btn.AlphaByte = count > 0 ? PickerOwnedAlpha : PickerUnownedAlpha;
            if (count <= 0)
                btn.ColorRgb = 0x8A847C; // 灰（老版 Decorate _setupInfoPanel 灰态）
            else if (string.Equals(_heldName, nm, System.StringComparison.Ordinal))
                btn.ColorRgb = 0xFFD966; // 当前拿起的高亮
            // Each row advances 30px: 26px height plus a 4px gap.
            rowY += PickerRowH + 4f;
        }
        // Rows are real child buttons, so virtual rows are switched off and the content height is
        // given directly. For example, three rows end at rowY = 2 + 3×30 = 92. Max 1 keeps the
        // height positive when there is no furniture.
        _pickerScroll.VirtualItemCount = 0;
        _pickerScroll.VirtualRowCaptions = System.Array.Empty<string>();
        _pickerScroll.PrecomputedContentHeight = System.Math.Max(1f, rowY);
        _pickerScroll.SyncStaticChildrenVisibility();
        _pickerScroll.RefreshScrollMetrics();
    }

    private void RefreshHeldControls()
    {
        bool held = Held;
        if (_rotateBtn != null) _rotateBtn.Visible = held;
        if (_cancelHoldBtn != null) _cancelHoldBtn.Visible = held;
        if (_statusLabel != null)
            OfficialSkinPresets.ApplyBox(_statusLabel, held ? StatusHeldX : StatusIdleX, StatusY, held ? StatusHeldW : StatusIdleW, StatusH);
    }

    private void OnPickerPick(string name)
    {
        // The bag is checked again on click rather than trusting the row's colour, since counts
        // may have changed since the last redraw.
        if (OwnedCount(name) <= 0)
        {
            ToastManager.Instance?.ShowToast("没有这件家具", $"#W背包里还没有「{name}」哦~ 先去获得这件家具，再回来摆放吧!");
            return;
        }
        BeginPlace(name);
    }

    private void OnCancelHeldPressed()
    {
        if (!Held) return;
        // A bag item only needs its state cleared. A placed item's hidden node becomes visible
        // again.
        DropHeld(restoreNode: true);
        RefreshPicker(); // 退回背包后数量会变 → 重绘按钮亮暗
        SetStatus(IdleHintMarkup);
    }

    private static int OwnedCount(string furnitureName)
    {
        // Adds up Stack over every Item slot with this exact name across all bags. It yields 0
        // when there are no bags.
        int n = 0;
        if (StorageData.Bags != null)
            foreach (var bag in StorageData.Bags)
                foreach (var s in bag)
                    if (s != null && s.Type == StorageSlotType.Item && s.Name == furnitureName) n += s.Stack;
        return n;
    }

    private void SetStatus(string markup) => _statusLabel?.SetContent(markup ?? string.Empty);

    // ------------------- 模式开关 -------------------

    public void SetActive(bool on)
    {
        Active = on;
        // 关闭/开启都把手上的东西放回原位（背包的本来没离手 · 平铺的恢复可见）
        DropHeld(restoreNode: true);
        // Hides or shows the whole canvas layer, bar and picker included. The picker is rebuilt
        // only on opening, because counts may have changed while it was closed.
        Visible = on;
        if (on)
        {
            RefreshPicker();
            SetStatus(IdleHintMarkup);
        }
    }

    // ------------------- 握住 / 放下 -------------------

    /// <summary>从背包拿起一件家具（点 UI 列表 · 对标老版 vItem_clicked → _buy_show(Is_Bag=true)）。</summary>
    public void BeginPlace(string name)
    {
        // Empty names and furniture that cannot be placed are ignored without a message.
        if (string.IsNullOrEmpty(name) || !FurnitureAssets.IsPlaceable(name)) return;
        var sm = SceneManager.Instance;
        // This is the same home test used by _Process and F11: a nonzero instance owner and a
        // furniture layer for the current scene.
        if (sm == null || sm.CurrentInstanceOwnerId == 0 || FurnitureManager.LayerOf(sm.CurrentSceneId) == null)
        {
            ToastManager.Instance?.ShowToast("布置家具", "#W要先回自己的家（屋里/庭院）才能摆家具哦~");
            return;
        }
        // SetActive already empties the hand on opening. The DropHeld after it covers the
        // already-active case, returning any previously held item first.
        if (!Active) SetActive(true);
        DropHeld(restoreNode: true);
        _heldName = name;
        _heldIndex = -1;
        _heldDir = 1;
        RefreshHeldControls();
        RefreshPicker();
        // ShowGhost returns without a sprite if the frame texture is missing. The hand still
        // counts as held, and _Process then has no ghost to move.
        ShowGhost(name, _heldDir);
        SetStatus($"#Y拿起「{name}」#n · 移动选位 → 左键放下 · 右键转向");
        GameLog.D($"[家具编辑] 拿起新家具「{name}」(来自背包)");
    }

    /// <summary>拿起场上已摆好的一件（点地面 · 对标老版 _player_try_move_furniture）。</summary>
    private void PickUpPlaced(int index)
    {
        var fm = FurnitureManager.Instance;
        // Stale or out-of-range indices are ignored, leaving the hand empty.
        if (fm?.All == null || index < 0 || index >= fm.All.Count) return;
        var it = fm.All[index];
        _heldName = null;
        _heldIndex = index;
        _heldDir = it.Dir < 1 ? 1 : it.Dir;
        // Stays hidden until PutDown's move request is answered or DropHeld restores it.
        fm.SetNodeVisible(index, false); // 离手：先藏
        RefreshHeldControls();
        ShowGhost(it.Item, _heldDir);
        SetStatus($"#Y拿起「{it.Item}」#n · 移动选位 → 左键放下 · 右键转向");
        GameLog.D($"[家具编辑] 拿起地上家具 idx={index}「{it.Item}」dir={_heldDir}");
    }

    private string HeldItemName()
    {
        // A bag hold takes priority. For a placed hold, the name is read live by index and is null
        // if the list has shrunk below it.
        if (_heldName != null) return _heldName;
        var fm = FurnitureManager.Instance;
        if (_heldIndex >= 0 && fm?.All != null && _heldIndex < fm.All.Count) return fm.All[_heldIndex].Item;
        return null;
    }

    /// <summary>左键地面 · 落在鼠标格（对标老版 click_ground）。世界坐标已在 WorldClickHandler 转成格子。</summary>
    private void PutDown(int gx, int gy)
    {
        // The hand and ghost are cleared before the async request starts, so later clicks see an
        // empty hand. PlaceAt or MoveAt reports the outcome.
        if (_heldName != null)
        {
            string nm = _heldName;
            int dir = _heldDir;
            _heldName = null;
            ClearGhost();
            RefreshHeldControls();
            PlaceAt(nm, gx, gy, dir);
            return;
        }
        if (_heldIndex >= 0)
        {
            int idx = _heldIndex;
            int dir = _heldDir;
            _heldIndex = -1;
            ClearGhost();
            RefreshHeldControls();
            MoveAt(idx, gx, gy, dir);
        }
    }

    /// <summary>右键 mobRot · 顺时针一步换朝向（老版 L3054.* 每次点右键换一次）。按住状态下也换（本装饰系统改进项 — 老版按住状态不响应右键）。</summary>
    private void RotateHeld()
    {
        string nm = HeldItemName();
        if (nm == null) return;
        // FurnitureAssets.NextDir decides the next direction for this particular item. The ghost
        // is rebuilt so it shows that direction's frame.
        _heldDir = FurnitureAssets.NextDir(nm, _heldDir);
        ShowGhost(nm, _heldDir);
        SetStatus($"#Y转向「{nm}」#n → {_heldDir} · 左键放下");
        GameLog.D($"[家具编辑] 转向 → dir={_heldDir}");
    }

    /// <summary>松手：复位状态 · 地上的节点恢复可见 · 背包家具直接取消（无需服务端动作）。</summary>
    private void DropHeld(bool restoreNode)
    {
        // Every caller here passes true. With false, a placed item's node would stay hidden.
        if (_heldIndex >= 0 && restoreNode) FurnitureManager.Instance?.SetNodeVisible(_heldIndex, true);
        _heldName = null;
        _heldIndex = -1;
        ClearGhost();
        RefreshHeldControls();
    }

    // ------------------- 按住残影（动画贴图静态化 · 跟随鼠标） -------------------

    private void ShowGhost(string name, int dir)
    {
        ClearGhost();
        var layer = SceneManager.GetGameRoot();
        if (layer == null) return;
        // Only the first frame of the item's pack for this direction is used, giving a static
        // preview.
        var frame0 = LayeredWasStack.LoadPackFrame0("房屋家具", FurnitureAssets.PackKey(name, dir));
        if (frame0.Tex == null) return;
        _ghost = FurnitureManager.CreatePreviewGhostSprite(frame0.Tex, GhostAlpha);
        var me = PartyManager.Instance?.Leader;
        if (me != null)
        {
            var mp = me.GetGlobalMousePosition();
            // Snaps down to a cell corner. For example, a mouse at (47.5, 19.9) gives cell (2,0),
            // so the ghost sits at (40,0). The int cast truncates toward zero, so x between -20
            // and 0 also lands in cell 0.
            int gx = (int)(mp.X / GridStep), gy = (int)(mp.Y / GridStep);
            _ghost.GlobalPosition = OfficialSkinPresets.Vec(gx * GridStep, gy * GridStep);
        }
        layer.AddChild(_ghost);
    }

    private void ClearGhost()
    {
        // The ghost may already be gone along with the game root, so validity is checked before
        // freeing.
        if (GodotObject.IsInstanceValid(_ghost)) _ghost.QueueFree();
        _ghost = null;
    }

    public override void _Process(double delta)
    {
        if (!Active) return;
        var sm = SceneManager.Instance;
        // Leaving the home, or losing the owner or layer, closes the mode automatically, which
        // also returns any held item.
        if (sm == null || sm.CurrentInstanceOwnerId == 0 || FurnitureManager.LayerOf(sm.CurrentSceneId) == null)
        {
            SetActive(false);
            return;
        }
        // The ghost only follows the mouse while something is held and the sprite exists.
        if (!Held || !GodotObject.IsInstanceValid(_ghost)) return;
        var me = PartyManager.Instance?.Leader;
        if (me == null) return;
        var mp = me.GetGlobalMousePosition();
        int gx = (int)(mp.X / GridStep), gy = (int)(mp.Y / GridStep);
        _ghost.GlobalPosition = OfficialSkinPresets.Vec(gx * GridStep, gy * GridStep);
    }

    /// <summary>F11 → 切换布置模式 · ESC → 退出布置（单次消费）。键盘事件不吃 GUI → GetViewport()。</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // Echo repeats are skipped so holding F11 toggles once. Closing works anywhere, but
        // opening needs the home test. A refused open is not marked handled.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.F11)
        {
            var sm = SceneManager.Instance;
            bool mineHouse = sm != null && sm.CurrentInstanceOwnerId != 0 && FurnitureManager.LayerOf(sm.CurrentSceneId) != null;
            if (!Active && !mineHouse)
            {
                ToastManager.Instance?.ShowToast("布置房屋", "#W先进自己的家（屋里/庭院）才能布置家具哦~");
                return;
            }
            SetActive(!Active);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Escape is consumed only while the mode is active, so other handlers still get it
        // otherwise.
        if (Active && e is InputEventKey k2 && k2.Pressed && !k2.Echo && k2.Keycode == Key.Escape)
        {
            SetActive(false);
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>世界点击入口（由 WorldClickHandler 在布置模式下喂点击）。
    /// 左键：手上有东西=落地摆放 · 手上空且点中家具=拿起 · 手上空且空白=无。
    /// 右键：手上有东西=转向 · 手上空且点中家具=收回背包 · 手上空且空白两次=退出。
    /// </summary>
    private double _lastRightEmptyMs = -9999d;

    public void HandleWorldClick(bool isLeft, int gx, int gy)
    {
        if (!Active) return;
        // 兜底：点了 UI 不该走到这（WorldClickHandler 已经 UI 门闩）· 这里再卡一层防御。
        if (UiInputGuard.IsPointerOverUI())
        {
            GameLog.D("[家具编辑] 点在 UI 上 · 不当地图点");
            return;
        }
        GameLog.D($"[家具编辑] 世界点击 {(isLeft ? "左" : "右")}键 grid=({gx},{gy}) held={HeldItemName() ?? "无"}");
        if (isLeft)
        {
            if (Held)
            {
                PutDown(gx, gy);
                return;
            }
            int idx = HitTest(gx, gy);
            if (idx >= 0) PickUpPlaced(idx); // 手上空 + 点中家具 → 拿起
        }
        else
        {
            if (Held)
            {
                RotateHeld();
                return;
            }
            int idx = HitTest(gx, gy);
            // Collecting an item resets the timer, so a collect followed by one empty click does
            // not exit.
            if (idx >= 0) { CollectToBag(idx); _lastRightEmptyMs = -9999d; return; }
            // 双击空白退出布置：两次右击空白在 400ms 内 → 退出布置模式。
            double now = Godot.Time.GetTicksMsec();
            // For example, empty right-clicks at 1000ms and 1350ms are 350 apart, which is within
            // 400, so the mode exits. Clicks at 1000ms and 1500ms instead restart the timer at
            // 1500.
            if (now - _lastRightEmptyMs <= 400)
            {
                GameLog.D("[家具编辑] 双击空白 → 退出布置");
                SetActive(false);
                _lastRightEmptyMs = -9999d;
            }
            else
            {
                _lastRightEmptyMs = now;
            }
        }
    }

    /// <summary>
    /// Finds the item on the current layer within Manhattan distance 1 of the cell. An item at
    /// (5,5) is hit from (5,6) but not from (6,6). On equal distance the lower index wins, because
    /// the comparison is strict.
    /// </summary>
    private static int HitTest(int gx, int gy)
    {
        // 只回同层家具格里、曼哈顿距离 ≤1 的最近一件
        var fm = FurnitureManager.Instance;
        if (fm?.All == null) return -1;
        string layer = FurnitureManager.LayerOf(SceneManager.Instance?.CurrentSceneId ?? 0);
        int best = -1, bestD = 999;
        for (int i = 0; i < fm.All.Count; i++)
        {
            var it = fm.All[i];
            if (it.Layer != layer) continue;
            int d = System.Math.Abs(it.X - gx) + System.Math.Abs(it.Y - gy);
            if (d <= 1 && d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    // ------------------- 发起请求 · 收回响应 -------------------

    /// <summary>摆放（点击拿起后放下的瞬间发起 · 对标老版 _try_place_furniture）。</summary>
    private async void PlaceAt(string name, int gx, int gy, int dir)
    {
        // Falls back to the indoor layer name when the scene has no furniture layer.
        var layer = FurnitureManager.LayerOf(SceneManager.Instance?.CurrentSceneId ?? 0) ?? "室内";
        GameLog.D($"[家具编辑] 发摆放请求 → {name} layer={layer} grid=({gx},{gy}) dir={dir}");
        // PutDown has already emptied the hand, so the overlay keeps working while this request is
        // pending.
        var resp = await ServiceLocator.Get<IFurnitureService>().PlaceAsync(name, layer, gx, gy, dir);
        GameLog.D($"[家具编辑] 摆放响应 ← ok={resp?.Ok} reason={resp?.Reason ?? "(无)"}");
        // A redraw is needed even on failure, because the held highlight must go and the row
        // returns to its plain owned look.
        if (resp == null)
        {
            RefreshPicker();
            SetStatus("#R摆放失败（无响应）");
            return;
        }
        if (!resp.Ok)
        {
            RefreshPicker();
            SetStatus($"#R摆不了：{resp.Reason}");
            ToastManager.Instance?.ShowToast("摆放失败", $"#R{resp.Reason}");
            return;
        }
        // Unlike ApplyResp, the inventory is applied here without a null check.
        StateApplier.ApplyInventory(resp.Inventory);
        SceneManager.Instance?.SetHouseFurniture(resp.FurnitureJson);
        SceneManager.Instance?.RefreshFurnitureRender();
        RefreshPicker(); // 数量变了 → 重绘
        ToastManager.Instance?.ShowToast("布置成功", $"#W「{name}」已摆好~");
        // 连续摆：手上已清空（背包家具一次只摆一件 · 老版亦如此）→ 提示可继续右击拿
        SetStatus("#G已放下#n · 右击背包家具再拿一件 · 左击地上家具可再拿起");
    }

    /// <summary>移位（点击拿起后放下 · 对标老版 _gf_ani_move_item）。</summary>
    private async void MoveAt(int index, int gx, int gy, int dir)
    {
        GameLog.D($"[家具编辑] 发移位请求 → idx={index} grid=({gx},{gy}) dir={dir}");
        var resp = await ServiceLocator.Get<IFurnitureService>().MoveAsync(index, gx, gy, dir);
        // The server did not move the item, so its node, hidden since pickup, is shown again. On
        // success, the render refresh inside ApplyResp redraws it at its new cell.
        if (resp == null || !resp.Ok)
        {
            // 失败：地上的节点恢复（背包按钮原本就亮 · 无需处理）
            FurnitureManager.Instance?.SetNodeVisible(index, true);
        }
        ApplyResp(resp, "#G放好了", "移动失败");
    }

    /// <summary>收回背包（「右击地上收回」 · 对标老版 _he_remove_from_live_confirmed）。</summary>
    private async void CollectToBag(int index)
    {
        GameLog.D($"[家具编辑] 发收回请求 → idx={index}");
        var resp = await ServiceLocator.Get<IFurnitureService>().CollectAsync(index);
        // Only success gets a toast. ApplyResp sets the status line for both outcomes.
        if (resp != null && resp.Ok)
            ToastManager.Instance?.ShowToast("已收起", "#W家具收回背包~");
        ApplyResp(resp, "#G收回背包", "收回失败");
    }

    private void ApplyResp(FurnitureOpResponseDto resp, string okMsg, string failMsg)
    {
        if (resp == null) { SetStatus($"#R{failMsg}（无响应）"); return; }
        if (!resp.Ok)
        {
            SetStatus($"#R{failMsg}：{resp.Reason}");
            return;
        }
        // Move responses may carry no inventory, so the picker is redrawn only when one is
        // returned.
        if (resp.Inventory != null)
        {
            StateApplier.ApplyInventory(resp.Inventory);
            RefreshPicker(); // 移位/收回后数量变了 → 重绘按钮亮暗（仅当返回了新背包时）
        }
        // Runs on every Ok response, replacing the house furniture and redrawing it, so indices
        // into FurnitureManager.All may change afterwards.
        SceneManager.Instance?.SetHouseFurniture(resp.FurnitureJson);
        SceneManager.Instance?.RefreshFurnitureRender();
        SetStatus(okMsg);
    }
}
