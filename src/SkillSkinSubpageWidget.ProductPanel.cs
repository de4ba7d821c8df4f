/*
 * Builds and fills the product side of a skill-skin browser: a background panel holding a grid of
 * skin set cards, a divider banner, and a scrollable grid of skill cells with a custom scroll bar.
 * ApplyCatalogResponse is where server data comes in: it copies equipped mappings, learned skill
 * ids and icon ids into the widget's collections, reskins the panels from catalog UI assets,
 * rebuilds the set cards and picks a selected set. Selecting a set rebuilds the skill grid from
 * that set's learned skills, and on the SkillSkin sub-tab it also drives the preview selection.
 * BuildProductPanel has to run before catalog data arrives, because the rebuild methods return
 * early while their root controls are null. _selectedSetId, _selectedSkillId and _equipped are
 * shared by the grid, the cell mounting and the header text.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto;
using Lordemex.SharedLogic.Network.Dto.Game;

public sealed partial class SkillSkinSubpageWidget : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// Lays out fixed boxes inside the product panel. The set grid takes the top 164 px, the
    /// divider sits at y=164 and is 28 px tall, and the skill grid scroll area starts at SkillGridY
    /// with the custom bar beside it at SkillScrollX. The two bars stay in step from both sides:
    /// the container's scrolling calls SyncScrollBarVisual, and dragging the custom bar raises
    /// RatioChanged.
    /// </summary>
    private void BuildProductPanel()
    {
        _productBg = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "PanelProduct");
        _productBg.StretchFlag = OfficialNineSlice.StretchFlagEnum.TileFill;
        _productBg.PatchMargins = OfficialSkinPresets.BattleInnerDeepSectionPatch;
        _productBg.BlockInput = true;
        OfficialSkinPresets.ApplyBox(_productBg, ProductPanelX, 48f, ProductPanelW, BodyPanelH);
        AddChild(_productBg);

        _setGridRoot = CreateOverlayControl(true);
        _setGridRoot.Name = "SkinSetGrid";
        OfficialSkinPresets.ApplyBox(_setGridRoot, 0, 0, ProductPanelW, 164f);
        _productBg!.AddChild(_setGridRoot);

        _dividerBanner = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>(
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "EffectScopeDivider");
        _dividerBanner.StretchFlag = OfficialNineSlice.StretchFlagEnum.TileFill;
        _dividerBanner.BlockInput = false;
        OfficialSkinPresets.ApplyBox(_dividerBanner, 10f, 164f, DividerW, 28f);
        _productBg!.AddChild(_dividerBanner);
        OfficialModalHelper.CreateRichLabel(_dividerBanner, "DividerText", 0f, 2f, DividerW, 24f,
            "特效对以下技能生效",
            fontSize: 16, alignMode: 1, singleLine: true, colorRgb: 0xFFD966, edgeLen: 1);

        _skillGridScroll = CreateScrollContainer();
        _skillGridScroll.Name = "SkillGridScroll";
        _skillGridScroll.MouseFilter = MouseFilterEnum.Pass;
        _skillGridScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        // Horizontal scrolling is off, and the built-in vertical bar is never shown, so the custom
        // OfficialScrollBar is the only visible bar even though the container still scrolls
        // vertically.
        _skillGridScroll.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        OfficialSkinPresets.ApplyBox(_skillGridScroll, 12f, SkillGridY, SkillGridViewW, SkillGridViewH);
        // The new value is ignored; any change of the container's vertical offset, whether from
        // the wheel or from code, just re-syncs the custom bar.
        _skillGridScroll.GetVScrollBar().ValueChanged += _ => SyncScrollBarVisual();
        _productBg!.AddChild(_skillGridScroll);

        _skillGridContent = CreateOverlayControl(true);
        _skillGridContent.Name = "SkillGridContent";
        // Starts at exactly the view size; RebuildSkillGrid later grows the height to fit the
        // rows.
        OfficialSkinPresets.ApplyBox(_skillGridContent, 0, 0, SkillGridViewW, SkillGridViewH);
        _skillGridScroll.AddChild(_skillGridContent);

        _skillScrollBar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>(
            "res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "SkillGridScrollBar");
        OfficialSkinPresets.ApplyBox(_skillScrollBar, SkillScrollX, SkillGridY,
            14f, SkillGridViewH);
        _skillScrollBar.RatioChanged += OnScrollBarRatioChanged;
        _productBg!.AddChild(_skillScrollBar);

        BuildPerformProductGrid();
    }

    /// <summary>
    /// Replaces all cached catalog state with resp. Equipped entries with an empty key or value are
    /// skipped. With autoPreview false, only the skill grid is rebuilt, and preview start and stop
    /// are left alone.
    /// </summary>
    private void ApplyCatalogResponse(GetSkillSkinCatalogResponseDto resp, bool autoPreview = true)
    {
        _catalog = resp;
        _equipped.Clear();
        if (resp.Equipped != null)
        {
            foreach (var kv in resp.Equipped)
            {
                if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(kv.Value)) continue;
                _equipped[kv.Key] = kv.Value;
            }
        }

        _learnedSkills.Clear();
        if (resp.LearnedSkillIds != null)
        {
            foreach (var sid in resp.LearnedSkillIds)
            {
                // The id "10001" is dropped here and again by the filter in RebuildSkillGrid.
                if (string.IsNullOrEmpty(sid) || string.Equals(sid, "10001", StringComparison.Ordinal))
                    continue;
                _learnedSkills.Add(sid);
            }
        }

        _skillIcons.Clear();
        if (resp.SkillIcons != null)
        {
            // Icon mappings are copied without filtering; a repeated key keeps its last value.
            foreach (var kv in resp.SkillIcons)
                _skillIcons[kv.Key] = kv.Value;
        }

        // This must follow the assignment of _catalog above, because ResolveUiSpec reads UI assets
        // from _catalog.
        ApplyUiAssetSkins();
        RebuildSetCards();

        // An empty catalog clears both selections. The grid rebuild then only frees old cells,
        // because no set id can match.
        if (_catalog.Sets.Count == 0)
        {
            _selectedSetId = "";
            _selectedSkillId = "";
            RebuildSkillGrid();
            if (autoPreview) StopPreview("empty_catalog");
            return;
        }

        // The previous set stays selected if it is still in the catalog. For example, if "A" was
        // selected and the new Sets are ["B","C"], the selection becomes "B".
        if (string.IsNullOrEmpty(_selectedSetId) ||
            !_catalog.Sets.Any(s => string.Equals(s.SetId, _selectedSetId, StringComparison.Ordinal)))
            _selectedSetId = _catalog.Sets[0].SetId;

        if (autoPreview)
            OnSelectSet(_selectedSetId);
        else
            RebuildSkillGrid();
    }

    /// <summary>
    /// Each panel gets the single frame resolved from the catalog's UI assets, or a fixed packaged
    /// frame when the key is missing or unresolved. Every control is null-checked, so this can run
    /// before the panels exist. The up and down scroll buttons always use fixed frames.
    /// </summary>
    private void ApplyUiAssetSkins()
    {
        if (_headerBg != null)
        {
            var headerSpec = ResolveUiSpec("newuniversal2020/blue_bg_分区_深_底板1.tcp");
            _headerBg.SetFrames(headerSpec != null
                ? new[] { headerSpec }
                : OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248"));
        }
        if (_previewBg != null)
        {
            // The two keys are tried in order, and the first one that resolves wins.
            var previewSpec = ResolveUiSpec("newhuodong/nishangbaogeqitaye2025/img_底板1.tcp")
                              ?? ResolveUiSpec("newhuodong/nishangbaogeqitaye2025/img_黑底.tcp");
            _previewBg.SetFrames(previewSpec != null
                ? new[] { previewSpec }
                : OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248"));
        }
        if (_productBg != null)
        {
            var productSpec = ResolveUiSpec("newuniversal2020/blue_bg_分区_深_底板1.tcp");
            _productBg.SetFrames(productSpec != null
                ? new[] { productSpec }
                : OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248"));
        }
        if (_dividerBanner != null)
        {
            var dividerSpec = ResolveUiSpec("shujiaPVE2021/juese/title_标题底.tcp");
            _dividerBanner.SetFrames(dividerSpec != null
                ? new[] { dividerSpec }
                : OfficialSkinPresets.Frames("res://client/assets/官服原始/4a941ad75ab3a9e6cbfa0a3aa2154bd91a95e8dc2554b20c910fddf1a9e4e9e7.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000000D:3248"));
        }

        if (_skillScrollBar != null)
        {
            var trackSpec = ResolveUiSpec("newuniversal2020/blue_slider_滚动条底.tcp");
            var thumbSpec = ResolveUiSpec("newuniversal2020/blue_slider_深_滚动条顶.tcp");
            _skillScrollBar.TrackFramePaths = trackSpec != null
                ? new[] { trackSpec }
                : OfficialSkinPresets.Frames("res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312");
            _skillScrollBar.ThumbButtonFrames = thumbSpec != null
                ? new[] { thumbSpec }
                : OfficialSkinPresets.Frames("res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796");
            _skillScrollBar.UpButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
            _skillScrollBar.DownButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
            // The frame lists were replaced above, and the bar is redrawn here so it picks them
            // up.
            _skillScrollBar.RefreshVisual();
        }
    }

    /// <summary>
    /// Returns null when there is no catalog, no UiAssets map, or no entry for logicalKey.
    /// Otherwise it returns whatever spec the loader builds from the descriptor's Sha256, and
    /// callers still null-check that.
    /// </summary>
    private string? ResolveUiSpec(string logicalKey)
    {
        if (_catalog?.UiAssets == null || !_catalog.UiAssets.TryGetValue(logicalKey, out var desc))
            return null;
        return OfficialUiTextureLoader.TryBuildSpecFromSha(desc.Sha256);
    }

    /// <summary>
    /// Old cards are queued for freeing, and the list is cleared even when the catalog or root is
    /// missing, so stale cards never stay tracked. Cards flow in four columns: for example, i=5
    /// gives col 1 and row 1, so the card sits at x = 12 + SetColStep and y = 10 + 77 = 87.
    /// </summary>
    private void RebuildSetCards()
    {
        foreach (var old in _setCards)
        {
            if (GodotObject.IsInstanceValid(old.Container))
                old.Container.QueueFree();
        }
        _setCards.Clear();

        if (_catalog == null || _setGridRoot == null) return;

        // Frame specs are resolved once per rebuild, not once per card. If a spec is missing, the
        // slot keeps its default frames.
        var slotBkSpec = ResolveUiSpec("newuniversal2020/blue_frame_物品框.tcp");
        var hoverSpec = ResolveUiSpec("newuniversal2020/blue_frame_物品悬浮框.tcp");
        var selSpec = ResolveUiSpec("newuniversal2020/blue_frame_物品选中框.tcp");
        var wearingSpec = ResolveUiSpec("zone2017/zone2020/2020/sign_穿戴中.tcp");
        var wearingTex = wearingSpec != null ? OfficialKitAssets.GetTexture(wearingSpec) : null;

        for (var i = 0; i < _catalog.Sets.Count; i++)
        {
            var set = _catalog.Sets[i];
            var col = i % 4;
            var row = i / 4;
            var cardX = 12f + col * SetColStep;
            var cardY = 10f + row * 77f;

            var container = CreateOverlayControl(true);
            container.Name = "SkillSetCard_" + set.SetId;
            OfficialSkinPresets.ApplyBox(container, cardX, cardY, SetCardW, 77f);
            _setGridRoot!.AddChild(container);

            var slot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>(
                "res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", "SetSlot_" + set.SetId);
            slot.AllowSelect = true;
            slot.SlotGroup = "mall_skill_skin_set";
            if (slotBkSpec != null)
                slot.BkFramePaths = new[] { slotBkSpec };
            if (hoverSpec != null)
                slot.HoverFramePaths = new[] { hoverSpec };
            if (selSpec != null)
                slot.SelectedFramePaths = new[] { selSpec };

            // A set whose icon hash does not resolve still gets a clickable slot, only without a
            // runtime texture.
            var iconSpec = OfficialUiTextureLoader.TryBuildSpecFromSha(set.IconSha256);
            var tex = iconSpec != null ? OfficialKitAssets.GetTexture(iconSpec) : null;
            if (tex != null)
                slot.SetRuntimeTexture(tex, 4f);
            OfficialSkinPresets.ApplyBox(slot, 9f, 0f, SetSlotEdge, SetSlotEdge);
            container.AddChild(slot);

            // These locals are captured by the click and hover closures, so each card's handlers
            // refer to that card's own set.
            var setId = set.SetId;
            var setName = set.Name;
            slot.SlotClicked += () => OnSelectSet(setId);
            // When HoverTipBinder is null, no tooltip is bound. The tip counts every skill in the
            // set, not only the learned ones shown in the grid.
            HoverTipBinder?.Invoke(slot, () =>
                (setName, $"收录官服技能特效 {set.Skills.Count} 个\n点击查看该套系下当前角色可用技能"));

            TextureRect? badge = null;
            if (wearingTex != null)
            {
                badge = CreateTextureRect(wearingTex, true);
                badge.Name = "WearingBadge_" + set.SetId;
                badge.MouseFilter = MouseFilterEnum.Ignore;
                // The badge starts hidden, and RefreshSetWearingBadges decides its visibility
                // after all cards exist. badge stays null when the wearing texture did not
                // resolve.
                badge.Visible = false;
                OfficialSkinPresets.ApplyBox(badge, 0, 0, 42f, 16f);
                container.AddChild(badge);
            }

            OfficialModalHelper.CreateRichLabel(container, "SetName", 0f, SetLabelY, SetCardW, 24f,
                set.Name, fontSize: 16, alignMode: 1, singleLine: true, colorRgb: 0xF5EED8, edgeLen: 1);

            _setCards.Add(new SetCardUi
            {
                SetId = set.SetId,
                Container = container,
                Slot = slot,
                WearBadge = badge
            });
        }

        RefreshSetWearingBadges();
    }

    /// <summary>
    /// Highlights the card whose id matches by ordinal comparison, resets the skill grid to the top
    /// and rebuilds it. The grid then holds the new set's cells before any preview choice is made.
    /// </summary>
    private void OnSelectSet(string setId)
    {
        if (_catalog == null) return;
        _selectedSetId = setId;

        for (var i = 0; i < _setCards.Count; i++)
            _setCards[i].Slot.SetSelectedState(string.Equals(_setCards[i].SetId, _selectedSetId, StringComparison.Ordinal));

        if (_skillGridScroll != null) _skillGridScroll.ScrollVertical = 0;
        RebuildSkillGrid();

        // The grid is rebuilt for every tab, but preview and header text change only on the
        // SkillSkin sub-tab.
        if (_activeSubTab != SubTabMode.SkillSkin) return;

        var set = _catalog.Sets.FirstOrDefault(s => string.Equals(s.SetId, _selectedSetId, StringComparison.Ordinal));
        // The current skill is kept when it also appears in the new set's visible list. For
        // example, if skill "2035" was selected and the new set shows ["2035","2040"], "2035"
        // stays; otherwise the first cell is chosen.
        if (_skillSlots.Count > 0)
        {
            var first = _skillSlots.FirstOrDefault(s => string.Equals(s.Skill.RuleSkillId, _selectedSkillId, StringComparison.Ordinal))
                        ?? _skillSlots[0];
            OnSelectSkillForPreview(first.Skill);
        }
        else
        {
            // No learned skills in this set: the skill selection is cleared, the preview stops,
            // and the header falls back to the set name, or a generic title when the set id is
            // unknown.
            _selectedSkillId = "";
            StopPreview("no_learned_skills");
            if (_previewTitleLabel != null) _previewTitleLabel.SetContent(set != null ? set.Name : "技能特效");
            if (_previewSubLabel != null) _previewSubLabel.SetContent("暂无当前角色可用技能");
            if (_emptyHintLabel != null) _emptyHintLabel.Visible = true;
        }
    }

    /// <summary>
    /// Cells sit four to a row, 64 px apart, in rows 76 px tall. For example, 9 visible skills give
    /// 3 rows and a content height of 4 + 228 + 4 = 236, which is then raised to SkillGridViewH if
    /// that is larger.
    /// </summary>
    private void RebuildSkillGrid()
    {
        foreach (var old in _skillSlots)
        {
            if (GodotObject.IsInstanceValid(old.Wrapper))
                old.Wrapper.QueueFree();
        }
        _skillSlots.Clear();

        if (_catalog == null || _skillGridContent == null || _skillGridScroll == null) return;

        var set = _catalog.Sets.FirstOrDefault(s => string.Equals(s.SetId, _selectedSetId, StringComparison.Ordinal));
        // An unknown set id returns before the resize below, so the content size and scroll bar
        // keep their previous state.
        if (set == null) return;

        // 技能列表页仅显示：套系内包含 + 已学习
        var visibleSkills = set.Skills
            .Where(sk => _learnedSkills.Contains(sk.RuleSkillId)
                         && !string.Equals(sk.RuleSkillId, "10001", StringComparison.Ordinal))
            .ToList();

        for (var i = 0; i < visibleSkills.Count; i++)
        {
            var sk = visibleSkills[i];
            var col = i % 4;
            var row = i / 4;
            var cellX = 6f + col * 64f;
            var rowY = 4f + row * 76f;

            var container = CreateOverlayControl(true);
            container.Name = "SkillSlotWrap_" + sk.RuleSkillId;
            OfficialSkinPresets.ApplyBox(container, cellX, rowY, 50f, 76f);
            _skillGridContent!.AddChild(container);

            var ui = new SkillSlotUi { Skill = sk, Wrapper = container };
            _skillSlots.Add(ui);
            // The slot is registered before mounting, and mounting reads the shared selection and
            // equipped state to set the cell's flags.
            MountSkillCellInSlot(ui);

            // The label is 64 px wide and starts at x=-7, so its centre (-7 + 32 = 25) lines up
            // with the centre of the 50 px cell.
            OfficialModalHelper.CreateRichLabel(container, "SkillName", -7f, 50f,
                64f, 24f, sk.Name, fontSize: 16, alignMode: 1, singleLine: true,
                colorRgb: 0xF5EED8, edgeLen: 1);
        }

        // An empty list still counts as one row, and the Max below keeps the content at least as
        // tall as the view anyway.
        var rows = visibleSkills.Count == 0 ? 1 : (visibleSkills.Count + 4 - 1) / 4;
        var contentH = Math.Max(
            SkillGridViewH,
            4f + rows * 76f + 4f);
        _skillGridContent.CustomMinimumSize = OfficialSkinPresets.Vec(SkillGridViewW, contentH);
        OfficialSkinPresets.ApplyBox(_skillGridContent, 0, 0, SkillGridViewW, contentH);

        var maxScroll = Math.Max(0f, contentH - SkillGridViewH);
        if (_skillScrollBar != null)
        {
            // PageFraction is the visible share of the content, kept within 0.1 to 1. For example,
            // a 200 px view over 236 px of content gives about 0.85.
            _skillScrollBar.PageFraction = contentH > 0 ? Math.Clamp(SkillGridViewH / contentH, 0.1f, 1f) : 1f;
            // The bar shows only on the SkillSkin sub-tab and only when the content is taller than
            // the view, so short lists never show an idle bar.
            _skillScrollBar.Visible = _activeSubTab == SubTabMode.SkillSkin && maxScroll > 0f;
            SyncScrollBarVisual();
        }
    }

    /// <summary>
    /// Replaces any existing cell in the wrapper, so it can be called again to refresh one cell.
    /// The icon id comes from the icon map first, then from RuleSkillId parsed as an integer, and
    /// otherwise 0: "2035" with no mapping gives 2035, and "abc" gives 0.
    /// </summary>
    private void MountSkillCellInSlot(SkillSlotUi slot)
    {
        if (slot.Cell != null && GodotObject.IsInstanceValid(slot.Cell))
        {
            // Removing the cell before QueueFree takes the old cell out of the tree at once,
            // instead of leaving it beside the new one until the end of the frame.
            slot.Wrapper.RemoveChild(slot.Cell);
            slot.Cell.QueueFree();
            slot.Cell = null;
        }

        var sk = slot.Skill;
        var iconId = _skillIcons.TryGetValue(sk.RuleSkillId, out var iconMapped) ? iconMapped :
            (int.TryParse(sk.RuleSkillId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gid) ? gid : 0);
        // wornHere is true only when this skill's equipped set is the set being viewed; being
        // equipped from another set does not count.
        var wornHere = _equipped.TryGetValue(sk.RuleSkillId, out var eqSetId)
                       && string.Equals(eqSetId, _selectedSetId, StringComparison.Ordinal);
        var isSelected = string.Equals(sk.RuleSkillId, _selectedSkillId, StringComparison.Ordinal);

        ClassicSkillCell cell = OfficialSkillIconLoader.BindSkillCell(
            SkillCellFactory.Make(sk.Name, 50, iconId, false, false, wornHere, null, isSelected, null, true, null),
            null, false, null);
        cell.Name = "SkillCell_" + sk.RuleSkillId;
        cell.Position = Vector2.Zero;
        cell.OnLeftClick += () => OnSelectSkillForPreview(sk);
        // The equip toggle is started and its task discarded, so right-click returns at once while
        // the request runs.
        cell.OnRightClick += () => _ = ToggleEquipSkillAsync(sk);
        slot.Wrapper.AddChild(cell);
        // Index 0 draws the cell first. On a remount, the name label that already exists in the
        // wrapper therefore stays on top.
        slot.Wrapper.MoveChild(cell, 0);
        slot.Cell = cell;
    }

    /// <summary>
    /// Marks only the matching live cell as selected and skips freed cells. It then updates the
    /// header, hides the empty hint and starts the preview for this skill.
    /// </summary>
    private void OnSelectSkillForPreview(SkillSkinSkillDto skill)
    {
        _selectedSkillId = skill.RuleSkillId;
        foreach (var ui in _skillSlots)
        {
            if (ui.Cell == null || !GodotObject.IsInstanceValid(ui.Cell)) continue;
            ui.Cell.Selected = string.Equals(ui.Skill.RuleSkillId, _selectedSkillId, StringComparison.Ordinal);
        }

        UpdatePreviewHeaderText(skill);
        if (_emptyHintLabel != null) _emptyHintLabel.Visible = false;

        StartPreview(skill);
    }

    /// <summary>
    /// The second line has three cases: worn from the viewed set (right-click removes it), worn
    /// from another set (named, or shown by id when that set is not in the catalog, with
    /// right-click replacing it), or not worn. The viewed set's name also falls back to its id.
    /// </summary>
    private void UpdatePreviewHeaderText(SkillSkinSkillDto skill)
    {
        if (_catalog == null || skill == null) return;

        var viewingSet = _catalog.Sets.FirstOrDefault(s => string.Equals(s.SetId, _selectedSetId, StringComparison.Ordinal))?.Name
                         ?? _selectedSetId;
        string line2;
        if (_equipped.TryGetValue(skill.RuleSkillId, out var eqSetId))
        {
            if (string.Equals(eqSetId, _selectedSetId, StringComparison.Ordinal))
                line2 = "【" + viewingSet + "】已穿戴（右键卸下）";
            else
            {
                var eqName = _catalog.Sets.FirstOrDefault(s => string.Equals(s.SetId, eqSetId, StringComparison.Ordinal))?.Name
                             ?? eqSetId;
                line2 = $"当前穿戴【{eqName}】 · 右键替换为【{viewingSet}】";
            }
        }
        else
        {
            line2 = "【" + viewingSet + "】未穿戴（右键穿戴）";
        }

        if (_previewTitleLabel != null) _previewTitleLabel.SetContent(skill.Name);
        if (_previewSubLabel != null) _previewSubLabel.SetContent(line2);
    }
}
