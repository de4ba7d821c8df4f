/*
 * Runs the skill-skin tab's layered animation preview, the equip and unequip toggle, the scroll
 * sync between the grid and its custom bar, and the switch between the skill-skin and the two
 * perform-effect sub-tabs. StartPreview builds one hidden Sprite2D per decodable layer under
 * _previewOrigin and records it in _previewLayers, and ApplyPreviewTick maps a tick onto each of
 * those sprites. ToggleEquipSkillAsync replaces _equipped with the server's map, then refreshes
 * slots, badges and the preview from it. The scroll handlers share the _syncingScroll flag so each
 * side can move the other without looping, and the Current* properties route reads and writes to
 * cast or attack state by the active tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>技能皮肤弹框里的「技能皮肤」子页：官方 WAS 预览 + 系列/技能列表 + 穿戴。</summary>
public sealed partial class SkillSkinSubpageWidget : Control, IOfficialInteractiveControl
{
    /// <summary>
    /// Builds the preview for one skill, renders its first tick, and starts sound and per-frame
    /// processing only while the widget is visible in the tree.
    /// </summary>
    private void StartPreview(SkillSkinSkillDto skill)
    {
        // StopPreview runs before the validity checks, so it still runs when this method returns
        // early for a freed origin or a skill without layers.
        StopPreview("restart_preview");
        if (_previewOrigin == null || !Godot.GodotObject.IsInstanceValid(_previewOrigin))
            return;

        var pv = skill.Preview;
        if (pv == null || pv.Layers.Count == 0)
            return;

        // 按 layerIndex（= z 排序键）升序叠放，避免深图层被浅图层压住。
        foreach (var (layer, idx) in pv.Layers.Select((l, idx) => (l, idx)).OrderBy(item => item.l.Z).ThenBy(item => item.idx))
        {
            // A layer with no hash is skipped, but idx still counts it, so each sprite name keeps
            // the layer's position in the unsorted pv.Layers list.
            if (string.IsNullOrEmpty(layer.Sha256)) continue;
            WasAnimCache.Entry entry = null;
            try
            {
                // A decode exception is logged and leaves entry null, so the check below drops
                // only this layer and the rest of the preview still builds.
                entry = WasAnimCache.GetOrDecodeSkillFx(OfficialAssetLibrary.Describe(layer.Sha256).AssetPath, 0, false);
            }
            catch (Exception ex)
            {
                GameLog.W($"[SkillSkinSubpage] decode fx layer failed sha={layer.Sha256}: {ex.Message}");
            }
            if (entry == null || !entry.IsValid || entry.Textures.Length == 0)
                continue;

            // Sprites start hidden and only ApplyPreviewTick shows them. Centered is false, so
            // Offset places the texture's top-left corner. Z is clamped to Godot's canvas range,
            // so a layer Z of 5000 becomes 4096.
            var sprite = new Sprite2D
            {
                Name = $"PreviewLayer_{idx}",
                Centered = false,
                ZIndex = Math.Clamp(layer.Z, -4096, 4096),
                Visible = false,
            };
            _previewOrigin.AddChild(sprite);
            // Pairs the layer's timing data with its decoded textures and its sprite, for
            // ApplyPreviewTick to use on every tick.
            _previewLayers.Add(new PreviewLayerRuntime { Layer = layer, Entry = entry, Sprite = sprite });
        }

        // The floor of 1 keeps the clamp range below valid when the preview reports zero or
        // negative duration.
        _previewDurationTicks = Math.Max(1, pv.DurationTicks);
        // Starts at the earliest layer start, kept inside [0, duration-1]. Layers starting at 6
        // and 10 with duration 40 give 6, and a lone start of 50 gives 39. With no sprites it
        // starts at 0.
        int startTick = _previewLayers.Count > 0
            ? Math.Clamp(_previewLayers.Min(rt => rt.Layer.StartTick), 0, Math.Max(0, _previewDurationTicks - 1))
            : 0;
        _previewTickAcc = startTick;
        _lastRenderedTick = startTick;
        _activeSoundKey = pv.SoundKey ?? "";
        // A preview with a sound key but no decodable layers still counts as playing, so its sound
        // still plays.
        _previewPlaying = _previewLayers.Count > 0 || !string.IsNullOrEmpty(_activeSoundKey);
        // Renders the first tick at once, so the correct frame is already in place before any
        // processing tick runs.
        ApplyPreviewTick(startTick);
        if (IsVisibleInTree() && _previewPlaying)
        {
            ReplaySkillSound();
            SetProcess(true);
        }
    }
    /// <summary>
    /// A layer is shown only for StartTick &lt;= tick &lt; EndTick, and its frame advances once
    /// every two ticks. With StartTick 4 and tick 9, local is 5 and frameInLayer is 2. Past the
    /// last FrameIndices entry, the last frame is held.
    /// </summary>
    private void ApplyPreviewTick(int tick)
    {
        for (int i = 0; i < _previewLayers.Count; i++)
        {
            var rt = _previewLayers[i];
            var layer = rt.Layer;
            if (tick < layer.StartTick || tick >= layer.EndTick || layer.FrameIndices.Count == 0)
            {
                rt.Sprite.Visible = false;
                continue;
            }
            int local = tick - layer.StartTick;
            int frameInLayer = Math.Clamp(local / 2, 0, layer.FrameIndices.Count - 1);
            // The preset frame index is clamped into the decoded texture array, so an out-of-range
            // index shows the first or last texture instead of throwing.
            int presetFrameIndex = Math.Clamp(layer.FrameIndices[frameInLayer], 0, rt.Entry.Textures.Length - 1);
            var texture = rt.Entry.Textures[presetFrameIndex];
            if (texture == null)
            {
                rt.Sprite.Visible = false;
                continue;
            }
            // A layer whose track lists are shorter than its frame list falls back to a source
            // position of 0 on that axis.
            int sourceX = frameInLayer < layer.TrackX.Count ? layer.TrackX[frameInLayer] : 0;
            int sourceY = frameInLayer < layer.TrackY.Count ? layer.TrackY[frameInLayer] : 0;
            // Frames can be shorter than Textures. The default value then gives a zero frame
            // offset.
            var f = presetFrameIndex < rt.Entry.Frames.Length ? rt.Entry.Frames[presetFrameIndex] : default;
            rt.Sprite.Texture = texture;
            // Offset is the track position minus the frame's own X/Y. Track (100, 50) with frame
            // (20, 30) gives (80, 20).
            rt.Sprite.Offset = OfficialSkinPresets.Vec(sourceX - f.X, sourceY - f.Y);
            rt.Sprite.Visible = true;
        }
    }
    /// <summary>
    /// Releases any current sound first, so a replay never overlaps the previous one, then plays
    /// the active key again.
    /// </summary>
    private void ReplaySkillSound()
    {
        if (_activeSound != null && Godot.GodotObject.IsInstanceValid(_activeSound))
            _activeSound.Release("loop_restart");
        // Cleared before the early return, so an empty key or a hidden widget leaves no stale
        // sound reference.
        _activeSound = null;
        if (string.IsNullOrEmpty(_activeSoundKey) || !IsVisibleInTree())
            return;

        try
        {
            OfficialBattleSound.Preload(_activeSoundKey);
            // An exception from preload or play is caught and logged, and _activeSound stays null.
            _activeSound = OfficialBattleSound.Play(this, _activeSoundKey, 1f);
        }
        catch (Exception ex)
        {
            GameLog.W($"[SkillSkinSubpage] audio play failed key={_activeSoundKey}: {ex.Message}");
            _activeSound = null;
        }
    }
    /// <summary>
    /// Toggles the selected set on one skill. Nothing is sent while another request is pending,
    /// when no character is set, when the loaded skill-skin data belongs to a different character,
    /// or when no set is selected.
    /// </summary>
    private async System.Threading.Tasks.Task ToggleEquipSkillAsync(SkillSkinSkillDto skill)
    {
        if (_equipBusy || _characterId <= 0 || _loadedSkillSkinCharacterId != _characterId || string.IsNullOrEmpty(_selectedSetId))
            return;
        var charSvc = ServiceLocator.Get<ICharacterService>();
        if (charSvc == null) return;
        // If this skill already wears the selected set, the target becomes null and the request
        // unequips it. Otherwise the request equips the selected set.
        bool wearingSelected = _equipped.TryGetValue(skill.RuleSkillId, out string curSet)
                               && string.Equals(curSet, _selectedSetId, StringComparison.Ordinal);
        string targetSetId = wearingSelected ? null : _selectedSetId;
        // 安全闸门：关闭权限时不发起"穿戴"请求（卸下放行让已穿戴玩家仍能摘皮肤）。
        if (targetSetId != null && !DORSAREN.Net.AccountPermissionClient.IsEnabled("skill_skin"))
        {
            ToastManager.Instance?.ShowToast("技能皮肤", DORSAREN.Net.AccountPermissionClient.BuildDenyHint("skill_skin"), 2.0f, 0.4f, true);
            return;
        }
        // The version is captured before the await. If it changed by the time the response
        // arrives, or this widget was freed, the response is dropped.
        int reqVer = _requestVersion;
        // Set before the await and cleared in finally, so repeated clicks are ignored while a
        // request is pending, and an exception or early return cannot leave the flag stuck.
        _equipBusy = true;
        try
        {
            var r = await charSvc.SetSkillSkinEquipAsync(_characterId, skill.RuleSkillId, targetSetId);
            if (reqVer != _requestVersion || !Godot.GodotObject.IsInstanceValid(this)) return;
            if (r == null || !r.Success)
            {
                GameLog.W($"[SkillSkinSubpage] SetSkillSkinEquip failed skill={skill.RuleSkillId} set={targetSetId}: {r?.Reason}");
                return;
            }
            // The server's map replaces local state completely. Entries with an empty key or value
            // are dropped.
            _equipped.Clear();
            if (r.Equipped != null)
                foreach (var kv in r.Equipped)
                    if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        _equipped[kv.Key] = kv.Value;
            _selectedSkillId = skill.RuleSkillId;
            // Only the toggled skill's slot is remounted, so its cell picks up the new wearing
            // state. Every other live cell is deselected.
            for (int i = 0; i < _skillSlots.Count; i++)
            {
                var ss = _skillSlots[i];
                if (string.Equals(ss.Skill.RuleSkillId, skill.RuleSkillId, StringComparison.Ordinal))
                {
                    MountSkillCellInSlot(ss);
                }
                else if (ss.Cell != null && Godot.GodotObject.IsInstanceValid(ss.Cell))
                {
                    ss.Cell.Selected = false;
                }
            }
            RefreshSetWearingBadges();
            // The preview is restarted only if the skill-skin tab is still active when the
            // response arrives.
            if (_activeSubTab == SubTabMode.SkillSkin)
            {
                UpdatePreviewHeaderText(skill);
                if (_emptyHintLabel != null) _emptyHintLabel.Visible = false;
                StartPreview(skill);
            }
        }
        finally
        {
            _equipBusy = false;
        }
    }
    /// <summary>
    /// A set card shows its wearing badge when at least one skill currently has that set equipped.
    /// </summary>
    private void RefreshSetWearingBadges()
    {
        for (int i = 0; i < _setCards.Count; i++)
        {
            var card = _setCards[i];
            if (card.WearBadge != null)
                card.WearBadge.Visible = _equipped.Values.Any(v => string.Equals(v, card.SetId, StringComparison.Ordinal));
        }
    }
    /// <summary>
    /// Content min height minus viewport height, floored at 0. A 620 content in a 400 viewport
    /// gives 220, and shorter content gives 0.
    /// </summary>
    private int GetScrollMax()
    {
        if (_skillGridScroll == null || _skillGridContent == null) return 0;
        return Math.Max(0, Mathf.RoundToInt(_skillGridContent.CustomMinimumSize.Y - _skillGridScroll.Size.Y));
    }
    /// <summary>
    /// Moves the custom bar to match the grid. emit false and the _syncingScroll flag keep this
    /// from feeding back into OnScrollBarRatioChanged. ScrollVertical 110 with max 220 gives ratio
    /// 0.5, and with max 0 the ratio is 0.
    /// </summary>
    private void SyncScrollBarVisual()
    {
        if (_syncingScroll || _skillGridScroll == null || _skillScrollBar == null) return;
        _syncingScroll = true;
        int max = GetScrollMax();
        _skillScrollBar.SetScrollRatio(max > 0 ? Math.Clamp((float)_skillGridScroll.ScrollVertical / max, 0f, 1f) : 0f, emit: false);
        _syncingScroll = false;
    }
    /// <summary>
    /// The inverse mapping: ratio 0.5 with max 220 scrolls to 110. The ratio is clamped first, so
    /// values outside 0..1 stay within range.
    /// </summary>
    private void OnScrollBarRatioChanged(float ratio)
    {
        if (_syncingScroll || _skillGridScroll == null) return;
        _syncingScroll = true;
        int max = GetScrollMax();
        _skillGridScroll.ScrollVertical = Mathf.RoundToInt(Math.Clamp(ratio, 0f, 1f) * max);
        _syncingScroll = false;
    }
    /// <summary>
    /// Builds the perform-effect control panel as a hidden child of the preview background.
    /// ApplySubTabVisibility shows it on either effect tab. Nothing is built when the background is
    /// missing.
    /// </summary>
    private void BuildPerformPreviewControls()
    {
        if (_previewBg == null) return;
        _peControlsRoot = CreateOverlayControl(mousePass: true);
        _peControlsRoot.Name = "PerformEffectControls";
        _peControlsRoot.Visible = false;
        OfficialSkinPresets.ApplyBox(_peControlsRoot, 8f, PeCtrlY, PeCtrlW, PeCtrlH);
        _previewBg.AddChild(_peControlsRoot);

        OfficialModalHelper.CreateRichLabel(_peControlsRoot, "PeVariantLabel", 0f, 0f, 42f, PeRowLabelH, "变体", 16, 0, true, 0xFFD966, 1);
        _peVariantHost = CreateOverlayControl(mousePass: true);
        _peVariantHost.Name = "PeVariantButtons";
        OfficialSkinPresets.ApplyBox(_peVariantHost, 44f, 0f, 264f, 24f);
        _peControlsRoot.AddChild(_peVariantHost);

        OfficialModalHelper.CreateRichLabel(_peControlsRoot, "PeHueLabel", 0f, PeHueRowY, 42f, PeRowLabelH, "色相", 16, 0, true, 0xFFD966, 1);
        _peHueSlider = OfficialSkinPresets.InstantiateKit<OfficialSlider>("res://client/scripts/ui/official_kit/OfficialSlider.tscn", "PeHueSlider");
        _peHueSlider.SliderWidth = PeSliderW;
        _peHueSlider.ShowValueLabels = true;
        // The hue range 0 to 255 matches the clamp in CurrentPeHue.
        _peHueSlider.SetSingleConfig(0f, 255f, 0f, 1f, "");
        OfficialSkinPresets.ApplyBox(_peHueSlider, 44f, PeHueRowY, PeSliderW, 28f);
        _peHueSlider.ValueChanged += OnPeHueSliderChanged;
        _peControlsRoot.AddChild(_peHueSlider);

        OfficialModalHelper.CreateRichLabel(_peControlsRoot, "PeSatLabel", 0f, 64f, 42f, PeRowLabelH, "饱和", 16, 0, true, 0xFFD966, 1);
        _peSatSlider = OfficialSkinPresets.InstantiateKit<OfficialSlider>("res://client/scripts/ui/official_kit/OfficialSlider.tscn", "PeSatSlider");
        _peSatSlider.SliderWidth = PeSliderW;
        _peSatSlider.ShowValueLabels = true;
        // The saturation slider's 0 to 5 steps match the clamp in CurrentPeHsIndex.
        _peSatSlider.SetSingleConfig(0f, 5f, 0f, 1f, "档");
        OfficialSkinPresets.ApplyBox(_peSatSlider, 44f, 64f, PeSliderW, 28f);
        _peSatSlider.ValueChanged += OnPeSatSliderChanged;
        _peControlsRoot.AddChild(_peSatSlider);

        _peInfoLabel = OfficialModalHelper.CreateRichLabel(_peControlsRoot, "PeInfoLabel", 0f, PeInfoRowY, PeCtrlW, PeInfoRowH,
            "左键预览调色 · 右键图标快捷穿戴/卸下", 16, 1, true, 0xF5EED8, 1);

        _peResetColorBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "PeResetColorBtn");
        OfficialSkinPresets.StylePresetButton(_peResetColorBtn, "res://client/assets/官服原始/5009ed96dd4f312a145945217077be0b827c9e9cab6f4e6a7e67e56c731e7687.tp@官服原始_20261027_50:0x000000F6:3040", OfficialSkinPresets.BlueSecondaryButtonPatch, goldLightBg: false);
        _peResetColorBtn.CaptionText = "重置原色";
        OfficialSkinPresets.ApplyBox(_peResetColorBtn, 16f, PeActionRowY, PeActionBtnW, PeActionBtnH);
        _peResetColorBtn.Activated += OnResetPerformColor;
        _peControlsRoot.AddChild(_peResetColorBtn);

        _peEquipBtn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", "PeEquipBtn");
        OfficialSkinPresets.StylePresetButton(_peEquipBtn, "res://client/assets/官服原始/3717b5a2b78dd88b2801d93f54cb8025bdb65a282e3084878acddf1046a2f37b.tp@官服原始_20261027_37:0x00000242:3084", OfficialSkinPresets.RedButtonPatch, goldLightBg: false);
        _peEquipBtn.CaptionText = "穿戴特效";
        OfficialSkinPresets.ApplyBox(_peEquipBtn, 164f, PeActionRowY, PeActionBtnW, PeActionBtnH);
        // The async handler's task is discarded, so an exception in it is not observed here.
        _peEquipBtn.Activated += () => { _ = OnClickPerformEquipButtonAsync(); };
        _peControlsRoot.AddChild(_peEquipBtn);
    }
    /// <summary>
    /// Builds the hidden perform-effect grid under the product background. The native vertical bar
    /// is never shown, and a custom scroll bar tracks the scroll through the two-way ValueChanged
    /// and RatioChanged wiring below.
    /// </summary>
    private void BuildPerformProductGrid()
    {
        if (_productBg == null) return;
        _peGridRoot = CreateOverlayControl(mousePass: true);
        _peGridRoot.Name = "PerformEffectGridRoot";
        _peGridRoot.Visible = false;
        OfficialSkinPresets.ApplyBox(_peGridRoot, 0f, 0f, ProductPanelW, BodyPanelH);
        _productBg.AddChild(_peGridRoot);

        _peBanner = OfficialSkinPresets.InstantiateKit<OfficialNineSlice>("res://client/scripts/ui/official_kit/OfficialNineSlice.tscn", "PerformEffectBanner");
        _peBanner.StretchFlag = 3;
        _peBanner.PatchMargins = OfficialSkinPresets.SectionHeaderBannerPatch;
        _peBanner.SetFrames(OfficialSkinPresets.Frames("res://client/assets/官服原始/4529a6421dbc23c38b2f980b03247e2567c0c4fe2073a9ccfbbd06672d18a137.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000110:4140"));
        _peBanner.BlockInput = false;
        OfficialSkinPresets.ApplyBox(_peBanner, 10f, 8f, DividerW, 28f);
        _peGridRoot.AddChild(_peBanner);
        _peBannerLabel = OfficialModalHelper.CreateRichLabel(_peBanner, "PerformBannerText", 0f, 2f, DividerW, 24f, "施法特效", 16, 1, true, 0xFFD966, 1);

        _peGridScroll = CreateScrollContainer();
        _peGridScroll.Name = "PerformGridScroll";
        _peGridScroll.MouseFilter = Control.MouseFilterEnum.Pass;
        _peGridScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _peGridScroll.VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        OfficialSkinPresets.ApplyBox(_peGridScroll, 12f, 42f, SkillGridViewW, PeGridViewH);
        // Any change to the hidden native bar's value, including one caused by the custom bar,
        // re-syncs the custom bar's visual.
        _peGridScroll.GetVScrollBar().ValueChanged += _ => SyncPeScrollBarVisual();
        _peGridRoot.AddChild(_peGridScroll);
        _peGridContent = CreateOverlayControl(mousePass: true);
        _peGridContent.Name = "PerformGridContent";
        OfficialSkinPresets.ApplyBox(_peGridContent, 0f, 0f, SkillGridViewW, PeGridViewH);
        _peGridScroll.AddChild(_peGridContent);
        _peScrollBar = OfficialSkinPresets.InstantiateKit<OfficialScrollBar>("res://client/scripts/ui/official_kit/OfficialScrollBar.tscn", "PerformGridScrollBar");
        _peScrollBar.TrackFramePaths = OfficialSkinPresets.Frames("res://client/assets/官服原始/8edc6cb3fac62cab01c81b1d098edf0578feee323629f4ba9725de26480f2888.tp@官服原始_client0_UI_14795e93d21ab8200987154f7e2a77aabb47df1e0afe19c0eee0db24548b9185:0x00000175:1312");
        _peScrollBar.ThumbButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/9412187afdd3ef6fb74c7638d3922c86d43295a901966aab903be7cee13a1117.tp@官服原始_20261027_94:0x000001AE:1796");
        _peScrollBar.UpButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/8b61985d467d7be4684045993656188d727798b7237b0fc85ee29c6d4f5d7d53.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000013:1128");
        _peScrollBar.DownButtonFrames = OfficialSkinPresets.Frames("res://client/assets/官服原始/23dd3881b96495fcce28ca1edbee23ac547cde1841f83e47c102a8150dfc00d9.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x00000008:1128");
        OfficialSkinPresets.ApplyBox(_peScrollBar, SkillScrollX, 42f, 14f, PeGridViewH);
        _peScrollBar.RefreshVisual();
        _peScrollBar.RatioChanged += OnPeScrollBarRatioChanged;
        _peGridRoot.AddChild(_peScrollBar);
    }
    /// <summary>
    /// Does nothing when the tab is already active. Otherwise the running preview is stopped before
    /// the visibility and content switch.
    /// </summary>
    private void SelectSubTab(SubTabMode mode)
    {
        if (_activeSubTab == mode) return;
        StopPreview("switch_subtab");
        _activeSubTab = mode;
        ApplySubTabVisibility();
        if (mode == SubTabMode.SkillSkin)
        {
            if (_catalog != null && _catalog.Sets.Count > 0)
            {
                // Falls back to the first set when nothing is selected or the selected set is no
                // longer in the catalog.
                if (string.IsNullOrEmpty(_selectedSetId) || !_catalog.Sets.Any(s => string.Equals(s.SetId, _selectedSetId, StringComparison.Ordinal)))
                    _selectedSetId = _catalog.Sets[0].SetId;
                OnSelectSet(_selectedSetId);
            }
            else if (_emptyHintLabel != null)
                _emptyHintLabel.Visible = false;
        }
        else
        {
            // Both effect tabs rebuild through the same refresh, with the scroll reset to the top.
            RefreshPerformSubtab(resetScroll: true);
        }
    }
    /// <summary>
    /// Resizes the preview stage and moves the origin per mode, since the effect tabs use a
    /// different stage height and origin Y. It also toggles which panels are shown.
    /// </summary>
    private void ApplySubTabVisibility()
    {
        bool skill = _activeSubTab == SubTabMode.SkillSkin;
        _tabSkillSkinBtn?.SetSelectedState(_activeSubTab == SubTabMode.SkillSkin);
        _tabCastEffectBtn?.SetSelectedState(_activeSubTab == SubTabMode.CastEffect);
        _tabAttackEffectBtn?.SetSelectedState(_activeSubTab == SubTabMode.AttackEffect);
        if (_headerHintLabel != null) _headerHintLabel.SetContent(skill ? "左键预览，右键穿戴或卸下" : "左键预览调色，右键快捷穿戴/卸下");
        if (_previewStageClip != null)
        {
            float stageH = skill ? PreviewStageH : PeStageH;
            OfficialSkinPresets.ApplyBox(_previewStageClip, 6f, 6f, PreviewStageW, stageH);
            if (_previewStageRoot != null)
            {
                _previewStageRoot.CustomMinimumSize = OfficialSkinPresets.Vec(PreviewStageW, stageH);
                OfficialSkinPresets.ApplyBox(_previewStageRoot, 0f, 0f, PreviewStageW, stageH);
            }
        }
        if (_previewOrigin != null) _previewOrigin.Position = OfficialSkinPresets.Vec(PreviewOriginX, skill ? PreviewOriginY : PeOriginY);
        if (_peControlsRoot != null) _peControlsRoot.Visible = !skill;
        if (_setGridRoot != null) _setGridRoot.Visible = skill;
        if (_dividerBanner != null) _dividerBanner.Visible = skill;
        if (_skillGridScroll != null) _skillGridScroll.Visible = skill;
        // The custom scroll bar appears only when the skill grid actually overflows its viewport.
        if (_skillScrollBar != null) _skillScrollBar.Visible = skill && GetScrollMax() > 0;
        if (_peGridRoot != null) _peGridRoot.Visible = !skill;
    }
    /// <summary>
    /// Caches the catalog and rebuilds both Sid lookups. A duplicate Sid keeps the last item, and a
    /// null list leaves its map empty. The subtab is refreshed only when autoPreview is set.
    /// </summary>
    private void ApplyPerformCatalogResponse(GetPerformEffectCatalogResponseDto resp, bool autoPreview)
    {
        _peCatalog = resp;
        _equippedCast = resp.EquippedCast;
        _equippedAttack = resp.EquippedAttack;
        _castBySid.Clear();
        if (resp.CastEffects != null) foreach (var it in resp.CastEffects) _castBySid[it.Sid] = it;
        _attackBySid.Clear();
        if (resp.AttackEffects != null) foreach (var it in resp.AttackEffects) _attackBySid[it.Sid] = it;
        if (autoPreview) RefreshPerformSubtab(resetScroll: false);
    }
    /// <summary>
    /// Every tab other than CastEffect, SkillSkin included, routes the Current* properties below to
    /// the attack state.
    /// </summary>
    private bool IsCastTab => _activeSubTab == SubTabMode.CastEffect;
    private string CurrentPeSlotKey => IsCastTab ? "cast" : "attack";
    private EquippedPerformEffectSlotDto CurrentPeEquipped => IsCastTab ? _equippedCast : _equippedAttack;
    private Dictionary<int, PerformEffectItemDto> CurrentPeMap => IsCastTab ? _castBySid : _attackBySid;
    /// <summary>
    /// Writes are clamped, so setting hue 300 stores 255. The value goes to the cast or attack
    /// field, whichever tab is active.
    /// </summary>
    private int CurrentPeHue { get => IsCastTab ? _castPreviewHue : _attackPreviewHue; set { int v = Math.Clamp(value, 0, 255); if (IsCastTab) _castPreviewHue = v; else _attackPreviewHue = v; } }
    /// <summary>
    /// The saturation step is clamped to 0..5 and stored separately for cast and attack.
    /// </summary>
    private int CurrentPeHsIndex { get => IsCastTab ? _castPreviewHsIndex : _attackPreviewHsIndex; set { int v = Math.Clamp(value, 0, 5); if (IsCastTab) _castPreviewHsIndex = v; else _attackPreviewHsIndex = v; } }
}
