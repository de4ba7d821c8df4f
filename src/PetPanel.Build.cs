/*
 * Builds and refreshes the pet panel's skill grid, its model-preview controls and its blessing and
 * advance readouts, for both owned pets and codex browsing. RebuildSkillSlots picks the active pet
 * and build (physical or magic), turns its skill names into a fixed-length slot array through
 * ResolveSkillSlotsFromReal, then renders that array and syncs blessing and advance info.
 * RefreshAll is the central refresh path: it picks the shown pet and then repaints the pet view,
 * equipment, skills and model in order. BuildOfficial mounts the whole-scene UI and waits for the
 * quality panel's content before it wires the model area, list and buttons. The button handlers
 * cycle star stages, dye schemes, shapes and builds, using shared fields such as _cosmeticBaseKey,
 * _codexMode and _modelPreview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Data;
using DORSAREN.UI.OfficialKit;
using Godot;
using Timer = Godot.Timer;

public partial class PetPanel
{
    /// <summary>
    /// Rebuilds the skill grid from scratch for the pet chosen by the same rule as
    /// CurrentCodexCarriedSkills: the view-mode pet first, otherwise the selected display pet,
    /// otherwise null.
    /// </summary>
    public void RebuildSkillSlots()
    {
        RefreshStarBlessing();
        if (_skillGrid == null) return;
        // Children are detached before QueueFree so the grid no longer holds them while they wait
        // for deletion at the end of the frame.
        foreach (Node child in _skillGrid.GetChildren()) { _skillGrid.RemoveChild(child); child.QueueFree(); }

        PetData tcPetData = _isViewMode && _viewModePet != null
            ? _viewModePet
            : (_selectedIdx >= 0 && _selectedIdx < _displayPets.Count ? _displayPets[_selectedIdx] : null);

        // The magic lists are used only when the magic build is active and the list is non-empty;
        // otherwise the code falls back to the default lists, which may be null when no pet is
        // selected.
        _curMustHave = _magicBuild && tcPetData?.MustHaveSkillsMagic != null && tcPetData.MustHaveSkillsMagic.Count > 0
            ? tcPetData.MustHaveSkillsMagic : tcPetData?.MustHaveSkills;
        _curLocked = tcPetData?.LockedSkills;
        IReadOnlyList<string> realSkills = _magicBuild && tcPetData?.SkillsMagic != null && tcPetData.SkillsMagic.Count > 0
            ? tcPetData.SkillsMagic : tcPetData?.Skills;
        if (realSkills != null && realSkills.Count > 0)
        {
            // _codexMode is passed as noLock, so in the codex every slot up to the page boundary
            // is open and none are shown locked.
            _allSkillSlots = ResolveSkillSlotsFromReal(
                realSkills, _codexMode, tcPetData?.UnlockedSlots ?? 0, tcPetData?.SkillSlotHardCap ?? 0);
            GameLog.D($"[PetPanel·U3·RebuildSkillSlots] pet={tcPetData.Name} 真技能={realSkills.Count} 法术build={_magicBuild} 格={tcPetData?.UnlockedSlots}/{tcPetData?.SkillSlotHardCap}");
        }
        else if (_codexMode)
        {
            // A codex pet with no skills still gets a grid of open empty slots rather than a blank
            // panel.
            _allSkillSlots = ResolveSkillSlotsFromReal(Array.Empty<string>(), noLock: true);
            GameLog.D($"[PetPanel·U3·RebuildSkillSlots] 唤兽图鉴 pet={tcPetData?.Name ?? "null"} 0 技能 · 全解锁空格(32)");
        }
        else
        {
            // An owned pet with no skills still shows its real unlocked and capped slot counts as
            // empty and locked cells.
            _allSkillSlots = ResolveSkillSlotsFromReal(Array.Empty<string>(), unlockedSlots: tcPetData?.UnlockedSlots ?? 0, hardCap: tcPetData?.SkillSlotHardCap ?? 0);
            GameLog.D($"[PetPanel·U3·RebuildSkillSlots] pet={tcPetData?.Name ?? "null"} 0 真技能 · 真格数 格={tcPetData?.UnlockedSlots}/{tcPetData?.SkillSlotHardCap}");
        }
        // Rendering and the cifu and advance sync both read the freshly set _allSkillSlots,
        // _curMustHave and _curLocked, so they must run after those fields are assigned.
        RenderSkillPage();
        SyncQualCifuAndAdvance();
    }

    /// <summary>
    /// Returns an array of length CODEX_WINDOW_ID in which filled, available, locked and hidden
    /// slots appear in that order. The number of visible slots comes from the page count, which is
    /// capped at three pages.
    /// </summary>
    private static SkillSlotData[] ResolveSkillSlotsFromReal(IReadOnlyList<string> skillNames, bool noLock = false, int unlockedSlots = 0, int hardCap = 0)
    {
        int filled = skillNames?.Count ?? 0;
        // totalSlots only decides how many pages are visible. In noLock mode the unlocked count is
        // ignored, so only the filled count matters.
        int totalSlots = Math.Max(filled, noLock ? 0 : unlockedSlots);
        // The page count rounds up, so one slot past a full page opens a second page; zero slots
        // still give one page.
        var pages = totalSlots <= SKILL_PER_PAGE ? 1 : Math.Min(3, (totalSlots + SKILL_PER_PAGE - 1) / SKILL_PER_PAGE);
        int pageSlots = pages * SKILL_PER_PAGE;

        if (noLock)
        {
            var nlSlots = new SkillSlotData[CODEX_WINDOW_ID];
            int k = 0;
            // In noLock mode, names beyond the last visible page are dropped instead of
            // overflowing into hidden slots.
            for (int i = 0; i < filled && k < pageSlots; i++)
                nlSlots[k++] = new SkillSlotData(skillNames[i], ResolveSkillTooltip(skillNames[i]), SkillSlotState.Filled);
            while (k < pageSlots) nlSlots[k++] = new SkillSlotData("空格子", "可学习新技能", SkillSlotState.Available);
            while (k < CODEX_WINDOW_ID) nlSlots[k++] = new SkillSlotData("", "", SkillSlotState.Hidden);
            return nlSlots;
        }

        var slots = new SkillSlotData[CODEX_WINDOW_ID];
        int j = 0;
        // With a hard cap, the visible range is the cap limited to the page slots. Example:
        // hardCap 6, pageSlots at least 6, 3 skills and UnlockedSlots 0 give cap 6 and unlocked
        // clamped up to 3, which yields 3 filled slots, no open slots, 3 locked slots and hidden
        // slots after that.
        if (hardCap > 0)
        {
            int cap = Math.Min(hardCap, pageSlots);
            // Unlocked is never below the filled count (up to the cap) and never above the cap, so
            // existing skills fit in the unlocked range even when UnlockedSlots is stale or zero.
            int unlocked = Math.Clamp(unlockedSlots, Math.Min(filled, cap), cap);
            for (int i = 0; i < filled; i++)
                slots[j++] = new SkillSlotData(skillNames[i], ResolveSkillTooltip(skillNames[i]), SkillSlotState.Filled);
            while (j < unlocked) slots[j++] = new SkillSlotData("空格子", "可学习新技能", SkillSlotState.Available);
            while (j < cap) slots[j++] = new SkillSlotData("未开格子", "用魂谱解锁此格", SkillSlotState.Locked);
            while (j < CODEX_WINDOW_ID) slots[j++] = new SkillSlotData("", "", SkillSlotState.Hidden);
            return slots;
        }

        // Without a hard cap, the filled skills are followed by at most four open slots, and
        // locked slots pad the rest of the visible pages.
        for (int i = 0; i < filled && j < pageSlots; i++, j++)
        {
            var name = skillNames[i];
            slots[j] = new SkillSlotData(name, ResolveSkillTooltip(name), SkillSlotState.Filled);
        }

        for (int k = 0; k < 4 && j < pageSlots; k++, j++) slots[j] = new SkillSlotData("空格子", "可学习新技能", SkillSlotState.Available);
        while (j < pageSlots) slots[j++] = new SkillSlotData("未开格子", "点击解锁此格", SkillSlotState.Locked);
        while (j < CODEX_WINDOW_ID) slots[j++] = new SkillSlotData("", "", SkillSlotState.Hidden);
        return slots;
    }

    /// <summary>
    /// Any exception from the encyclopedia lookup becomes a short tooltip naming the exception
    /// type, so one bad skill entry cannot abort the whole slot build.
    /// </summary>
    public static string ResolveSkillTooltip(string skillName)
    {
        try { return SkillEncyclopediaSource.ResolveTooltipBody(skillName); }
        catch (Exception e) { return "(tooltip 加载异常 · " + e.GetType().Name + ")"; }
    }

    /// <summary>
    /// Creates one skill cell and adds the blessing text, a blessing badge and click handlers.
    /// slotIdx is captured so the left-click event reports the cell's position in the array.
    /// </summary>
    private Control MakeSkillSlot(SkillSlotData data, int slotIdx)
    {
        bool filled = data.State == SkillSlotState.Filled;
        // 技能描述来自 SkillEncyclopediaSource.PetTooltipBody
        string? skilltooltipContent = filled ? SkillEncyclopediaSource.PetTooltipBody(data.SkillName) : null;
        string evolveTarget = "";
        bool hasTempBless = false;
        // In the codex, a carried star blessing comes from _curStarCifu. For owned pets, the super
        // blessing is matched against that pet's own blessing list and skills. The blessing line
        // is appended under any existing description, or becomes the whole tooltip when there is
        // none.
        if (filled && _codexMode && _curStarCifu.Count > 0)
        {
            hasTempBless = PetCodexSource.TryMatchCarriedCifu(data.SkillName, _curStarCifu, out evolveTarget);
            if (hasTempBless)
                skilltooltipContent = string.IsNullOrEmpty(skilltooltipContent) ? $"#G【星级赐福】进战有几率进化为 {evolveTarget}" : $"{skilltooltipContent}\n#G【星级赐福】进战有几率进化为 {evolveTarget}";
        }
        else if (filled && !_codexMode)
        {
            // The view-mode pet takes priority over _currentPet, so inspecting another player's
            // pet shows that pet's blessings.
            var ownedPet = _isViewMode && _viewModePet != null ? _viewModePet : _currentPet;
            if (ownedPet?.SuperBless != null && ownedPet.SuperBless.Count > 0
                && SkillEncyclopediaSource.TryMatchCarriedBless(data.SkillName, ownedPet.SuperBless, ownedPet.Skills, out evolveTarget))
            {
                hasTempBless = true;
                var evals = SkillEncyclopediaSource.EvaluateBlessSlots(ownedPet.SuperBless, ownedPet.Skills);
                // The stronger wording is used only when exactly four blessing slots are evaluated
                // and every one of them matches.
                var blessLine = evals.Count == 4 && evals.All(e => e.IsMatched)
                    ? $"#G【超级赐福】进战有几率进化为 {evolveTarget}（四赐福全匹配：首槽必进且30%双进化）"
                    : $"#G【超级赐福】进战有几率进化为 {evolveTarget}";
                skilltooltipContent = string.IsNullOrEmpty(skilltooltipContent) ? blessLine : $"{skilltooltipContent}\n{blessLine}";
            }
        }
        var iconTex = filled ? SkillEncyclopediaSource.PetIconKey(data.SkillName) : null;
        string displayName = filled ? (SkillDisplayRegistry.Get(data.SkillName)?.Title ?? data.SkillName) : "";
        // Official views use the quality panel's cell size; otherwise the panel constant
        // SKILL_SLOT_SZ applies.
        int cellSize = _qual?.UsesOfficialView == true ? _qual.OfficialSkillCellSize : SKILL_SLOT_SZ;
        int skillIdx = 0;
        bool mustHave = filled && _curMustHave != null && _curMustHave.Contains(data.SkillName);
        bool isLocked = data.State == SkillSlotState.Locked;
        bool starLocked = filled && _curLocked != null && _curLocked.Contains(data.SkillName);
        bool showPathFrame = false;
        string? pathSummary = iconTex;
        var slot = SkillCellFactory.Make(displayName, cellSize,
            skillIdx, mustHave, isLocked, starLocked, null, showPathFrame,
            skilltooltipContent, loadIcon: true, pathSummary);
        // The icon is bound only for filled cells, because empty, locked and hidden cells have no
        // skill to look up.
        if (filled) OfficialSkillIconLoader.BindSkillCell(slot, iconTex);
        slot.ShowBackgroundFrame = _qual?.UsesOfficialView != true;
        if (hasTempBless)
        {
            // The badge is added in Ready, after the cell enters the tree. If the badge texture
            // cannot be loaded, the cell simply shows no badge.
            slot.Ready += () => {
                var badgeTex = OfficialKitAssets.GetTexture(CifuEvolveIconSpec);
                if (badgeTex == null) return;
                var badge = (TextureRect)ClassDB.Instantiate("TextureRect").AsGodotObject();
                badge.Name = "CifuEvolveBadge";
                badge.Texture = badgeTex;
                badge.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                badge.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
                badge.MouseFilter = Control.MouseFilterEnum.Ignore;
                OfficialSkinPresets.ApplyBox(badge, 1, 1, 16, 16);
                slot.AddChild(badge);
            };
        }
        // 召唤兽图鉴技能格右键查询
        if (filled && _codexMode)
            slot.OnRightClick += () => EncyclopediaPanel.OpenSummonQuery(data.SkillName, true);
        // The handler reads _selectedIdx when the click happens, while slotIdx and the state come
        // from when the cell was built.
        slot.OnLeftClick += () =>
        {
            int stateInt = (int)data.State;
            GameLog.D($"[EventBus] PetSkillSlotClicked args={{petIdx={_selectedIdx}, slotIdx={slotIdx}, state={stateInt}}}");
            UIEventBus.Instance?.EmitSignal("PetSkillSlotClicked", _selectedIdx, slotIdx, stateInt);
        };
        return slot;
    }

    private void RefreshPetEquipSlots()
    {
        // Hands the current pet's equipment JSON to the quality panel. Nothing happens when there
        // is no quality panel, and null strings are passed on when there is no current pet.
        _qual?.PaintOfficialEquipment(_currentPet?.EquipSlotsJson, _currentPet?.EquipItemsJson);
    }

    private void FillAptTable() { }
    private void FillMiscTable() { }

    /// <summary>
    /// Position and size are read on every hover, so the tooltip follows the host even if it has
    /// moved since the handler was attached.
    /// </summary>
    private void AttachTooltip(Control host, string name, string desc)
    {
        host.MouseEntered += () => TooltipManager.Instance?.Show(ItemTooltipFactory.Info(name, desc), new Rect2(host.GlobalPosition, host.Size));
        host.MouseExited += () => TooltipManager.Instance?.HideTooltip();
    }

    private void OnPetSelectionChanged(int petIdx)
    {
        GameLog.D($"[UI] PetPanel.OnPetSelectionChanged petIdx={petIdx}");
        // A pending release confirmation is dropped before the selection changes, so it cannot act
        // on a different pet.
        InvalidateReleaseConfirm();
        _selectedIdx = Mathf.Clamp(petIdx, 0, _displayPets.Count - 1);
        // The list itself is unchanged, so only the detail views are refreshed.
        RefreshAll(rebuildList: false);
    }

    /// <summary>
    /// Chooses the shown pet, resets per-pet state, then repaints the views. An empty list without
    /// a view-mode pet clears the panel and stops there.
    /// </summary>
    private void RefreshAll(bool rebuildList = true)
    {
        PetData pet;
        if (_isViewMode && _viewModePet != null)
        {
            pet = _viewModePet;
        }
        else
        {
            if (_displayPets.Count == 0) { ClearPanelEmpty(); return; }
            // The index is clamped again here because the list may have shrunk since the last
            // selection.
            _selectedIdx = Mathf.Clamp(_selectedIdx, 0, _displayPets.Count - 1);
            pet = _displayPets[_selectedIdx];
        }
        GameLog.D($"[PetPanel] RefreshAll pet={pet.Name} view={_isViewMode} codex={_codexMode} selIdx={_selectedIdx}");
        _petNameRaw = pet.Name ?? "";
        _currentPet = pet;
        // Resets the five pending attribute values, so points allocated to the previous pet do not
        // carry over.
        for (int i = 0; i < 5; i++) _petPend[i] = 0;
        ClearPetAttrPreview();
        RefreshOfficialPet(rebuildList);
        RefreshPetEquipSlots();
        RebuildSkillSlots();
        // The model name falls back to the pet name when no model is set.
        UpdateModelPreview(pet.Model ?? pet.Name);
    }

    public int CodexStarLevel => _codexStarLevel;

    public Vector2 OfficialBounds => _officialHost?.Bounds ?? Size;

    private bool UsesOfficialView => true;
    /// <summary>
    /// UsesOfficialView is always true, so the tier border is never shown here.
    /// </summary>
    protected override bool ShowTierBorder => !UsesOfficialView;

    /// <summary>
    /// Reports the button's global rect only while the panel and the button are both live and in
    /// the tree. A rect of one pixel or less on either axis still returns false, because the layout
    /// is not ready yet.
    /// </summary>
    public bool TryGetCanZhanButtonRect(out Rect2 rect)
    {
        rect = default;
        if (!Visible || !IsInsideTree() || _officialCanZhanBtn == null
            || !GodotObject.IsInstanceValid(_officialCanZhanBtn)
            || !_officialCanZhanBtn.IsInsideTree())
            return false;
        rect = _officialCanZhanBtn.GetGlobalRect();
        return rect.Size.X > 1f && rect.Size.Y > 1f;
    }

    /// <summary>
    /// Editing requires an owned pet that is neither being viewed read-only nor locked by battle.
    /// </summary>
    private bool CanEditPet() => _currentPet != null && !_isViewMode && !_battleReadOnly;

    /// <summary>
    /// Returns 0 when there is no owned selection, including in view mode or when the index is out
    /// of range.
    /// </summary>
    private long CurrentOwnedPetId()
    {
        if (_isViewMode || _selectedIdx < 0 || _selectedIdx >= _ownedPets.Count) return 0;
        return _ownedPets[_selectedIdx].Id;
    }

    /// <summary>
    /// The setup steps depend on the quality panel's nodes, so they run only after its ContentReady
    /// completes. RefreshAll runs last, once every control it paints exists.
    /// </summary>
    private async System.Threading.Tasks.Task BuildOfficial()
    {
        GetNodeOrNull<CanvasItem>("TierBackground")?.Hide();
        _officialHost = OfficialWholeUiHost.Mount(this, PetWholeScenePath, "ImageBg", "SourceCompanion");
        _officialHost.HideNodes("ButtonAdd", "ImageAdd1", "SourceCompanion");
        if (_qual != null)
            await _qual.ContentReady;
        SetupOfficialModelArea();
        SetupOfficialPetList();
        SetupOfficialButtons();
        SyncOfficialViewMode();
        RefreshAll(rebuildList: true);
        GameLog.I("[OfficialFusion] pet whole-ui=3cd9c9ccbad7f9f825e3e3ad6d3792af zero_json=true codex_shared=true f2_aligned=true");
    }
    /// <summary>
    /// Attaches the model preview, the action timer and the left-side official buttons to the
    /// mounted scene. It returns early if neither model host path exists.
    /// </summary>
    private void SetupOfficialModelArea()
    {
        var modelHost = _officialHost!.Field<Control>("PanelModelView/ImageBg")
            ?? _officialHost.Field<Control>("PanelModelView");
        if (modelHost == null) return;
        modelHost.ClipContents = false;
        modelHost.MouseFilter = MouseFilterEnum.Stop;
        // Clicking the model area cycles the preview's basic action.
        modelHost.GuiInput += evt =>
        {
            if (evt is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                CyclePlaceholderShape();
        };
        _modelPreview = new PetModelPreview();
        _modelPreview.SetAnchorsPreset(LayoutPreset.FullRect);
        _modelPreview.MouseFilter = MouseFilterEnum.Ignore;
        // The preview is sized once from the host's size, rounded to whole pixels.
        _modelPreview.Init(Mathf.RoundToInt(modelHost.Size.X), Mathf.RoundToInt(modelHost.Size.Y));
        modelHost.AddChild(_modelPreview);
        // The auto-starting timer calls OnActionTick every 2.5 seconds for as long as the panel is
        // alive.
        _actionTimer = new Timer { WaitTime = 2.5, Autostart = true };
        _actionTimer.Timeout += OnActionTick;
        AddChild(_actionTimer);
        _officialShapeBtn = _officialHost.Field<OfficialButton>("PanelModelView/ButtonShape");
        if (_officialShapeBtn != null)
        {
            _officialShapeBtn.Visible = true;
            _officialShapeBtn.MouseFilter = MouseFilterEnum.Stop;
            _officialShapeBtn.Activated += OnOfficialShapeBtnClicked;
        }
        _officialSuitBtn = _officialHost.Field<OfficialButton>("PanelModelView/ButtonSuit");
        if (_officialSuitBtn != null)
        { _officialSuitBtn.Visible = true; _officialSuitBtn.SetDisabledState(true); _officialSuitBtn.MouseFilter = MouseFilterEnum.Ignore; }

        // Kit buttons are attached to the model-view panel, or to the model host when that panel
        // path is missing.
        var btnHost = _officialHost.Field<Control>("PanelModelView") ?? modelHost;
        _officialDyeBtn = MakeOfficialKitButton("OfficialDyeBtn", 8, 7, 16, 16, RainbowDyeSpec, OnOfficialDyeBtnClicked);

        _officialStarBtn = MakeOfficialKitButton("OfficialStarBtn", 120, 5, 61, 22, StarBtnSpec, OnOfficialStarBtnClicked);
        // Three star icons start hidden under the star button. The list is cleared first so that
        // repeated setup does not keep stale references.
        _officialStarIcons.Clear();
        var starTex = OfficialKitAssets.GetTexture(StarIconSpec);
        for (int i = 0; i < 3; i++)
        {
            var star = ClassicPanelTemplate.TexRect();
            star.Name = $"StarIcon{i}";
            star.Texture = starTex;
            star.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            star.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            star.MouseFilter = MouseFilterEnum.Ignore;
            star.Visible = false;
            _officialStarBtn.AddChild(star);
            _officialStarIcons.Add(star);
        }

        // The build box and its label start hidden, with the label reading "物理".
        _officialBuildBox = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "OfficialBuildBox");
        _officialBuildBox.StretchFlag = 3;
        _officialBuildBox.PatchMargins = new Vector4I(6, 6, 6, 6);
        _officialBuildBox.TileCenter = true;
        _officialBuildBox.MouseFilter = MouseFilterEnum.Ignore;
        _officialBuildBox.Visible = false;
        _officialBuildBox.SetFrames(OfficialSkinPresets.Frames(ModeBgSpec));
        OfficialSkinPresets.ApplyBox(_officialBuildBox, 6, 28, 44, 24);
        btnHost.AddChild(_officialBuildBox);

        _officialBuildLabel = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
            "res://client/scripts/ui/official_kit/OfficialRichText.tscn", "OfficialBuildLabel");
        _officialBuildLabel.FontSize = WINDOW_ID;
        _officialBuildLabel.DefaultColorRgb = 0x121423;
        _officialBuildLabel.EdgeLen = 0;
        _officialBuildLabel.Interactive = false;
        _officialBuildLabel.MouseFilter = MouseFilterEnum.Ignore;
        _officialBuildLabel.BoundHeight = 22;
        _officialBuildLabel.VerticalBoundAlign = 1;
        OfficialSkinPresets.ApplyBox(_officialBuildLabel, 4, 1, 36, 22);
        _officialBuildLabel.SetContent("物理");
        _officialBuildBox.AddChild(_officialBuildLabel);

        _officialBuildBtn = MakeOfficialKitButton("OfficialBuildBtn", 46, 29, 22, 22, BuildToggleSpec, OnOfficialBuildBtnClicked);

        _officialLeftShapeBtn = MakeOfficialKitButton("OfficialShapeBtn", 6, 110, 42, 20, StageBtnSpec, OnOfficialLeftShapeBtnClicked);
        // The left shape button also cycles the preview's action on a left press, in addition to
        // its Activated handler.
        _officialLeftShapeBtn.GuiInput += evt =>
        {
            if (evt is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                CyclePlaceholderShape();
        };

        // 模型区左侧的官方小按钮：整图帧、无文字，挂在 btnHost 上。
        OfficialButton MakeOfficialKitButton(string name, float x, float y, float w, float h, string frameSpec, Action onClick)
        {
            var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", name);
            btn.StretchFlag = 0;
            btn.TileCenter = false;
            btn.SetFrames(OfficialSkinPresets.Frames(frameSpec));
            btn.CaptionText = "";
            btn.MouseFilter = MouseFilterEnum.Stop;
            OfficialSkinPresets.ApplyBox(btn, x, y, w, h);
            btn.Activated += () => onClick();
            btnHost.AddChild(btn);
            return btn;
        }
    }

    /// <summary>点模型（或左侧形态钮）循环预览一轮基础动作。</summary>
    private void CyclePlaceholderShape() => CycleAction();

    // 星级文案：一星/二星/三星附加在名字后，其余保持原名。
    private static string StarLevelLabel(int starLevel) => starLevel switch
    {
        1 => "一星",
        2 => "二星",
        3 => "三星",
        _ => "",
    };

    /// <summary>
    /// Appends the star label in full-width parentheses. A name that already carries the label in
    /// full-width or ASCII parentheses is returned unchanged, so refreshing never doubles the
    /// suffix. Example: "X" with star 2 becomes "X（二星）", while a star of 0 returns "X".
    /// </summary>
    private static string FormatPetStarDisplayName(string name, int starLevel)
    {
        string baseName = name ?? string.Empty;
        string label = StarLevelLabel(starLevel);
        if (string.IsNullOrEmpty(baseName) || string.IsNullOrEmpty(label)) return baseName;
        string roundSuffix = "（" + label + "）";
        string asciiSuffix = "(" + label + ")";
        if (baseName.Contains(roundSuffix, StringComparison.Ordinal) ||
            baseName.Contains(asciiSuffix, StringComparison.Ordinal))
            return baseName;
        return baseName + roundSuffix;
    }

    /// <summary>
    /// Stages outside 0–3 and pets without a base key are rejected. Stage 0 is always allowed.
    /// Higher stages need either a renderable appearance or a codex star stage.
    /// </summary>
    private bool CanSelectCodexStar(int starLevel)
    {
        if (string.IsNullOrEmpty(_cosmeticBaseKey) || starLevel < 0 || starLevel > 3) return false;
        if (starLevel == 0) return true;
        if (OfficialSummonAppearances.TryGetStar(_cosmeticBaseKey, starLevel, out var star)
            && OfficialSummonAppearances.CanRender(star)) return true;
        return PetCodexSource.TryGetStarStage(_cosmeticBaseKey, starLevel, out _);
    }

    /// <summary>
    /// Moves forward through stages 0–3 with wrap-around and picks the first one that can be
    /// selected. Example: at stage 1 it tries 2, then 3, then 0. Because stage 0 is always allowed
    /// once a base key exists, the search normally ends by the wrap.
    /// </summary>
    private void OnOfficialStarBtnClicked()
    {
        if (!_codexMode || !_cosmeticIsShenshou || string.IsNullOrEmpty(_cosmeticBaseKey)) return;
        for (int step = 1; step <= 4; step++)
        {
            int next = (_codexStarLevel + step) % 4;
            if (next == _codexStarLevel) break;
            if (CanSelectCodexStar(next)) { ApplyCodexStarStage(next); return; }
        }
    }

    private void OnOfficialBuildBtnClicked()
    {
        // The build toggle only works for codex divine beasts whose build can be switched.
        if (!_codexMode || !_cosmeticIsShenshou || !_canToggleBuild) return;
        OnBuildToggled(!_magicBuild);
    }

    private void OnOfficialLeftShapeBtnClicked()
    {
        if (_modelPreview == null || string.IsNullOrEmpty(_cosmeticBaseKey)) return;
        // Child pets cycle their appearance asynchronously and the result is discarded. Other pets
        // flip the advanced look only when they have an advanced form.
        if (_cosmeticIsChild)
        {
            _ = CycleChildJinyiAsync(+1);
            return;
        }
        if (_cosmeticHasAdv) OnAdvanceCheckToggled(!_modelPreview.IsAdvanced);
    }

    private void OnOfficialShapeBtnClicked()
    {
        if (_modelPreview == null || string.IsNullOrEmpty(_cosmeticBaseKey)) return;
        // The Mengying dialog takes priority over the child appearance dialog when Mengying
        // options exist.
        if (OfficialSummonCosmetics.GetMengyingOptions(_cosmeticBaseKey).Count > 0)
        {
            ToggleMengyingDialog();
        }
        else if (_cosmeticIsChild) ToggleChildJinyiDialog();
    }

    private void OnOfficialDyeBtnClicked()
    {
        if (_modelPreview == null || string.IsNullOrEmpty(_cosmeticBaseKey)) return;
        // Official colour schemes cycle with wrap-around when there is more than one. Variant
        // schemes are reached only when there is at most one colour and the pet is not a divine
        // beast.
        if (_modelPreview.ColorCount > 1)
        {
            _appearanceColorIndex = (_appearanceColorIndex + 1) % _modelPreview.ColorCount;
            _modelPreview.SetOfficialColor(_appearanceColorIndex);
            SyncOfficialLeftButtons();
            return;
        }
        if (!_cosmeticIsShenshou)
        {
            int variantCount = OfficialSummonCosmetics.GetVariantSchemeCount(_cosmeticBaseKey, _modelPreview.IsAdvanced);
            if (variantCount > 0)
            {
                var currentPet = _codexMode ? null : _currentPet;
                // Mutated owned pets cycle only through real schemes, and a negative index counts
                // as 0; for example, -1 with 3 schemes moves to 1. Other pets, and every pet in
                // the codex, cycle -1, 0, 1, 2 and then back to -1.
                int nextMengyingIdx = currentPet?.IsMutated == true
                    ? ((_modelPreview.VariantColorIndex < 0 ? 0 : _modelPreview.VariantColorIndex) + 1) % variantCount
                    : (_modelPreview.VariantColorIndex + 1 >= variantCount ? -1 : _modelPreview.VariantColorIndex + 1);
                _modelPreview.SetVariantColorIndex(nextMengyingIdx);
                SyncOfficialLeftButtons();
            }
        }
    }

    private bool HasOwnedSuperBless()
    {
        if (_codexMode) return false;
        // Only non-blank blessing entries count, and codex mode never reports owned blessings.
        return _currentPet?.SuperBless?.Any(s => !string.IsNullOrWhiteSpace(s)) == true;
    }

    private bool HasAnyCifuToShow()
    {
        if (!_codexMode) return HasOwnedSuperBless();
        return _curStarCifu.Count > 0;
    }

    /// <summary>
    /// Uses the same pet and build selection rule as RebuildSkillSlots, and returns an empty list
    /// when no pet is found.
    /// </summary>
    private IReadOnlyList<string> CurrentCodexCarriedSkills()
    {
        var pet = _isViewMode && _viewModePet != null
            ? _viewModePet
            : (_selectedIdx >= 0 && _selectedIdx < _displayPets.Count ? _displayPets[_selectedIdx] : null);
        if (_magicBuild && pet?.SkillsMagic != null && pet.SkillsMagic.Count > 0) return pet.SkillsMagic;
        return pet?.Skills ?? Array.Empty<string>();
    }

    /// <summary>
    /// Pushes blessing and advance info to the official quality view. Pet selection prefers the
    /// view-mode pet, then _currentPet, then the selected display pet.
    /// </summary>
    private void SyncQualCifuAndAdvance()
    {
        if (_qual == null || !_qual.UsesOfficialView) return;
        PetData? p = _isViewMode && _viewModePet != null
            ? _viewModePet
            : (_currentPet ?? (_selectedIdx >= 0 && _selectedIdx < _displayPets.Count ? _displayPets[_selectedIdx] : null));
        // Other models in the codex, missing pets and pets with nothing to show all clear the
        // blessing display.
        if (p == null || IsCodexOtherModel(p) || !HasAnyCifuToShow())
            _qual.SetOfficialSuperBlessNone();
        else if (_codexMode)
            _qual.SetOfficialCodexCifu(_curStarCifu, CurrentCodexCarriedSkills());
        else
            _qual.SetOfficialOwnedCifu(p.SuperBless, p.Skills);

        if (p != null && !IsCodexOtherModel(p))
        {
            // In the codex, the advanced flag follows the live preview, because the left shape
            // button can toggle it.
            bool currentAdvanced = _codexMode
                ? _modelPreview?.IsAdvanced ?? p.IsAdvanced
                : p.IsAdvanced;
            // Traits and trait chance exist only for a valid owned selection outside view and
            // codex modes; otherwise "无" and 0 are shown.
            string trait = _isViewMode || _codexMode || _selectedIdx < 0 || _selectedIdx >= _ownedPets.Count
                ? "无" : _ownedPets[_selectedIdx].Trait ?? "无";
            int traitChance = !_isViewMode && !_codexMode && _selectedIdx >= 0 && _selectedIdx < _ownedPets.Count
                ? _ownedPets[_selectedIdx].TraitChance : 0;
            _qual.SetOfficialAdvanceInfo(currentAdvanced, p.Spirit, trait, traitChance);
        }
        else
            _qual.SetOfficialAdvanceInfo(false, 0, "无", 0);
    }
}
