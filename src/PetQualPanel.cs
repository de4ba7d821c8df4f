/*
 * Mounts a prebuilt whole-UI scene inside this panel and wires its widgets: three pet equipment
 * cells, the skill, inner-core and advancement tab pages, and a blessing button with a hover or
 * click-pinned popup of up to four blessing cells. _Ready builds everything first. Outside code
 * then calls the Bind methods to attach data sources and callbacks, and the Set and Paint methods
 * to push values. Those methods test each widget for null or read lists that stay empty until the
 * build, so calls that arrive earlier change nothing on screen. Blessing state lives in
 * _cifuEntries, _hasBless and the two pin flags, which the popup handlers read and write.
 */
using Godot;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using DORSAREN.Data;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonSerializer = System.Text.Json.JsonSerializer;
using DORSAREN;

/// <summary> 召唤兽资质伴随窗。
/// </summary>
public partial class PetQualPanel : BasePanel
{
    /// <summary>
    /// Default window ID, used only when no ID was assigned before _Ready.
    /// </summary>
    public const int WINDOW_ID = 27;
    public const int CODEX_WINDOW_ID = 37;
    private const string QualWholeScenePath = "res://client/scenes/ui/official_compiled/whole-ui-6b663b12d78e54859611c50280117ccf.tscn";
    /// <summary>
    /// Kept index-aligned with _equipDefaults: every equipment panel that exists adds one entry to
    /// both lists, so painting can use the same index for an overlay and its empty-state image.
    /// </summary>
    private readonly List<OfficialItemSlot> _equipOverlays = new();
    /// <summary>
    /// Entries may be null when a panel has no ImageDefault node. They are still added so the
    /// indexes stay aligned.
    /// </summary>
    private readonly List<CanvasItem> _equipDefaults = new();
    /// <summary>
    /// The four blessing containers ImageSkill0..3 from the popup. A generated cell for each is
    /// parented here.
    /// </summary>
    private readonly Control[] _xiaoguoSkills = new Control[4];
    /// <summary>
    /// ImageUp0..3 overlays, made visible only over unlocked blessing cells.
    /// </summary>
    private readonly OfficialNineSlice[] _xiaoguoUps = new OfficialNineSlice[4];
    /// <summary>
    /// Cells currently shown in the popup, held so the next refresh can free them before building
    /// new ones.
    /// </summary>
    private readonly OfficialItemSlot[] _xiaoguoCells = new OfficialItemSlot[4];
    /// <summary>
    /// At most four entries. Their order decides which popup slot each one fills.
    /// </summary>
    private readonly List<CifuDisplayEntry> _cifuEntries = new();
    private OfficialWholeUiHost _host;
    /// <summary>
    /// Label key to value-provider map supplied by BindOfficialFields and read on every
    /// RefreshOfficial.
    /// </summary>
    private IReadOnlyDictionary<string, StatField> _boundFields;
    /// <summary>
    /// Optional availability check. A null delegate counts as "data present".
    /// </summary>
    private System.Func<bool> _hasData;
    private OfficialButton _skillUpBtn;
    private OfficialButton _skillDownBtn;
    private Control _neidanCoreVisuals;
    private OfficialTabGroup _tabGroup;
    private OfficialButton _cifuBtn;
    private Control _cifuPopup;
    private OfficialRichText _xiaoguoTitle;
    private OfficialButton _xiaoguoHelpBtn;
    private Control _xiaoguoTipsPanel;
    private Control _advancePage;
    private OfficialRichText _advanceLingXing;
    private OfficialNineSlice _advanceCloseImg;
    private OfficialRichText _advanceNameLbl;
    /// <summary>
    /// Set only by ApplyCifuTabLayout. The button's hover and click handlers and
    /// ShowOfficialCifuPopup all refuse to open the popup while it is false.
    /// </summary>
    private bool _hasBless;
    /// <summary>
    /// True when a click opened the popup. An unpinned popup closes once the mouse leaves both the
    /// button and the popup.
    /// </summary>
    private bool _cifuPopupPinned;
    /// <summary>
    /// Help-tips pin toggled by the help button. Hiding the popup resets it.
    /// </summary>
    private bool _tipsPinned;

    public VBoxContainer ContentRoot { get; private set; }
    public VBoxContainer EquipSlot { get; private set; }
    public VBoxContainer AptSlot { get; private set; }
    public VBoxContainer MiscSlot { get; private set; }
    public VBoxContainer SkillSlot { get; private set; }
    public VBoxContainer NeidanSlot { get; private set; }
    public GridContainer OfficialSkillGrid { get; private set; }
    public Control OfficialEquipSection { get; private set; }
    public Control OfficialNeidanVisuals => _neidanCoreVisuals;
    /// <summary>
    /// Before the host is mounted this falls back to the control's own size.
    /// </summary>
    public Vector2 OfficialBounds => _host?.Bounds ?? Size;
    /// <summary>
    /// 32 until SetupSkillSubpage measures the real width of the skill background cell.
    /// </summary>
    public int OfficialSkillCellSize { get; private set; } = 32;
    public bool UsesOfficialView => true;
    /// <summary>
    /// UsesOfficialView is always true, so the base tier border is never shown.
    /// </summary>
    protected override bool ShowTierBorder => !UsesOfficialView;

    public override async void _Ready()
    {
        // Only fills in an ID when none was preassigned, so a caller that set WindowId beforehand
        // keeps its own value.
        if (WindowId == 0) WindowId = WINDOW_ID;
        Tier = ContainerTier.T1_Core;
        IsDraggable = false;
        IsCloseable = true;
        MouseFilter = MouseFilterEnum.Stop;
        base._Ready();
        // BuildOfficial does all its work synchronously and returns an already-completed task, so
        // the await below continues at once without yielding a frame.
        var task = BuildOfficial();
        WaitForContent(task);
        await task;
        // Deferred to idle time so the size is applied after the current frame's processing rather
        // than in the middle of _Ready.
        CallDeferred(nameof(FitNow));
        GameLog.D("[UI] PetQualPanel._Ready · 召唤兽资质伴随窗");
    }

    private void FitNow()
    {
        // Setting the minimum size as well as the size keeps container layout from shrinking the
        // panel below the mounted scene's bounds.
        CustomMinimumSize = Size = OfficialBounds;
        SyncBackgroundNow();
    }

    public void Refit() { }

    private System.Threading.Tasks.Task BuildOfficial()
    {
        // The mounted scene's image supplies the background, so the base panel's own background
        // node is hidden if it exists.
        GetNodeOrNull<CanvasItem>("TierBackground")?.Hide();
        _host = OfficialWholeUiHost.Mount(this, QualWholeScenePath, "ImageBg");
        // The question-mark button and the equipment mask are hidden before the equipment cells
        // are set up.
        _host.HideNodes("ButtonQuestionMark", "PanelSummonEquip/PanelEquipMask");
        OfficialEquipSection = _host.Field<Control>("PanelSummonEquip");
        SetupEquipmentSlots();

        _tabGroup = _host.Field<OfficialTabGroup>("GroupButtonType");
        if (_tabGroup != null)
        {
            // Returns the preloaded pages keyed by tab index. An index missing from the result
            // skips its setup, leaving that page's fields null, so the matching public methods do
            // nothing.
            var preloaded = _host.PreloadLazySubpages(_tabGroup, 0);
            if (preloaded.TryGetValue(0, out var skillPage))
                SetupSkillSubpage(skillPage);
            if (preloaded.TryGetValue(1, out var neidanPage))
                SetupNeidanSubpage(neidanPage);
            if (preloaded.TryGetValue(2, out var advancePage))
                SetupAdvanceSubpage(advancePage);
        }
        // Runs after the tabs are set up. It looks only at host fields and does not depend on the
        // subpages.
        SetupCifuWidgets();

        GameLog.I("[OfficialFusion] pet_talent whole-ui=6b663b12d78e54859611c50280117ccf zero_json=true");
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void SetupAdvanceSubpage(Control advancePage)
    {
        _advancePage = advancePage;
        _advanceLingXing = advancePage.GetNodeOrNull<OfficialRichText>("RichLabelLingXing");
        _advanceCloseImg = advancePage.GetNodeOrNull<OfficialNineSlice>("ImageAdvance");
        _advanceNameLbl = advancePage.GetNodeOrNull<OfficialRichText>("RichLabelName");
        // Initial "not advanced" state: spirit 0, the name label hidden and the closed overlay
        // shown.
        SetOfficialAdvanceInfo(false, 0, "无", 0);
    }

    /// <summary>赐福按钮 + 浮层,由按钮 Activated 触发。</summary>
    private void SetupCifuWidgets()
    {
        _cifuBtn = _host.Field<OfficialButton>("OfficialCifuBtn");
        _cifuPopup = _host.Field<Control>("OfficialCifuPopup");
        if (_cifuPopup != null)
        {
            _xiaoguoTitle = _cifuPopup.GetNodeOrNull<OfficialRichText>("RichLabelTitle");
            _xiaoguoHelpBtn = _cifuPopup.GetNodeOrNull<OfficialButton>("ButtonHelp");
            _xiaoguoTipsPanel = _cifuPopup.GetNodeOrNull<Control>("PanelTips");
            // The blessing containers and ImageUp overlays ignore the mouse so hover and clicks
            // reach the cells created inside them, which use Stop.
            for (int i = 0; i < 4; i++)
            {
                _xiaoguoSkills[i] = _cifuPopup.GetNodeOrNull<Control>($"ImageSkill{i}");
                _xiaoguoUps[i] = _cifuPopup.GetNodeOrNull<OfficialNineSlice>($"ImageUp{i}");
                if (_xiaoguoSkills[i] != null)
                    _xiaoguoSkills[i].MouseFilter = MouseFilterEnum.Ignore;
                if (_xiaoguoUps[i] != null)
                {
                    _xiaoguoUps[i].Visible = false;
                    _xiaoguoUps[i].MouseFilter = MouseFilterEnum.Ignore;
                }
            }
            // The title is set here and again on every refresh.
            if (_xiaoguoTitle != null) _xiaoguoTitle.SetContent("赐福效果");
            if (_xiaoguoTipsPanel != null) _xiaoguoTipsPanel.Visible = false;
            _cifuPopup.Visible = false;
        }
        if (_cifuBtn != null)
        {
            _cifuBtn.Visible = true;
            // Starts disabled. ApplyCifuTabLayout enables the button once any blessing entry
            // exists.
            _cifuBtn.SetDisabledState(true);
            _cifuBtn.Activated += OnOfficialCifuBtnActivated;
            // Hover opens the popup but passes the current pin state, so hovering never unpins a
            // popup that a click pinned.
            _cifuBtn.MouseEntered += () =>
            {
                if (_hasBless && !_cifuBtn.IsDisabled)
                    ShowOfficialCifuPopup(_cifuPopupPinned);
            };
            // The check is deferred so it reads the mouse position after the pointer has settled.
            // Moving from the button onto the popup fires this exit, but the deferred check sees
            // the mouse over the popup and keeps it open.
            _cifuBtn.MouseExited += () =>
            {
                if (!_cifuPopupPinned)
                    CallDeferred(nameof(CheckHideUnpinnedCifuPopup));
            };
        }
        if (_cifuPopup != null)
        {
            // Same rule as the button exit: leaving the popup closes it only when the mouse is not
            // back over the button.
            _cifuPopup.MouseExited += () =>
            {
                if (!_cifuPopupPinned)
                    CallDeferred(nameof(CheckHideUnpinnedCifuPopup));
            };
        }
        if (_xiaoguoHelpBtn != null)
        {
            // A click pins or unpins the tips panel. A pinned panel stays visible after the mouse
            // leaves the help button.
            _xiaoguoHelpBtn.Activated += () =>
            {
                _tipsPinned = !_tipsPinned;
                if (_xiaoguoTipsPanel != null)
                    _xiaoguoTipsPanel.Visible = _tipsPinned;
            };
            _xiaoguoHelpBtn.MouseEntered += () =>
            {
                if (_xiaoguoTipsPanel != null)
                    _xiaoguoTipsPanel.Visible = true;
            };
            _xiaoguoHelpBtn.MouseExited += () =>
            {
                if (!_tipsPinned && _xiaoguoTipsPanel != null)
                    _xiaoguoTipsPanel.Visible = false;
            };
        }
    }

    /// <summary>赐福按钮 Activated:toggle 钉住状态。</summary>
    private void OnOfficialCifuBtnActivated()
    {
        // Clicks do nothing until a blessing exists.
        if (!_hasBless)
            return;
        // A click on a popup that is visible and pinned closes it. A click on a popup that hover
        // opened (unpinned) pins it instead through the call below.
        if (_cifuPopup != null && _cifuPopup.Visible && _cifuPopupPinned)
        {
            HideOfficialCifuPopup();
            return;
        }
        ShowOfficialCifuPopup(true);
    }

    private void CheckHideUnpinnedCifuPopup()
    {
        // 钉住状态下不自动隐藏,只有再次 Activated(toggle off)才关。
        if (_cifuPopupPinned || !GodotObject.IsInstanceValid(this))
            return;
        // With no viewport the point falls back to (-1,-1), which hides the popup unless one of
        // the rects below covers that point.
        var mousePos = GetViewport()?.GetMousePosition() ?? new Vector2(-1f, -1f);
        bool overBtn = _cifuBtn != null && _cifuBtn.IsVisibleInTree() && _cifuBtn.GetGlobalRect().HasPoint(mousePos);
        bool overPopup = _cifuPopup != null && _cifuPopup.IsVisibleInTree() && _cifuPopup.GetGlobalRect().HasPoint(mousePos);
        if (!overBtn && !overPopup)
            HideOfficialCifuPopup();
    }

    public void HideOfficialCifuPopup()
    {
        // Both pins are cleared so the next opening starts unpinned, with the tips panel closed.
        _cifuPopupPinned = false;
        _tipsPinned = false;
        if (_xiaoguoTipsPanel != null)
            _xiaoguoTipsPanel.Visible = false;
        if (_cifuPopup != null)
            _cifuPopup.Visible = false;
    }

    private void ShowOfficialCifuPopup(bool pinned)
    {
        if (!_hasBless || _cifuPopup == null)
            return;
        _cifuPopupPinned = pinned;
        // Cells are rebuilt on every show, so the popup always reflects the current _cifuEntries.
        RefreshOfficialCifuSlots();
        _cifuPopup.Visible = true;
    }

    /// <summary>赐福 Tab 可用性:开启→亮色按钮+插图容器,关闭→滤色+隐藏插图容器。</summary>
    private void ApplyCifuTabLayout(bool hasBless)
    {
        _hasBless = hasBless;
        if (_cifuBtn != null)
        {
            _cifuBtn.Visible = true;
            // Disabled exactly when there is no blessing. The button stays visible either way.
            _cifuBtn.SetDisabledState(!hasBless);
        }
        // Losing the blessing closes any open popup and clears its pins.
        if (!hasBless)
            HideOfficialCifuPopup();
    }

    /// <summary>刷新赐福 4 框:按 _cifuEntries 顺序填槽,解锁的框显示 ImageUp 激活层。</summary>
    private void RefreshOfficialCifuSlots()
    {
        if (_xiaoguoTitle != null)
            _xiaoguoTitle.SetContent("赐福效果");

        for (int i = 0; i < 4; i++)
        {
            // QueueFree deletes only at the end of the frame. Detaching the old cell first removes
            // it from the container now, so it doesn't sit beside the new cell created below.
            if (_xiaoguoCells[i] != null && GodotObject.IsInstanceValid(_xiaoguoCells[i]))
            {
                _xiaoguoSkills[i]?.RemoveChild(_xiaoguoCells[i]);
                _xiaoguoCells[i].QueueFree();
            }
            _xiaoguoCells[i] = null;

            // Copied per iteration because the icon callback below captures it, and a C# for-loop
            // variable is shared across iterations.
            int slotIndex = i;
            if (slotIndex < _cifuEntries.Count && _xiaoguoSkills[slotIndex] != null)
            {
                var entry = _cifuEntries[slotIndex];
                var slot = ItemCellRenderer.CreateItemSlot(_xiaoguoSkills[slotIndex],
                    $"CifuSkillSlot{slotIndex}",
                    new ItemSlotConfig(32, true, false, "", MouseFilterEnum.Stop, OfficialSkinPresets.Vec(0f, 0f), false, null, null, null),
                    null);

                // 技能图标异步加载,回来后重刷该格。
                OfficialSkillIconLoader.BindNode(slot, entry.IconKey, tex =>
                {
                    // Painting waits until the icon texture arrives. The tooltip content is built
                    // lazily from the entry's title and tooltip by the delegate passed in.
                    ItemCellRenderer.PaintOfficialSlot(slot,
                        new ItemCellInfo(true, entry.Title, entry.Tooltip, null, null, null, null, 0, slotIndex, false, 0, false,
                            ItemInstanceTooltip.Source.Skill, "", tex, entry.IconKey, 0, null, null, false, null, 0u, !entry.Unlocked,
                            null, 0u, 0L, null, null, false, 0, null, false,
                            () => ItemTooltipFactory.SkillContent(entry.Title, entry.Tooltip, 0, null, null, null, null),
                            false, false),
                        true);
                });
                // Stored before the icon finishes loading, so a refresh that comes before the
                // callback still frees this cell.
                _xiaoguoCells[i] = slot;

                // 激活态:仅解锁的赐福框显示 ImageUp。
                if (_xiaoguoUps[i] != null)
                    _xiaoguoUps[i].Visible = entry.Unlocked;
            }
            else if (_xiaoguoUps[i] != null)
            {
                // Slots beyond the entry count get no cell, and their activation overlay is
                // hidden.
                _xiaoguoUps[i].Visible = false;
            }
        }
    }

    public void SetOfficialSuperBlessNone()
    {
        _cifuEntries.Clear();
        ApplyCifuTabLayout(false);
        // The refresh frees every old cell and hides every overlay, because the list is now empty.
        RefreshOfficialCifuSlots();
    }

    /// <summary>图鉴用:直接吃图鉴数据里的 cifuList;没有名称时显示“未明之赐”,没有描述时走技能百科。</summary>
    public void SetOfficialCodexCifu(IReadOnlyList<PetCifuSkillEntry> cifuList, IReadOnlyList<string> carriedSkills)
    {
        _cifuEntries.Clear();
        if (cifuList != null && cifuList.Count > 0)
        {
            // Only the first four codex entries are used. For example, six entries fill slots 0–3
            // and drop the last two.
            int n = System.Math.Min(4, cifuList.Count);
            var carried = carriedSkills ?? System.Array.Empty<string>();
            for (int i = 0; i < n; i++)
            {
                var e = cifuList[i];
                // The lock state comes from the codex entry checked against the carried skills.
                bool unlocked = PetCodexSource.IsCifuUnlocked(e, carried);
                // Prefers the icon key for the entry's official ID. A null result falls back to a
                // key looked up by name.
                string iconKey = OfficialSkillIconLoader.GetIconKeyByOfficialId(e.OfficialId) ?? SkillEncyclopediaSource.PetIconKey(e.Name);
                // Blank names are shown as a fixed fallback name, and that fallback name is also
                // used for the tooltip lookup below.
                string name = string.IsNullOrEmpty(e.Name) ? "未明之赐" : e.Name;
                // The codex description wins. Without one, the tooltip body comes from the skill
                // encyclopedia.
                string tip = !string.IsNullOrEmpty(e.Desc) ? e.Desc : SkillEncyclopediaSource.PetTooltipBody(name);
                _cifuEntries.Add(new CifuDisplayEntry(name, iconKey, tip, unlocked));
            }
        }

        bool has = _cifuEntries.Count > 0;
        ApplyCifuTabLayout(has);
        // With no entries the layout call above has already closed the popup, and it cannot reopen
        // while _hasBless is false, so no refresh is needed.
        if (has)
            RefreshOfficialCifuSlots();
    }

    public void SetOfficialOwnedCifu(IReadOnlyList<string> superBless, IReadOnlyList<string> carriedSkills)
    {
        _cifuEntries.Clear();
        var evaluations = SkillEncyclopediaSource.EvaluateBlessSlots(superBless, carriedSkills);
        // Only the first four evaluations are read, and blank ones are skipped without leaving a
        // gap. For example, evaluations [A, "", C] produce entries A and C in slots 0 and 1.
        int n = System.Math.Min(4, evaluations.Count);
        for (int i = 0; i < n; i++)
        {
            var e = evaluations[i];
            if (string.IsNullOrWhiteSpace(e.BlessSkill))
                continue;

            // A matched slot shows its evolved skill when one is named. Otherwise it shows the
            // blessing skill itself.
            string endName = e.IsMatched && !string.IsNullOrEmpty(e.EvolvedSkill) ? e.EvolvedSkill : e.BlessSkill;
            string iconKey = SkillEncyclopediaSource.PetIconKey(endName);
            string body = SkillEncyclopediaSource.PetTooltipBody(endName);
            // A matched slot names the carried source skill and the skill it evolves into. An
            // unmatched slot gets the fixed "not carried" line.
            string line = e.IsMatched
                ? "#G【已匹配】携带 " + e.SourceSkill + "，进战可进化为 " + e.EvolvedSkill
                : "#R【未携带】需携带同族低/高级技能（套装技能不可进化）";
            // When the encyclopedia has no body, the skill name takes its place as the first
            // tooltip line.
            string tip = string.IsNullOrEmpty(body)
                ? endName + "\n" + line
                : body + "\n" + line;
            // Unlocked is the match result, so only matched blessings show their ImageUp overlay.
            _cifuEntries.Add(new CifuDisplayEntry(endName, iconKey, tip, e.IsMatched));
        }

        bool has = _cifuEntries.Count > 0;
        ApplyCifuTabLayout(has);
        if (has)
            RefreshOfficialCifuSlots();
    }

    public void SetOfficialAdvanceInfo(bool isAdvanced, int spirit, string trait, int traitChance)
    {
        // Spirit is shown whether or not the pet is advanced.
        if (_advanceLingXing != null)
            _advanceLingXing.SetContent($"灵性：{spirit}");
        // The closed overlay covers the page only while the pet is not advanced.
        if (_advanceCloseImg != null)
            _advanceCloseImg.Visible = !isAdvanced;
        if (_advanceNameLbl != null)
        {
            if (!isAdvanced)
            {
                _advanceNameLbl.Visible = false;
                _advanceNameLbl.SetContent(string.Empty);
            }
            else
            {
                // A blank trait shows as the fixed "none" text, the same text used as the initial
                // trait. For example, "" becomes that text, and any other string is shown as-is.
                string show = string.IsNullOrWhiteSpace(trait) || trait == "无" ? "无" : trait;
                _advanceNameLbl.Visible = true;
                _advanceNameLbl.SetContent(show);
            }
        }
    }
    // ── 装备格渲染：3 格 overlay + 空态默认图 ──
    private void SetupEquipmentSlots()
    {
        // Cleared first so a rebuild doesn't append duplicate entries to either list.
        _equipOverlays.Clear();
        _equipDefaults.Clear();
        // Order matters: overlay index i reads key i+1 from the slots JSON and uses placeNames[i]
        // in PaintOfficialEquipment.
        var paths = new[]
        {
                "PanelSummonEquip/PanelWrist",
                "PanelSummonEquip/PanelNecklace",
                "PanelSummonEquip/PanelClothes",
            };
        for (int i = 0; i < paths.Length; i++)
        {
            var panel = _host.Field<Control>(paths[i]);
            // A missing panel adds nothing to either list.
            if (panel == null) continue;
            var fix = panel.GetNodeOrNull<OfficialButton>("ButtonFix");
            // The fix button stays in view but disabled, and it ignores the mouse so it doesn't
            // catch input meant for the cell.
            if (fix != null) { fix.SetDisabledState(true); fix.MouseFilter = MouseFilterEnum.Ignore; }
            var cnt = panel.GetNodeOrNull<OfficialRichText>("RichLabelCnt");
            if (cnt != null) cnt.SetContent(string.Empty);
            var def = panel.GetNodeOrNull<CanvasItem>("ImageDefault");
            _equipDefaults.Add(def);
            var cellSize = OfficialSkinPresets.Vec(50, 50);
            // A panel that is already an item slot is reused as the cell. Any other panel gets a
            // new 50×50 cell centred inside it; for example, a 60×60 panel gives an offset of
            // (5,5).
            var existing = panel as OfficialItemSlot;
            var slot = existing != null
                ? ItemCellRenderer.CreateItemSlot(null, null,
                    new ItemSlotConfig(50, false, false, "", MouseFilterEnum.Stop, null, false, null, null, null),
                    existing)
                : ItemCellRenderer.CreateItemSlot(panel,
                    $"PetQualEquip_{i}",
                    new ItemSlotConfig(50, true, false, "", MouseFilterEnum.Stop, (panel.Size - cellSize) * 0.5f, false, null, null, null),
                    null);
            _equipOverlays.Add(slot);
        }
        // Paints every cell empty so the default images show before any data arrives.
        PaintOfficialEquipment(null, null);
    }

    private void SetupSkillSubpage(Control skillPage)
    {
        // Template nodes from the scene are hidden. The grid built below replaces them.
        foreach (var name in new[] { "PanelSkill", "ImageSelect", "ImageSpecSkillFlag", "AnimateDynamic" })
        {
            var node = skillPage.GetNodeOrNull<CanvasItem>(name);
            if (node != null) node.Visible = false;
        }

        var panelBg = skillPage.GetNodeOrNull<Control>("PanelSkillBg");
        var skillBg11 = panelBg?.GetNodeOrNull<Control>("ImageSkillBg11");
        var skillBg12 = panelBg?.GetNodeOrNull<Control>("ImageSkillBg12");
        if (skillBg11 != null)
            OfficialSkillCellSize = Mathf.RoundToInt(skillBg11.Size.X);
        int skillSeparation = 1;
        if (skillBg11 != null && skillBg12 != null)
            skillSeparation = Mathf.Max(0, Mathf.RoundToInt(skillBg12.Position.X - skillBg11.Position.X - skillBg11.Size.X));

        SkillSlot = (VBoxContainer)ClassDB.Instantiate("VBoxContainer").AsGodotObject();
        SkillSlot.Name = "SkillSlot";
        SkillSlot.MouseFilter = MouseFilterEnum.Ignore;
        // Placed at the background panel's position so the grid sits over the background art. It
        // falls back to the origin when that panel is missing.
        SkillSlot.Position = panelBg?.Position ?? Vector2.Zero;
        skillPage.AddChild(SkillSlot);

        OfficialSkillGrid = (GridContainer)ClassDB.Instantiate("GridContainer").AsGodotObject();
        OfficialSkillGrid.Name = "PanelGrid";
        // Four columns match the scene's row of skill backgrounds.
        OfficialSkillGrid.Columns = 4;
        OfficialSkillGrid.MouseFilter = MouseFilterEnum.Ignore;
        var theme = (Theme)ClassDB.Instantiate("Theme").AsGodotObject();
        // A theme of its own applies the measured gap both across and down without touching other
        // grids.
        theme.SetConstant("h_separation", "GridContainer", skillSeparation);
        theme.SetConstant("v_separation", "GridContainer", skillSeparation);
        OfficialSkillGrid.Theme = theme;
        SkillSlot.AddChild(OfficialSkillGrid);

        _skillUpBtn = skillPage.GetNodeOrNull<OfficialButton>("ButtonUp");
        _skillDownBtn = skillPage.GetNodeOrNull<OfficialButton>("ButtonDown");
    }

    private void SetupNeidanSubpage(Control neidanPage)
    {
        var visuals = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        visuals.Name = "RefPanelNeidan";
        visuals.MouseFilter = MouseFilterEnum.Ignore;
        neidanPage.AddChild(visuals);
        _neidanCoreVisuals = visuals;

        // Children are collected first and moved afterwards, because reparenting inside the index
        // loop would shift the child indexes being walked.
        var moved = new List<Node>();
        for (int i = 0; i < neidanPage.GetChildCount(); i++)
        {
            var child = neidanPage.GetChild(i);
            // Only visible scene content is moved under the wrapper. The wrapper itself is
            // excluded.
            if (child != visuals && child is CanvasItem)
                moved.Add(child);
        }
        for (int i = 0; i < moved.Count; i++)
            moved[i].Reparent(visuals);

        // Cores PanelCore1..6 start with no hover image, no light animation and no text.
        // BindNeidan adds their interaction.
        for (int i = 1; i <= 6; i++)
        {
            var panelCore = visuals.GetNodeOrNull<Control>($"PanelCore{i}");
            if (panelCore == null) continue;
            var hoverImg = panelCore.GetNodeOrNull<CanvasItem>("ImageHover");
            if (hoverImg != null) hoverImg.Visible = false;
            var animLight = panelCore.GetNodeOrNull<CanvasItem>("AnimateCoreLight");
            if (animLight != null) animLight.Visible = false;
            var richText = panelCore.GetNodeOrNull<OfficialRichText>("RichLabelText");
            if (richText != null) richText.SetContent(string.Empty);
        }

        NeidanSlot = (VBoxContainer)ClassDB.Instantiate("VBoxContainer").AsGodotObject();
        NeidanSlot.Name = "NeidanSlot";
        NeidanSlot.MouseFilter = MouseFilterEnum.Ignore;
        // Box inset from the page by 12 horizontally and 6 vertically, with the size reduced by 24
        // and 12.
        OfficialSkinPresets.ApplyBox(NeidanSlot, 12f, 6f, neidanPage.Size.X - 24f, neidanPage.Size.Y - 12f);
        neidanPage.AddChild(NeidanSlot);
    }

    public void BindSkillPaging(System.Action previous, System.Action next)
    {
        // Every call adds another handler, so binding twice runs the callback twice per click.
        if (_skillUpBtn != null && previous != null)
            _skillUpBtn.Activated += () => previous();
        if (_skillDownBtn != null && next != null)
            _skillDownBtn.Activated += () => next();
    }

    public void SetSkillPage(int page, int pages)
    {
        // With one page or fewer, both buttons are hidden. For example, page 0 of 3 disables Up
        // and enables Down, and page 2 of 3 disables Down.
        bool multi = pages > 1;
        if (_skillUpBtn != null)
        {
            _skillUpBtn.Visible = multi;
            _skillUpBtn.SetDisabledState(page <= 0);
        }
        if (_skillDownBtn != null)
        {
            _skillDownBtn.Visible = multi;
            _skillDownBtn.SetDisabledState(page >= pages - 1);
        }
    }

    public void BindNeidan(System.Action<int> clicked)
    {
        // Does nothing before the inner-core page is set up or without a callback.
        if (_neidanCoreVisuals == null || clicked == null)
            return;
        for (int i = 1; i <= 6; i++)
        {
            // Copied for the closures below, since the loop variable is shared. Slots are 1-based,
            // 1 to 6.
            int capturedSlot = i;
            var coreCtrl = _neidanCoreVisuals.GetNodeOrNull<Control>($"PanelCore{i}");
            if (coreCtrl == null)
                continue;

            // Set to Stop so the core receives hover and click events directly.
            coreCtrl.MouseFilter = MouseFilterEnum.Stop;
            var hoverImg = coreCtrl.GetNodeOrNull<CanvasItem>("ImageHover");
            coreCtrl.MouseEntered += () =>
            {
                if (hoverImg != null) hoverImg.Visible = true;
                // The tooltip is anchored to the core's global rectangle.
                TooltipManager.Instance?.Show(
                    ItemTooltipFactory.Info($"内丹槽 #{capturedSlot}", "点击管理召唤兽内丹", null, null),
                    new Rect2(coreCtrl.GlobalPosition, coreCtrl.Size));
            };
            coreCtrl.MouseExited += () =>
            {
                if (hoverImg != null) hoverImg.Visible = false;
                TooltipManager.Instance?.HideTooltip();
            };
            coreCtrl.GuiInput += (ev) =>
            {
                // Only a left-button press fires the callback. Accepting the event stops it from
                // reaching other controls.
                if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    clicked(capturedSlot);
                    coreCtrl.AcceptEvent();
                }
            };
        }
    }

    public void BindOfficialFields(IReadOnlyDictionary<string, StatField> fields, System.Func<bool> available)
    {
        _boundFields = fields;
        _hasData = available;
        // Refreshes at once so the labels reflect the new bindings without waiting for a later
        // call.
        RefreshOfficial();
    }

    public void RefreshOfficial()
    {
        if (_host == null || _boundFields == null)
            return;
        // A null availability callback counts as data being present.
        bool has = _hasData?.Invoke() ?? true;
        // Each label key maps to a rich-text label path in the mounted scene.
        var map = new (string Key, string Path)[]
        {
                ("攻击资质", "PanelTalentText/RichLabelAttack"),
                ("防御资质", "PanelTalentText/RichLabelDefense"),
                ("体力资质", "PanelTalentText/RichLabelPhysical"),
                ("法力资质", "PanelTalentText/RichLabelMagic"),
                ("速度资质", "PanelTalentText/RichLabelSpeed"),
                ("躲闪资质", "PanelTalentText/RichLabelDodge"),
                ("寿命", "PanelTalentText/RichLabelLife"),
                ("成长", "PanelTalentText/RichLabelGrowth"),
                ("五行", "PanelTalentText/RichLabelElement"),
            };
        foreach (var pair in map)
        {
            // A missing key, absent data or a null provider all write an empty string, which
            // clears that label.
            string txt = has && _boundFields.TryGetValue(pair.Key, out var f)
                    ? (f.Value?.Invoke() ?? string.Empty)
                    : string.Empty;
            _host.SetRichText(pair.Path, txt, 0x121423, 0);
        }
    }

    /// <summary>装备格渲染（icon + 品质框 + tooltip），接受上游 slots/items JSON。</summary>
    public void PaintOfficialEquipment(string slotsJson, string itemsJson)
    {
        // Indexed by overlay position, in the same order as the equipment panel paths.
        var placeNames = new[] { "护腕", "项圈", "铠甲" };
        JsonNode slots = null, items = null;
        try
        {
            // Null or empty input parses as an empty object. If a parse throws, the catch leaves
            // that node and any not yet parsed as null, so every cell paints empty.
            slots = JsonNode.Parse(string.IsNullOrEmpty(slotsJson) ? "{}" : slotsJson);
            items = JsonNode.Parse(string.IsNullOrEmpty(itemsJson) ? "{}" : itemsJson);
        }
        catch { }
        for (int i = 0; i < _equipOverlays.Count; i++)
        {
            // Slot keys are 1-based strings. For example, overlay 0 reads slots["1"], and that
            // value is the key looked up in items.
            var idNode = slots?[(i + 1).ToString()];
            JsonNode it = idNode != null ? items?[idNode.ToString()] : null;
            // The item is converted to a JsonElement for quality lookup and tooltip data. Empty
            // cells pass null.
            var el = it != null ? JsonSerializer.SerializeToElement(it) : (System.Nullable<System.Text.Json.JsonElement>)null;
            bool has = it != null;
            ItemCellRenderer.PaintOfficialSlot(
                _equipOverlays[i],
                new ItemCellInfo(
                    has,
                    it?["Name"]?.GetValue<string>() ?? string.Empty,
                    has ? string.Empty : placeNames[i] + "（未装备）",
                    null, null, null,
                    ItemBadgeKit.ResolveQuality(el),
                    0, i, false, 0, false,
                    ItemInstanceTooltip.Source.None, "", null, null, 0, el, null, false, null, 0u, false,
                    null, 0u, 0L, null, null, false, 0, null, false, null, false, false),
                has);
            // The default image shows only while the cell is empty.
            if (i < _equipDefaults.Count && _equipDefaults[i] != null)
                _equipDefaults[i].Visible = !has;
        }
    }

    public override void _ExitTree()
    {
        // Releases the mounted host before the base class leaves the tree.
        _host?.Dispose();
        base._ExitTree();
    }

    /// <summary>
    /// One popup cell: its display name, icon key, tooltip text, and whether it shows as unlocked.
    /// </summary>
    private sealed record CifuDisplayEntry(string Title, string IconKey, string Tooltip, bool Unlocked);
}
