/*
 * Plays movie emotes through a tiered lookup (custom slot, native action, substitute model, then
 * idle) and records which tier ran in public diagnostic properties. Shows and positions speech
 * bubbles, resolving the frame style from a hint or from the wardrobe JSON. Advances per-frame
 * simulation (movement, animation, alpha and grey tweens, flight blend, shadow) either from
 * Godot's _Process or from an external driver through Step. Exports and restores a full actor
 * snapshot, including remaining path and in-flight tweens, so a scene can be rebuilt mid-motion.
 * Also swaps or restores appearance and tears the node down.
 */
using Godot;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Wardrobe;
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// 剧情演员节点，保留官方 wasDataType 动作层结构。
/// </summary>
public partial class MovieActorNode : Node2D {
    #region 功能接口

    /// <summary>
    /// 播放剧情表情 —— 三级管线：
    /// <para>1) L3 自定义表情槽：指定 customEmoteId 且 MovieCustomEmoteSlotRegistry 命中 → 切该动作。</para>
    /// <para>2) L1 can-do：当前模型有原生动作动画 → 切动作。</para>
    /// <para>3) Substitute：MovieActorFallbackModelResolver 解析替代模型，执行同一动作槽。</para>
    /// <para>4) 全部失败：不切换表情动作，未移动时回到待机。</para>
    /// <para>LastEmoteLevel 记录最终使用的层级。</para>
    /// </summary>
    public MovieEmoteTier PlayEmote(
        MovieEmoteType emote,
        int attr = 0,
        string? customEmoteId = null,
        string? overrideText = null,
        MovieEmoteActorKind actorKind = MovieEmoteActorKind.Npc) {
        // Looked up before any tier runs because its PreferredAction feeds the candidate slot list
        // used by both the native and substitute tiers.
        MovieEmoteFallbackSpec fallback = MovieEmoteFallbackRegistry.Get(emote);
        // Computed once and passed unchanged to whichever tier activates, so every tier plays with
        // the same translated attribute.
        int officialEmoteAttr = ResolveOfficialEmoteAttr(actorKind, attr);

        // All diagnostic state is reset up front so values from a previous emote never survive
        // into this call's result, whichever tier returns.
        LastEmote = emote;
        LastEmoteAttr = attr;
        LastOfficialEmoteAttr = officialEmoteAttr;
        _lastEmoteActorKind = actorKind;
        CustomEmoteSlotHit = false;
        CustomEmoteAssetLoaded = false;
        LastCustomEmoteId = null;
        LastSubstituteShapeId = 0;
        LastSubstituteModelKey = null;
        LastEmoteBubbleText = string.Empty;
        LastEmoteBalloonIconId = 0;

        // ── L3: AIGC 自定义表情包（若调用方指定了 customEmoteId）──
        if (!string.IsNullOrWhiteSpace(customEmoteId)) {
            // CustomEmoteSlotHit is set as soon as a non-blank id is given, so it means a custom
            // slot was requested; CustomEmoteAssetLoaded is what tells whether it actually
            // resolved.
            string cid = customEmoteId.Trim();
            CustomEmoteSlotHit = true;
            LastCustomEmoteId = cid;
            LastAttemptedEmoteTier = MovieEmoteTier.CustomAigcSlot;
            // The null check guards against the registry reporting success with no action; in that
            // case control falls through to the native and substitute tiers.
            if (MovieCustomEmoteSlotRegistry.TryResolve(cid, out var customAction) && customAction != null) {
                CustomEmoteAssetLoaded = true;
                LastEmoteLevel = MovieEmoteTier.CustomAigcSlot;
                ActivateEmoteAnimation(customAction, attr, officialEmoteAttr);
                GameLog.D($"[MovieEmote·L3] actor={ActorId} emote={emote} custom={cid} loaded=true");
                return LastEmoteLevel;
            }
            // A failed custom lookup is not terminal: the same emote is retried below with the
            // actor's own candidate keys.
            GameLog.D($"[MovieEmote·L3] actor={ActorId} emote={emote} custom={cid} loaded=false -> try native/substitute");
        }

        // The same slot list is used for the native load and handed to the substitute resolver,
        // keeping both tiers on one action slot.
        string[] baseCandidates = BuildEmoteCandidateSlots(emote, fallback.PreferredAction);

        // ── L1 can-do：角色自带该表情动作 → 直接切 ──
        if (HasExplicitActionSupport(emote, baseCandidates) && TryLoadActionLayers(_candidateKeys, baseCandidates, out var loaded)) {
            // Both fields carry the same tier here; they only differ when a later tier was
            // attempted but nothing loaded.
            LastAttemptedEmoteTier = MovieEmoteTier.NativeAnimation;
            LastEmoteLevel = MovieEmoteTier.NativeAnimation;
            ActivateEmoteAnimation(loaded, attr, officialEmoteAttr);
            GameLog.D($"[MovieEmote·L1] actor={ActorId} emote={emote} attr={attr}(official={officialEmoteAttr}) key={loaded.ResolvedKey}");
            return LastEmoteLevel;
        }

        // ── 表情优先只取动作：原模型无该动作时替代模型仍必须执行同一动作槽 ──
        LastAttemptedEmoteTier = MovieEmoteTier.SubstituteModelAnimation;
        // Passes the actor's own shape, keys and dye bands so the resolver can choose a
        // replacement model and load the same action slots on it.
        if (MovieActorFallbackModelResolver.TryResolveSubstituteEmoteAction(
                PrimaryShapeId, DisplayName, _candidateKeys, emote, baseCandidates, _dyeBands,
                out MovieActorFallbackModelResolver.SubstituteResolution sub)) {
            LastEmoteLevel = MovieEmoteTier.SubstituteModelAnimation;
            LastSubstituteShapeId = sub.SubstituteShapeId;
            LastSubstituteModelKey = sub.SubstituteModelKey;
            ActivateEmoteAnimation(sub.LoadedAction, attr, officialEmoteAttr);
            GameLog.D($"[MovieEmote·Sub] actor={ActorId} shape={PrimaryShapeId} -> subShape={sub.SubstituteShapeId}({sub.SubstituteModelKey}) reason={sub.Reason} emote={emote} attr={attr}(official={officialEmoteAttr})");
            return LastEmoteLevel;
        }

        // ── 兜底：保持原模型待机，不播气泡 ──
        _playingEmote = false;
        // Clearing the emote flags stops a previous emote's animation from continuing to drive
        // frames after this call reports no tier.
        _activeEmoteAction = null;
        _emoteFrozenAtLastFrame = false;
        // 不把 LastEmote 清成 None（仍记录原始表情以便心跳/诊断），
        // 但 LastEmoteLevel 标记为 None，且不播任何气泡。
        LastEmoteLevel = MovieEmoteTier.None;
        // A walking actor keeps its walk animation; only a stationary one is switched back to
        // idle.
        if (!IsMoving) ApplyIdleAnimation();
        GameLog.D($"[MovieEmote·Idle] actor={ActorId} shape={PrimaryShapeId} emote={emote} 无可用动作资源，保持原模型待机（零假气泡）");
        return LastEmoteLevel;
    }

    public void SpeakBubble(
        string text,
        float? durationSec = null,
        string tone = "normal",
        string? bubbleBoxOverride = null,
        bool clearExisting = false,
        bool movieMode = true) {
        // Blank text returns before any state changes, so LastSpokenBubbleText keeps the previous
        // line.
        if (string.IsNullOrWhiteSpace(text))
            return;

        LastSpokenBubbleText = text;
        LastSpokenBubbleDurationSec = durationSec;

        if (clearExisting)
            ClearBubbles();

        // An explicit per-call override takes precedence over the actor's DefaultBubbleBox.
        OfficialBubbleFrameSelection.Choice frameChoice = ResolveBubbleFrameChoice(
            bubbleBoxOverride ?? DefaultBubbleBox);
        LastBubbleFrameChoice = frameChoice;
        BubbleManager.Instance?.Show(
            this, text, frameChoice, GetBubbleHeadTopOffsetY(),
            false, IsHero, durationSec, tone, movieMode);
    }

    /// <summary>
    /// Resolution order is: parseable choice value, then a catalog entry matched by name or
    /// resource id, then the wardrobe JSON. A hint of "0" skips straight to the wardrobe, and an
    /// unmatched hint also falls through to it.
    /// </summary>
    private OfficialBubbleFrameSelection.Choice ResolveBubbleFrameChoice(string? bubbleBoxHint) {
        if (!string.IsNullOrWhiteSpace(bubbleBoxHint)) {
            string hint = bubbleBoxHint.Trim();
            if (!string.Equals(hint, "0", StringComparison.Ordinal)) {
                OfficialBubbleFrameSelection.Choice parsed = default;
                if (OfficialBubbleFrameSelection.TryParseValue(hint, ref parsed))
                    return parsed;

                // Name matching ignores case, while resource ids compare as invariant-culture text
                // exactly, so "12" matches ResId 12 but "012" does not; entries with ResId 0 or
                // below never match by id.
                foreach (OfficialBubbleFrameCatalog.Entry entry in OfficialBubbleFrameCatalog.All) {
                    bool nameMatch = string.Equals(entry.Name, hint, StringComparison.OrdinalIgnoreCase);
                    bool resIdMatch = !nameMatch
                        && entry.ResId > 0
                        && string.Equals(entry.ResId.ToString(CultureInfo.InvariantCulture), hint, StringComparison.Ordinal);
                    if (nameMatch || resIdMatch)
                        return new OfficialBubbleFrameSelection.Choice(entry.Eid, 0);
                }
            }
        }

        // A missing or empty-object wardrobe yields the empty choice without parsing.
        if (string.IsNullOrWhiteSpace(WardrobeJson) || WardrobeJson == "{}")
            return OfficialBubbleFrameSelection.Empty;
        return OfficialBubbleFrameSelection.ParseFromWardrobeJson(WardrobeJson);
    }

    public void ClearBubbles() {
        BubbleManager.Instance?.ClearForTarget(this);
    }

    /// <summary>
    /// Returns a local Y (negative is upward) for placing a bubble above the head. For example a
    /// tallest frame Y of 90 caches -94 and returns -100 on the ground, and -140 while flying at
    /// 40px.
    /// </summary>
    public float GetBubbleHeadTopOffsetY() {
        // The cache is filled only when a reader with frames exists; otherwise it stays unset,
        // -110 is used for now, and the scan is retried on the next call.
        if (!_cachedBubbleHeadLocalTopY.HasValue) {
            var reader = _idleAction?.Body ?? _body?.Main;
            if (reader != null && reader.FrameNum > 0) {
                int maxHeadY = 0;
                int dirs = Math.Max(1, reader.DirectionNum);
                for (int dir = 0; dir < dirs; dir++) {
                    for (int frame = 0; frame < reader.FrameNum; frame++) {
                        WasReader.FrameData? fd = reader.GetFrame(dir, frame);
                        if (fd.HasValue && fd.Value.Y > maxHeadY)
                            maxHeadY = fd.Value.Y;
                    }
                }
                // Values of 20 or less fall back to -110 rather than placing the bubble almost at
                // the feet.
                _cachedBubbleHeadLocalTopY = maxHeadY > 20
                    ? -maxHeadY - 4f
                    : -110f;
            }
        }

        float localTopY = _cachedBubbleHeadLocalTopY ?? -110f;
        float flightLift = _flying ? _flyHeightPx : 0f;
        // Flight height is added on every call and is not cached, so the bubble follows takeoff
        // and landing.
        return localTopY - flightLift - 6f;
    }

    public bool ExternalStepOnly { get; set; }

    public override void _Process(double delta) {
        // When an external driver owns timing it calls Step instead, so skipping here keeps the
        // actor from advancing twice per frame.
        if (ExternalStepOnly) {
            return;
        }
        StepSimulation(delta);
    }

    public void Step(double dt) {
        StepSimulation(dt);
    }

    public void StepSimulation(double delta) {
        // Non-positive deltas do nothing, so Step(0) cannot be used to force a visual refresh.
        if (_cleanedUp || delta <= 0d) {
            return;
        }

        // Movement runs first so animation, flight offset and shadow all see this frame's position
        // and direction.
        StepMovementPhysics(delta);
        // When component views handle their own frame advance, the base animation step is skipped
        // to avoid advancing twice.
        if (!TickComponentViews(delta)) {
            StepAnimationPhysics(delta);
        }
        StepAlphaPhysics(delta);
        StepGreyPhysics(delta);
        StepFlyPhysics(delta);
        // Shadow sync runs last, after position and flight offset have been updated.
        SyncShadowTransform();
    }

    /// <summary>
    /// Raw official alpha is on a 0–256 scale: 128 becomes 0.5 and 300 clamps to 1. Any value above
    /// 1 is treated as raw even when the flag is false, so 2.0 becomes about 0.0078 rather than 1.
    /// </summary>
    public static float NormalizeOfficialAlpha(float rawAlpha, bool isRawOfficialScale = true) {
        if (isRawOfficialScale || rawAlpha > 1f) {
            return Mathf.Clamp(rawAlpha / 256f, 0f, 1f);
        }
        return Mathf.Clamp(rawAlpha, 0f, 1f);
    }

    /// <summary>
    /// Integer overload always treats its argument as raw official scale.
    /// </summary>
    public void SetAlpha(int rawOfficialAlpha, float durationSec = 0f) {
        SetAlphaNormalized(Mathf.Clamp(rawOfficialAlpha / 256f, 0f, 1f), durationSec);
    }

    public void SetAlphaOfficial(int rawOfficialAlpha = 256, float durationSec = 0f) {
        SetAlpha(rawOfficialAlpha, durationSec);
    }

    /// <summary>
    /// Float overload defaults to already-normalized input, which is how snapshot alpha values are
    /// passed back in RestoreActorState.
    /// </summary>
    public void SetAlpha(float targetAlpha, float durationSec = 0f, bool isRawOfficialScale = false) {
        SetAlphaNormalized(NormalizeOfficialAlpha(targetAlpha, isRawOfficialScale), durationSec);
    }

    private void SetAlphaNormalized(float clamped01, float durationSec) {
        float target = Mathf.Clamp(clamped01, 0f, 1f);
        // Durations of about a millisecond or less apply immediately and cancel any running tween.
        if (durationSec <= 0.001f) {
            _alphaTweenActive = false;
            _alphaStart = target;
            _alphaTarget = target;
            Modulate = ClassicColorRules.With(Modulate, target);
            return;
        }

        // A tween starts from the currently displayed alpha, so retargeting mid-tween continues
        // smoothly instead of jumping; StepAlphaPhysics then lerps it each frame.
        _alphaStart = Modulate.A;
        _alphaTarget = target;
        _alphaElapsed = 0d;
        _alphaDuration = durationSec;
        _alphaTweenActive = true;
    }

    public void SetGreyTo(float targetGrey01, int durationMs = 0) {
        float target = Mathf.Clamp(targetGrey01, 0f, 1f);
        // A duration of 0 or 1 ms applies instantly and cancels any running grey tween.
        if (durationMs <= 1) {
            _greyTweenActive = false;
            _greyStart = target;
            _greyTarget = target;
            _greyElapsed = 0d;
            _greyDuration = 0d;
            CurrentGrey01 = target;
            ApplyGreyVisual();
            return;
        }

        // Starts from the current grey level so a retarget mid-tween continues from where it is.
        _greyStart = CurrentGrey01;
        _greyTarget = target;
        _greyElapsed = 0d;
        _greyDuration = durationMs / 1000d;
        _greyTweenActive = true;
        // Applied immediately so the material reflects the starting value before the first step.
        ApplyGreyVisual();
    }

    /// <summary>
    /// Arrays placed in the snapshot are copies, so later changes to the live actor do not alter a
    /// saved snapshot.
    /// </summary>
    public MovieActorStateSnapshot ExportActorState() {
        Vector2[] remainingPath = Array.Empty<Vector2>();
        // Only waypoints not yet reached are exported, starting from the current path index.
        if (IsMoving && _movePathIndex < _movePath.Count) {
            int remainCount = _movePath.Count - _movePathIndex;
            remainingPath = new Vector2[remainCount];
            for (int i = 0; i < remainCount; i++) {
                remainingPath[i] = _movePath[_movePathIndex + i];
            }
        }

        // Tweens store remaining time rather than elapsed, so a restore can restart them with just
        // that remainder.
        double alphaRemainSec = _alphaTweenActive ? Math.Max(0d, _alphaDuration - _alphaElapsed) : 0d;
        double greyRemainSec = _greyTweenActive ? Math.Max(0d, _greyDuration - _greyElapsed) : 0d;
        // Base keys are preferred over current keys so a temporary model swap is not saved as the
        // actor's identity.
        string[] candidateKeys = _baseCandidateKeys.Length != 0
            ? (string[])_baseCandidateKeys.Clone()
            : _candidateKeys.Length != 0
                ? (string[])_candidateKeys.Clone()
                : Array.Empty<string>();

        return new MovieActorStateSnapshot(
            ActorId, IsHero, DisplayName, DisplayTitle, candidateKeys,
            _exactPosition, _currentDir, WardrobeJson,
            (float[]?)_dyeBands?.Clone(),
            _isHuasheng, _allowPlaceholder, _mapHeightPx,
            CurrentAlpha, _alphaTweenActive, _alphaTarget, alphaRemainSec,
            CurrentGrey01, _greyTweenActive, _greyTarget, greyRemainSec,
            _flying, _flyHeightPx,
            IsMoving && remainingPath.Length != 0, remainingPath, _moveSpeedPxPerSec,
            LastEmote, LastEmoteAttr, _playingEmote, _emoteFrozenAtLastFrame,
            Visible, DirectionVersion, MountShapeId, ColorStr, DefaultBubbleBox,
            _pendingMoveEndOfficialDir, _pendingMoveEndIsPlayerOrChar, _pendingMoveEndDirectionVersion,
            null, null,
            IsPlayerOrChar, AvatarSpec, Avt5, RideDescSpec, XuanKaSpec, NSColor,
            BlockType, OverrideWeaponShapeId, _explicitDismount, _basePrimaryShapeId);
    }

    /// <summary>
    /// Order matters: appearance and dye data are restored before mount and weapon, position and
    /// facing before flight, and movement before emote.
    /// </summary>
    public void RestoreActorState(MovieActorStateSnapshot snapshot) {
        if (snapshot == null) {
            return;
        }

        Visible = snapshot.IsVisible;
        DirectionVersion = snapshot.DirectionVersion;
        ColorStr = NormalizeOptionalText(snapshot.ColorStr);
        NSColor = NormalizeOptionalText(snapshot.NSColor);
        SetAvatarSpec(snapshot.AvatarSpec, snapshot.Avt5);
        RideDescSpec = NormalizeOptionalText(snapshot.RideDesc);
        TryParsePositiveInt(RideDescSpec, out int parsedRideDesc);
        ParsedRideDesc = parsedRideDesc;
        SetXuanKa(snapshot.XuanKa);
        SetBlockType(snapshot.BlockType);
        SetDefaultBubbleStyle(snapshot.BubbleBox);

        // NSColor dye bands are applied only when no dye bands are loaded and no ColorStr is set,
        // so an explicit color is never overridden.
        if (_dyeBands == null && string.IsNullOrWhiteSpace(ColorStr) && !string.IsNullOrWhiteSpace(NSColor)) {
            float[]? nsBands = ParseNSColorToDyeBands(NSColor);
            if (nsBands != null) {
                _dyeBands = nsBands;
                HasNSColorApplied = true;
            }
        }

        // Explicit dismount wins over a saved ride shape; with neither, any current mount is
        // cleared and components refresh unless a XuanKa spec is active.
        int rideShape = Math.Max(0, snapshot.RideShape);
        if (snapshot.ExplicitDismount) {
            SetMountShape(0, null);
        } else if (rideShape > 0) {
            SetMountShape(rideShape, null);
        } else if (MountShapeId != 0 || _explicitDismount) {
            _explicitDismount = false;
            MountShapeId = 0;
            if (!HasXuanKa) {
                RefreshComponentAppearanceAsync();
            }
        }

        // A saved weapon override is reapplied; otherwise any override the live actor has is
        // removed.
        if (snapshot.OverrideWeaponShapeId > 0) {
            SetTemporaryWeaponOverride(snapshot.OverrideWeaponShapeId);
        } else if (OverrideWeaponShapeId > 0) {
            ClearTemporaryWeaponOverride();
        }

        TeleportToWorld(snapshot.WorldPosition);
        SetFacingDir8(snapshot.Dir8);
        SetFlying(snapshot.IsFlying, snapshot.FlyHeightPx > 0f ? snapshot.FlyHeightPx : OfficialFlightVisuals.Height);

        // Alpha is first set instantly to the saved current value, then the remaining tween is
        // restarted from there toward its target.
        SetAlpha(snapshot.CurrentAlpha, 0f, false);
        if (snapshot.AlphaTweenActive && snapshot.AlphaRemainSec > 0.001) {
            SetAlpha(snapshot.AlphaTarget, (float)snapshot.AlphaRemainSec, false);
        }

        SetGreyTo(snapshot.CurrentGrey01, 0);
        if (snapshot.GreyTweenActive && snapshot.GreyRemainSec > 0.001) {
            // Remaining seconds are converted to milliseconds with a floor of 1, e.g. 0.25s
            // becomes 250ms, so a tween still in progress is not turned into an instant change.
            SetGreyTo(snapshot.GreyTarget01, Math.Max(1, (int)Math.Round(snapshot.GreyRemainSec * 1000d)));
        }

        Vector2[]? remainingPath = snapshot.RemainingMovePath;
        // A saved movement takes priority; an emote is replayed only when the actor was not
        // moving.
        if (snapshot.IsMoving && remainingPath != null && remainingPath.Length > 0) {
            ResumeRemainingPath(remainingPath, snapshot.MoveSpeedPxPerSec);
            if (snapshot.PendingMoveEndOfficialDir.HasValue) {
                SetMoveEndOfficialDir(
                    snapshot.PendingMoveEndOfficialDir,
                    snapshot.PendingMoveEndIsPlayerOrChar,
                    snapshot.PendingMoveEndDirectionVersion);
            }
        } else if (snapshot.PlayingEmote) {
            // Replays with default custom id and actor kind, so only the native and substitute
            // tiers can be reached.
            PlayEmote(snapshot.LastEmote, snapshot.LastEmoteAttr);
            // Set after PlayEmote so the saved frozen state is the last write.
            if (snapshot.EmoteFrozenAtLastFrame) {
                _emoteFrozenAtLastFrame = true;
            }
        }

        SyncShadowTransform();
    }

    /// <summary>
    /// Used by restore to continue a path mid-way.
    /// </summary>
    internal void ResumeRemainingPath(Vector2[] remainingPath, float speedPxPerSec) {
        if (remainingPath == null || remainingPath.Length == 0) {
            return;
        }

        // The arrival callback is dropped, so code waiting on the original move is not notified
        // when the resumed path finishes.
        _onArrivedCallback = null;
        _movePath.Clear();
        _movePath.AddRange(remainingPath);
        _movePathIndex = 0;
        // Speeds of 1 px/s or less fall back to 140.
        _moveSpeedPxPerSec = speedPxPerSec > 1f ? speedPxPerSec : 140f;
        // A* is enabled only when a grid exists and the grid region has a positive size on both
        // axes.
        _moveUseAStar = _astarGrid != null && _gridRegion.Size.X > 0 && _gridRegion.Size.Y > 0;
        _moveFinalTargetWorld = remainingPath[remainingPath.Length - 1];
        _playingEmote = false;
        _emoteFrozenAtLastFrame = false;
        IsMoving = true;

        // Facing is updated only when the first waypoint is not on top of the current position,
        // since normalizing a near-zero vector gives no usable direction.
        Vector2 toFirst = _movePath[0] - _exactPosition;
        if (toFirst.LengthSquared() > 0.0001f) {
            SetFacingDir8(CharacterEntity.VectorToDir(toFirst.Normalized()));
        }
        ApplyWalkAnimation();
    }

    /// <summary>
    /// Non-positive height means use the official default height; others are clamped between
    /// DefaultLabelBaseY and 120.
    /// </summary>
    public void SetFlying(bool flying, float heightPx = -1f) {
        bool flyingChanged = _flying != flying;
        // The ground Z index is captured only on takeoff from a fully landed state, so the sky
        // render order is never saved as the ground value.
        if (flying && !_flying && _flightBlend <= 0f) {
            _groundZ = ZIndex;
        }

        _flying = flying;
        float height = heightPx > 0f
            ? Mathf.Clamp(heightPx, DefaultLabelBaseY, 120f)
            : OfficialFlightVisuals.Height;
        _flyHeightPx = flying ? height : 0f;
        // The blend jumps straight to its end value here; StepFlyPhysics then keeps updating the
        // flight offset while flying.
        _flightBlend = flying ? 1f : 0f;
        if (!flying) {
            _flyElapsedSec = 0d;
        }

        ApplyFlyBodyOffset();
        // Mount animation restarts only on an actual change of flying state.
        if (flyingChanged && MountShapeId > 0) {
            _mountAnimElapsedSec = 0d;
            _mountFrame = 0;
        }

        // Refreshes the visible frame immediately instead of waiting for the next simulation step.
        if (!TickComponentViews(0d)) {
            ShowCurrentFrame();
        }
    }

    public void ChangeAppearance(
        string[] newCandidateKeys,
        int? officialDir = null,
        bool isPlayerOrChar = false,
        string? displayName = null,
        int? primaryShapeId = null) {
        // IsPlayerOrChar is only ever set here, never cleared by a later call passing false.
        if (isPlayerOrChar) {
            IsPlayerOrChar = true;
        }

        // Null or empty keys leave the model untouched, so the call can change only direction or
        // name.
        if (newCandidateKeys != null && newCandidateKeys.Length > 0) {
            _baseCandidateKeys = (string[])newCandidateKeys.Clone();
            _basePrimaryShapeId = primaryShapeId.HasValue && primaryShapeId.Value > 0
                ? primaryShapeId.Value
                : MovieActorFallbackModelResolver.ExtractShapeIdFromCandidateKeys(_baseCandidateKeys);
            // With a XuanKa spec active, only the base keys and shape id are recorded; the
            // displayed model is not reloaded.
            if (!HasXuanKa) {
                ClearComponents();
                _candidateKeys = (string[])_baseCandidateKeys.Clone();
                PrimaryShapeId = _basePrimaryShapeId;
                LoadBaseOverworldModel();
                RefreshComponentAppearanceAsync();
            }
        }

        // Direction uses the player flag if either the argument or the stored property is set.
        if (officialDir.HasValue) {
            SetDirectionOfficial(officialDir.Value, isPlayerOrChar || IsPlayerOrChar, 1);
        }

        // Head labels are rebuilt only when the trimmed name actually differs.
        if (!string.IsNullOrWhiteSpace(displayName)
            && !string.Equals(DisplayName, displayName.Trim(), StringComparison.Ordinal)) {
            DisplayName = displayName.Trim();
            SetupHeadLabels();
        }

        ShowCurrentFrame();
    }

    /// <summary>
    /// Each live argument overrides the value captured at initialization; when one is omitted, the
    /// initial value is used.
    /// </summary>
    public void RestoreHeroAppearance(
        string[]? liveHeroCandidateKeys = null,
        string? liveHeroName = null,
        string? liveColorStr = null,
        float[]? liveDyeBands = null,
        int? rideShape = null,
        int? officialDir = null,
        string? avt5Override = null,
        int? livePrimaryShapeId = null) {
        // Key priority is live keys, then initial keys, then current base keys.
        string[] heroKeys = liveHeroCandidateKeys != null && liveHeroCandidateKeys.Length > 0
            ? (string[])liveHeroCandidateKeys.Clone()
            : _initialCandidateKeys.Length != 0
                ? (string[])_initialCandidateKeys.Clone()
                : _baseCandidateKeys;

        if (!string.IsNullOrWhiteSpace(avt5Override)) {
            Avt5 = avt5Override.Trim();
        }

        _baseCandidateKeys = (string[])heroKeys.Clone();
        // Shape priority is a positive live id, then a positive initial id, then one extracted
        // from the chosen keys.
        _basePrimaryShapeId = livePrimaryShapeId.HasValue && livePrimaryShapeId.Value > 0
            ? livePrimaryShapeId.Value
            : _initialPrimaryShapeId > 0
                ? _initialPrimaryShapeId
                : MovieActorFallbackModelResolver.ExtractShapeIdFromCandidateKeys(_baseCandidateKeys);
        _candidateKeys = heroKeys;
        PrimaryShapeId = _basePrimaryShapeId;

        string heroName = !string.IsNullOrWhiteSpace(liveHeroName) ? liveHeroName.Trim() : _initialDisplayName;
        if (!string.Equals(DisplayName, heroName, StringComparison.Ordinal)) {
            DisplayName = heroName;
        }

        WardrobeJson = _initialWardrobeJson;
        ColorStr = liveColorStr != null ? NormalizeOptionalText(liveColorStr) : _initialColorStr;
        // Dye priority is live bands, then bands parsed from ColorStr, then the initial bands.
        _dyeBands = liveDyeBands != null
            ? (float[])liveDyeBands.Clone()
            : ColorStr != null
                ? ParseColorStrToDyeBands(ColorStr)
                : (float[]?)_initialDyeBands?.Clone();

        ClearTemporaryWeaponOverride();
        ClearComponents();
        LoadBaseOverworldModel();
        ApplyAvatarSpecVisuals();

        int effectiveRideShape = rideShape ?? _initialRideShape;
        // An explicit non-positive ride shape forces dismount even if the initial actor was
        // mounted, while null falls back to the initial ride shape; e.g. null with initial 5
        // mounts shape 5, and 0 dismounts.
        if (rideShape.HasValue && rideShape.Value <= 0) {
            SetMountShapeInternal(0, PrimaryShapeId, false);
        } else if (effectiveRideShape > 0) {
            SetMountShapeInternal(effectiveRideShape, PrimaryShapeId, false);
        } else {
            _explicitDismount = false;
            MountShapeId = 0;
        }

        if (officialDir.HasValue) {
            SetDirectionOfficial(officialDir.Value, true, 1);
        }

        // Components refresh only without a XuanKa spec.
        if (!HasXuanKa) {
            RefreshComponentAppearanceAsync();
        }

        SetupHeadLabels();
        ShowCurrentFrame();
    }

    #endregion

    #region 下层依赖物理系统

    /// <summary>
    /// Elapsed time accumulates and progress is clamped to 0–1; at 1 the tween stops with alpha
    /// exactly at the target.
    /// </summary>
    private void StepAlphaPhysics(double delta) {
        if (!_alphaTweenActive) {
            return;
        }

        _alphaElapsed += delta;
        // A near-zero duration is treated as already finished, avoiding division by zero.
        double progress = _alphaDuration > 0.0001d
            ? Math.Clamp(_alphaElapsed / _alphaDuration, 0d, 1d)
            : 1d;
        float currentAlpha = Mathf.Lerp(_alphaStart, _alphaTarget, (float)progress);
        Modulate = ClassicColorRules.With(Modulate, currentAlpha);

        if (progress >= 1d) {
            _alphaTweenActive = false;
        }
    }

    /// <summary>
    /// Same clamped linear progress as the alpha tween, applied to the grey level and its material.
    /// </summary>
    private void StepGreyPhysics(double delta) {
        if (!_greyTweenActive) {
            return;
        }

        _greyElapsed += delta;
        double progress = _greyDuration > 0.0001d
            ? Math.Clamp(_greyElapsed / _greyDuration, 0d, 1d)
            : 1d;
        CurrentGrey01 = Mathf.Lerp(_greyStart, _greyTarget, (float)progress);
        ApplyGreyVisual();

        if (progress >= 1d) {
            _greyTweenActive = false;
        }
    }

    /// <summary>
    /// The shader is cached statically and shared by all actors, and reloaded if the cached
    /// instance was freed; it stays null if the resource path does not exist.
    /// </summary>
    private static Shader? GetSharedGreyShader() {
        if (_sharedGreyShader != null && GodotObject.IsInstanceValid(_sharedGreyShader)) {
            return _sharedGreyShader;
        }

        if (ResourceLoader.Exists("res://client/shaders/battle_unit_material.gdshader")) {
            _sharedGreyShader = GD.Load<Shader>("res://client/shaders/battle_unit_material.gdshader");
        }

        return _sharedGreyShader;
    }

    /// <summary>
    /// Grey above 0.001 applies one per-actor shader material to body, mount, weapon and ornament
    /// sprites; otherwise the grey material is removed. If the shader cannot load, grey is simply
    /// not shown.
    /// </summary>
    private void ApplyGreyVisual() {
        bool useGreyShader = CurrentGrey01 > 0.001f;
        Material? targetMaterial = null;
        if (useGreyShader) {
            if (_greyMaterial == null || !GodotObject.IsInstanceValid(_greyMaterial)) {
                Shader? sharedShader = GetSharedGreyShader();
                if (sharedShader != null) {
                    _greyMaterial = new ShaderMaterial { Shader = sharedShader };
                    // Mode and color are set once when the material is created; intensity is
                    // updated on every call below.
                    _greyMaterial.SetShaderParameter("material_mode", 4);
                    _greyMaterial.SetShaderParameter("material_color", ClassicColorRules.WHITE);
                }
            }

            if (_greyMaterial != null && GodotObject.IsInstanceValid(_greyMaterial)) {
                _greyMaterial.SetShaderParameter("material_mode", 4);
                _greyMaterial.SetShaderParameter("material_intensity", CurrentGrey01);
                targetMaterial = _greyMaterial;
            }
        }

        if (_bodyRoot != null && GodotObject.IsInstanceValid(_bodyRoot)) {
            int childCount = _bodyRoot.GetChildCount();
            for (int i = 0; i < childCount; i++) {
                if (_bodyRoot.GetChild(i) is not Sprite2D spr) continue;
                if (!GodotObject.IsInstanceValid(spr)) continue;
                if (targetMaterial != null) {
                    spr.Material = targetMaterial;
                } else if (spr.Material == _greyMaterial) {
                    spr.Material = null;
                }
            }
        }
        ApplyGreyToSprite(_mountSprite, targetMaterial);
        ApplyGreyToSprite(_wpnSprite, targetMaterial);
        ApplyGreyToSprite(_wpn2Sprite, targetMaterial);
        ApplyGreyToSprite(_avatarOrnamentSprite, targetMaterial);
    }

    /// <summary>
    /// Same rule as the body loop for a single optional sprite.
    /// </summary>
    private void ApplyGreyToSprite(Sprite2D? spr, Material? targetMat) {
        if (spr == null || !GodotObject.IsInstanceValid(spr)) {
            return;
        }
        if (targetMat != null) {
            spr.Material = targetMat;
        } else if (spr.Material == _greyMaterial) {
            spr.Material = null;
        }
    }

    /// <summary>
    /// The blend moves toward its target at 1/Duration per second, so a full transition takes
    /// OfficialFlightVisuals.Duration seconds. Once settled on the ground it returns early without
    /// touching offsets.
    /// </summary>
    private void StepFlyPhysics(double delta) {
        float targetBlend = _flying ? 1f : 0f;
        if (Mathf.Abs(_flightBlend - targetBlend) <= 0.0001f) {
            if (!_flying) return;
        } else {
            // MoveToward never overshoots the target, so blend stays between 0 and 1.
            _flightBlend = Mathf.MoveToward(
                _flightBlend,
                targetBlend,
                (float)delta / OfficialFlightVisuals.Duration);
        }

        _flyElapsedSec += delta;
        ApplyFlyBodyOffset();
    }

    /// <summary>
    /// Offsets body and weapon roots upward by height times blend, e.g. 40px at blend 0.5 gives
    /// -20. Both roots share one offset and scale so the layers stay aligned.
    /// </summary>
    private void ApplyFlyBodyOffset() {
        Vector2 flyOffset = _flightBlend > 0f
            ? new Vector2(0f, -_flyHeightPx * _flightBlend)
            : Vector2.Zero;
        Vector2 flightScale = Vector2.One * FlightScale;
        if (_bodyRoot != null && GodotObject.IsInstanceValid(_bodyRoot)) {
            _bodyRoot.Position = flyOffset;
            _bodyRoot.Scale = flightScale;
        }

        if (_weaponRoot != null && GodotObject.IsInstanceValid(_weaponRoot)) {
            _weaponRoot.Position = flyOffset;
            _weaponRoot.Scale = flightScale;
        }

        UpdateComponentFlightTransforms();

        // Any nonzero blend draws in the sky order; only a fully landed actor returns to the
        // captured ground Z.
        int targetZ = _flightBlend > 0f ? SkyRenderOrder : _groundZ;
        if (ZIndex != targetZ) {
            ZIndex = targetZ;
        }
    }

    #endregion

    #region 资源管线与生命周期

    /// <summary>清场销毁本角色。</summary>
    public void Destroy() {
        // The _cleanedUp flag makes repeated calls no-ops and also stops StepSimulation.
        if (_cleanedUp) return;
        _cleanedUp = true;

        // Block release is reported before state is cleared so listeners still receive the live
        // actor.
        OnBlockReleased?.Invoke(this);
        _hasReportedBlock = false;
        _lastReportedBlockCell = null;

        OverrideWeaponShapeId = 0;
        _overrideBaseWeaponId = null;

        ClearComponents();

        _avatarWeaponIdle = null;
        _avatarWeaponWalk = null;
        _avatarOrnamentIdle = null;
        _avatarOrnamentWalk = null;

        _onArrivedCallback = null;
        _movePath.Clear();
        IsMoving = false;

        ClearBubbles();
        DestroyAuxiliaryVisuals();

        // Detaches from the parent immediately, then frees at the end of the frame.
        if (GodotObject.IsInstanceValid(this)) {
            GetParent()?.RemoveChild(this);
            QueueFree();
        }
    }

    /// <summary>
    /// Returns false on empty inputs, loader failure or an invalid body layer; weapon layers are
    /// optional.
    /// </summary>
    private bool TryLoadActionLayers(string[] candidateModelKeys, string[] actionSlots, out LoadedModelAction loaded) {
        loaded = null!;
        if (candidateModelKeys == null || candidateModelKeys.Length == 0 || actionSlots == null || actionSlots.Length == 0)
            return false;

        if (!OfficialModelLoader.TryLoadAction(candidateModelKeys, actionSlots, out loaded!, _dyeBands))
            return false;
        if (loaded.Body == null || !loaded.Body.IsValid)
            return false;

        // When the action loaded without weapon layers, a weapon-only load is tried for the same
        // resolved model and action slots.
        if (loaded.Weapon == null && loaded.SecondaryWeapon == null
            && !string.IsNullOrEmpty(loaded.ResolvedKey)
            && OfficialModelLoader.TryLoadWeaponOnly(
                    loaded.ResolvedKey,
                    actionSlots,
                    out WasReader? ww,
                    out WasReader? w2,
                    _dyeBands)) {
            // The body is kept and only the weapon layers are replaced by the weapon-only result.
            loaded = new LoadedModelAction(loaded.Body, ww, w2, loaded.ResolvedKey);
        }

        // If the weapon-only load fails, the action still succeeds with its body layer alone.
        return true;
    }
    #endregion
}
