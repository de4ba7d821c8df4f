/*
 * Holds two groups of TimelinePlayer helpers: support routines for the QTE and school gauge
 * overlay, and the ops that apply skill skins, war mounts and avatar effects to battle units. The
 * QTE helpers read typed values out of op JSON fields, format captions, size the pin and fall back
 * to fixed viewport sizes. The skin side shares one skin index across all instances behind
 * SharedSkinIndexGate. Each instance loads it lazily through EnsureSkillSkinIndexLoaded before
 * resolving any skin. Ride, avatar and snapshot methods first update _skinMountState, then bring
 * the node visuals in line with it, and end by calling SyncSkinMountPersistenceFlag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer
{
    #region 青云 QTE / 门派圆环

    /// <summary>
    /// Sets the flag when any QTE element still needs per-frame work: an active timer or visual in
    /// the state, a generic gauge, a live pin node or a _huanMoFxVisuals entry. It only turns
    /// processing on and never switches it off here.
    /// </summary>
    private void SyncSchoolQtePersistenceFlag()
    {
        _schoolQteHasPersistent = _schoolQteState.HasAnyActiveTimer
            || _schoolQteState.HasAnyActiveVisual
            || _genericGauges.Count > 0
            || IsNodeLive(_qtePin)
            || _huanMoFxVisuals.Count > 0;
        if (_schoolQteHasPersistent)
            SetProcess(true);
    }

    /// <summary>
    /// Returns null unless the resolver gives an entity that is still a valid object, is not queued
    /// for deletion and is inside the scene tree. A missing _resolve delegate also yields null, so
    /// callers can attach visuals without touching freed nodes.
    /// </summary>
    private BattleUnitEntity? ResolveSchoolQteLiveEntity(int unitId)
    {
        var entity = _resolve?.Invoke(unitId);
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsQueuedForDeletion() || !entity.IsInsideTree())
            return null;
        return entity;
    }

    /// <summary>
    /// Width comes from UIManager.GAME_W when positive. Otherwise it takes the visible viewport
    /// width, but only while this node is valid and in the tree and the width exceeds 120 px. In
    /// every other case it returns 1080.
    /// </summary>
    private float ResolveViewportWidth()
    {
        if (UIManager.GAME_W > 0)
            return UIManager.GAME_W;
        if (GodotObject.IsInstanceValid(this) && IsInsideTree())
        {
            var vp = GetViewport();
            if (vp != null)
            {
                var s = vp.GetVisibleRect().Size;
                if (s.X > 120f)
                    return s.X;
            }
        }
        return 1080f;
    }

    /// <summary>
    /// Same order as the width lookup: UIManager.GAME_H, then the viewport height above 120 px,
    /// then 720.
    /// </summary>
    private float ResolveViewportHeight()
    {
        if (UIManager.GAME_H > 0)
            return UIManager.GAME_H;
        if (GodotObject.IsInstanceValid(this) && IsInsideTree())
        {
            var vp = GetViewport();
            if (vp != null)
            {
                var s = vp.GetVisibleRect().Size;
                if (s.Y > 120f)
                    return s.Y;
            }
        }
        return 720f;
    }

    /// <summary>
    /// True only when window_ticks is present as a JSON number that fits in int32 and is zero or
    /// negative. A missing, non-numeric, fractional or out-of-range value returns false, so an
    /// explicit zero window is told apart from an absent one.
    /// </summary>
    private static bool IsExplicitZeroOrNegativeQteWindow(TimelineOp op)
    {
        if (!op.Fields.TryGetValue("window_ticks", out var el) || el.ValueKind != JsonValueKind.Number)
            return false;
        if (!el.TryGetInt32(out var w))
            return false;
        return w <= 0;
    }

    /// <summary>
    /// A positive SubValue overrides MaxValue. For example, SubValue 3 with MaxValue 10 gives 3,
    /// while SubValue 0 or null gives 10.
    /// </summary>
    private static int ResolveActionCountTotal(SchoolGaugeEntry entry)
    {
        if (entry.SubValue.HasValue && entry.SubValue.Value > 0)
            return entry.SubValue.Value;
        return entry.MaxValue;
    }

    /// <summary>
    /// Picks a short tag in three steps: Label if it is non-blank and at most 3 chars, else
    /// SchoolKey if at most 4 chars, else the fixed fallback text. A 4-char label therefore falls
    /// through to the key.
    /// </summary>
    private static string ResolveGaugeTag(SchoolGaugeEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.Label) && entry.Label.Length <= 3)
            return entry.Label;
        if (!string.IsNullOrWhiteSpace(entry.SchoolKey) && entry.SchoolKey.Length <= 4)
            return entry.SchoolKey;
        return "门派";
    }

    /// <summary>
    /// Uses invariant culture so the digits never pick up locale formatting. Value 3 and MaxValue 5
    /// with Label "气" give "气 3/5"; a blank label gives just "3/5".
    /// </summary>
    private static string FormatGenericGaugeCaption(SchoolGaugeEntry entry)
    {
        string bar = entry.Value.ToString(CultureInfo.InvariantCulture) + "/" + entry.MaxValue.ToString(CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(entry.Label))
            return bar;
        return entry.Label + " " + bar;
    }

    /// <summary>
    /// A blank prompt is replaced by the default text. The remaining time always shows one decimal,
    /// so 3 seconds becomes "3.0s".
    /// </summary>
    private static string FormatQteCaption(QtePromptEntry entry)
    {
        string prompt = string.IsNullOrWhiteSpace(entry.PromptText) ? "时机判定" : entry.PromptText;
        string remain = entry.RemainingSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        return prompt + " " + remain + "s";
    }

    /// <summary>
    /// Width is the base, plus 22 px when a warning icon is shown, plus the per-char width times
    /// the caption length, clamped to the min/max constants. An empty caption counts as 4 chars.
    /// Length counts UTF-16 units, so each CJK character counts as one.
    /// </summary>
    private static float EstimatePinWidth(string caption, bool hasWarningIcon)
    {
        int len = string.IsNullOrEmpty(caption) ? 4 : caption.Length;
        float icon = hasWarningIcon ? 22f : 0f;
        return Math.Clamp(PinBaseWidthPx + icon + len * PinCharWidthPx, PinMinWidthPx, PinMaxWidthPx);
    }

    /// <summary>
    /// Unlike ResolveSchoolQteLiveEntity, this does not require the node to be inside the tree.
    /// </summary>
    private static bool IsNodeLive(Node? node)
    {
        return node != null && GodotObject.IsInstanceValid(node) && !node.IsQueuedForDeletion();
    }

    /// <summary>
    /// Returns null when the key is missing, is not a JSON number, or does not fit an int32
    /// (fractional values included).
    /// </summary>
    private static int? TryReadSchoolQteInt(TimelineOp op, string key)
    {
        if (!op.Fields.TryGetValue(key, out var el) || el.ValueKind != JsonValueKind.Number)
            return null;
        if (!el.TryGetInt32(out var v))
            return null;
        return v;
    }

    /// <summary>
    /// Never returns null: a missing or non-string field gives an empty string, and any other value
    /// is trimmed.
    /// </summary>
    private static string TryReadSchoolQteString(TimelineOp op, string key)
    {
        if (!op.Fields.TryGetValue(key, out var el) || el.ValueKind != JsonValueKind.String)
            return string.Empty;
        return (el.GetString() ?? string.Empty).Trim();
    }

    #endregion

    #region 技能皮肤 / 坐骑动态

    public bool HasSkinMountPersistent => _skinMountHasPersistent;

    public SkillSkinAndMountState SkinMountState => _skinMountState;
    public SkillSkinIndex SkinIndex => _skinMountState.SkinIndex;

    /// <summary>Memory Sample API 与 TryLoadSkinIndexFromPackedWdf 共用进程级索引。</summary>
    public static void SetSharedSkillSkinIndex(SkillSkinIndex index)
    {
        // The lock keeps the index and the probe flag consistent across instances. A non-null
        // index marks the packed probe as done, so EnsureSkillSkinIndexLoaded will not read the
        // packed archive. Passing null clears both, which allows a later probe.
        lock (SharedSkinIndexGate)
        {
            _sharedSkinIndex = index;
            _sharedPackProbeAttempted = index != null;
        }
    }

    /// <summary>
    /// Affects only this instance, with null mapped to Empty. Setting _indexInitialized stops
    /// EnsureSkillSkinIndexLoaded from replacing this index with the shared one.
    /// </summary>
    public void SetSkillSkinIndex(SkillSkinIndex? index)
    {
        _skinMountState.SetSkinIndex(index ?? SkillSkinIndex.Empty);
        _indexInitialized = true;
    }

    /// <summary>
    /// A null or empty catalog installs Empty locally and leaves the shared index alone. Unlike the
    /// JSON and file loaders, any non-empty catalog is published to the shared index even if it
    /// yields zero entries. The return value reports whether entries exist.
    /// </summary>
    public bool LoadSkillSkinCatalog(GetSkillSkinCatalogResponseDto catalog)
    {
        if (catalog == null || catalog.Sets == null || catalog.Sets.Count == 0)
        {
            SetSkillSkinIndex(SkillSkinIndex.Empty);
            return false;
        }
        SkillSkinIndex index = SkillSkinIndex.FromSets(catalog.Sets);
        SetSharedSkillSkinIndex(index);
        SetSkillSkinIndex(index);
        GameLog.I($"[Timeline.PAN12_SKINS] loaded catalog sets={index.SetCount} entries={index.EntryCount}");
        return index.EntryCount > 0;
    }

    /// <summary>
    /// The parsed index is installed locally even when it is empty after an error. It is published
    /// to the shared index only when it has at least one entry.
    /// </summary>
    public bool LoadSkillSkinJson(string json, out string error)
    {
        SkillSkinIndex index = SkillSkinIndex.LoadFromJson(json, out error);
        SetSkillSkinIndex(index);
        if (index.EntryCount > 0)
        {
            SetSharedSkillSkinIndex(index);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same local-then-shared rule as LoadSkillSkinJson, with the index read from a file path.
    /// </summary>
    public bool LoadSkillSkinFromFile(string path, out string error)
    {
        SkillSkinIndex index = SkillSkinIndex.LoadFromFile(path, out error);
        SetSkillSkinIndex(index);
        if (index.EntryCount > 0)
        {
            SetSharedSkillSkinIndex(index);
            return true;
        }
        return false;
    }

    /// <summary>Lazy default-empty index when samples / harness did not inject one.</summary>
    public void EnsureSkillSkinIndexLoaded()
    {
        // Runs at most once per instance. Under the lock it copies the shared index and claims the
        // packed probe, and setting the flag inside the lock lets only one caller across all
        // instances probe. The probe itself runs outside the lock, and its result is published
        // only when it has entries. Otherwise this instance gets Empty and logs the absence once.
        if (_indexInitialized)
            return;
        _indexInitialized = true;

        SkillSkinIndex? shared;
        bool probe;
        lock (SharedSkinIndexGate)
        {
            shared = _sharedSkinIndex;
            probe = shared == null && !_sharedPackProbeAttempted;
            if (probe)
                _sharedPackProbeAttempted = true;
        }
        if (shared != null)
        {
            _skinMountState.SetSkinIndex(shared);
            return;
        }

        if (probe)
        {
            SkillSkinIndex probed = TryLoadSkinIndexFromPackedWdf();
            if (probed.EntryCount > 0)
            {
                lock (SharedSkinIndexGate)
                {
                    _sharedSkinIndex = probed;
                }
                _skinMountState.SetSkinIndex(probed);
                GameLog.I($"[Timeline.PAN12_SKINS] loaded packed index sets={probed.SetCount} entries={probed.EntryCount}");
                return;
            }
        }

        _skinMountState.SetSkinIndex(SkillSkinIndex.Empty);
        if (!_missingCatalogLogged)
        {
            _missingCatalogLogged = true;
            GameLog.D("[Timeline.PAN12_SKINS] skill_skins index unavailable; defaulting to empty index with base asset fallback");
        }
    }

    /// <summary>
    /// Diagnostic only: besides the lazy index load it changes no state and just logs whether the
    /// op's assets would resolve. Ops that carry a Clear flag always report unavailable.
    /// </summary>
    public void PrecheckSkinMountOp(TimelineOp? op)
    {
        if (op == null || string.IsNullOrWhiteSpace(op.Op))
            return;
        EnsureSkillSkinIndexLoaded();
        if (op.Op == "com_warride")
        {
            WarRideOpPayload payload = op.ReadPayload<WarRideOpPayload>();
            bool available = !payload.Clear && ProbeMountAvailable(payload);
            GameLog.D($"[Timeline.PAN12_PRECHECK] t={op.T} op=com_warride unit={payload.Unit} action='{payload.Action}' mount='{payload.MountKey}' asset='{payload.AssetId}' available={available}");
            return;
        }
        if (op.Op == "war_avatar_effect")
        {
            WarAvatarEffectOpPayload effect = op.ReadPayload<WarAvatarEffectOpPayload>();
            bool available = !effect.Clear && ProbeAvatarAssetAvailable(ResolveAvatarCandidateAssetId(effect));
            GameLog.D($"[Timeline.PAN12_PRECHECK] t={op.T} op=war_avatar_effect unit={effect.Unit} id='{effect.EffectId}' key='{effect.EffectKey}' asset='{effect.AssetId}' available={available}");
            return;
        }
        // fx ops read their base asset from fx_id, and anim/status ops from asset_id. Ops without
        // that field or without skin metadata are skipped. A draw_style of 2 is passed on as
        // pairedSpRows.
        if (op.Op is "fx" or "anim" or "status")
        {
            string baseField = op.Op == "fx" ? "fx_id" : "asset_id";
            if (!op.Fields.ContainsKey(baseField))
                return;
            if (!HasSkillSkinMetadata(op))
                return;
            int direction = TryReadSkinMountInt(op, "dir") ?? 0;
            bool pairedSpRows = TryReadSkinMountInt(op, "draw_style") == 2;
            int requiredDirections = ResolveRequiredDirections(op);
            int requiredMinFrames = ResolveRequiredMinFrames(op);
            SkinResolutionDecision decision = ResolveSkillSkinForOp(op, baseField, requiredDirections, direction, pairedSpRows, requiredMinFrames);
            GameLog.D($"[Timeline.PAN12_SKIN_PRECHECK] t={op.T} op={op.Op} unit={decision.Unit} base_mid={decision.BaseMid} set='{decision.RequestedSetId}' req_frames={requiredMinFrames} use_skin={decision.UseSkin} reason={decision.FallbackReason} diag='{decision.Diagnostic}'");
        }
    }

    /// <summary>
    /// The set id is the first non-empty of skill_skin_set_id, skin_set_id and set_id. The rule id
    /// comes from rule_skill_id, then skill_id. A positive requiredMinFrames argument wins over the
    /// op's own value. Wardrobe skins are synced first for a non-zero unit so the state sees them.
    /// Empty ids become null, negative direction counts become 0, and each candidate layer is
    /// checked through ProbeSkinLayer for the given direction.
    /// </summary>
    public SkinResolutionDecision ResolveSkillSkinForOp(
        TimelineOp op,
        string baseAssetField = "fx_id",
        int requiredDirections = 0,
        int direction = 0,
        bool pairedSpRows = false,
        int requiredMinFrames = 0)
    {
        EnsureSkillSkinIndexLoaded();
        int unitId = ResolveUnitIdFromOp(op);
        int baseMid = TryReadSkinMountInt(op, "base_mid") ?? 0;
        string setId = TryReadSkinMountOptionalString(op, "skill_skin_set_id");
        if (string.IsNullOrEmpty(setId))
            setId = TryReadSkinMountOptionalString(op, "skin_set_id");
        if (string.IsNullOrEmpty(setId))
            setId = TryReadSkinMountOptionalString(op, "set_id");
        string ruleSkillId = TryReadSkinMountOptionalString(op, "rule_skill_id");
        if (string.IsNullOrEmpty(ruleSkillId))
            ruleSkillId = TryReadSkinMountOptionalString(op, "skill_id");
        string baseAssetId = TryReadSkinMountOptionalString(op, baseAssetField);
        int effectiveMinFrames = requiredMinFrames > 0 ? requiredMinFrames : ResolveRequiredMinFrames(op);
        if (unitId != 0)
            SyncUnitWardrobeSkins(unitId);
        return _skinMountState.ResolveSkinForPlayback(
            unitId,
            baseMid,
            string.IsNullOrEmpty(setId) ? null : setId,
            baseAssetId,
            Math.Max(0, requiredDirections),
            string.IsNullOrEmpty(ruleSkillId) ? null : ruleSkillId,
            layer => ProbeSkinLayer(layer, direction, pairedSpRows),
            effectiveMinFrames);
    }

    /// <summary>
    /// Only the first selected layer is materialized. It needs max(layer.MaxRequiredFrameIndex + 1,
    /// requiredMinFrames) frames: an index of 7 with a required 5 gives 8. A direction mismatch
    /// counts only when more than one direction is needed and the probe reported a known, smaller
    /// count.
    /// </summary>
    public bool TryResolveSkillSkinImages(
        TimelineOp op,
        string baseAssetField,
        bool effect,
        int direction,
        bool pairedSpRows,
        out WasAnimCache.Entry? skinImages,
        out SkinResolutionDecision decision)
    {
        skinImages = null;
        int requiredDirections = ResolveRequiredDirections(op);
        int requiredMinFrames = ResolveRequiredMinFrames(op);
        decision = ResolveSkillSkinForOp(op, baseAssetField, requiredDirections, direction, pairedSpRows, requiredMinFrames);
        if (!decision.UseSkin || decision.SelectedLayers.Count == 0 || string.IsNullOrWhiteSpace(decision.EffectiveAssetId))
            return false;
        var layer = decision.SelectedLayers[0];
        int materializeMinFrames = Math.Max(layer.MaxRequiredFrameIndex + 1, requiredMinFrames);
        SkinCandidateProbe probe = ProbeSkinLayer(layer, direction, pairedSpRows, out var entry);
        if (!probe.AssetExists
            || !probe.DecodeSucceeded
            || entry == null
            || !entry.IsValid
            || (requiredDirections > 1 && probe.DirectionCount > 0 && probe.DirectionCount < requiredDirections)
            || probe.FrameCount < materializeMinFrames
            || entry.Frames == null
            || entry.Frames.Length < materializeMinFrames
            || entry.Textures == null
            || entry.Textures.Length < materializeMinFrames)
        {
            // The reason is the first failing check among missing asset, failed decode and
            // direction mismatch. Anything else, including an invalid entry or short frame or
            // texture arrays, is reported as a frame mismatch. The downgrade replaces the out
            // decision, so callers see the fallback.
            SkinFallbackReason reason = !probe.AssetExists
                ? SkinFallbackReason.AssetMissing
                : !probe.DecodeSucceeded
                    ? SkinFallbackReason.DecodeFailed
                    : requiredDirections > 1 && probe.DirectionCount > 0 && probe.DirectionCount < requiredDirections
                        ? SkinFallbackReason.DirectionMismatch
                        : SkinFallbackReason.FrameMismatch;
            string diagnostic = reason == SkinFallbackReason.FrameMismatch
                ? $"frame_mismatch:probe={probe.FrameCount} frames={entry?.Frames?.Length ?? 0} tex={entry?.Textures?.Length ?? 0} need={materializeMinFrames}"
                : probe.Error ?? "runtime_skin_sample_fallback";
            decision = _skinMountState.DowngradeLockedSkinToFallback(
                decision.Unit,
                decision.BaseMid,
                decision.RequestedSetId,
                decision.BaseAssetId,
                reason,
                diagnostic);
            GameLog.W($"[Timeline.PAN12_SKIN_FALLBACK] unit={decision.Unit} base_mid={decision.BaseMid} set='{decision.RequestedSetId}' reason={decision.FallbackReason} diag='{decision.Diagnostic}'");
            return false;
        }
        skinImages = entry;
        return true;
    }

    /// <summary>
    /// Tries the skin only when the op carries skin metadata. Otherwise, or when skin resolution
    /// fails, it returns the images for the op's base field value.
    /// </summary>
    public WasAnimCache.Entry? ResolveSkinOrBaseImages(TimelineOp op, string baseAssetField, bool effect, int direction, bool pairedSpRows = false)
    {
        if (HasSkillSkinMetadata(op) && TryResolveSkillSkinImages(op, baseAssetField, effect, direction, pairedSpRows, out WasAnimCache.Entry? skinImages, out _))
            return skinImages;
        return Images(S(op, baseAssetField), effect, direction, pairedSpRows);
    }

    /// <summary>
    /// Unit 0 is ignored. Clear, or an action of dismount, clear or off (any case), restores the
    /// on-foot visual.
    /// </summary>
    public void ApplyWarRideOp(TimelineOp? op)
    {
        if (op == null)
            return;
        WarRideOpPayload payload = op.ReadPayload<WarRideOpPayload>();
        if (payload.Unit == 0)
            return;
        if (payload.Clear || string.Equals(payload.Action, "dismount", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(payload.Action, "clear", StringComparison.OrdinalIgnoreCase) || string.Equals(payload.Action, "off", StringComparison.OrdinalIgnoreCase))
        {
            WarRideUpdateResult dismounted = _skinMountState.ApplyWarRideOp(payload, true);
            RestoreRideVisualForUnit(payload.Unit);
            SyncSkinMountPersistenceFlag();
            GameLog.I($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} action=dismount restored={dismounted.RestoredToFoot} changed={dismounted.Changed}");
            return;
        }
        BattleUnitEntity? entity = ResolveSkinMountLiveEntity(payload.Unit);
        // A missing, downed or terminal unit is recorded as dismounted in the state through a
        // Clear copy of the payload, so no mount lingers for it.
        if (entity == null || entity.IsDownDead || _terminal.Contains(payload.Unit))
        {
            RestoreRideVisualForUnit(payload.Unit);
            _skinMountState.ApplyWarRideOp(payload with { Clear = true, Action = "dismount" }, true);
            SyncSkinMountPersistenceFlag();
            GameLog.D($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} skipped (missing or downed entity)");
            return;
        }
        int direction = ResolveUnitDirection(payload.Unit, entity);
        // Frames are decoded for the unit's current direction before the state update, because the
        // state uses their success to accept or degrade the mount.
        bool mountFramesOk = TryDecodeMountFrames(payload, direction, out Godot.ImageTexture[] mountTex, out WasReader.FrameData[] mountFrames);
        WarRideUpdateResult update = _skinMountState.ApplyWarRideOp(payload, mountFramesOk);
        // Any rejected, degraded or non-mounted result puts the unit back on foot instead of
        // mounting partial visuals.
        if (!update.Accepted || update.DegradedFallback || update.Entry == null || !update.Entry.IsMounted)
        {
            RestoreRideVisualForUnit(payload.Unit);
            SyncSkinMountPersistenceFlag();
            GameLog.W($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} mount='{payload.MountKey}' asset='{payload.AssetId}' degraded=true reason='{update.Entry?.FallbackReason ?? "unavailable"}'");
            return;
        }
        MountRideVisual(entity, update.Entry, mountTex, mountFrames);
        SyncSkinMountPersistenceFlag();
        GameLog.I($"[Timeline.PAN12_WAR_RIDE] t={op.T} unit={payload.Unit} action='{payload.Action}' mount='{update.Entry.MountKey}' ride_id={update.Entry.RideId} offset_y={update.Entry.OffsetY:F1} reversible={update.Entry.Reversible} frames={mountTex.Length}");
    }

    public void RestoreReversibleMounts()
    {
        // The state returns the unit ids whose mounts it reverted, and each of these gets its
        // on-foot visual back.
        IReadOnlyList<int> reverted = _skinMountState.RestoreReversibleMounts();
        for (int i = 0; i < reverted.Count; i++)
        {
            RestoreRideVisualForUnit(reverted[i]);
        }
        SyncSkinMountPersistenceFlag();
    }

    public void OnSkinMountUnitDowned(int unit)
    {
        // Downing a unit drops its ride visual, its avatar effects and its state entry.
        if (unit == 0)
            return;
        RestoreRideVisualForUnit(unit);
        FreeAvatarEffectsForUnit(unit);
        _skinMountState.ClearUnit(unit);
        SyncSkinMountPersistenceFlag();
    }

    public void OnSkinMountUnitRevived(int unit)
    {
        // Revival performs the same full reset as downing, so a revived unit starts with no mount
        // or avatar effect.
        if (unit == 0)
            return;
        RestoreRideVisualForUnit(unit);
        FreeAvatarEffectsForUnit(unit);
        _skinMountState.ClearUnit(unit);
        SyncSkinMountPersistenceFlag();
    }

    public void ApplyWarAvatarEffectOp(TimelineOp? op)
    {
        if (op == null)
            return;
        WarAvatarEffectOpPayload payload = op.ReadPayload<WarAvatarEffectOpPayload>();
        if (payload.Unit == 0)
            return;
        // On Clear the state reports which entries it removed, and only those visuals are freed.
        if (payload.Clear)
        {
            AvatarEffectUpdateResult cleared = _skinMountState.ApplyWarAvatarEffectOp(payload, true);
            FreeAvatarEffectEntries(cleared.RemovedEntries);
            SyncSkinMountPersistenceFlag();
            GameLog.I($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} id='{payload.EffectId}' clear=true removed={cleared.RemovedEntries.Count}");
            return;
        }
        BattleUnitEntity? entity = ResolveSkinMountLiveEntity(payload.Unit);
        if (entity == null || entity.IsDownDead || _terminal.Contains(payload.Unit))
        {
            // For a missing or downed unit the state is told the frames failed, and any entries it
            // drops are freed.
            AvatarEffectUpdateResult no = _skinMountState.ApplyWarAvatarEffectOp(payload, false);
            FreeAvatarEffectEntries(no.RemovedEntries);
            SyncSkinMountPersistenceFlag();
            GameLog.D($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} skipped (missing or downed entity)");
            return;
        }
        string candidateAsset = ResolveAvatarCandidateAssetId(payload);
        bool framesOk = TryDecodeAvatarFrames(candidateAsset, out Godot.ImageTexture[] tex, out WasReader.FrameData[] frames);
        AvatarEffectUpdateResult update = _skinMountState.ApplyWarAvatarEffectOp(payload, framesOk);
        // Removed entries are freed before deciding whether to mount the new visual. This way a
        // replaced effect does not stay on screen even when the new one degrades.
        FreeAvatarEffectEntries(update.RemovedEntries);
        if (update.DegradedAndCompleted || !update.ShouldMountVisual || update.Entry == null)
        {
            SyncSkinMountPersistenceFlag();
            GameLog.W($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} id='{payload.EffectId}' key='{payload.EffectKey}' asset='{candidateAsset}' degraded_completed={update.DegradedAndCompleted}");
            return;
        }
        MountAvatarEffectVisual(entity, update.Entry, tex, frames);
        // Records the starting op tick only during playback and only for effects with a finite
        // duration.
        if (IsPlaying && !update.Entry.IsIndefinite)
            _avatarStartedOpTick = op.T;
        SyncSkinMountPersistenceFlag();
        GameLog.I($"[Timeline.PAN12_AVATAR_FX] t={op.T} unit={payload.Unit} id='{update.Entry.EffectId}' slot='{update.Entry.Slot}' loop={update.Entry.Loop} dur={update.Entry.DurationSeconds:F2}s frames={tex.Length}");
    }

    public void ApplySkinMountVisualSnapshot(BattleVisualSnapshotDto? snapshot)
    {
        // A full snapshot replaces everything; a null snapshot counts as not full.
        ApplySkinMountVisualSnapshot(snapshot, snapshot?.IsFull == true);
    }

    public void ApplySkinMountVisualSnapshot(BattleVisualSnapshotDto? snapshot, bool replaceAll)
    {
        EnsureSkillSkinIndexLoaded();
        // A full replace first removes every ride and avatar visual, the default set ids and the
        // avatar start tick, so nothing from before the snapshot survives.
        if (replaceAll)
        {
            RestoreAllRideVisuals();
            FreeAllAvatarVisuals();
            _snapshotDefaultSetIds.Clear();
            _avatarStartedOpTick = null;
        }
        if (snapshot == null)
        {
            // With no snapshot, a full replace clears all stances in the state, while a partial
            // one only resyncs the flag.
            if (replaceAll)
                _skinMountState.ApplyUnitStanceSnapshots(null, true, null, null);
            SyncSkinMountPersistenceFlag();
            return;
        }
        if (snapshot.UnitStances != null)
        {
            foreach (BattleUnitStanceSnapshotDto stance in snapshot.UnitStances)
            {
                // Stances with no unit number or a blank set id are skipped, so earlier defaults
                // for those units stay. Stored ids are trimmed.
                if (stance == null || stance.UnitNumber == 0 || string.IsNullOrWhiteSpace(stance.SkillSkinSetId))
                    continue;
                _snapshotDefaultSetIds[stance.UnitNumber] = stance.SkillSkinSetId.Trim();
            }
        }
        // The state applies the stances, checking mount keys and avatar assets through the probes.
        // Visuals are then rebuilt for every unit, since null is passed.
        _skinMountState.ApplyUnitStanceSnapshots(
            snapshot.UnitStances,
            replaceAll,
            ProbeMountKeyAvailable,
            ProbeAvatarAssetAvailable);
        ReconcileSkinMountVisualsFromState(null);
        SyncSkinMountPersistenceFlag();
    }

    public void ApplySkinMountUnitStanceSnapshotSingle(BattleUnitStanceSnapshotDto? stance)
    {
        // Merges one stance and never replaces the others. A blank set id keeps the unit's earlier
        // default, and only this unit's visuals are reconciled.
        if (stance == null || stance.UnitNumber == 0)
            return;
        EnsureSkillSkinIndexLoaded();
        if (!string.IsNullOrWhiteSpace(stance.SkillSkinSetId))
            _snapshotDefaultSetIds[stance.UnitNumber] = stance.SkillSkinSetId.Trim();
        _skinMountState.ApplyUnitStanceSnapshots(
            new[] { stance },
            false,
            ProbeMountKeyAvailable,
            ProbeAvatarAssetAvailable);
        ReconcileSkinMountVisualsFromState(stance.UnitNumber);
        SyncSkinMountPersistenceFlag();
    }

    #endregion
}
