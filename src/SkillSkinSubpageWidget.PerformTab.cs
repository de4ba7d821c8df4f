/*
 * Drives the skill-skin subpage's effect tab, which works as either a cast tab or an attack tab
 * depending on IsCastTab. RefreshPerformSubtab collapses the catalog into base themes and rebuilds
 * the four-column card grid. It then picks a base theme and hands off to SelectPerformBaseTheme,
 * which rebuilds the variant buttons and calls ApplyPerformVariantAndDye. That method is the
 * single place that records the chosen Sid and dye, syncs the sliders and restarts the preview.
 * The slider and reset handlers only re-tint the running preview layers. UpdatePerformActionState
 * and the header, banner and badge helpers recompute labels and button states from
 * CurrentPeEquipped, CurrentPeMap and the per-tab selection fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

public sealed partial class SkillSkinSubpageWidget
{
    /// <summary>
    /// Builds the card list for the active tab; a null or empty catalog yields an empty list. An
    /// item counts as a base when its BaseSid equals its own Sid or is not positive. An item whose
    /// BaseSid matches no base is promoted to a base as well, and the seen set keeps each Sid from
    /// being added twice. Example: items {10 base, 11→10, 20→99} give bases [10, 20].
    /// </summary>
    private List<PerformEffectItemDto> GetCurrentPeBaseItems()
    {
        var all = IsCastTab ? _peCatalog?.CastEffects : _peCatalog?.AttackEffects;
        if (all is null || all.Count == 0)
        {
            return [];
        }

        // ToList creates a fresh list, so the appends below never touch the catalog's own
        // collection.
        var bases = all.Where(item => item.BaseSid == item.Sid || item.BaseSid <= 0).ToList();
        var seen = new HashSet<int>(bases.Select(b => b.Sid));
        foreach (var item in all)
        {
            if (item.BaseSid > 0 && !seen.Contains(item.BaseSid) && seen.Add(item.Sid))
            {
                bases.Add(item);
            }
        }

        return bases;
    }

    /// <summary>
    /// The cast and attack tabs keep separate selected base and variant Sids, so each tab keeps its
    /// own selection across tab switches.
    /// </summary>
    private int GetSelectedPeBaseSid()
    {
        return IsCastTab ? _selectedCastBaseSid : _selectedAttackBaseSid;
    }

    private void SetSelectedPeBaseSid(int baseSid)
    {
        if (IsCastTab)
        {
            _selectedCastBaseSid = baseSid;
            return;
        }

        _selectedAttackBaseSid = baseSid;
    }

    private int GetSelectedPeSid()
    {
        return IsCastTab ? _selectedCastSid : _selectedAttackSid;
    }

    private void SetSelectedPeSid(int sid)
    {
        if (IsCastTab)
        {
            _selectedCastSid = sid;
            return;
        }

        _selectedAttackSid = sid;
    }

    /// <summary>
    /// Picks the base theme to show in this order: the tab's stored base Sid, then the base of the
    /// equipped item, then the first card. Stored state survives only when that same base is found
    /// again.
    /// </summary>
    private void RefreshPerformSubtab(bool resetScroll)
    {
        if (resetScroll && _peGridScroll is not null)
        {
            _peGridScroll.ScrollVertical = 0;
        }

        var baseItems = GetCurrentPeBaseItems();
        RebuildPerformGrid(baseItems);
        UpdatePerformBanner(baseItems.Count);

        // With no bases, the preview is stopped, the variant row is cleared and the action buttons
        // are refreshed before returning. Nothing below may index baseItems[0] in this case.
        if (baseItems.Count == 0)
        {
            StopPreview("empty_perform_catalog");
            _previewTitleLabel?.SetContent(IsCastTab ? "施法特效" : "攻击特效");
            _previewSubLabel?.SetContent("暂未加载特效目录");
            if (_emptyHintLabel is not null)
            {
                _emptyHintLabel.SetContent("暂无可预览的特效数据");
                _emptyHintLabel.Visible = true;
            }
            RebuildVariantButtons(null);
            UpdatePerformActionState();
            return;
        }

        if (_emptyHintLabel is not null)
        {
            _emptyHintLabel.Visible = false;
        }

        var targetBaseSid = GetSelectedPeBaseSid();
        var model = baseItems.FirstOrDefault(b => b.Sid == targetBaseSid);
        // Falls back to the equipped item's family: first its BaseSid, then its own Sid, which
        // covers an equipped item that is itself a base or a promoted orphan.
        if (model is null && CurrentPeEquipped is { Sid: > 0 } eq && CurrentPeMap.TryGetValue(eq.Sid, out var eqItem))
        {
            model = baseItems.FirstOrDefault(b => b.Sid == eqItem.BaseSid)
                ?? baseItems.FirstOrDefault(b => b.Sid == eqItem.Sid);
        }

        model ??= baseItems[0];
        // Keeps the current variant and dye only when the resolved base is the one that was
        // already selected and a variant Sid is recorded; otherwise selection restarts from
        // equipped-or-base.
        SelectPerformBaseTheme(model, preserveExistingVariant: model.Sid == targetBaseSid && GetSelectedPeSid() > 0);
    }

    private void RebuildPerformGrid(List<PerformEffectItemDto> baseItems)
    {
        // QueueFree defers the free, so IsInstanceValid skips containers that were already freed
        // elsewhere.
        foreach (var card in _peCards)
        {
            if (GodotObject.IsInstanceValid(card.Container))
            {
                card.Container.QueueFree();
            }
        }

        _peCards.Clear();
        // The card list is cleared before this early return, so later badge or selection passes
        // see no stale cards.
        if (_peGridContent is null || _peGridScroll is null)
        {
            return;
        }

        var bars = OfficialSkinPresets.Frames("res://client/assets/官服原始/71c47c9aa72873b3b841bc08d7aef0a88aa31c8c9019d8297945528f34d66d27.tp@官服原始_client0_UI_7bd46c2d4262b6b5f58aa2dbca79371db3a5404d927c8ccb9d688b37bda14894:0x00000002:1860");
        var hover = OfficialSkinPresets.Frames("res://client/assets/官服原始/554237a691891210c05fd706c1f77f8920b54d54e8f349331b3bdb7844091fde.tp@官服原始_20261027_55:0x00000623:2320");
        var selected = OfficialSkinPresets.Frames("res://client/assets/官服原始/75736b5a8ea838d3749ea1bf3fc7d27901e94e70ff02d5810c6992c167243aeb.tp@官服原始_20261027_75:0x00000B11:2432");
        var wearBadgeSpec = ResolveUiSpec("zone2017/zone2020/2020/sign_穿戴中.tcp");
        var wearBadgeTex = wearBadgeSpec != null ? OfficialKitAssets.GetTexture(wearBadgeSpec) : null;

        // Cards flow in four columns: col = i % 4, row = i / 4. Example: i = 5 gives col 1, row 1,
        // placed at x = 2 + PeColStep and y = 4 + PeRowStep.
        for (var i = 0; i < baseItems.Count; i++)
        {
            var model = baseItems[i];
            var col = i % 4;
            var row = i / 4;
            var card = CreateOverlayControl(true);
            card.Name = $"PeCard_{CurrentPeSlotKey}_{model.Sid}";
            OfficialSkinPresets.ApplyBox(card, 2f + col * PeColStep, 4f + row * PeRowStep, PeCardW, 76f);
            _peGridContent.AddChild(card);

            var slot = OfficialSkinPresets.InstantiateKit<OfficialItemSlot>("res://client/scripts/ui/official_kit/OfficialItemSlot.tscn", $"PeSlot_{model.Sid}");
            slot.AllowSelect = true;
            slot.SlotGroup = "mall_pe_" + CurrentPeSlotKey;
            slot.BkFramePaths = bars;
            slot.BkStretchFlag = 3;
            slot.BkPatchMargins = OfficialSkinPresets.ItemSlotNormalPatch;
            slot.HoverFramePaths = hover;
            slot.SelectedFramePaths = selected;

            // 预览图优先 50·回退 120
            var previewSha = !string.IsNullOrEmpty(model.Icon50Sha256) ? model.Icon50Sha256 : model.Icon120Sha256;
            var previewSpec = !string.IsNullOrEmpty(previewSha)
                ? OfficialUiTextureLoader.TryBuildSpecFromSha(previewSha)
                : null;
            var previewTex = previewSpec != null ? OfficialKitAssets.GetTexture(previewSpec) : null;
            // With no usable icon hash or texture, the slot keeps only its frame art.
            if (previewTex is not null)
            {
                slot.SetRuntimeTexture(previewTex, 4f);
            }

            OfficialSkinPresets.ApplyBox(slot, 7f, 0f, SetSlotEdge, SetSlotEdge);
            card.AddChild(slot);

            // Each card's handlers capture their own base item, so a click always selects that
            // card's theme and never the loop's last item.
            var capturedBase = model;
            slot.SlotClicked += () => SelectPerformBaseTheme(capturedBase, preserveExistingVariant: false);
            // 卡片右键·快速穿戴
            slot.GuiInput += (InputEvent ev) =>
            {
                // Acts on right-button release, and AcceptEvent keeps the event from reaching
                // other controls. The returned task is discarded, so any completion handling must
                // live inside QuickTogglePerformBaseThemeAsync.
                if (ev is InputEventMouseButton mb
                    && mb.ButtonIndex == MouseButton.Right
                    && !mb.Pressed)
                {
                    slot.AcceptEvent();
                    _ = QuickTogglePerformBaseThemeAsync(capturedBase);
                }
            };
            HoverTipBinder?.Invoke(slot, () => BuildPerformTooltip(capturedBase));

            // 穿戴角标
            TextureRect? wearBadge = null;
            if (wearBadgeTex is not null)
            {
                wearBadge = CreateTextureRect(wearBadgeTex, true);
                wearBadge.Name = $"PeWearingBadge_{model.Sid}";
                wearBadge.MouseFilter = Control.MouseFilterEnum.Ignore;
                // The badge starts hidden; RefreshPerformWearingBadges at the end of the rebuild
                // sets its real visibility. Ignoring the mouse lets clicks pass through to the
                // slot underneath.
                wearBadge.Visible = false;
                OfficialSkinPresets.ApplyBox(wearBadge, 0f, 0f, 42f, 16f);
                card.AddChild(wearBadge);
            }

            OfficialModalHelper.CreateRichLabel(card, "PeName", 0f, SetLabelY, PeCardW, 24f, model.Name, 16, 1, true, 16117464, 1);

            // These records are what SelectPerformBaseTheme and RefreshPerformWearingBadges
            // iterate to update selection and badges without rebuilding the grid.
            _peCards.Add(new PeCardUi { BaseItem = model, Container = card, Slot = slot, WearBadge = wearBadge });
        }

        // Row count is the ceiling of count / 4, with at least one row. Example: 9 bases give (9 +
        // 3) / 4 = 3 rows, and content height is max(PeGridViewH, 8 + 3 × PeRowStep).
        var rows = baseItems.Count == 0 ? 1 : (baseItems.Count + 4 - 1) / 4;
        var contentH = Math.Max(PeGridViewH, 4f + rows * PeRowStep + 4f);
        _peGridContent.CustomMinimumSize = OfficialSkinPresets.Vec(SkillGridViewW, contentH);
        OfficialSkinPresets.ApplyBox(_peGridContent, 0f, 0f, SkillGridViewW, contentH);

        // 滚动条联动
        var maxScroll = Math.Max(0f, contentH - PeGridViewH);
        if (_peScrollBar is not null)
        {
            // The thumb fraction is the visible share of the content, clamped to 0.1–1. The bar is
            // hidden whenever the content fits inside the viewport.
            _peScrollBar.PageFraction = contentH > 0f ? Math.Clamp(PeGridViewH / contentH, 0.1f, 1f) : 1f;
            _peScrollBar.Visible = maxScroll > 0f;
            SyncPeScrollBarVisual();
        }

        RefreshPerformWearingBadges();
    }

    /// <summary>
    /// The tooltip body is newline-joined and built in this order: description, variant labels, duo
    /// interaction, the new attack-layer note, and finally the mouse hint that every tooltip gets.
    /// Children missing from CurrentPeMap are skipped silently.
    /// </summary>
    private (string Name, string Body) BuildPerformTooltip(PerformEffectItemDto baseItem)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(baseItem.Description))
        {
            lines.Add(baseItem.Description.Trim());
        }

        if (baseItem.ChildrenSids.Count > 0)
        {
            // 从 childrenSids 里按名称尾巴识别变体名
            var variants = new List<string>();
            foreach (var sid in baseItem.ChildrenSids)
            {
                if (CurrentPeMap.TryGetValue(sid, out var child))
                {
                    variants.Add(ExtractVariantLabel(baseItem, child));
                }
            }
            if (variants.Count > 0)
            {
                lines.Add("预染变体：" + string.Join(" / ", variants));
            }
        }

        if (!string.IsNullOrEmpty(baseItem.DuoGroup))
        {
            // The two known DuoGroup keys map to display names; any other key is shown as-is.
            var duoLabel = string.Equals(baseItem.DuoGroup, "birds", StringComparison.Ordinal) ? "比翼飞"
                : string.Equals(baseItem.DuoGroup, "dragon_phoenix", StringComparison.Ordinal) ? "龙凤呈祥"
                : baseItem.DuoGroup;
            lines.Add($"双人互动（{duoLabel}）：与同组队友同阵营出战可触发合击演出");
        }

        if (!IsCastTab && baseItem.IsNew)
        {
            lines.Add("新版双层命中特效（支持角色前后叠层）");
        }

        lines.Add("左键预览与自由调色 · 右键快捷穿戴/卸下");

        return (baseItem.Name, string.Join("\n", lines));
    }

    // 选中某个基础主题：默认演示 base·若已穿戴则联动到已穿戴的 variant·否则重置到 base
    private void SelectPerformBaseTheme(PerformEffectItemDto baseItem, bool preserveExistingVariant)
    {
        SetSelectedPeBaseSid(baseItem.Sid);
        for (var i = 0; i < _peCards.Count; i++)
        {
            _peCards[i].Slot.SetSelectedState(_peCards[i].BaseItem.Sid == baseItem.Sid);
        }

        var targetSid = baseItem.Sid;
        var targetHue = 0;
        var targetSat = 0;

        // Dye target priority: the user's in-family variant with its current dye, then the
        // equipped in-family variant with its saved dye, else the base with zero dye. Saved hue is
        // clamped to 0–255 and HsIndex to 0–5.
        if (preserveExistingVariant && IsSidInFamily(baseItem, GetSelectedPeSid()))
        {
            // keep user-picked variant & dye
            targetSid = GetSelectedPeSid();
            targetHue = CurrentPeHue;
            targetSat = CurrentPeHsIndex;
        }
        else if (CurrentPeEquipped is { Sid: > 0 } eq && IsSidInFamily(baseItem, eq.Sid))
        {
            targetSid = eq.Sid;
            targetHue = Math.Clamp(eq.Hue, 0, 255);
            targetSat = Math.Clamp(eq.HsIndex, 0, 5);
        }

        // The variant buttons must exist before ApplyPerformVariantAndDye runs, because it marks
        // the matching button as selected.
        RebuildVariantButtons(baseItem);
        ApplyPerformVariantAndDye(targetSid, targetHue, targetSat);
    }

    /// <summary>
    /// A family is the base Sid plus its ChildrenSids; non-positive Sids never belong, so the empty
    /// value 0 matches no card.
    /// </summary>
    private static bool IsSidInFamily(PerformEffectItemDto baseItem, int sid)
    {
        if (sid <= 0)
        {
            return false;
        }

        return sid == baseItem.Sid || baseItem.ChildrenSids.Contains(sid);
    }

    private void RebuildVariantButtons(PerformEffectItemDto? baseItem)
    {
        foreach (var (_, button) in _peVariantButtons)
        {
            if (GodotObject.IsInstanceValid(button))
            {
                button.QueueFree();
            }
        }

        _peVariantButtons.Clear();

        if (baseItem is null || _peVariantHost is null)
        {
            return;
        }

        // 预染变体："原色 + 各变体名"
        var variants = new List<(int Sid, string Label)> { (baseItem.Sid, "原色") };
        foreach (var sid in baseItem.ChildrenSids)
        {
            if (CurrentPeMap.TryGetValue(sid, out var child))
            {
                variants.Add((sid, ExtractVariantLabel(baseItem, child)));
            }
        }

        var totalVariants = variants.Count;
        // Buttons share 264 units with 4-unit gaps, and each width is clamped to 42–60. Example: 5
        // buttons give (264 − 16) / 5 = 49.6; 2 buttons would give 130 and are capped at 60; 8
        // buttons give 29.5 and are raised to 42.
        var variantW = totalVariants > 0
            ? Math.Min(60f, Math.Max(42f, (264f - 4f * (totalVariants - 1)) / totalVariants))
            : 60f;
        for (var i = 0; i < totalVariants; i++)
        {
            var (sid, label) = variants[i];
            var btn = OfficialSkinPresets.InstantiateKit<OfficialButton>("res://client/scripts/ui/official_kit/OfficialButton.tscn", $"PeVariantBtn_{sid}");
            OfficialSkinPresets.StylePresetButton(btn, "res://client/assets/官服原始/7f592e4d706aa61ed78fae67b3ad7914be400439564f3be378cf531ea78e8a3e.tp@官服原始_20261027_7f:0x00000832:2916", OfficialSkinPresets.BlueSquareButtonPatch, goldLightBg: false);
            btn.CheckMode = 2;
            btn.SelectionGroup = "mall_pe_variant";
            btn.ColorCheckRgb = 0x_FF_D9_66;
            btn.CaptionText = label;
            OfficialSkinPresets.ApplyBox(btn, i * (variantW + 4f), 0f, variantW, 24f);
            var capturedSid = sid;
            btn.Activated += () =>
            {
                var hue = 0;
                var sat = 0;
                var equipped = CurrentPeEquipped;
                // Only the currently equipped variant reopens with its saved dye; any other
                // variant starts at hue 0 and saturation step 0.
                if (equipped is not null && equipped.Sid == capturedSid)
                {
                    // 切回已穿戴变体时沿用其染色
                    hue = Math.Clamp(equipped.Hue, 0, 255);
                    sat = Math.Clamp(equipped.HsIndex, 0, 5);
                }
                ApplyPerformVariantAndDye(capturedSid, hue, sat);
            };
            _peVariantHost.AddChild(btn);
            _peVariantButtons.Add((sid, btn));
        }
    }

    /// <summary>从子变体名里抽短变体标签。</summary>
    private static string ExtractVariantLabel(PerformEffectItemDto baseItem, PerformEffectItemDto child)
    {
        var name = child.Name ?? "";
        var baseName = baseItem.Name ?? "";

        // 已知后缀关键词（按优先级）
        foreach (var suffix in KnownVariantSuffixes)
        {
            if (name.Contains(suffix, StringComparison.Ordinal) && !baseName.Contains(suffix, StringComparison.Ordinal))
            {
                return suffix;
            }
        }

        // 子名以 base 名开头时取其后的部分
        if (!string.IsNullOrEmpty(baseName) && name.StartsWith(baseName, StringComparison.Ordinal) && name.Length > baseName.Length)
        {
            // Example: base "木仙" and child "木仙·枯容" leave "·枯容"; trimming the separator gives "枯容".
            var tail = name[baseName.Length..].Trim('·', '-', '_', ' ', '（', '）', '(', ')', '【', '】');
            if (!string.IsNullOrEmpty(tail))
            {
                return tail.Length <= 3 ? tail : tail[..3];
            }
        }

        // 子名含分隔符（如 "木仙·枯容" → "枯容"）
        var sep = name.LastIndexOfAny(['·', '-', '_']);
        if (sep >= 0 && sep + 1 < name.Length)
        {
            var tail = name[(sep + 1)..].Trim();
            if (!string.IsNullOrEmpty(tail))
            {
                return tail.Length <= 3 ? tail : tail[..3];
            }
        }

        return name.Length <= 3 ? (name.Length > 0 ? name : "变体") : name[..3];
    }

    /// <summary>
    /// This is the one entry point that commits a variant and dye, and every selection path ends
    /// here. Slider updates are wrapped in _peSyncingSliders, and emitSignal is false, so the
    /// change handlers do not echo back into the state.
    /// </summary>
    private void ApplyPerformVariantAndDye(int sid, int hue, int hsIndex)
    {
        SetSelectedPeSid(sid);
        CurrentPeHue = hue;
        CurrentPeHsIndex = hsIndex;

        for (var i = 0; i < _peVariantButtons.Count; i++)
        {
            _peVariantButtons[i].Button.SetSelectedState(_peVariantButtons[i].Sid == sid);
        }

        _peSyncingSliders = true;
        _peHueSlider?.SetValue(CurrentPeHue, emitSignal: false);
        _peSatSlider?.SetValue(CurrentPeHsIndex, emitSignal: false);
        _peSyncingSliders = false;

        // A Sid missing from CurrentPeMap stops the preview instead of leaving the previous effect
        // running.
        if (CurrentPeMap.TryGetValue(sid, out var item))
        {
            UpdatePerformPreviewHeader(item);
            StartPerformPreview(item);
        }
        else
        {
            StopPreview("missing_perform_item");
        }

        UpdatePerformActionState();
    }

    /// <summary>
    /// The slider's float value is rounded to an int hue. The preview layers are re-tinted in
    /// place, with no preview restart.
    /// </summary>
    private void OnPeHueSliderChanged(float value)
    {
        if (_peSyncingSliders)
        {
            return;
        }

        CurrentPeHue = Mathf.RoundToInt(value);
        ApplyLivePerformDyeToPreview();
        UpdatePerformActionState();
    }

    private void OnPeSatSliderChanged(float value)
    {
        if (_peSyncingSliders)
        {
            return;
        }

        CurrentPeHsIndex = Mathf.RoundToInt(value);
        ApplyLivePerformDyeToPreview();
        UpdatePerformActionState();
    }

    /// <summary>
    /// Reset zeroes the dye and moves the sliders silently, then re-tints the preview and
    /// re-evaluates the buttons.
    /// </summary>
    private void OnResetPerformColor()
    {
        CurrentPeHue = 0;
        CurrentPeHsIndex = 0;
        _peSyncingSliders = true;
        _peHueSlider?.SetValue(0f, emitSignal: false);
        _peSatSlider?.SetValue(0f, emitSignal: false);
        _peSyncingSliders = false;

        ApplyLivePerformDyeToPreview();
        UpdatePerformActionState();
    }

    /// <summary>
    /// Applies the current dye to every running preview layer's sprite, then refreshes the header
    /// so the status text reflects the new values.
    /// </summary>
    private void ApplyLivePerformDyeToPreview()
    {
        var hue = CurrentPeHue;
        var sat = CurrentPeHsIndex;
        for (var i = 0; i < _pePreviewLayers.Count; i++)
        {
            OfficialPerformEffectDyeShader.ApplyToCanvasItem(_pePreviewLayers[i].Sprite, hue, sat, false);
        }

        if (CurrentPeMap.TryGetValue(GetSelectedPeSid(), out var model))
        {
            UpdatePerformPreviewHeader(model);
        }
    }

    private void UpdatePerformPreviewHeader(PerformEffectItemDto item)
    {
        _previewTitleLabel?.SetContent(item.Name);

        var currentHue = CurrentPeHue;
        var currentSat = CurrentPeHsIndex;
        string statusText;
        var equipped = CurrentPeEquipped;
        // For the equipped variant, the dye counts as pristine only when hue and step both equal
        // the saved values. A pristine 0/0 dye shows the original-color text, and any mismatch
        // shows the adjust-preview text. An unequipped item with any non-zero dye shows the dye
        // preview; otherwise it shows the equip hint.
        if (equipped is not null && equipped.Sid == item.Sid)
        {
            var isPristine = equipped.Hue == currentHue && equipped.HsIndex == currentSat;
            statusText = isPristine
                ? (currentHue <= 0 && currentSat <= 0 ? "已穿戴（原色）" : $"已穿戴（色相 {currentHue} · 饱和 {currentSat} 档）")
                : $"已穿戴 · 调色预览（色相 {currentHue} · 饱和 {currentSat} 档）";
        }
        else
        {
            statusText = currentHue > 0 || currentSat > 0
                ? $"预览调色（色相 {currentHue} · 饱和 {currentSat} 档）"
                : "未穿戴（点击穿戴或右键图标快捷穿戴）";
        }
        _previewSubLabel?.SetContent(statusText);

        if (_peInfoLabel is not null)
        {
            // Info text priority: duo interaction first, then the attack tab's new-style item,
            // then the default slider hint.
            if (!string.IsNullOrEmpty(item.DuoGroup))
            {
                var label = string.Equals(item.DuoGroup, "birds", StringComparison.Ordinal) ? "比翼飞双人互动"
                    : string.Equals(item.DuoGroup, "dragon_phoenix", StringComparison.Ordinal) ? "龙凤双人互动"
                    : "双人互动";
                _peInfoLabel.SetContent($"支持【{label}】 · 右键图标快捷穿戴/卸下");
            }
            else if (!IsCastTab && item.IsNew)
            {
                _peInfoLabel.SetContent("新版双层攻击特效 · 右键图标快捷穿戴/卸下");
            }
            else
            {
                _peInfoLabel.SetContent("拖动滑块实时调色 · 右键图标快捷穿戴/卸下");
            }
        }
    }

    private void UpdatePerformBanner(int baseCount)
    {
        if (_peBannerLabel is null)
        {
            return;
        }

        var prefix = IsCastTab ? "施法特效" : "攻击特效";
        var eq = CurrentPeEquipped;
        // The worn name appears only when the equipped Sid resolves in CurrentPeMap; otherwise the
        // banner reads as not equipped.
        if (eq is not null && eq.Sid > 0 && CurrentPeMap.TryGetValue(eq.Sid, out var wornItem))
        {
            _peBannerLabel.SetContent($"{prefix}（{baseCount}套 · 已穿：{wornItem.Name}）");
        }
        else
        {
            _peBannerLabel.SetContent($"{prefix}（共 {baseCount} 套 · 未穿戴）");
        }
    }

    private void UpdatePerformActionState()
    {
        var sid = GetSelectedPeSid();
        var currentHue = CurrentPeHue;
        var currentSat = CurrentPeHsIndex;
        // Actions need a finished catalog load for the current character and a selected Sid that
        // exists in the map. The equip button is also disabled while _equipBusy is set.
        var canAct = !_peCatalogLoading && _characterId > 0 && _loadedPerformCharacterId == _characterId
            && _peCatalog is not null && sid > 0 && CurrentPeMap.ContainsKey(sid);

        // 重置按钮
        if (_peResetColorBtn is not null)
        {
            _peResetColorBtn.SetDisabledState(!canAct || (currentHue == 0 && currentSat == 0));
        }

        // 穿戴 / 卸下按钮
        if (_peEquipBtn is null)
        {
            return;
        }

        _peEquipBtn.SetDisabledState(!canAct || _equipBusy);
        if (!canAct)
        {
            _peEquipBtn.CaptionText = "穿戴特效";
            return;
        }

        var equipped = CurrentPeEquipped;
        // Caption rules: the equipped variant with an unchanged dye offers unequip, and with a
        // changed dye offers save-dye. Any other variant offers equip.
        if (equipped is not null && equipped.Sid == sid)
        {
            var isPristine = equipped.Hue == currentHue && equipped.HsIndex == currentSat;
            _peEquipBtn.CaptionText = isPristine ? "卸下特效" : "保存调色";
        }
        else
        {
            _peEquipBtn.CaptionText = "穿戴特效";
        }
    }

    private void RefreshPerformWearingBadges()
    {
        // The badge shows on the card whose family contains the worn Sid, so wearing a variant
        // marks its base card. When nothing is worn, wornSid is 0 and every badge is hidden.
        var wornSid = CurrentPeEquipped?.Sid ?? 0;
        for (var i = 0; i < _peCards.Count; i++)
        {
            var card = _peCards[i];
            if (card.WearBadge is not null)
            {
                card.WearBadge.Visible = wornSid > 0 && IsSidInFamily(card.BaseItem, wornSid);
            }
        }
    }

    /// <summary>选层：施法页只播敌方层 · 攻击页优先播友方层。</summary>
    private List<PerformEffectLayerDto> SelectPreviewLayersForItem(PerformEffectItemDto item)
    {
        if (IsCastTab)
        {
            // The cast tab keeps layers whose Allied is unset or equal to 1, and falls back to all
            // layers when none match.
            var enemy = item.Layers.Where(l => !l.Allied.HasValue || l.Allied.Value == 1).ToList();
            return enemy.Count > 0 ? enemy : item.Layers;
        }

        // The attack tab tries AlliedLayers, then EnemyLayers, then the full Layers list.
        if (item.AlliedLayers.Count > 0)
        {
            return item.AlliedLayers;
        }
        return item.EnemyLayers.Count > 0 ? item.EnemyLayers : item.Layers;
    }
}
