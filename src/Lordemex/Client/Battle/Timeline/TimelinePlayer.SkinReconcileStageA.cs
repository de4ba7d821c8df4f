using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    private void ReconcileSkinMountVisualsFromState(int? onlyUnitId = null)
    {
        foreach (var unitId in _rideVisuals.Keys.ToArray())
        {
            if (onlyUnitId.HasValue && unitId != onlyUnitId.Value)
                continue;
            // Removes a ride overlay when the state has no entry for the unit or the unit is no
            // longer mounted. ToArray snapshots the keys because the restore changes the
            // dictionary.
            if (!_skinMountState.TryGetWarRide(unitId, out var realEntry) || !realEntry.IsMounted)
                RestoreRideVisualForUnit(unitId);
        }

        foreach (var kv in _skinMountState.ActiveRides)
        {
            var entry = kv.Value;
            if (onlyUnitId.HasValue && entry.Unit != onlyUnitId.Value) continue;
            if (!entry.IsMounted) continue;

            // An overlay with the same mount key is kept as is, so reconciling every frame does
            // not decode again. A changed mount key replaces the overlay.
            if (_rideVisuals.TryGetValue(entry.Unit, out var existing)
                && string.Equals(existing.MountKey, entry.MountKey, StringComparison.Ordinal))
                continue;

            var live = ResolveSkinMountLiveEntity(entry.Unit);
            // Downed, dead or terminal units get no new overlay. The state entry stays, so a later
            // reconcile can mount it again.
            if (live == null || live.IsDownDead || _terminal.Contains(entry.Unit))
                continue;

            var dir = ResolveUnitDirection(entry.Unit, live);
            // The recorded state is repacked as a sync op so state-driven mounting shares the
            // decode path with live ride ops. An empty asset id becomes null.
            var opSyncShape = new WarRideOpPayload
            {
                Unit = entry.Unit,
                Action = "sync",
                MountKey = entry.MountKey,
                RideId = entry.RideId,
                RideDesc = entry.RideDesc,
                OffsetY = entry.OffsetY,
                AssetId = string.IsNullOrEmpty(entry.AssetId) ? null : entry.AssetId,
                Reversible = entry.Reversible
            };
            if (TryDecodeMountFrames(opSyncShape, dir, out var textures, out var frames))
                MountRideVisual(live, entry, textures, frames);
        }

        // desired is built from all units even when onlyUnitId is set. The filter then limits
        // which visuals are freed or mounted.
        var desired = new HashSet<(int Unit, string EffectId)>();
        foreach (var entry in _skinMountState.ActiveAvatarEffects)
            desired.Add((entry.Unit, entry.EffectId));

        foreach (var key in _avatarVisuals.Keys.ToArray())
        {
            if (onlyUnitId.HasValue && key.Unit != onlyUnitId.Value) continue;
            if (!desired.Contains(key))
                FreeAvatarVisualByKey(key);
        }

        foreach (var entry in _skinMountState.ActiveAvatarEffects)
        {
            if (onlyUnitId.HasValue && entry.Unit != onlyUnitId.Value) continue;
            var key = (entry.Unit, entry.EffectId);
            // The sprite comes from AssetId, or from EffectKey when AssetId is empty. A visual is
            // rebuilt only when the resolved asset or the slot changes.
            var spriteAssetId = !string.IsNullOrEmpty(entry.AssetId) ? entry.AssetId : entry.EffectKey;
            if (_avatarVisuals.TryGetValue(key, out var existing)
                && string.Equals(existing.AssetId, spriteAssetId, StringComparison.Ordinal)
                && string.Equals(existing.Slot, entry.Slot, StringComparison.Ordinal))
                continue;

            var live = ResolveSkinMountLiveEntity(entry.Unit);
            if (live == null || live.IsDownDead || _terminal.Contains(entry.Unit))
                continue;
            if (!TryDecodeAvatarFrames(spriteAssetId, out var textures, out var frames))
                continue;

            MountAvatarEffectVisual(live, entry, textures, frames);
        }
    }

    private static void ApplySpriteFrame(Godot.Sprite2D sprite, ImageTexture[] textures, WasReader.FrameData[] frames, double elapsedSec, double fps)
    {
        if (textures.Length == 0) return;
        // A single texture stays static. Otherwise the frame loops: index = floor(elapsed*fps) mod
        // count. Example: 1.25 s at 8 fps with 6 textures gives floor(10) % 6 = 4. Negative
        // elapsed time clamps to frame 0.
        int index = textures.Length == 1
            ? 0
            : ((int)Math.Floor(Math.Max(0.0, elapsedSec) * fps) % textures.Length);
        sprite.Texture = textures[index];
        // The offset is negated frame anchor data, so each frame's anchor sits on the sprite
        // origin. Frames past the FrameData array keep the previous offset.
        if (index < frames.Length)
            sprite.Offset = new Vector2(-frames[index].X, -frames[index].Y);
    }

    private int ResolveUnitDirection(int unitId, BattleUnitEntity entity)
    {
        // The tracked facing beats the entity's own field, so turns recorded during the replay are
        // honoured.
        if (_facingDirections.TryGetValue(unitId, out var dir))
            return dir;
        return entity.方向;
    }

    private static bool HasSkillSkinMetadata(TimelineOp op)
    {
        return op.Fields.ContainsKey("base_mid")
               || op.Fields.ContainsKey("skill_skin_set_id")
               || op.Fields.ContainsKey("skin_set_id")
               || op.Fields.ContainsKey("set_id")
               || op.Fields.ContainsKey("rule_skill_id")
               || op.Fields.ContainsKey("skill_id");
    }

    private static int ResolveUnitIdFromOp(TimelineOp op)
    {
        // Unit id precedence: unit, then caster_unit, then source_unit, then attach.unit. A value
        // of 0 is treated as missing and falls through to attach.
        var unit = TryReadSkinMountInt(op, "unit");
        if (!unit.HasValue)
        {
            var caster = TryReadSkinMountInt(op, "caster_unit");
            unit = caster ?? TryReadSkinMountInt(op, "source_unit");
        }
        if (unit.HasValue && unit.Value != 0)
            return unit.Value;
        if (op.Fields.TryGetValue("attach", out var attach) && attach.ValueKind == JsonValueKind.Object
            && attach.TryGetProperty("unit", out var au) && au.ValueKind == JsonValueKind.Number && au.TryGetInt32(out var aunit))
            return aunit;
        return 0;
    }

    private static int ResolveRequiredDirections(TimelineOp op)
    {
        // A positive explicit count wins. Otherwise the highest sampled dir plus one. Example:
        // samples with dir 0..4 need 5 directions.
        var required = TryReadSkinMountInt(op, "required_directions");
        if (required.HasValue && required.Value > 0)
            return required.Value;
        if (op.Fields.TryGetValue("direction_samples", out var samples) && samples.ValueKind == JsonValueKind.Array)
        {
            int maxDir = -1;
            foreach (var item in samples.EnumerateArray())
            {
                if (item.TryGetProperty("dir", out var dirEl) && dirEl.ValueKind == JsonValueKind.Number && dirEl.TryGetInt32(out var sampleDir))
                    maxDir = Math.Max(maxDir, sampleDir);
            }
            if (maxDir >= 0)
                return maxDir + 1;
        }
        var dir = TryReadSkinMountInt(op, "dir");
        // A lone dir of 0 gives 0, meaning no requirement, not 1. Example: dir 3 gives 4.
        return dir.HasValue && dir.Value > 0 ? dir.Value + 1 : 0;
    }

    /// <summary>
    /// Mínimo de frames (imagens no .was) que a opção precisa para aplicar; 0 = sem requisito.
    /// </summary>
    public static int ResolveRequiredMinFrames(TimelineOp? op)
    {
        // The result is the maximum over every frame count and index-derived count found at top
        // level and in each layer object. 0 means no requirement.
        if (op == null || op.Fields == null || op.Fields.Count == 0) return 0;

        int maxReq = 0;
        // 1) Campos diretos do op (contagem de frames que a opção pretende usar).
        if (TryReadSkinMountInt(op, "frames") is int df && df > maxReq) maxReq = df;
        if (TryReadSkinMountInt(op, "image_count") is int dic && dic > maxReq) maxReq = dic;

        if (op.Fields.TryGetValue("steady_images", out var si))
            maxReq = Math.Max(maxReq, ReadMaxFrameRequirementFromArray(si));
        if (op.Fields.TryGetValue("samples", out var sm))
            maxReq = Math.Max(maxReq, ReadMaxFrameRequirementFromArray(sm));
        if (op.Fields.TryGetValue("image_samples", out var isp))
            maxReq = Math.Max(maxReq, ReadMaxFrameRequirementFromArray(isp));

        // 2) Dentro de cada layer.
        if (op.Fields.TryGetValue("layers", out var layers) && layers.ValueKind == JsonValueKind.Array)
        {
            foreach (var layer in layers.EnumerateArray())
            {
                if (layer.ValueKind != JsonValueKind.Object) continue;
                if (layer.TryGetProperty("frames", out var lf) && lf.ValueKind == JsonValueKind.Number && lf.TryGetInt32(out var lfr))
                    maxReq = Math.Max(maxReq, lfr);
                if (layer.TryGetProperty("image_count", out var lic) && lic.ValueKind == JsonValueKind.Number && lic.TryGetInt32(out var licr))
                    maxReq = Math.Max(maxReq, licr);
                if (layer.TryGetProperty("steady_images", out var lsi))
                    maxReq = Math.Max(maxReq, ReadMaxFrameRequirementFromArray(lsi));
                if (layer.TryGetProperty("samples", out var lsm))
                    maxReq = Math.Max(maxReq, ReadMaxFrameRequirementFromArray(lsm));
                if (layer.TryGetProperty("image_samples", out var lisp))
                    maxReq = Math.Max(maxReq, ReadMaxFrameRequirementFromArray(lisp));
            }
        }

        return maxReq;
    }

    /// <summary>
    /// Requisito mínimo a partir de um array JSON que pode conter ints
    /// (<c>[1,1,2,4]</c>) ou objetos (<c>[{ "dir": 0, "image": 3 }]</c>).
    /// Retorna <c>maxIndex + 1</c> (número mínimo de frames).
    /// </summary>
    private static int ReadMaxFrameRequirementFromArray(JsonElement arr)
    {
        if (arr.ValueKind != JsonValueKind.Array) return 0;
        int maxReq = 0;
        foreach (var item in arr.EnumerateArray())
        {
            // 1) Entrada direta como número (índice cru).
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var raw) && raw >= 0)
            {
                // A raw index n needs n+1 frames. Example: [1,1,2,4] gives 5. Negative and
                // non-integer items are skipped.
                maxReq = Math.Max(maxReq, raw + 1);
                continue;
            }
            // 2) Objeto com campo "image" (índice do frame).
            if (item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("image", out var img)
                && img.ValueKind == JsonValueKind.Number
                && img.TryGetInt32(out var imgIdx)
                && imgIdx >= 0)
            {
                maxReq = Math.Max(maxReq, imgIdx + 1);
            }
        }
        return maxReq;
    }

    private static string TryReadSkinMountOptionalString(TimelineOp op, string key)
    {
        if (op.Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String)
            return (value.GetString() ?? string.Empty).Trim();
        return string.Empty;
    }

    private static int? TryReadSkinMountInt(TimelineOp op, string key)
    {
        // Only JSON numbers that fit Int32 are read. Strings, fractions or overflowing values give
        // null.
        if (op.Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var n))
        {
            return n;
        }
        return null;
    }

    // =====================================================================
    // Stage A persistent visuals (enter_status / exit_status / canscend).
    private bool HasStageAPersistent => _stageAOrbits.Count > 0 || _stageAEnterTransitions.Count > 0 || _stageAExitTransitions.Count > 0;

    // Palette-fidelity enhancements: top-level `palette` / per-layer `palette` /
    // `orbit` / `layout` / `enter_fx` / `exit_fx` objects on the same
    // enter_status / exit_status / canscend op payload. Each of those payloads
    // is optional; missing keys keep the existing Stage A ping-pong behavior.

    /// <summary>
    /// Returns <c>true</c> when the source element carries a
    /// palette object, either under <c>palette</c> (the publisher's shape) or under
    /// <c>pp_palette</c> (the WAS source decoder's reserved key).
    /// </summary>
    private static bool TryExtractStageAPalette(JsonElement source, out JsonElement paletteEl)
    {
        if (source.ValueKind == JsonValueKind.Object)
        {
            if (source.TryGetProperty("palette", out paletteEl) && paletteEl.ValueKind == JsonValueKind.Object)
                return true;
            if (source.TryGetProperty("pp_palette", out paletteEl) && paletteEl.ValueKind == JsonValueKind.Object)
                return true;
        }
        paletteEl = default;
        return false;
    }

    /// <summary>Same as <see cref="TryExtractStageAPalette(JsonElement, out JsonElement)"/> but for a whole <see cref="TimelineOp"/>.</summary>
    private static bool TryExtractStageAPalette(TimelineOp op, out JsonElement paletteEl)
    {
        if (op.Fields.TryGetValue("palette", out paletteEl) && paletteEl.ValueKind == JsonValueKind.Object)
            return true;
        if (op.Fields.TryGetValue("pp_palette", out paletteEl) && paletteEl.ValueKind == JsonValueKind.Object)
            return true;
        paletteEl = default;
        return false;
    }

    /// <summary>
    /// Resolves a generic <c>asset_id</c> effect entry with palette awareness:
    /// when the op carries a palette object, decode the bound
    /// asset through the paletted WAS path (cached in <see cref="_stageAPalettedFxCache"/>).
    /// Otherwise falls back to the ping-pong <c>EffectImages</c> path. This is the chokepoint
    /// for top-level <c>enter_fx.fx_*</c> / <c>exit_fx.fx_*</c> / <c>canscend.fx_*</c>.
    /// </summary>
    private WasAnimCache.Entry ResolveStageAEffectImages(TimelineOp op, string assetProp)
    {
        if (TryExtractStageAPalette(op, out var paletteEl) && op.Fields.TryGetValue(assetProp, out var assetEl)
            && assetEl.ValueKind == JsonValueKind.String)
        {
            var assetId = assetEl.GetString();
            if (!string.IsNullOrEmpty(assetId))
            {
                // dir defaults to 0. GetInt32 throws on a fractional number.
                var dir = op.Fields.TryGetValue("dir", out var dEl) && dEl.ValueKind == JsonValueKind.Number
                    ? dEl.GetInt32() : 0;
                if (TryDecodeStageAPalettedImages(assetId, dir, paletteEl, out var entry))
                    return entry;
            }
        }
        // Returned when there is no palette, no asset string, or the paletted decode fails.
        return EffectImages(op, assetProp);
    }

    /// <summary>
    /// Resolves a per-layer entry from <c>layers[i]</c> with its OWN optional
    /// <c>palette</c> object on it (e.g. body-part snapshot layers that were
    /// captured under a different pp set than the publisher's top-level
    /// per-round palette). Falls back to <paramref name="fallbackPalette"/>
    /// (typically the parent op's top-level <c>palette</c>, when present)
    /// before falling all the way back to the ping-pong path.
    /// </summary>
    private WasAnimCache.Entry ResolveStageALayerImages(JsonElement layer, JsonElement? fallbackPalette = null)
    {
        JsonElement paletteEl = default;
        // The layer's own palette wins. The parent palette is used only when the layer has none
        // and the parent is an object. The assignment inside the condition copies it into
        // paletteEl.
        bool hasPalette = TryExtractStageAPalette(layer, out paletteEl)
                          || (fallbackPalette.HasValue
                              && fallbackPalette.Value.ValueKind == JsonValueKind.Object
                              && (paletteEl = fallbackPalette.Value).ValueKind == JsonValueKind.Object);
        if (hasPalette
            && layer.TryGetProperty("asset_id", out var assetEl)
            && assetEl.ValueKind == JsonValueKind.String)
        {
            var assetId = assetEl.GetString();
            if (!string.IsNullOrEmpty(assetId))
            {
                var dir = layer.TryGetProperty("dir", out var dEl) && dEl.ValueKind == JsonValueKind.Number
                    ? dEl.GetInt32() : 0;
                if (TryDecodeStageAPalettedImages(assetId, dir, paletteEl, out var entry))
                    return entry;
            }
        }
        return EffectImages(layer);
    }

    /// <summary>
    /// Decodes <paramref name="assetId"/> with the paletted WAS decoder when a runnable <c>program</c>
    /// or <c>operations</c> list is present in <paramref name="paletteEl"/>:
    /// <list type="bullet">
    ///   <item><description>Recognises both <c>selections</c> (signed int array) and <c>pp_index</c> (single signed int)
    /// — the publisher uses the same key shape the wire-format convention uses.</description></item>
    ///   <item><description>Accepts <c>adaptive_ranges</c> (bool) as the decoder's <c>AdaptiveRanges</c>; defaults to true.</description></item>
    ///   <item><description>Caches the decoded <see cref="WasAnimCache.Entry"/> in
    /// <see cref="_stageAPalettedFxCache"/> keyed by
    /// <c>"{assetId}#{dir}#{ppHex}|{ppProgramHex}|{selectionList}|{adaptiveRanges}|{operations}"</c>.</description></item>
    /// </list>
    /// Returns <c>false</c> when the runnable asset/program path is unavailable or decoding yields no valid entry, so callers
    /// can fall back to the ping-pong path.
    /// </summary>
    private bool TryDecodeStageAPalettedImages(string assetId, int direction, JsonElement paletteEl, out WasAnimCache.Entry entry)
    {
        entry = null!;
        var ppHex = paletteEl.TryGetProperty("pp", out var ppEl) && ppEl.ValueKind == JsonValueKind.String
            ? ppEl.GetString() ?? string.Empty
            : string.Empty;
        var ppProgramHex = paletteEl.TryGetProperty("program", out var programEl) && programEl.ValueKind == JsonValueKind.String
            ? programEl.GetString() ?? string.Empty
            : string.Empty;

        int[] selections;
        if (paletteEl.TryGetProperty("selections", out var selEl) && selEl.ValueKind == JsonValueKind.Array
            && selEl.GetArrayLength() > 0)
        {
            // GetInt32 throws on a non-integer item, so selections must be an all-integer array.
            selections = selEl.EnumerateArray().Select(item => item.GetInt32()).ToArray();
        }
        else if (paletteEl.TryGetProperty("pp_index", out var indexEl) && indexEl.ValueKind == JsonValueKind.Number)
        {
            selections = new[] { indexEl.GetInt32() };
        }
        else
        {
            // With neither selections nor pp_index, selection 0 is used.
            selections = new[] { 0 };
        }

        // adaptive_ranges defaults to true when absent. When present, GetBoolean throws unless it
        // is a JSON boolean.
        bool adaptiveRanges = !paletteEl.TryGetProperty("adaptive_ranges", out var adEl)
                              || adEl.GetBoolean();

        JsonElement runnableProgram = paletteEl.TryGetProperty("operations", out var opsEl)
            && opsEl.ValueKind == JsonValueKind.Array ? opsEl : default;
        // A palette needs either a program string or an operations array to be runnable. Only pp
        // or selections without one of these gives false.
        if (string.IsNullOrEmpty(ppProgramHex) && runnableProgram.ValueKind != JsonValueKind.Array)
            return false;
        var programBytes = runnableProgram.ValueKind == JsonValueKind.Array ? runnableProgram.GetRawText() : string.Empty;
        // The key holds every input that changes the decoded pixels, so the same asset with
        // another palette, selection or direction gets its own entry. Raw operations JSON is part
        // of the key, so whitespace differences count as different keys.
        var cacheKey = $"{assetId}#{direction}#{ppHex}|{ppProgramHex}|{string.Join(',', selections)}|{adaptiveRanges}|{programBytes}";
        if (_stageAPalettedFxCache.TryGetValue(cacheKey, out var cached))
        {
            entry = cached;
            return cached.IsValid;
        }

        byte[]? bytes = null;
        if (assetId.StartsWith("sha256:", StringComparison.Ordinal))
        {
            var norm = assetId;
            bytes = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(norm.Substring("sha256:".Length, norm.Length - "sha256:".Length)));
        }
        else if (assetId.StartsWith("handle:", StringComparison.Ordinal))
        {
            var norm = assetId;
            if (BaseModelHd.TryGetBinding(norm.Substring("handle:".Length, norm.Length - "handle:".Length), out var binding))
            {
                bytes = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(binding!.Sha256));
            }
        }
        // Only buffers starting with "SP" or "TP" go to the decoder. A missing, short or
        // other-format asset returns false so the caller uses the ping-pong path.
        if (bytes is null || bytes.Length < 2 || (bytes[0] != 'S' || bytes[1] != 'P') && (bytes[0] != 'T' || bytes[1] != 'P'))
            return false;

        var clip = !string.IsNullOrEmpty(ppProgramHex)
            ? WasReader.DecodeSourceClipWithPalette(
                bytes,
                System.Text.Encoding.ASCII.GetBytes(ppProgramHex),
                selections,
                adaptiveRanges,
                assetId)
            : WasReader.DecodeSourceClipWithPaletteOperations(bytes, runnableProgram, adaptiveRanges, assetId);
        entry = SpriteClipToCacheEntry(clip, direction);
        // Only valid results are cached. A failed decode is retried on the next call instead of
        // being remembered as a miss.
        if (entry.IsValid)
            _stageAPalettedFxCache[cacheKey] = entry;
        return entry.IsValid;
    }

    /// <summary>
    /// Pre-cache the FX/layer textures referenced by an enter_status / exit_status /
    /// canscend op so the very first <c>PlayOp</c> for the op doesn't have to wait on
    /// decoding. Walks the top-level <c>asset_id</c> (when the payload is a plain
    /// effect entry, not a composite) AND every <c>layers[i].asset_id</c>;
    /// each lookup goes through
    /// <see cref="ResolveStageAEffectImages(TimelineOp, string)"/> or
    /// <see cref="ResolveStageALayerImages(JsonElement, JsonElement?)"/>,
    /// so palette-aware ops use the paletted WAS path and recurring ping-pong ops continue using
    /// <see cref="EffectImages(TimelineOp, string)"/> unchanged. Nested <c>enter_fx</c>
    /// / <c>exit_fx</c> effect lists are cached too.
    /// </summary>
    private void PreloadStageAStatusOp(TimelineOp op)
    {
        // The top-level palette is handed to every layer and fx layer that lacks its own, so the
        // preload decodes under the same palette as playback.
        JsonElement? parentPalette = TryExtractStageAPalette(op, out var opPaletteEl)
            ? opPaletteEl
            : null;

        // Top-level FX reference (legacy effect-entry shape).
        if (op.Fields.ContainsKey("asset_id"))
            ResolveStageAEffectImages(op, "asset_id");

        // Per-layer composite (body_part multi-piece case).
        if (op.Fields.TryGetValue("layers", out var layersEl) && layersEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement layer in layersEl.EnumerateArray())
            {
                ResolveStageALayerImages(layer, parentPalette);
            }
        }

        // Nested FX effect lists.
        PreloadStageAFxPayload(op, "enter_fx", parentPalette);
        PreloadStageAFxPayload(op, "exit_fx", parentPalette);
    }

    /// <summary>Same idea, for the top-level <c>fx</c> event (event_fx-flavour ops).</summary>
    private void PreloadStageAFxOp(TimelineOp op)
    {
        if (op.Fields.ContainsKey("fx_id"))
            ResolveStageAEffectImages(op, "fx_id");
    }

    private void PreloadStageAFxPayload(TimelineOp op, string fieldName, JsonElement? parentPalette)
    {
        if (!op.Fields.TryGetValue(fieldName, out var fx) || fx.ValueKind != JsonValueKind.Object)
            return;
        if (fx.TryGetProperty("layers", out var layers) && layers.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement l in layers.EnumerateArray())
                ResolveStageALayerImages(l, parentPalette);
        }
        else if (fx.TryGetProperty("asset_id", out _))
        {
            ResolveStageALayerImages(fx, parentPalette);
        }
    }

    /// <summary>
    /// Applies the per-layer/global <c>layout</c> dict on every spawned sprite, registers the
    /// optional <c>orbit</c> sampler per layer (keyed by <c>unit:status_id</c>), and kicks off the
    /// optional <c>enter_fx</c> transition (when present).
    /// A missing field on any of these is a no-op, so this is safe to call on every enter_status
    /// op.
    /// </summary>
    private void ApplyStageAStatusEnhancements(TimelineOp op, BattleUnitEntity unit, int unitId, string statusId,
                                               StatusDrawing drawing, long now)
    {
        var layerSprites = drawing.AllLayers().ToArray();
        // rawLayers is null when there are no layers, and every use below checks it for null.
        JsonElement[] rawLayers = op.Fields.TryGetValue("layers", out var layersEl) && layersEl.ValueKind == JsonValueKind.Array
            ? layersEl.EnumerateArray().ToArray()
            : null!;

        // Layout (per-layer offset/z/scale override).
        if (op.Fields.TryGetValue("layout", out var layoutEl) && layoutEl.ValueKind == JsonValueKind.Object)
        {
            ApplyStageALayoutToSprites(layerSprites.Select(l => l.Sprite).ToArray(), layoutEl, rawLayers);
        }

        // Orbit. Clear any previous orbit for the SAME (unit, status_id) before registering;
        // repeated enter_status must not accumulate stale per-frame writes.
        ClearStageAOrbitsForStatus(unitId, statusId);
        JsonElement? opOrbit = op.Fields.TryGetValue("orbit", out var ogFx) && ogFx.ValueKind == JsonValueKind.Object
            ? ogFx
            : null;
        var orbitEntries = new List<(int layerIdx, JsonElement orbitEl)>();
        for (int i = 0; i < layerSprites.Length; i++)
        {
            // A layer's own orbit beats the op-level orbit. Layers with neither get no orbit and
            // do not count in total.
            if (rawLayers is not null && i < rawLayers.Length
                && rawLayers[i].TryGetProperty("orbit", out var ol) && ol.ValueKind == JsonValueKind.Object)
            {
                orbitEntries.Add((i, ol));
            }
            else if (opOrbit.HasValue)
            {
                orbitEntries.Add((i, opOrbit.Value));
            }
        }
        int total = orbitEntries.Count;
        for (int orbitIdx = 0; orbitIdx < total; orbitIdx++)
        {
            var (layerIdx, oEl) = orbitEntries[orbitIdx];
            var sprite = layerSprites[layerIdx].Sprite;
            // Attachment comes from the layer, then the op, then defaults to 1. It is passed on as
            // the base attachment, which decides whether the sprite can toggle behind its parent.
            int attachment = rawLayers is not null && layerIdx < rawLayers.Length && rawLayers[layerIdx].TryGetProperty("attachment", out var a)
                ? a.GetInt32()
                : (op.Fields.TryGetValue("attachment", out var ga) ? ga.GetInt32() : 1);
            RegisterStageAOrbitEntry(unitId, statusId, sprite, sprite.Position, oEl, orbitIdx, total, attachment, now);
        }

        // Enter FX transition.
        if (op.Fields.TryGetValue("enter_fx", out var efx) && efx.ValueKind == JsonValueKind.Object)
        {
            StartStageAEnterTransition(unit, unitId, statusId, drawing, efx, op, now);
        }
    }

    /// <summary>
    /// Registers an orbit entry for non-status activations (e.g. fx_stage_a_activation) using the
    /// event op's <c>orbit</c> dict + <c>attach.unit</c> / <c>attach.part</c>.
    /// </summary>
    private void RegisterStageAOrbitForFx(TimelineOp op, Sprite2D sprite, long now)
    {
        if (!op.Fields.TryGetValue("orbit", out var orbitEl) || orbitEl.ValueKind != JsonValueKind.Object)
            return;
        // Missing attach.unit registers under unit 0. The part defaults to 1.
        int unit = op.Fields.TryGetValue("attach", out var at) && at.ValueKind == JsonValueKind.Object
                  && at.TryGetProperty("unit", out var u) ? u.GetInt32() : 0;
        int part = op.Fields.TryGetValue("attach", out var at2) && at2.ValueKind == JsonValueKind.Object
                   && at2.TryGetProperty("part", out var pt) ? pt.GetInt32() : 1;
        // A fx orbit has no status id, so status-keyed clearing never removes it. It is the only
        // entry of its ring: index 0 of 1.
        RegisterStageAOrbitEntry(unit, null, sprite, sprite.Position, orbitEl, 0, 1, part, now);
    }

    private void RegisterStageAOrbitEntry(int unitId, string? statusId, Sprite2D sprite,
                                          Vector2 baseCenter, JsonElement orbitEl, int defaultIndex,
                                          int defaultTotal, int baseAttachment, long now)
    {
        float radius = orbitEl.TryGetProperty("radius", out var rEl) && rEl.ValueKind == JsonValueKind.Number
            ? rEl.GetSingle() : 20f;
        float rx = orbitEl.TryGetProperty("rx", out var rxEl) && rxEl.ValueKind == JsonValueKind.Number
            ? rxEl.GetSingle() : radius;
        float yScale = orbitEl.TryGetProperty("y_scale", out var ysEl) && ysEl.ValueKind == JsonValueKind.Number
            ? ysEl.GetSingle() : 0.5f;
        // ry defaults to rx times y_scale (0.5), which flattens the circle into a floor ellipse.
        // Example: radius 20 gives rx 20, ry 10.
        float ry = orbitEl.TryGetProperty("ry", out var ryEl) && ryEl.ValueKind == JsonValueKind.Number
            ? ryEl.GetSingle() : rx * yScale;
        float centerX = orbitEl.TryGetProperty("center_x", out var cxEl) && cxEl.ValueKind == JsonValueKind.Number
            ? cxEl.GetSingle() : 0f;
        float centerY = orbitEl.TryGetProperty("center_y", out var cyEl) && cyEl.ValueKind == JsonValueKind.Number
            ? cyEl.GetSingle() : 0f;
        // Absent or any value other than JSON false means clockwise; the same rule applies to
        // toggle_behind_parent below.
        bool clockwise = !orbitEl.TryGetProperty("clockwise", out var cwEl) || cwEl.ValueKind != JsonValueKind.False;
        double degPerSec;
        // period_ticks wins over speed_deg_per_sec and assumes 60 ticks per second. Example:
        // period_ticks 120 gives 360*60/120 = 180 deg/s, one lap every two seconds. A zero or
        // negative period is ignored rather than dividing by it.
        if (orbitEl.TryGetProperty("period_ticks", out var ptEl) && ptEl.ValueKind == JsonValueKind.Number && ptEl.GetDouble() > 0)
            degPerSec = 360.0 * 60.0 / ptEl.GetDouble();
        else if (orbitEl.TryGetProperty("speed_deg_per_sec", out var spEl) && spEl.ValueKind == JsonValueKind.Number)
            degPerSec = spEl.GetDouble();
        else
            degPerSec = 90.0;
        double phaseDeg;
        if (orbitEl.TryGetProperty("phase_deg", out var phEl) && phEl.ValueKind == JsonValueKind.Number)
        {
            phaseDeg = phEl.GetDouble();
        }
        else
        {
            int phaseIndex = orbitEl.TryGetProperty("phase_index", out var pidxEl) && pidxEl.ValueKind == JsonValueKind.Number
                ? pidxEl.GetInt32() : defaultIndex;
            int phaseTotal = orbitEl.TryGetProperty("phase_total", out var ptotEl) && ptotEl.ValueKind == JsonValueKind.Number && ptotEl.GetInt32() > 0
                ? ptotEl.GetInt32() : Math.Max(1, defaultTotal);
            // Without an explicit phase, entries spread evenly around the ellipse. Example: layer
            // 1 of 3 starts at 120 degrees. phase_total falls back to at least 1, so this never
            // divides by zero.
            phaseDeg = 360.0 * phaseIndex / phaseTotal;
        }
        bool toggleBehind = !orbitEl.TryGetProperty("toggle_behind_parent", out var tbEl) || tbEl.ValueKind != JsonValueKind.False;
        int zFront = orbitEl.TryGetProperty("z_front", out var zfEl) && zfEl.ValueKind == JsonValueKind.Number
            ? zfEl.GetInt32() : Math.Max(1, sprite.ZIndex);
        int zBack = orbitEl.TryGetProperty("z_back", out var zbEl) && zbEl.ValueKind == JsonValueKind.Number
            ? zbEl.GetInt32() : -1;

        var entry = new StageAOrbitEntry
        {
            UnitId = unitId,
            StatusId = statusId,
            Sprite = sprite,
            CenterOffset = baseCenter + new Vector2(centerX, centerY),
            Rx = rx,
            Ry = ry,
            AngularSpeedRadPerTick = (degPerSec / 60.0) * (Math.PI / 180.0) * (clockwise ? 1.0 : -1.0),
            PhaseRad = phaseDeg * (Math.PI / 180.0),
            StartedTick = now,
            ToggleBehindParent = toggleBehind && baseAttachment != 3,
            ZFront = zFront,
            ZBack = zBack,
        };
        _stageAOrbits.Add(entry);
        // Sample once immediately so the sprite is not at (0,0) relative to parent until the next frame.
        SampleStageAOrbit(entry, now);
    }

    private static void SampleStageAOrbit(StageAOrbitEntry orbit, long now)
    {
        // Angle is phase plus elapsed ticks times signed speed, so clockwise entries advance and
        // counter-clockwise ones regress. Example: phase 0, 90 deg/s clockwise, 60 ticks later
        // gives pi/2 radians.
        double angle = orbit.PhaseRad + (now - orbit.StartedTick) * orbit.AngularSpeedRadPerTick;
        float cx = (float)(orbit.Rx * Math.Cos(angle));
        float cy = (float)(orbit.Ry * Math.Sin(angle));
        orbit.Sprite.Position = orbit.CenterOffset + new Vector2(cx, cy);
        if (orbit.ToggleBehindParent)
        {
            // Upper half of the ellipse (negative sine, so a negative Y offset) counts as behind
            // the parent; there the sprite draws behind and takes ZBack, otherwise ZFront.
            bool isBack = Math.Sin(angle) < 0.0;
            orbit.Sprite.ShowBehindParent = isBack;
            orbit.Sprite.ZIndex = isBack ? orbit.ZBack : orbit.ZFront;
        }
    }
}
