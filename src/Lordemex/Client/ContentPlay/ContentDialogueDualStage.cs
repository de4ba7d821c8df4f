/*
 * Keeps two portrait seats above a dialogue box: a left seat for the player's side and a right
 * seat for other speakers, each with a portrait, a nameplate and a brightness tween. PresentLine
 * and PresentCompanionInterject pick a seat and assign the portrait, then brighten the speaker and
 * dim the other seat before calling Layout to place both seats above the box rect. A speaker's
 * side comes from an explicit side, a companion profile lookup, the leader's name, a remembered
 * side, or whichever seat is free. Interjections add keys to per-session sets that
 * IsOptionUnlockedByInterject later consults, backed by a static profile table keyed by both role
 * id and display name. Reset clears all of this, and Layout does nothing until the stage is
 * active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Lordemex.Client.ContentPlay;

/// <summary>
/// 双立绘常驻。
/// - left：玩家侧（队长/同行伙伴）
/// - right：对方（当前说话角色）
/// - 支持 [interject] 伙伴插嘴
/// </summary>
internal sealed partial class ContentDialogueDualStage
{
    /// <summary>
    /// Portraits taller than this are scaled down uniformly in LayoutSeat; shorter ones keep their
    /// native size.
    /// </summary>
    private const float MaxPortraitHeight = 256f;
    /// <summary>
    /// Widgets for one side. Slot is the parent of the portrait and the nameplate, so the modulate
    /// and scale tweened on Slot dim and enlarge all of them together.
    /// </summary>
    private sealed class SeatWidgets
    {
        public Control Slot = null!;
        public ClassicImage Portrait = null!;
        public DORSAREN.UI.OfficialKit.OfficialNineSlice NameplateBg = null!;
        public DORSAREN.UI.OfficialKit.OfficialRichText NameLabel = null!;
        /// <summary>
        /// LayoutSeat reads this to decide whether the slot is shown; AssignSeatPortrait sets it
        /// only from a texture with positive width and height.
        /// </summary>
        public bool HasPortrait;
        public Vector2 PortraitSize;
        /// <summary>
        /// Killed before each new brightness tween, so two tweens never drive the same slot at
        /// once.
        /// </summary>
        public Tween? LightingTween;
        /// <summary>
        /// An empty string means the seat is unoccupied; ResolveIsLeftSide tests this when deciding
        /// where an unknown speaker goes.
        /// </summary>
        public string CurrentSpeaker = "";
    }

    private readonly Control _root;
    private readonly SeatWidgets _leftSeat;
    private readonly SeatWidgets _rightSeat;

    public bool IsActive { get; private set; }

    public ContentDialogueDualStage(Control overlayRoot)
    {
        // The root ignores the mouse so clicks reach the controls underneath, and it stays hidden
        // until Activate.
        _root = new Control { Name = "ContentDialogueDualStage", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.Visible = false;
        // The initial box uses the fixed game size; Layout re-applies it with the actual screen
        // size on every pass.
        DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(_root, 0f, 0f, UIManager.GAME_W, UIManager.GAME_H);
        overlayRoot.AddChild(_root);

        _leftSeat = CreateSeat("LeftSeat", mirrorPortrait: false);
        // Only the right seat mirrors its portrait horizontally.
        _rightSeat = CreateSeat("RightSeat", mirrorPortrait: true);
    }

    private SeatWidgets CreateSeat(string name, bool mirrorPortrait)
    {
        var slot = new Control { Name = name, MouseFilter = Control.MouseFilterEnum.Ignore };
        slot.Visible = false;
        _root.AddChild(slot);

        var portrait = new ClassicImage
        {
            Name = name + "Portrait",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            FlipH = mirrorPortrait,
        };
        slot.AddChild(portrait);

        // The nameplate is created under the slot, so it moves, scales and dims with the seat.
        var baseNameplate = DORSAREN.UI.OfficialKit.OfficialSkinPresets.EnsureKitChild<DORSAREN.UI.OfficialKit.OfficialNineSlice>(
            slot,
            name + "PlateBg",
            "res://client/scripts/ui/official_kit/OfficialNineSlice.tscn");
        baseNameplate.FramePaths = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Frames(
            "res://client/assets/经典风格/官服新版经典/dialog_hd19/img_名字底板.tcp");
        baseNameplate.StretchFlag = 3;
        baseNameplate.PatchMargins = ContentDialogueBar.DialogueNameplatePatch;
        baseNameplate.TileCenter = false;
        baseNameplate.AlphaByte = 255;
        baseNameplate.BlockInput = false;
        baseNameplate.MouseFilter = Control.MouseFilterEnum.Ignore;
        baseNameplate.RefreshVisual();

        // The label starts with a placeholder 120x24 box inside the nameplate; LayoutSeat resizes
        // it to fill the plate on each pass.
        var nameLabel = DORSAREN.UI.OfficialKit.OfficialModalHelper.CreateRichLabel(
            baseNameplate,
            name + "Name",
            0f, 0f, 120f, 24f,
            "",
            16,
            1,
            true,
            0xFFD966,
            1);
        nameLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

        return new SeatWidgets
        {
            Slot = slot,
            Portrait = portrait,
            NameplateBg = baseNameplate,
            NameLabel = nameLabel,
        };
    }

    /// <summary>
    /// Only shows the root; each seat stays hidden until LayoutSeat finds a portrait for it.
    /// </summary>
    public void Activate()
    {
        IsActive = true;
        _root.Visible = true;
    }

    /// <summary>
    /// Unlike Reset, this keeps IsActive, seat contents, side memory and unlocks, so a later
    /// Activate and Layout bring back the same portraits.
    /// </summary>
    public void HideVisuals()
    {
        _root.Visible = false;
        ContentDarkCinemaOverlay.ResetPortraitMood(_leftSeat.Portrait);
        ContentDarkCinemaOverlay.ResetPortraitMood(_rightSeat.Portrait);
    }

    /// <summary>
    /// Clears all per-scene state: side memory, unlocked keys and choice ids, the last active seat,
    /// and both seats.
    /// </summary>
    public void Reset()
    {
        IsActive = false;
        _root.Visible = false;
        _lastActiveSeat = null;
        _unlockedInterjectKeys.Clear();
        _unlockedChoiceIds.Clear();
        _roleSideMemory.Clear();
        ClearSeat(_leftSeat);
        ClearSeat(_rightSeat);
    }

    /// <summary>
    /// The tween is killed first so it cannot write modulate or scale back onto the slot after the
    /// clear.
    /// </summary>
    private static void ClearSeat(SeatWidgets seat)
    {
        seat.LightingTween?.Kill();
        seat.LightingTween = null;
        seat.Slot.Visible = false;
        ContentDarkCinemaOverlay.ResetPortraitMood(seat.Portrait);
        seat.Portrait.Texture = null;
        seat.CurrentSpeaker = "";
        seat.HasPortrait = false;
        seat.PortraitSize = Vector2.Zero;
    }

    /// <summary>
    /// 说话侧提亮、对侧压暗；faceEmo 时说话侧立绘从脚下轻微放大（Slot 轴心在底部中点）。
    /// </summary>
    private void ApplySeatBrightness(SeatWidgets seat, float brightness, bool faceEmo)
    {
        seat.LightingTween?.Kill();
        // The brightness drives only the RGB of the modulate, with alpha fixed at 1, so a seat is
        // darkened but never faded out.
        var b = Math.Clamp(brightness, 0f, 1f);
        var scale = faceEmo ? 1.03f : 1f;
        // Tweens need the node in the scene tree, so outside it the target values are applied at
        // once.
        if (!_root.IsInsideTree())
        {
            seat.Slot.Modulate = new Color(b, b, b, 1f);
            seat.Slot.Scale = new Vector2(scale, scale);
            seat.LightingTween = null;
            return;
        }
        // Modulate and scale animate together over 0.18 s. Scale eases around the bottom-centre
        // pivot set in LayoutSeat, so the 1.03 enlargement grows upward from the portrait's feet.
        var tw = _root.CreateTween();
        tw.SetParallel(true);
        tw.TweenProperty(seat.Slot, "modulate", new Color(b, b, b, 1f), 0.18);
        tw.TweenProperty(seat.Slot, "scale", new Vector2(scale, scale), 0.18)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        seat.LightingTween = tw;
    }

    /// <summary>
    /// Ids are trimmed and compared case-insensitively; blank ids are ignored.
    /// </summary>
    public void RegisterUnlockedChoiceId(string? choiceId)
    {
        if (!string.IsNullOrWhiteSpace(choiceId))
            _unlockedChoiceIds.Add(choiceId.Trim());
    }

    /// <summary>
    /// All three collections compare keys case-insensitively and are emptied only by Reset.
    /// </summary>
    private readonly HashSet<string> _unlockedInterjectKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _unlockedChoiceIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a speaker name to "left" or "right". ResolveIsLeftSide and PreloadSeat write it.
    /// </summary>
    private readonly Dictionary<string, string> _roleSideMemory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>每剧小队成员固定 seat（左/右），避免 [NPC] 行在逗号行之间例外跳边。</summary>
    public bool ResolveIsLeftSide(string? roleId, string? speakerName)
    {
        // Checks run in order: profile by role id, profile by speaker name, leader name,
        // remembered side, free-seat rule, then default right. Only the last two record memory.
        if (!string.IsNullOrWhiteSpace(roleId) && IsCompanionOrHero(roleId))
            return true;
        if (!string.IsNullOrWhiteSpace(speakerName) && IsCompanionOrHero(speakerName))
            return true;
        var leaderName = ResolveLeaderNameHint();
        // ResolveLeaderNameHint falls back to a fixed name, so this compares against some name on
        // every call.
        if (!string.IsNullOrWhiteSpace(leaderName)
            && string.Equals(speakerName, leaderName, StringComparison.OrdinalIgnoreCase))
            return true;
        // A remembered side wins over the free-seat rule, so a speaker seated once keeps that side
        // for the rest of the scene.
        if (!string.IsNullOrWhiteSpace(speakerName)
            && _roleSideMemory.TryGetValue(speakerName, out var remembered))
            return string.Equals(remembered, "left", StringComparison.Ordinal);

        // 未识别主公/剧中角色：优先补空左 seat；两侧都占时暂按右侧剧情角色处理并登记记忆。
        if (!string.IsNullOrWhiteSpace(_rightSeat.CurrentSpeaker)
            && !string.Equals(_rightSeat.CurrentSpeaker, speakerName, StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(_leftSeat.CurrentSpeaker))
        {
            // Example: the right seat shows A, the left is empty, and unknown B speaks. B is
            // stored as left and true is returned, and the memory lookup above keeps B on the left
            // afterwards.
            if (!string.IsNullOrWhiteSpace(speakerName))
                _roleSideMemory[speakerName] = "left";
            return true;
        }

        // Reached when the left seat is taken, the right seat is empty, or the right seat already
        // holds this speaker. The speaker goes right and is remembered there.
        if (!string.IsNullOrWhiteSpace(speakerName))
            _roleSideMemory[speakerName] = "right";
        return false;
    }

    /// <summary>黑幕对白行开始用字前 · 载入说话人立绘并挂到约定侧别。</summary>
    public void PreloadSeat(bool isLeft, string? speakerName, Texture2D? portraitTex)
    {
        // With neither a name nor a texture there is nothing to load.
        if (string.IsNullOrWhiteSpace(speakerName) && portraitTex == null)
            return;
        var seat = isLeft ? _leftSeat : _rightSeat;
        // A blank name with a texture keeps the seat's current speaker name and only swaps the
        // image.
        var resolvedName = string.IsNullOrWhiteSpace(speakerName)
            ? seat.CurrentSpeaker
            : speakerName.Trim();
        // Recording the side means a later ResolveIsLeftSide for this name returns the preloaded
        // side, unless the profile or leader checks decide first.
        if (!string.IsNullOrWhiteSpace(resolvedName))
            _roleSideMemory[resolvedName] = isLeft ? "left" : "right";
        AssignSeatPortrait(seat, resolvedName, portraitTex);
    }

    public void PresentLine(string? speakerName, string? roleId, Texture2D? portraitTex, string spokenText, Rect2 boxRect, float screenW, float screenH, bool dimOpponentTo35 = false, string? explicitSide = null)
    {
        // Activating first ensures the Layout call at the end is not skipped.
        Activate();

        // Lines with no speaker dim both seats to 0.55 without enlarging either, and leave their
        // portraits unchanged.
        if (string.IsNullOrWhiteSpace(speakerName))
        {
            ApplySeatBrightness(_leftSeat, 0.55f, faceEmo: false);
            ApplySeatBrightness(_rightSeat, 0.55f, faceEmo: false);
            Layout(boxRect, screenW, screenH);
            return;
        }

        // A trimmed, case-insensitive "left" or "right" overrides resolution. Any other value
        // falls through to ResolveIsLeftSide, which may record side memory.
        var explicit1 = (explicitSide ?? string.Empty).Trim().ToLowerInvariant();
        var isLeftSide = explicit1 == "left" || (explicit1 != "right" && ResolveIsLeftSide(roleId, speakerName));
        var active = isLeftSide ? _leftSeat : _rightSeat;
        var inactive = isLeftSide ? _rightSeat : _leftSeat;

        // Remembered so that ApplySeatPortraitMood's default side targets the seat of the latest
        // speaker.
        _lastActiveSeat = active;
        AssignSeatPortrait(active, speakerName, portraitTex);

        // 左侧尚无立绘时，用队长立绘补位
        if (inactive == _leftSeat && !inactive.HasPortrait)
        {
            // The leader texture comes from the party leader's model key, then the first stored
            // character's model, then the leader's name. It is assigned only when one is found.
            var (npcName, npcTex) = ResolveLeaderPortraitAndName();
            if (npcTex != null)
                AssignSeatPortrait(inactive, npcName, npcTex);
        }

        // The speaker goes to full brightness with a 1.03 scale. The other seat is dimmed only if
        // it has a portrait: to 0.35 when dimOpponentTo35 is set, otherwise 0.55.
        ApplySeatBrightness(active, brightness: 1f, faceEmo: true);
        if (inactive.HasPortrait)
            ApplySeatBrightness(inactive, brightness: dimOpponentTo35 ? 0.35f : 0.55f, faceEmo: false);

        Layout(boxRect, screenW, screenH);
    }

    /// <summary>
    /// 插嘴不覆盖主对白；左侧亮起插嘴伙伴，右侧变暗。
    /// </summary>
    public void PresentCompanionInterject(string? roleId, string? speakerName, string text, Texture2D? portraitTex, Rect2 boxRect, float screenW, float screenH, string? customTagOverride = null)
    {
        // The display name prefers the given speaker name, then the profile's name, then a fixed
        // fallback.
        var profile = FindProfile(roleId, speakerName);
        var displayName = !string.IsNullOrWhiteSpace(speakerName) ? speakerName! : profile?.NameZh ?? "同行伙伴";
        // Unlocking happens before the IsActive check, so interjections that arrive after the
        // dialogue ends still unlock options.
        RegisterUnlockedInterject(roleId, displayName, profile);

        // 对白已结束（允许选项）：仅解锁，不再在左侧实体 slot 盖插嘴演出。
        if (!IsActive)
            return;

        _lastActiveSeat = _leftSeat;

        // The interjector always takes the left seat, whatever the side memory says. Its texture
        // is the given one, else a portrait loaded by display name, else one loaded by the
        // profile's name.
        AssignSeatPortrait(_leftSeat, displayName, portraitTex ?? TryResolveRolePortrait(roleId, displayName));
        ApplySeatBrightness(_leftSeat, brightness: 1f, faceEmo: true);

        // During an interjection the right seat is always dimmed to 0.35.
        if (_rightSeat.HasPortrait)
            ApplySeatBrightness(_rightSeat, brightness: 0.35f, faceEmo: false);

        Layout(boxRect, screenW, screenH);
    }

    /// <summary>
    /// Three tests in order: a registered choice id, then a profile-specific keyword match, then
    /// generic keywords. The first two can leave matchedProfile null when no unlocked key names a
    /// known profile.
    /// </summary>
    public bool IsOptionUnlockedByInterject(string optionId, string optionText, out CompanionCheckProfile? matchedProfile)
    {
        matchedProfile = null;
        if (!string.IsNullOrWhiteSpace(optionId) && _unlockedChoiceIds.Contains(optionId.Trim()))
        {
            matchedProfile = ProfilesByKey.Values.FirstOrDefault(p =>
                _unlockedInterjectKeys.Contains(p.RoleId) || _unlockedInterjectKeys.Contains(p.NameZh));
            return true;
        }
        // With no unlocked keys, only the choice-id path above can unlock an option.
        if (_unlockedInterjectKeys.Count == 0)
            return false;

        // Each profile is stored under two keys, so Distinct (record equality) visits each one
        // once.
        foreach (var profile in ProfilesByKey.Values.Distinct())
        {
            if (!_unlockedInterjectKeys.Contains(profile.RoleId) && !_unlockedInterjectKeys.Contains(profile.NameZh))
                continue;
            // A profile matches if the option text contains its name or an unlock keyword
            // (ordinal), or the option id contains a keyword (ignoring case).
            if (!MatchesProfileOption(profile, optionId, optionText))
                continue;
            matchedProfile = profile;
            return true;
        }

        // 常用 break/interject：在解锁状态下也视为命中
        if (optionText.Contains("借势", StringComparison.Ordinal)
            || optionText.Contains("破局", StringComparison.Ordinal)
            || optionId.Contains("interject", StringComparison.OrdinalIgnoreCase)
            || optionId.Contains("break", StringComparison.OrdinalIgnoreCase))
        {
            // Generic words accept the option whenever any key is unlocked, even a speaker name
            // that matches no profile; matchedProfile is then null.
            matchedProfile = ProfilesByKey.Values.FirstOrDefault(p =>
                _unlockedInterjectKeys.Contains(p.RoleId) || _unlockedInterjectKeys.Contains(p.NameZh));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Stateless and independent of unlocks. It checks three text keywords beyond the generic set
    /// used above, and only the "interject" id marker.
    /// </summary>
    public static bool LooksLikeSpecialBreakthroughOption(string optionId, string optionText)
    {
        return optionText.Contains("借势", StringComparison.Ordinal)
               || optionText.Contains("破局", StringComparison.Ordinal)
               || optionText.Contains("识破", StringComparison.Ordinal)
               || optionText.Contains("莽念", StringComparison.Ordinal)
               || optionText.Contains("攻心", StringComparison.Ordinal)
               || optionId.Contains("interject", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Up to four keys are added. Passing a profile adds both its role id and its name, so later
    /// checks can match either one.
    /// </summary>
    public void RegisterUnlockedInterject(string? roleId, string? speakerName, CompanionCheckProfile? profile = null)
    {
        if (!string.IsNullOrWhiteSpace(roleId))
            _unlockedInterjectKeys.Add(roleId.Trim());
        if (!string.IsNullOrWhiteSpace(speakerName))
            _unlockedInterjectKeys.Add(speakerName.Trim());
        if (profile is not null)
        {
            _unlockedInterjectKeys.Add(profile.RoleId);
            _unlockedInterjectKeys.Add(profile.NameZh);
        }
    }

    /// <summary>
    /// 隔空读心等演出：对对侧立绘叠加黑幕色情绪（absorber / echo_reader / ally_sync）。
    /// </summary>
    public void ApplySeatPortraitMood(string? mood, string? side, string? eyeGlowHex, string? eyeOffsetUv)
    {
        // Side defaults to "speaker". "both", "left" and "right" pick seats directly. Any other
        // value targets the last active seat, or the right seat when it has a portrait and
        // otherwise the left.
        var sideKey = (side ?? "speaker").Trim().ToLowerInvariant();
        if (sideKey == "both")
        {
            ContentDarkCinemaOverlay.ApplyPortraitMood(_leftSeat.Portrait, mood, eyeGlowHex, eyeOffsetUv, _root);
            ContentDarkCinemaOverlay.ApplyPortraitMood(_rightSeat.Portrait, mood, eyeGlowHex, eyeOffsetUv, _root);
            return;
        }

        if (sideKey == "left")
        {
            ContentDarkCinemaOverlay.ApplyPortraitMood(_leftSeat.Portrait, mood, eyeGlowHex, eyeOffsetUv, _root);
            return;
        }

        if (sideKey == "right")
        {
            ContentDarkCinemaOverlay.ApplyPortraitMood(_rightSeat.Portrait, mood, eyeGlowHex, eyeOffsetUv, _root);
            return;
        }

        var target = (_lastActiveSeat ?? (_rightSeat.HasPortrait ? _rightSeat : _leftSeat)).Portrait;
        ContentDarkCinemaOverlay.ApplyPortraitMood(target, mood, eyeGlowHex, eyeOffsetUv, _root);
    }

    /// <summary>
    /// Set by PresentLine and PresentCompanionInterject, and cleared by Reset.
    /// </summary>
    private SeatWidgets? _lastActiveSeat;
    public void Layout(Rect2 boxRect, float screenW, float screenH)
    {
        // Does nothing until activated; PresentLine activates the stage itself before calling
        // this.
        if (!IsActive)
            return;

        DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(_root, 0f, 0f, screenW, screenH);

        var boxLeft = boxRect.Position.X;
        var boxRight = boxRect.End.X;
        var boxTop = boxRect.Position.Y;

        LayoutSeat(_leftSeat, isLeft: true, boxLeft, boxRight, boxTop, screenW, screenH);
        LayoutSeat(_rightSeat, isLeft: false, boxLeft, boxRight, boxTop, screenW, screenH);
    }

    private void LayoutSeat(SeatWidgets seat, bool isLeft, float boxLeft, float boxRight, float boxTop, float screenW, float screenH)
    {
        if (!seat.HasPortrait)
        {
            seat.Slot.Visible = false;
            return;
        }

        var sz = seat.PortraitSize;
        // Example: a 200x400 portrait gets a scale of 0.64 and is drawn at 128x256.
        var scale = sz.Y > MaxPortraitHeight ? MaxPortraitHeight / sz.Y : 1f;
        var pw = MathF.Round(sz.X * scale);
        var ph = MathF.Round(sz.Y * scale);

        const float margin = 6f;
        var minX = boxLeft + margin;
        // maxX is never below minX, so the Clamp bounds stay valid even when the portrait is wider
        // than the box.
        var maxX = MathF.Max(minX, boxRight - pw - margin);
        var boxCenter = (boxLeft + boxRight) * 0.5f;
        var seatGap = 4f;
        // Example: a box from 100 to 900 with pw 128 gives minX 106, maxX 766 and leftMax 368. The
        // left seat lands at x 106 and the right seat at clamp(766, 504, 766) = 766.
        var leftMax = MathF.Max(minX, MathF.Min(maxX, boxCenter - pw - seatGap));
        var rightMin = MathF.Min(maxX, MathF.Max(minX, boxCenter + seatGap));
        var x = isLeft
            ? Math.Clamp(boxLeft + margin, minX, leftMax)
            : Math.Clamp(boxRight - pw - margin, rightMin, maxX);
        // The portrait's bottom rests on the box top; y never goes below 4, so a tall portrait
        // over a low box overlaps the box.
        var y = MathF.Max(4f, boxTop - ph);

        seat.Slot.Visible = true;
        DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(seat.Slot, x, y, pw, ph);
        DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(seat.Portrait, 0f, 0f, pw, ph);
        // The bottom-centre pivot makes the speaker scale-up grow from the feet.
        seat.Slot.PivotOffset = DORSAREN.UI.OfficialKit.OfficialSkinPresets.Vec(pw * 0.5f, ph);

        // Width is 16 px per character plus 28, at least 104, capped at max(120, pw+24). Example:
        // an 8-character name gives 156, which a 128-wide portrait caps to 152.
        var plateW = Math.Clamp(MathF.Max(104f, seat.CurrentSpeaker.Length * 16f + 28f), 104f, MathF.Max(120f, pw + 24f));
        const float plateH = 24f;
        // The plate is centred on the portrait, may overhang its sides, and sits 4 px above its
        // bottom edge.
        var plateX = MathF.Round((pw - plateW) * 0.5f);
        var plateY = ph - plateH - 4f;
        DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(seat.NameplateBg, plateX, plateY, plateW, plateH);
        seat.NameplateBg.RefreshVisual();
        DORSAREN.UI.OfficialKit.OfficialSkinPresets.ApplyBox(seat.NameLabel, 0f, 0f, plateW, plateH);
    }

    private void AssignSeatPortrait(SeatWidgets seat, string speakerName, Texture2D? tex)
    {
        // The comparison is ordinal and case-sensitive, unlike the side-memory lookups.
        var changed = !string.Equals(seat.CurrentSpeaker, speakerName, StringComparison.Ordinal);
        seat.CurrentSpeaker = speakerName;
        // The name is updated even without a texture, so a new name can appear over the previous
        // portrait.
        seat.NameLabel.SetContent(speakerName);

        if (tex != null)
        {
            seat.Portrait.Texture = tex;
            seat.PortraitSize = tex.GetSize();
            // A zero-size texture clears HasPortrait, which hides the seat on the next layout.
            seat.HasPortrait = seat.PortraitSize.X > 0f && seat.PortraitSize.Y > 0f;
            return;
        }

        // 新说话人无立绘 → 保留原立绘，不清零 HasPortrait（否则下一句直接不出立绘）
        if (changed && !seat.HasPortrait)
            seat.HasPortrait = false;
    }

    /// <summary>
    /// Role id is tried before the name; both are trimmed, and the keys compare case-insensitively.
    /// </summary>
    public static CompanionCheckProfile? FindProfile(string? roleId, string? speakerName)
    {
        if (!string.IsNullOrWhiteSpace(roleId) && ProfilesByKey.TryGetValue(roleId.Trim(), out var byRole))
            return byRole;
        if (!string.IsNullOrWhiteSpace(speakerName) && ProfilesByKey.TryGetValue(speakerName.Trim(), out var byName))
            return byName;
        return null;
    }

    /// <summary>
    /// One map holds both role ids and names, so passing the same key twice covers either kind.
    /// </summary>
    private static bool IsCompanionOrHero(string key)
    {
        var p = FindProfile(key, key);
        return p is not null;
    }

    private static bool MatchesProfileOption(CompanionCheckProfile p, string optionId, string optionText)
    {
        if (optionText.Contains(p.NameZh, StringComparison.Ordinal))
            return true;
        foreach (var kw in p.UnlockKeywords)
        {
            if (optionText.Contains(kw, StringComparison.Ordinal)
                || optionId.Contains(kw, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// CheckTitle, CheckColorRgb and BanterTags are not read in this class.
    /// </summary>
    public sealed record CompanionCheckProfile(
        string RoleId,
        string NameZh,
        string CheckTitle,
        int CheckColorRgb,
        string[] BanterTags,
        string[] UnlockKeywords);

    /// <summary>
    /// Built once when the type is initialised and never changed afterwards.
    /// </summary>
    private static readonly Dictionary<string, CompanionCheckProfile> ProfilesByKey = BuildProfiles();

    /// <summary>
    /// Loads by the speaker name first, then by the matched profile's canonical name.
    /// </summary>
    private static Texture2D? TryResolveRolePortrait(string? roleId, string? speakerName)
    {
        if (!string.IsNullOrWhiteSpace(speakerName))
        {
            var byName = OfficialAvatarLoader.LoadPortrait(speakerName);
            if (byName != null)
                return byName;
        }

        var profile = FindProfile(roleId, speakerName);
        if (profile is not null)
        {
            var byCanon = OfficialAvatarLoader.LoadPortrait(profile.NameZh);
            if (byCanon != null)
                return byCanon;
        }

        return null;
    }

    private static (string Name, Texture2D? Tex) ResolveLeaderPortraitAndName()
    {
        var name = ResolveLeaderNameHint();
        // Null-conditional access lets a missing party or store fall through to the next source.
        var leaderModel = PartyManager.Instance?.Leader?.ModelKey;
        if (string.IsNullOrWhiteSpace(leaderModel))
            leaderModel = DORSAREN.Autoload.ClientStore.Instance?.Characters?.FirstOrDefault()?.Model;
        var tex = !string.IsNullOrWhiteSpace(leaderModel)
            ? OfficialAvatarLoader.LoadPortrait(leaderModel)
            : null;
        tex ??= OfficialAvatarLoader.LoadPortrait(name);
        return (name, tex);
    }

    private static string ResolveLeaderNameHint()
    {
        // -1 marks a missing leader; only positive ids are searched for, otherwise the first
        // character is used.
        var leaderCharId = PartyManager.Instance?.Leader?.CharacterId ?? -1;
        var chars = DORSAREN.Autoload.ClientStore.Instance?.Characters;
        if (chars is not null && chars.Count > 0)
        {
            var leader = leaderCharId > 0
                ? chars.FirstOrDefault(c => c.Id == leaderCharId)
                : null;
            leader ??= chars.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(leader?.Name))
                return leader.Name;
        }

        // Returned when there are no characters or the chosen one has a blank name, so the result
        // is never empty.
        return "逍遥生";
    }

    private static Dictionary<string, CompanionCheckProfile> BuildProfiles()
    {
        var list = new[]
        {
            new CompanionCheckProfile("xiaoyaosheng", "逍遥生", "【逍遥生 · 折扇推演｜明察】", 0x66D9FF, new[] { "书生剑客", "折扇温润", "建邺破局" }, new[] { "明察", "折扇", "推演", "纸砚", "ask" }),
            new CompanionCheckProfile("yingnvxia", "英女侠", "【英女侠 · 刑名断狱｜识破】", 0x58B8FF, new[] { "名门捕快", "嫉恶如仇", "灵台道心" }, new[] { "识破", "断狱", "海盐", "对质", "ynx" }),
            new CompanionCheckProfile("feiyannv", "飞燕女", "【飞燕女 · 轻灵听风｜截音】", 0x7CE89A, new[] { "轻灵飒爽", "飞刀百步", "傲来花影" }, new[] { "截音", "暗哨", "飞刀" }),
            new CompanionCheckProfile("humeiren", "狐美人", "【狐美人 · 察言观色｜攻心】", 0xD47BFF, new[] { "千娇百媚", "恩怨分明", "情丝破障" }, new[] { "攻心", "小厮", "心理", "hmr" }),
            new CompanionCheckProfile("jianxiake", "剑侠客", "【剑侠客 · 侠气剑心｜逼问】", 0xFFD966, new[] { "狂放剑意", "带发修行", "以剑渡人" }, new[] { "喝破", "逼问", "剑", "break" }),
            new CompanionCheckProfile("wutianji", "舞天姬", "【舞天姬 · 慈航清音｜共情】", 0x8CE6FF, new[] { "慈航清音", "飘带凌波", "落伽莲华" }, new[] { "共情", "清音", "渡心" }),
            new CompanionCheckProfile("gujingling", "骨精灵", "【骨精灵 · 幽莲灵瞳｜探幽】", 0xB88BFF, new[] { "古灵精怪", "鬼火幽莲", "地脉灵瞳" }, new[] { "探幽", "灵瞳", "地脉" }),
            new CompanionCheckProfile("longtaizi", "龙太子", "【龙太子 · 四海威仪｜压阵】", 0x4DA6FF, new[] { "东海储君", "枪挑沧溟", "傲气凌云" }, new[] { "压阵", "海路", "龙威" }),
            new CompanionCheckProfile("jumowang", "巨魔王", "【巨魔王 · 烈焰狂威｜震慑】", 0xFF664D, new[] { "霸烈豪迈", "烈焰狂刀", "牛魔真血" }, new[] { "震慑", "威吓" }),
            new CompanionCheckProfile("wumaner", "巫蛮儿", "【巫蛮儿 · 万物灵犀｜通感】", 0x7AE088, new[] { "神木圣女", "宝珠祈愿", "万物有灵" }, new[] { "通感", "灵犀" }),
            new CompanionCheckProfile("yulingshen", "羽灵神", "【羽灵神 · 乾坤道眼｜辨妄】", 0xFFD966, new[] { "金翅涅槃", "法杖清风", "人参果缘" }, new[] { "辨妄", "道眼" }),
            new CompanionCheckProfile("shapolang", "杀破狼", "【杀破狼 · 幽冥判官｜追迹】", 0x9BB8FF, new[] { "冷冽孤狼", "冥弓霜弦", "幽冥判官" }, new[] { "追迹", "幽冥" }),
            new CompanionCheckProfile("yanwushi", "偃无师", "【偃无师 · 墨家机枢｜拆机】", 0xE6B866, new[] { "机关狂人", "巨剑偃甲", "墨家大匠" }, new[] { "拆机", "机关" }),
            new CompanionCheckProfile("hutouguai", "虎头怪", "【虎头怪 · 江湖直觉｜莽念】", 0xFF7058, new[] { "憨猛重斧", "义字当头", "百兽震山" }, new[] { "莽念", "拍裂", "震慑", "htg" }),
            new CompanionCheckProfile("shentianbing", "神天兵", "【神天兵 · 天庭律令｜喝斥】", 0xFFE070, new[] { "金甲神将", "天威煌煌", "南天门卫" }, new[] { "喝斥", "律令" }),
            new CompanionCheckProfile("taoyaoyao", "桃夭夭", "【桃夭夭 · 灯影战意｜直刺】", 0xFF8FB8, new[] { "灼灼桃花", "灯影战意", "二郎真传" }, new[] { "直刺", "灯影" }),
            new CompanionCheckProfile("xuancaie", "玄彩娥", "【玄彩娥 · 齐天傲骨｜破妄】", 0xFFB85C, new[] { "彩翼灵蝶", "大圣衣钵", "不屈傲骨" }, new[] { "破妄", "傲骨" }),
            new CompanionCheckProfile("guixiaoxiao", "鬼潇潇", "【鬼潇潇 · 幽伞听魂｜冷察】", 0xFF5C77, new[] { "红伞幽魂", "撑伞独行", "赤水天火" }, new[] { "冷察", "听魂" }),
            new CompanionCheckProfile("sunxiaosheng", "孙小圣", "【孙小圣 · 因果法界｜明悟】", 0xFFD966, new[] { "灵石新胎", "未来禅心", "因果破妄" }, new[] { "明悟", "因果" }),
        };

        // Each profile is stored under its role id and its name, which is why the values are
        // de-duplicated when iterated.
        var map = new Dictionary<string, CompanionCheckProfile>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in list)
        {
            map[profile.RoleId] = profile;
            map[profile.NameZh] = profile;
        }

        return map;
    }
}
