/*
 * Animates and tears down the mount sprites and avatar effect sprites that are attached to battle
 * units, keeping them in step with the shared skin/mount state object. Each frame, TickSkinMount
 * advances that state and frees avatar effects it reports as completed. It then walks both visual
 * dictionaries, removing any visual whose unit is gone, dead or terminal, or whose sprite is no
 * longer valid, and otherwise moving its frame clock on. Mount and restore helpers change the
 * sprite dictionaries, the entity metadata and the model's vertical offset together, so a restore
 * undoes exactly what a mount applied. Probe and decode helpers pick a lookup path from the asset
 * id's prefix and return false instead of throwing.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Text;
using DORSAREN.UI.OfficialKit;
using System.Text.Json;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;
using Lordemex.SharedLogic.Wardrobe;
using Timeline = Lordemex.Contracts.Resources.Timeline;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    /// <summary>
    /// Runs every frame with the real elapsed seconds. The early return fires only when the
    /// persistent flag is off, both visual dictionaries are empty and the state has no active
    /// visual. The state is advanced before the loops, so effects that complete this frame are
    /// freed before the avatar loop could tick them.
    /// </summary>
    public void TickSkinMount(double realDeltaSec)
    {
        if (!_skinMountHasPersistent && _rideVisuals.Count == 0 && _avatarVisuals.Count == 0 && !_skinMountState.HasAnyActiveVisual)
        {
            // 空闲时清掉 avatar 起播标记，不能把这一次帧时间永久冻在队列里。
            _avatarStartedOpTick = null;
            return;
        }

        // A NaN, infinite, zero or negative delta becomes 0, so a bad frame time never moves the
        // sprite clocks or the state backwards; for example -0.016 gives 0.
        double dt = double.IsFinite(realDeltaSec) && realDeltaSec > 0 ? realDeltaSec : 0;
        double advanceSec = dt;
        // The start marker is consumed here, so it caps at most one advance. The state then moves
        // only by the time elapsed since the marked tick, and never by more than dt. For example,
        // dt 0.033 and a computed 0.010 advance the state by 0.010, while the sprite clocks below
        // still add the full dt.
        if (_avatarStartedOpTick is { } startedOpTick)
        {
            _avatarStartedOpTick = null;
            advanceSec = Math.Min(dt, ComputeWave8BIntraFrameElapsedSec(startedOpTick));
        }
        // Advance reports the avatar effects that finished during this step; their sprites are
        // freed at once by (Unit, EffectId).
        var advance = _skinMountState.Advance(advanceSec);
        if (advance.CompletedAvatarEffects.Count > 0)
        {
            FreeAvatarEffectEntries(advance.CompletedAvatarEffects);
        }

        // Iterate over a copy of the keys because RestoreRideVisualForUnit removes entries
        // from the dictionary during the loop.
        foreach (var unitId in _rideVisuals.Keys.ToArray())
        {
            RideVisual visual = _rideVisuals[unitId];
            // Yields null for unit 0, for a missing resolver, and for an entity that is invalid or
            // queued for deletion, so all of those count as gone.
            BattleUnitEntity? entity = ResolveSkinMountLiveEntity(unitId);
            if (entity is null || entity.IsDownDead || _terminal.Contains(unitId) ||
                !GodotObject.IsInstanceValid(visual.Sprite) || visual.Sprite.IsQueuedForDeletion())
            {
                RestoreRideVisualForUnit(unitId);
                // The state-level dismount is sent only when the unit itself is gone, dead or
                // terminal. When only the sprite was lost, the ride entry in the state is kept and
                // just the visual is dropped.
                if (entity is null || entity.IsDownDead || _terminal.Contains(unitId))
                {
                    _skinMountState.ApplyWarRideOp(new WarRideOpPayload
                    {
                        Unit = unitId,
                        Action = "dismount",
                        Clear = true
                    }, true);
                }
                continue;
            }
            // A visual whose state entry is missing or no longer mounted is removed, so the
            // sprites never outlive the state that drives them.
            if (!_skinMountState.TryGetWarRide(unitId, out WarRideEntry rideEntry) ||
                !rideEntry.IsMounted)
            {
                RestoreRideVisualForUnit(unitId);
                continue;
            }

            // The ride clock adds the raw dt, not the capped advanceSec used for the state.
            visual.ElapsedSeconds += dt;
            ApplySpriteFrame(visual.Sprite, visual.Textures, visual.Frames, visual.ElapsedSeconds, MountFrameRateHz);
        }

        // Same pattern as the ride loop: iterate over a key snapshot because
        // FreeAvatarVisualByKey mutates the dictionary.
        foreach (var key in _avatarVisuals.Keys.ToArray())
        {
            AvatarEffectVisual visual = _avatarVisuals[key];
            BattleUnitEntity? entity = ResolveSkinMountLiveEntity(key.Unit);
            if (entity is null || entity.IsDownDead || _terminal.Contains(key.Unit) ||
                !GodotObject.IsInstanceValid(visual.Sprite) || visual.Sprite.IsQueuedForDeletion())
            {
                FreeAvatarVisualByKey(key);
                // Same split as the ride loop: the state clear is sent only for a dead, missing or
                // terminal unit, not for a sprite that is merely invalid.
                if (entity is null || entity.IsDownDead || _terminal.Contains(key.Unit))
                {
                    _skinMountState.ApplyWarAvatarEffectOp(new WarAvatarEffectOpPayload
                    {
                        Unit = key.Unit,
                        EffectId = key.EffectId,
                        Clear = true
                    }, true);
                }
                continue;
            }

            visual.ElapsedSeconds += dt;
            ApplySpriteFrame(visual.Sprite, visual.Textures, visual.Frames, visual.ElapsedSeconds, AvatarEffectFrameRateHz);
            // The sprite is repositioned every frame so it follows changes in the head-top offset
            // and in draw depth.
            PositionAvatarEffectSprite(visual.Sprite, entity, visual.Slot);
        }

        // Runs after both loops, so removals made this frame are reflected in the flag.
        SyncSkinMountPersistenceFlag();
    }

    /// <summary>
    /// Unit 0 is treated as "no unit" and ignored. Visuals are restored before the state is
    /// cleared. Dropping the cached wardrobe fingerprint forces the next sync for this unit to
    /// parse again.
    /// </summary>
    public void ClearSkinMountUnitState(int unit)
    {
        if (unit == 0)
        {
            return;
        }
        RestoreRideVisualForUnit(unit);
        FreeAvatarEffectsForUnit(unit);
        _syncedWardrobeJson.Remove(unit);
        _snapshotDefaultSetIds.Remove(unit);
        _skinMountState.ClearUnit(unit);
        SyncSkinMountPersistenceFlag();
    }

    /// <summary>
    /// Also resets the avatar start marker. The persistence flag is set to false directly, without
    /// touching processing, so an idle node falls back on the early return in TickSkinMount.
    /// </summary>
    public void ClearAllSkinMountStates()
    {
        RestoreAllRideVisuals();
        FreeAllAvatarVisuals();
        _syncedWardrobeJson.Clear();
        _snapshotDefaultSetIds.Clear();
        _avatarStartedOpTick = null;
        _skinMountState.ClearAll();
        _skinMountHasPersistent = false;
    }

    private void SyncSkinMountPersistenceFlag()
    {
        // The flag is true if either dictionary still holds a visual or the state reports any
        // active visual.
        _skinMountHasPersistent = _skinMountState.HasAnyActiveVisual ||
            _rideVisuals.Count > 0 ||
            _avatarVisuals.Count > 0;
        // Processing is only switched on here, never off, so a node already processing keeps doing
        // so and relies on the early return in TickSkinMount when idle.
        if (_skinMountHasPersistent)
        {
            SetProcess(true);
        }
    }

    /// <summary>
    /// Shared liveness gate for ticking and syncing; callers treat a null result as "remove or
    /// skip".
    /// </summary>
    private BattleUnitEntity? ResolveSkinMountLiveEntity(int unitId)
    {
        if (unitId == 0 || _resolve == null)
        {
            return null;
        }
        BattleUnitEntity? entity = _resolve(unitId);
        if (entity is null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion())
        {
            return null;
        }
        return entity;
    }

    /// <summary>
    /// 从单位当前 WardrobeJson 同步衣柜技能皮肤；
    /// 只在 WardrobeJson 指纹变化时重建，避免高频反序列化。
    /// </summary>
    private void SyncUnitWardrobeSkins(int unitId)
    {
        BattleUnitEntity? entity = ResolveSkinMountLiveEntity(unitId);
        if (entity is null)
        {
            return;
        }
        // A null wardrobe is compared as an empty string, so a unit that keeps a null wardrobe is
        // parsed only once.
        string wardrobeJson = entity.OfficialWardrobeJson ?? string.Empty;
        // The whole JSON text, compared ordinally, acts as the fingerprint; identical text skips
        // the parse entirely.
        if (_syncedWardrobeJson.TryGetValue(unitId, out string? syncedFingerprint) &&
            string.Equals(syncedFingerprint, wardrobeJson, StringComparison.Ordinal))
        {
            return;
        }

        // The fingerprint is stored before parsing, so if parsing throws, the same JSON is not
        // tried again until the text changes.
        _syncedWardrobeJson[unitId] = wardrobeJson;
        Dictionary<string,string> equipped = OfficialSkillSkinSelection.ParseFromWardrobeJson(wardrobeJson);
        // Falls back to null when no snapshot default set was recorded for the unit.
        string defaultSetId = _snapshotDefaultSetIds.GetValueOrDefault(unitId);
        _skinMountState.SetUnitEquippedSkins(unitId, equipped, defaultSetId);
    }

    /// <summary>
    /// Tries each packed candidate in order and returns the first index that has entries. Missing
    /// or empty bytes, an index with zero entries, and any exception (which is logged) all move on
    /// to the next candidate; if none succeeds, the result is SkillSkinIndex.Empty.
    /// </summary>
    private static SkillSkinIndex TryLoadSkinIndexFromPackedWdf()
    {
        foreach (var (pack, key) in PackedSkinCatalogCandidates)
        {
            try
            {
                byte[]? bytes = ResourcePackRegistry.Get(pack, key);
                if (bytes is null || bytes.Length == 0)
                {
                    continue;
                }
                SkillSkinIndex index = SkillSkinIndex.LoadFromJson(Encoding.UTF8.GetString(bytes), out _);
                if (index.EntryCount > 0)
                {
                    return index;
                }
            }
            catch (Exception ex)
            {
                GameLog.D($"[Timeline.PAN12_SKINS] packed candidate skip pack='{pack}' key='{key}': {ex.Message}");
            }
        }
        return SkillSkinIndex.Empty;
    }

    private static SkinCandidateProbe ProbeSkinLayer(SkillSkinLayer layer, int direction, bool pairedSpRows)
    {
        // Convenience overload for callers that only need the probe result and not the decoded
        // entry.
        return ProbeSkinLayer(layer, direction, pairedSpRows, out _);
    }

    private static SkinCandidateProbe ProbeSkinLayer(SkillSkinLayer layer, int direction, bool pairedSpRows,
        out WasAnimCache.Entry? decodedEntry)
    {
        // The decoded entry is handed out only on the Valid path; every failure leaves it null.
        decodedEntry = null;
        // Missing and DecodeError are kept apart. Missing covers a blank hash, an id that is not
        // indexed and an absent pack; DecodeError covers a decode with no frames or textures, and
        // any exception.
        string sha256 = (layer.Sha256 ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(sha256))
        {
            return SkinCandidateProbe.Missing("empty_sha256");
        }
        try
        {
            if (!OfficialAssetLibrary.ContainsReference(sha256))
            {
                return SkinCandidateProbe.Missing("not_indexed:" + sha256);
            }
            OfficialAssetLibrary.Asset asset = OfficialAssetLibrary.Describe(sha256);
            if (!OfficialAssetLibrary.PackExists(asset.PackName))
            {
                return SkinCandidateProbe.Missing("pack_missing:" + asset.PackName);
            }
            // A negative direction is clamped to 0 before decoding.
            WasAnimCache.Entry entry = WasAnimCache.GetOrDecodeSkillFx(asset.AssetPath, Math.Max(0, direction), pairedSpRows);
            if (!entry.IsValid || entry.Frames == null || entry.Frames.Length == 0 ||
                entry.Textures == null || entry.Textures.Length == 0)
            {
                return SkinCandidateProbe.DecodeError("decode_invalid:" + sha256);
            }
            // The direction count comes from a separate read of the raw asset header, not from the
            // decoded entry.
            int directionCount = ProbeDirectionCount(asset);
            decodedEntry = entry;
            return SkinCandidateProbe.Valid(directionCount, entry.Frames.Length);
        }
        catch (Exception ex)
        {
            return SkinCandidateProbe.DecodeError("probe_exception:" + ex.Message);
        }
    }

    /// <summary>
    /// Reads the whole asset. The count is taken from the header only when there are at least 8
    /// bytes and the header starts with SP or TP. For example, bytes 4..5 equal to 08 00 give 8. A
    /// zero count, short data, any other header or a failed read all give 1.
    /// </summary>
    private static int ProbeDirectionCount(OfficialAssetLibrary.Asset asset)
    {
        try
        {
            byte[] data = OfficialAssetLibrary.Read(asset);
            // "SP" / "TP" 头：第 4..5 字节为小端方向数。
            if (data.Length >= 8 &&
                ((data[0] == (byte)'S' && data[1] == (byte)'P') || (data[0] == (byte)'T' && data[1] == (byte)'P')))
            {
                ushort directions = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4, 2));
                if (directions > 0)
                {
                    return directions;
                }
            }
        }
        catch
        {
        }
        return 1;
    }

    private bool ProbeMountAvailable(WarRideOpPayload payload)
    {
        // A non-blank AssetId decides the result on its own; MountKey is consulted only when
        // AssetId is blank, and if both are blank the result is false.
        if (!string.IsNullOrWhiteSpace(payload.AssetId))
        {
            return ProbeGenericAssetAvailable(payload.AssetId.Trim());
        }
        return !string.IsNullOrWhiteSpace(payload.MountKey) &&
            ProbeMountKeyAvailable(payload.MountKey.Trim());
    }

    private static bool ProbeMountKeyAvailable(string mountKey)
    {
        if (string.IsNullOrWhiteSpace(mountKey))
        {
            return false;
        }
        string key = mountKey.Trim();
        // The generic asset paths are tried first, then the key is loaded as a model action using
        // the mount action slots; any exception counts as unavailable.
        if (ProbeGenericAssetAvailable(key))
        {
            return true;
        }
        try
        {
            return OfficialModelLoader.TryLoadAction(
                key,
                MountActionSlots,
                out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 可选特效素材预检：资产缺失或不可用时返回 false。
    /// </summary>
    private static bool ProbeAvatarAssetAvailable(string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId))
        {
            return false;
        }
        return ProbeGenericAssetAvailable(assetId.Trim());
    }

    private static bool ProbeGenericAssetAvailable(string assetId)
    {
        try
        {
            if (assetId.StartsWith("sha256:", StringComparison.Ordinal))
            {
                // "sha256:" is seven characters long, so the slice leaves only the hash, trimmed.
                string sha256 = assetId[7..].Trim();
                if (!OfficialAssetLibrary.ContainsReference(sha256))
                {
                    return false;
                }

                OfficialAssetLibrary.Asset asset = OfficialAssetLibrary.Describe(sha256);
                return OfficialAssetLibrary.PackExists(asset.PackName);
            }
            if (assetId.Length == 64 && OfficialAssetLibrary.ContainsReference(assetId))
            {
                OfficialAssetLibrary.Asset asset = OfficialAssetLibrary.Describe(assetId);
                return OfficialAssetLibrary.PackExists(asset.PackName);
            }
            else if (assetId.StartsWith("handle:", StringComparison.Ordinal))
            {
                // A handle is probed by actually decoding direction 0 through the animation cache.
                return WasAnimCache.GetOrDecode(assetId, 0).IsValid;
            }
            else if (assetId.StartsWith("wdfuid:", StringComparison.Ordinal))
            {
                // The limit of 3 keeps any further colons inside the key part; for example,
                // "wdfuid:a:b:c" splits into "wdfuid", "a" and "b:c". The pack part must be
                // non-empty, while the key part may be empty.
                string[] wdfParts = assetId.Split(':', 3);
                return wdfParts.Length == 3 &&
                       !string.IsNullOrEmpty(wdfParts[1]) &&
                       ResourcePackRegistry.Get(wdfParts[1], wdfParts[2]) != null;
            }
            if (assetId.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
            {
                return DORSAREN.UI.OfficialKit.OfficialKitAssets.GetFrames(
                    DORSAREN.UI.OfficialKit.OfficialSkinPresets.Frames(assetId)).Length != 0;
            }

            // Any other id is mapped to a pack key and must exist under the skill-effect pack
            // category; if no key is derived, the result is false.
            string? pack = ResourcePackRegistry.KeyFromAssetPath(assetId);
            return !string.IsNullOrEmpty(pack) && ResourcePackRegistry.Has("技能特效", pack);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// When AssetId is set, it is the only path tried: a failure there returns false without
    /// falling back to MountKey. Otherwise MountKey goes through the generic decode first and then
    /// through the model loader.
    /// </summary>
    private static bool TryDecodeMountFrames(WarRideOpPayload payload, int direction,
        out ImageTexture[] textures, out WasReader.FrameData[] frames)
    {
        textures = Array.Empty<ImageTexture>();
        frames = Array.Empty<WasReader.FrameData>();
        string assetId = (payload.AssetId ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(assetId))
        {
            return TryDecodeGenericFrames(assetId, direction, out textures, out frames);
        }

        string key = (payload.MountKey ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        if (TryDecodeGenericFrames(key, direction, out textures, out frames))
        {
            return true;
        }
        try
        {
            if (OfficialModelLoader.TryLoadAction(key, MountActionSlots, out LoadedModelAction action)
                && action.Body != null
                && action.Body.IsValid
                && action.Body.FrameNum > 0)
            {
                // Wraps any direction, including negative ones, into the range from 0 to
                // DirectionNum - 1. For example, -1 with 8 directions gives ((-1 % 8) + 8) % 8 =
                // 7, and 10 gives 2.
                int safeDirection = action.Body.DirectionNum > 0
                    ? ((direction % action.Body.DirectionNum) + action.Body.DirectionNum) % action.Body.DirectionNum
                    : 0;
                int frameCount = action.Body.FrameNum;
                var decodedTextures = new List<ImageTexture>(frameCount);
                var decodedFrames = new List<WasReader.FrameData>(frameCount);
                // A frame that is missing or has no image is skipped in both lists, so textures
                // and frames stay index-aligned but may number fewer than FrameNum.
                for (int i = 0; i < frameCount; i++)
                {
                    WasReader.FrameData? frame = action.Body.GetFrame(safeDirection, i);
                    if (frame is null || frame.Value.Img is null)
                    {
                        continue;
                    }
                    decodedFrames.Add(frame.Value);
                    decodedTextures.Add(ImageTexture.CreateFromImage(frame.Value.Img));
                }
                // If every frame was skipped, control falls through to return false.
                if (decodedTextures.Count > 0)
                {
                    textures = decodedTextures.ToArray();
                    frames = decodedFrames.ToArray();
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[Timeline.PAN12_WAR_RIDE] mount model decode fallback key='{key}': {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// 从 <see cref="WarAvatarEffectOpPayload"/> 取可解码资源 ID：
    /// <c>AssetId</c> 优先，回落 <c>EffectKey</c>。
    /// </summary>
    private static string ResolveAvatarCandidateAssetId(WarAvatarEffectOpPayload payload)
    {
        // AssetId wins whenever it is non-blank; otherwise the trimmed EffectKey is used, which
        // may be empty.
        string assetId = (payload.AssetId ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(assetId))
        {
            return assetId;
        }
        return (payload.EffectKey ?? string.Empty).Trim();
    }

    private static bool TryDecodeAvatarFrames(string assetId,
        out ImageTexture[] textures, out WasReader.FrameData[] frames)
    {
        // Avatar effects are always decoded for direction 0.
        return TryDecodeGenericFrames(assetId, 0, out textures, out frames);
    }

    /// <summary>
    /// 泛解码：handle 走 <see cref="WasAnimCache.GetOrDecode"/>，sha256 / wdfuid / 资源包路径走
    /// <see cref="WasAnimCache.GetOrDecodeSkillFx"/>，res:// 走官方素材帧。解不出一律 false。
    /// </summary>
    private static bool TryDecodeGenericFrames(string assetId, int direction,
        out ImageTexture[] textures, out WasReader.FrameData[] frames)
    {
        textures = Array.Empty<ImageTexture>();
        frames = Array.Empty<WasReader.FrameData>();
        if (string.IsNullOrWhiteSpace(assetId))
        {
            return false;
        }
        string id = assetId.Trim();
        // A negative direction becomes 0; larger values are passed to the cache unchanged.
        int safeDirection = Math.Max(0, direction);
        try
        {
            WasAnimCache.Entry? entry = null;
            // Uses the same prefix order as ProbeGenericAssetAvailable, so a probe and a decode of
            // the same id take the same branch.
            if (id.StartsWith("sha256:", StringComparison.Ordinal))
            {
                string sha256 = id[7..].Trim();
                if (!OfficialAssetLibrary.ContainsReference(sha256))
                {
                    return false;
                }
                OfficialAssetLibrary.Asset asset = OfficialAssetLibrary.Describe(sha256);
                if (!OfficialAssetLibrary.PackExists(asset.PackName))
                {
                    return false;
                }
                entry = WasAnimCache.GetOrDecodeSkillFx(asset.AssetPath, safeDirection, false);
            }
            else if (id.Length == 64 && OfficialAssetLibrary.ContainsReference(id))
            {
                OfficialAssetLibrary.Asset asset = OfficialAssetLibrary.Describe(id);
                if (!OfficialAssetLibrary.PackExists(asset.PackName))
                {
                    return false;
                }
                entry = WasAnimCache.GetOrDecodeSkillFx(asset.AssetPath, safeDirection, false);
            }
            else if (id.StartsWith("handle:", StringComparison.Ordinal))
            {
                entry = WasAnimCache.GetOrDecode(id, safeDirection);
            }
            else if (id.StartsWith("wdfuid:", StringComparison.Ordinal))
            {
                // A wdfuid id is passed to the cache whole, with its prefix still on.
                entry = WasAnimCache.GetOrDecodeSkillFx(id, safeDirection, false);
            }
            else
            {
                if (id.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
                {
                    // res:// assets load official kit frames directly; no frames means false.
                    ImageTexture[] officialFrames = BattleUnitLinkRenderer.TryLoadOfficialAssetFrames(id);
                    if (officialFrames.Length > 0)
                    {
                        textures = officialFrames;
                        // Official kit frames carry no frame metadata, so the frames array is
                        // empty; mounted sprites then fall back to Centered.
                        frames = Array.Empty<WasReader.FrameData>();
                        return true;
                    }
                    return false;
                }

                // An id that matches no branch and names no pack in the skill-effect category
                // leaves entry null, which leads to false.
                string? pack = ResourcePackRegistry.KeyFromAssetPath(id);
                if (!string.IsNullOrEmpty(pack)
                    && ResourcePackRegistry.Has("技能特效", pack))
                {
                    entry = WasAnimCache.GetOrDecodeSkillFx(id, safeDirection, false);
                }
            }
            if (entry is null || !entry.IsValid || entry.Textures is null || entry.Textures.Length == 0)
            {
                return false;
            }
            // Null textures are dropped. A frame is kept only when its index exists in
            // entry.Frames, so the frames array can be shorter than the textures array.
            var decodedTextures = new List<ImageTexture>(entry.Textures.Length);
            var decodedFrames = new List<WasReader.FrameData>(entry.Frames.Length);
            for (int i = 0; i < entry.Textures.Length; i++)
            {
                if (entry.Textures[i] is null)
                {
                    continue;
                }
                decodedTextures.Add(entry.Textures[i]);
                if (i < entry.Frames.Length)
                {
                    decodedFrames.Add(entry.Frames[i]);
                }
            }
            if (decodedTextures.Count == 0)
            {
                return false;
            }
            textures = decodedTextures.ToArray();
            frames = decodedFrames.ToArray();
            return true;
        }
        catch (Exception ex)
        {
            GameLog.W($"[Timeline.PAN12_ASSET] optional decode failed asset='{id}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Any earlier ride for the unit is restored first, so its model offset is undone before a new
    /// one is applied and is never stacked.
    /// </summary>
    private void MountRideVisual(BattleUnitEntity entity, WarRideEntry entry,
        ImageTexture[] textures, WasReader.FrameData[] frames)
    {
        RestoreRideVisualForUnit(entry.Unit);
        var sprite = new Sprite2D
        {
            Name = $"Pan12WarRide_{entry.Unit}",
            // 有帧元数据时按帧偏移从原点贴图；没有帧元数据时居中。
            Centered = frames.Length == 0,
            ShowBehindParent = true,
            ZIndex = -1,
            Position = Vector2.Zero
        };
        entity.AddChild(sprite);
        ApplySpriteFrame(sprite, textures, frames, 0d, MountFrameRateHz);
        // A non-finite OffsetY is treated as 0.
        float baseOffsetY = float.IsFinite(entry.OffsetY) ? entry.OffsetY : 0f;
        // Offsets of 0.001 or less are ignored. The model moves by minus OffsetY on the Y axis;
        // for example, OffsetY 12 moves it by -12, and restoring adds the same 12 back.
        if (Mathf.Abs(baseOffsetY) > 0.001f && GodotObject.IsInstanceValid(entity.Model) &&
            !entity.Model.IsQueuedForDeletion())
        {
            entity.Model.Position += new Vector2(0f, -baseOffsetY);
        }
        // These three metadata keys are set on mount and are the same ones
        // RestoreRideVisualForUnit removes.
        entity.SetMeta("pan12_war_ride_active", true);
        entity.SetMeta("pan12_war_ride_key", entry.MountKey);
        entity.SetMeta("pan12_war_ride_offset_y", baseOffsetY);
        // AppliedOffsetY stores the offset actually used, so a restore reverses exactly that
        // amount even if the state entry changes later.
        _rideVisuals[entry.Unit] = new RideVisual
        {
            Unit = entry.Unit,
            MountKey = entry.MountKey,
            Sprite = sprite,
            Textures = textures,
            Frames = frames,
            AppliedOffsetY = baseOffsetY,
            ElapsedSeconds = 0,
            Reversible = entry.Reversible
        };
    }

    /// <summary>
    /// Removing the entry first makes repeated calls no-ops, so the model offset is undone at most
    /// once per mount.
    /// </summary>
    private void RestoreRideVisualForUnit(int unitId)
    {
        if (!_rideVisuals.Remove(unitId, out RideVisual? visual))
        {
            return;
        }
        if (GodotObject.IsInstanceValid(visual.Sprite) && !visual.Sprite.IsQueuedForDeletion())
        {
            visual.Sprite.QueueFree();
        }
        // The entity is resolved directly instead of through ResolveSkinMountLiveEntity, so unit 0 and
        // a missing resolver (null via ?.) both skip the offset undo.
        BattleUnitEntity? entity = _resolve?.Invoke(unitId);
        if (entity is not null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
        {
            // Uses the same 0.001 threshold as MountRideVisual, so an offset that was skipped on
            // mount is also skipped on restore.
            if (Mathf.Abs(visual.AppliedOffsetY) > 0.001f &&
                GodotObject.IsInstanceValid(entity.Model) && !entity.Model.IsQueuedForDeletion())
            {
                entity.Model.Position += new Vector2(0f, visual.AppliedOffsetY);
            }
            if (entity.HasMeta("pan12_war_ride_active"))
            {
                entity.RemoveMeta("pan12_war_ride_active");
            }
            if (entity.HasMeta("pan12_war_ride_key"))
            {
                entity.RemoveMeta("pan12_war_ride_key");
            }
            if (entity.HasMeta("pan12_war_ride_offset_y"))
            {
                entity.RemoveMeta("pan12_war_ride_offset_y");
            }
        }
    }

    private void RestoreAllRideVisuals()
    {
        // Iterates over a snapshot of the keys because each restore removes its own entry.
        foreach (int unitId in _rideVisuals.Keys.ToArray())
        {
            RestoreRideVisualForUnit(unitId);
        }
        _rideVisuals.Clear();
    }

    private void MountAvatarEffectVisual(BattleUnitEntity entity, AvatarEffectEntry entry,
        ImageTexture[] textures, WasReader.FrameData[] frames)
    {
        // Visuals are keyed by (Unit, EffectId), so a unit holds at most one sprite per effect id
        // and mounting again replaces the old sprite.
        var key = (entry.Unit, entry.EffectId);
        FreeAvatarVisualByKey(key);
        var sprite = new Sprite2D
        {
            Name = $"Pan12AvatarFx_{entry.Unit}_{entry.EffectId}",
            // 同一坐标系：有帧元组走原点挂载，无元组保持 Sprite2D 默认 Centered=true。
            Centered = frames.Length == 0,
            Material = OfficialKitAssets.GetAdditiveMaterial(),
            ZAsRelative = false,
        };
        sprite.SetMeta("pan12_avatar_effect_id", entry.EffectId);
        sprite.SetMeta("pan12_avatar_effect_slot", entry.Slot);
        entity.AddChild(sprite);
        // The sprite is positioned before its first frame is applied, so it never draws at the
        // origin first.
        PositionAvatarEffectSprite(sprite, entity, entry.Slot);
        ApplySpriteFrame(sprite, textures, frames, 0d, AvatarEffectFrameRateHz);
        _avatarVisuals[key] = new AvatarEffectVisual
        {
            Unit = entry.Unit,
            EffectId = entry.EffectId,
            AssetId = !string.IsNullOrEmpty(entry.AssetId) ? entry.AssetId : entry.EffectKey,
            Slot = entry.Slot,
            Sprite = sprite,
            Textures = textures,
            Frames = frames,
            ElapsedSeconds = 0
        };
    }

    /// <summary>
    /// Slot names are matched case-insensitively. A "foot" effect sits at the entity origin, one
    /// layer below the entity's draw depth. A "frame" effect sits at the head-top offset minus 4;
    /// any other slot sits at the head-top offset minus AvatarHeadLiftPx. Both of those draw four
    /// layers above the entity. Depths are clamped to Godot's canvas z range of -4096 to 4096.
    /// </summary>
    private void PositionAvatarEffectSprite(Sprite2D sprite, BattleUnitEntity entity, string slot)
    {
        if (slot.Equals("foot", StringComparison.OrdinalIgnoreCase))
        {
            sprite.Position = Vector2.Zero;
            sprite.ZIndex = Math.Clamp(DrawDepth(entity) - 1, -4096, 4096);
            return;
        }
        float headY = entity.GetBubbleHeadTopOffsetY();
        float lift = slot.Equals("frame", StringComparison.OrdinalIgnoreCase)
            ? headY - 4f
            : headY - AvatarHeadLiftPx;
        sprite.Position = new Vector2(0f, lift);
        sprite.ZIndex = Math.Clamp(DrawDepth(entity) + 4, -4096, 4096);
    }

    /// <summary>
    /// Entries that have no matching visual are ignored by FreeAvatarVisualByKey.
    /// </summary>
    private void FreeAvatarEffectEntries(IReadOnlyList<AvatarEffectEntry> entries)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            FreeAvatarVisualByKey((entries[i].Unit, entries[i].EffectId));
        }
    }

    private void FreeAvatarEffectsForUnit(int unitId)
    {
        // The matching keys are copied to an array first because each free removes its own entry
        // from the dictionary.
        foreach (var key in _avatarVisuals.Keys.Where(k => k.Unit == unitId).ToArray())
        {
            FreeAvatarVisualByKey(key);
        }
    }

    private void FreeAvatarVisualByKey((int Unit, string EffectId) key)
    {
        // The entry is removed before the sprite is freed, so a missing key, or a second call,
        // does nothing.
        if (!_avatarVisuals.Remove(key, out AvatarEffectVisual? visual))
        {
            return;
        }
        if (GodotObject.IsInstanceValid(visual.Sprite) && !visual.Sprite.IsQueuedForDeletion())
        {
            visual.Sprite.QueueFree();
        }
    }

    private void FreeAllAvatarVisuals()
    {
        // Iterates over a key snapshot; the Clear below then empties the dictionary regardless of
        // what the loop removed.
        foreach (var key in _avatarVisuals.Keys.ToArray())
        {
            FreeAvatarVisualByKey(key);
        }
        _avatarVisuals.Clear();
    }
}
