/*
 * Builds and plays a layered, looping preview of a perform effect, and equips or unequips perform
 * effects for the current character. StartPerformPreview decodes each layer with
 * DecodePerformLayerEntry, creates a hidden sprite per layer, and draws tick 0 through
 * ApplyPerformPreviewTick. The equip button and the base-theme quick toggle both end in
 * EquipPerformEffectAsync. That method checks the busy flag, catalog and character state,
 * snapshots _requestVersion and _characterId, and drops responses that arrive after either has
 * changed. The scroll helpers mirror the grid's ScrollContainer and the custom scroll bar in both
 * directions, using _peSyncingScroll as a re-entry guard.
 */
using Godot;
using DORSAREN.Client.Services;
using DORSAREN.UI.OfficialKit;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public sealed partial class SkillSkinSubpageWidget
{
    // ── Perform 模式专用逻辑 ─────────────────────────────
    private void StartPerformPreview(PerformEffectItemDto item)
    {
        // The existing preview is stopped first; after that the method returns early if the stage
        // root has been freed or no layers were selected for the item.
        StopPreview("restart_perform_preview");
        if (_previewStageRoot == null || !GodotObject.IsInstanceValid(_previewStageRoot)) return;

        var layers = SelectPreviewLayersForItem(item);
        if (layers.Count == 0) return;

        // 预览排序：底层 → 上层
        var ordered = layers
            .Select((layer, idx) => (layer, idx))
            .OrderBy(pair => pair.layer.InBottom ? 0 : 1)
            .ThenBy(pair => pair.idx)
            .ToList();

        // Starts at 1 so the overall duration stays positive even when every layer is skipped.
        int previewDurationTicks = 1;
        foreach (var pair in ordered)
        {
            var layer = pair.layer;
            int index = pair.idx;
            var entry = DecodePerformLayerEntry(layer);
            if (entry == null || !entry.IsValid || entry.Textures.Length == 0)
                continue;

            // Defaults to 6 ticks per frame; with 10 textures and no explicit DurationTicks the
            // layer lasts 10 × 6 = 60 ticks.
            int imgTick = layer.ImgTick > 0 ? layer.ImgTick : 6;
            int durationTicks = layer.DurationTicks > 0 ? layer.DurationTicks : entry.Textures.Length * imgTick;
            if (durationTicks > previewDurationTicks) previewDurationTicks = durationTicks;

            var sprite = ClassicImage.Of(null);
            sprite.Name = $"PePreviewLayer_{index}";
            // Bottom layers draw behind the top ones; sprites stay hidden until
            // ApplyPerformPreviewTick gives them a texture.
            sprite.ZIndex = layer.InBottom ? -1 : 1;
            sprite.Visible = false;
            OfficialPerformEffectDyeShader.ApplyToCanvasItem(sprite, CurrentPeHue, CurrentPeHsIndex);
            _previewStageRoot.AddChild(sprite);

            _pePreviewLayers.Add(new PePreviewLayerRuntime
            {
                Layer = layer,
                Entry = entry,
                Sprite = sprite,
                ImgTick = imgTick,
                DurationTicks = durationTicks
            });
        }

        // Resets the playback clock and renders tick 0 at once; playback is on only if at least
        // one layer decoded.
        _previewDurationTicks = Math.Max(1, previewDurationTicks);
        _previewTickAcc = 0d;
        _lastRenderedTick = 0;
        _previewPlaying = _pePreviewLayers.Count > 0;
        ApplyPerformPreviewTick(0);

        if (IsVisibleInTree() && _previewPlaying)
            SetProcess(true);
    }

    private static WasAnimCache.Entry DecodePerformLayerEntry(PerformEffectLayerDto layer)
    {
        try
        {
            var slices = layer.TpgSlices;
            // The composite path is used only when the layer has both slices and TPG metadata;
            // otherwise decoding falls through to the single-asset path.
            if (slices != null && slices.Count > 0 && layer.TpgMeta != null)
            {
                var cached = new List<(string sha, int idx)>(layer.TpgSlices.Count);
                for (int i = 0; i < layer.TpgSlices.Count; i++)
                {
                    // Slices without a hash are skipped, but each kept entry carries its original
                    // position in TpgSlices.
                    if (!string.IsNullOrEmpty(layer.TpgSlices[i].Sha256))
                        cached.Add((layer.TpgSlices[i].Sha256, i));
                }

                if (cached.Count > 0)
                {
                    var meta = layer.TpgMeta;
                    // The cache key is the layer hash with a "sha256:" prefix, or, without one,
                    // the slice hashes joined by "+", e.g. "a+b".
                    string key = string.IsNullOrEmpty(layer.Sha256)
                        ? string.Join("+", cached.Select(s => s.sha))
                        : "sha256:" + layer.Sha256;
                    return WasAnimCache.GetOrDecodeTpgComposite(
                        key,
                        cached,
                        meta.Width,
                        meta.Height,
                        meta.GridX > 0 ? meta.GridX : cached.Count,
                        meta.FrameCount,
                        meta.FrameWidth.ToArray(),
                        meta.FrameHeight.ToArray(),
                        meta.FrameKx.ToArray(),
                        meta.FrameKy.ToArray());
                }
            }

            if (string.IsNullOrEmpty(layer.Sha256))
                return null;

            var asset = OfficialAssetLibrary.Describe(layer.Sha256);
            return WasAnimCache.GetOrDecodeSkillFx(asset.AssetPath, 0, pairedSpRows: false);
        }
        catch (Exception ex)
        {
            GameLog.W($"[SkillSkinSubpage] decode perform layer failed sha={layer.Sha256}: {ex.Message}");
            return null;
        }
    }

    private void ApplyPerformPreviewTick(int tick)
    {
        for (int i = 0; i < _pePreviewLayers.Count; i++)
        {
            var rt = _pePreviewLayers[i];
            // Layers whose own duration has passed are hidden, so shorter layers vanish while
            // longer ones keep playing.
            if (tick >= rt.DurationTicks || rt.Entry.Textures.Length == 0)
            {
                rt.Sprite.Visible = false;
                continue;
            }

            // Frame = tick / ImgTick, clamped to the last texture; tick 13 with ImgTick 6 gives
            // frame 2, and a duration longer than the frames holds the last one.
            int frameIndex = Math.Clamp(tick / rt.ImgTick, 0, rt.Entry.Textures.Length - 1);
            var tex = rt.Entry.Textures[frameIndex];
            if (tex == null)
            {
                rt.Sprite.Visible = false;
                continue;
            }
            // The Frames array may be shorter than Textures; missing entries use a zero offset.
            var frame = frameIndex < rt.Entry.Frames.Length ? rt.Entry.Frames[frameIndex] : default;
            rt.Sprite.Texture = tex;
            OfficialSkinPresets.ApplyBox(rt.Sprite, PreviewOriginX - frame.X, PeOriginY - frame.Y, tex.GetWidth(), tex.GetHeight());
            rt.Sprite.Visible = true;
        }
    }

    private async Task OnClickPerformEquipButtonAsync()
    {
        // Ignored while the catalog loads or when the loaded catalog belongs to another character.
        if (_peCatalogLoading || _characterId <= 0 || _loadedPerformCharacterId != _characterId) return;

        var sid = GetSelectedPeSid();
        if (sid <= 0 || !CurrentPeMap.ContainsKey(sid)) return;

        var hue = CurrentPeHue;
        var hsIndex = CurrentPeHsIndex;
        var equipped = CurrentPeEquipped;

        // Clicking when the selected sid, hue and hue-shift index all match the equipped one
        // unequips (null sid); any difference equips the selection.
        var isUnequip = equipped?.Sid == sid && equipped?.Hue == hue && equipped?.HsIndex == hsIndex;

        if (isUnequip)
        {
            await EquipPerformEffectAsync(null, 0, 0);
        }
        else
        {
            await EquipPerformEffectAsync(sid, hue, hsIndex);
        }
    }

    private async Task QuickTogglePerformBaseThemeAsync(PerformEffectItemDto baseItem)
    {
        if (_peCatalogLoading || _characterId <= 0 || _loadedPerformCharacterId != _characterId) return;

        var equipped = CurrentPeEquipped;
        var isBaseEquipped = false;
        if (equipped != null && equipped.Sid > 0)
        {
            isBaseEquipped = IsSidInFamily(baseItem, equipped.Sid);
        }

        // If any sid from this base's family is equipped, the base is selected with its variant
        // kept and the slot is cleared.
        if (isBaseEquipped)
        {
            SelectPerformBaseTheme(baseItem, preserveExistingVariant: true);
            await EquipPerformEffectAsync(null, 0, 0);
            return;
        }

        var currentSelectedBase = GetSelectedPeBaseSid();
        // The base is reselected, dropping the current variant, only when a different base is
        // selected or the selected sid is outside this family.
        if (currentSelectedBase != baseItem.Sid || !IsSidInFamily(baseItem, GetSelectedPeSid()))
        {
            SelectPerformBaseTheme(baseItem, preserveExistingVariant: false);
        }

        // Equips the selected variant when it belongs to the family, otherwise the base sid
        // itself.
        int targetSid = IsSidInFamily(baseItem, GetSelectedPeSid()) ? GetSelectedPeSid() : baseItem.Sid;
        await EquipPerformEffectAsync(targetSid, CurrentPeHue, CurrentPeHsIndex);
    }

    private async Task EquipPerformEffectAsync(int? sid, int hue, int hsIndex)
    {
        // _equipBusy allows only one equip request in flight; others are dropped, not queued.
        if (_equipBusy) return;
        if (_peCatalogLoading || _characterId <= 0 || _loadedPerformCharacterId != _characterId || _activeSubTab == SubTabMode.SkillSkin) return;
        // The permission check applies only to equipping (positive sid); unequipping is always
        // allowed past this point.
        if (sid.HasValue && sid.Value > 0 && !DORSAREN.Net.AccountPermissionClient.IsEnabled("skill_skin"))
        {
            ToastManager.Instance?.ShowToast("技能特效", DORSAREN.Net.AccountPermissionClient.BuildDenyHint("skill_skin"), 2f, 0.4f, true);
            return;
        }
        var service = ServiceLocator.Get<ICharacterService>();
        if (service == null) return;

        // Snapshots used after the await to detect a character switch or a newer request.
        var reqVer = _requestVersion;
        var reqCid = _characterId;
        var slot = CurrentPeSlotKey;
        // Hue is clamped to 0–255 and the index to 0–5, e.g. hue 300 becomes 255; unequip sends
        // zeros.
        var cleanHue = sid.HasValue && sid.Value > 0 ? Math.Clamp(hue, 0, 255) : 0;
        var cleanHsIndex = sid.HasValue && sid.Value > 0 ? Math.Clamp(hsIndex, 0, 5) : 0;

        _equipBusy = true;
        UpdatePerformActionState();
        try
        {
            var resp = await service.SetPerformEffectEquipAsync(reqCid, slot, sid, cleanHue, cleanHsIndex);
            // Stale results and results for a freed widget are discarded without touching state.
            if (reqVer != _requestVersion || reqCid != _characterId || !GodotObject.IsInstanceValid(this)) return;

            if (resp == null || !resp.Success)
            {
                GameLog.W($"[SkillSkinSubpage] SetPerformEffectEquip failed slot={slot} sid={sid}: {resp?.Reason}");
                return;
            }

            _equippedCast = resp.EquippedCast;
            _equippedAttack = resp.EquippedAttack;
            // Perform-tab UI is refreshed only while the skill-skin subtab is not active.
            if (_activeSubTab != SubTabMode.SkillSkin)
            {
                RefreshPerformWearingBadges();
                UpdatePerformBanner(_peCards.Count);
                if (CurrentPeMap.TryGetValue(GetSelectedPeSid(), out var selectedItem))
                    UpdatePerformPreviewHeader(selectedItem);
            }
        }
        finally
        {
            // Runs on every exit path, including failures and stale returns, so the busy flag
            // never stays set.
            _equipBusy = false;
            if (GodotObject.IsInstanceValid(this)) UpdatePerformActionState();
        }
    }

    private int GetPeScrollMax()
    {
        if (_peGridScroll == null || _peGridContent == null) return 0;
        // Max scroll = content minimum height − viewport height, floored at 0; e.g. 900 − 400 =
        // 500.
        return Math.Max(0, Mathf.RoundToInt(_peGridContent.CustomMinimumSize.Y - _peGridScroll.Size.Y));
    }

    private void SyncPeScrollBarVisual()
    {
        if (_peSyncingScroll || _peGridScroll == null || _peScrollBar == null) return;
        // The flag blocks re-entry while one control is being synced from the other.
        _peSyncingScroll = true;
        var max = GetPeScrollMax();
        // Ratio = scroll / max, e.g. 250 / 500 = 0.5; with no scrollable range it is 0.
        _peScrollBar.SetScrollRatio(max > 0 ? Math.Clamp((float)_peGridScroll.ScrollVertical / max, 0f, 1f) : 0f);
        _peSyncingScroll = false;
    }

    private void OnPeScrollBarRatioChanged(float ratio)
    {
        if (_peSyncingScroll || _peGridScroll == null) return;
        _peSyncingScroll = true;
        var max = GetPeScrollMax();
        // The inverse mapping: ratio 0.5 with max 500 scrolls to 250.
        _peGridScroll.ScrollVertical = Mathf.RoundToInt(Math.Clamp(ratio, 0f, 1f) * max);
        _peSyncingScroll = false;
    }

    // ── 实例创建辅助 ──────────────────────────────────────
    private static ScrollContainer CreateScrollContainer() => (ScrollContainer)ClassDB.Instantiate("ScrollContainer").AsGodotObject();
    private static Control CreateOverlayControl(bool mousePass)
    {
        var c = (Control)ClassDB.Instantiate("Control").AsGodotObject();
        // Pass lets mouse events continue to parent controls; Ignore makes the control transparent
        // to the mouse.
        c.MouseFilter = mousePass ? Control.MouseFilterEnum.Pass : Control.MouseFilterEnum.Ignore;
        return c;
    }
    private static TextureRect CreateTextureRect(Texture2D tex, bool keepAspect)
    {
        var r = (TextureRect)ClassDB.Instantiate("TextureRect").AsGodotObject();
        r.Texture = tex;
        r.MouseFilter = Control.MouseFilterEnum.Ignore;
        r.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        // keepAspect scales the texture centered with its aspect ratio; otherwise it is drawn at
        // native size.
        r.StretchMode = keepAspect ? TextureRect.StretchModeEnum.KeepAspectCentered : TextureRect.StretchModeEnum.Keep;
        return r;
    }
}
