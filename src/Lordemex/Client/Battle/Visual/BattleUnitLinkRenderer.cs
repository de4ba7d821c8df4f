/*
 * Draws animated beam sprites between pairs of battle units for links described by network
 * payloads. A lifecycle tracker holds the link states, and this node keeps a parallel dictionary
 * of per-link visuals keyed by link id. A visual is freed whenever the tracker drops its id.
 * UpsertOrClear applies one payload and builds or restyles one visual, while RefreshAll is meant
 * to run repeatedly: it expires timed links, drops links whose units are no longer valid, and
 * repositions the rest. Style strings are matched by substring to choose tint, thickness, blending
 * and anchor texture.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.Client.Battle.Visual;

public partial class BattleUnitLinkRenderer : Node2D
{
    /// <summary>
    /// Source of link state; every visual in _visuals should mirror an entry here, and RefreshAll
    /// frees any visual that does not.
    /// </summary>
    private readonly BattleLinkLifecycleTracker _tracker = new();
    /// <summary>
    /// Ordinal comparer, so link ids match exactly and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, ActiveLinkVisual> _visuals = new(StringComparer.Ordinal);

    /// <summary>
    /// Beam frames advance 12 times per second of speed-scaled elapsed time.
    /// </summary>
    private const double FxFrameRateHz = 12.0;
    /// <summary>
    /// With amplitude 0.14 the beam thickness and anchor size swing between 0.86x and 1.14x, one
    /// cycle roughly every 0.97 s (2π / 6.5).
    /// </summary>
    private const float PulseFrequencyRadPerSec = 6.5f;
    private const float PulseAmplitude = 0.14f;
    /// <summary>
    /// The source anchor spins at this rate in one direction and the target anchor in the opposite
    /// direction.
    /// </summary>
    private const float AnchorSpinSpeedRadPerSec = 1.6f;
    /// <summary>
    /// Anchor sprites are scaled so their texture width becomes this many pixels before the pulse
    /// is applied.
    /// </summary>
    private const float AnchorSpriteTargetPx = 28f;

    /// <summary>
    /// Also true while visuals outlive their tracker entries, whereas ActiveLinkCount counts
    /// tracker links only.
    /// </summary>
    public bool HasActiveLinks => _tracker.Count > 0 || _visuals.Count > 0;
    public int ActiveLinkCount => _tracker.Count;

    public override void _ExitTree()
    {
        ClearAll();
        base._ExitTree();
    }

    /// <summary>
    /// Applies the payload to the tracker and frees visuals for removed ids first. If a link was
    /// upserted but either endpoint fails validation, the link is dropped and the tracker's result
    /// is replaced by one listing only that id as removed. Otherwise the visual is positioned at
    /// once rather than waiting for the next RefreshAll.
    /// </summary>
    public BattleLinkMutationResult UpsertOrClear(BattleLinkOpPayload payload, int currentTick, Func<int, BattleUnitEntity?> resolveUnit, Func<int, bool> isUnitTerminal, ulong nowUsec, float speedMultiplier = 1f)
    {
        BattleLinkMutationResult result = _tracker.Apply(payload, currentTick);
        foreach (string removedId in result.RemovedLinkIds)
        {
            FreeVisual(removedId);
        }

        BattleLinkState? state = result.UpsertedLink;
        if (state == null)
        {
            return result;
        }

        BattleUnitEntity? source = resolveUnit(state.SourceUnit);
        BattleUnitEntity? target = resolveUnit(state.TargetUnit);
        if (!IsUnitValidForLink(source, state.SourceUnit, isUnitTerminal) || !IsUnitValidForLink(target, state.TargetUnit, isUnitTerminal))
        {
            _tracker.RemoveLink(state.LinkId);
            FreeVisual(state.LinkId);
            return new BattleLinkMutationResult(false, null, new[] { state.LinkId });
        }

        // Restyling resets StartedUsec, so an upsert restarts the frame animation, the pulse and
        // the duration countdown.
        ActiveLinkVisual visual = CreateOrUpdateVisual(state, nowUsec);
        UpdateVisualTransform(visual, source!, target!, nowUsec, speedMultiplier);
        return result;
    }

    public void RefreshAll(int currentTick, Func<int, BattleUnitEntity?> resolveUnit, Func<int, bool> isUnitTerminal, ulong nowUsec, float speedMultiplier = 1f)
    {
        if (_tracker.Count == 0 && _visuals.Count == 0)
        {
            return;
        }

        // Clamped to at least 0.01, so a zero or negative multiplier cannot stop expiry or run the
        // animation backwards.
        float speed = MathF.Max(0.01f, speedMultiplier);
        var staleIds = new List<string>();
        // Iterates a snapshot and defers removals to staleIds, so the tracker is not changed while
        // it is being enumerated.
        foreach (BattleLinkState state in _tracker.ActiveLinks.ToArray())
        {
            // A tracker link with no live visual is removed rather than rebuilt.
            if (!_visuals.TryGetValue(state.LinkId, out ActiveLinkVisual? visual) ||
                !GodotObject.IsInstanceValid(visual.Root) ||
                visual.Root.IsQueuedForDeletion())
            {
                staleIds.Add(state.LinkId);
                continue;
            }

            // Ticks convert at 60 per second, and a non-positive duration never expires here.
            // Example: DurationTicks 90 gives 1.5 s, so at speed 2 the link expires 0.75 real
            // seconds after StartedUsec.
            if (state.DurationTicks > 0)
            {
                // nowUsec and StartedUsec are unsigned, so a clock earlier than the start would
                // wrap; it is treated as zero elapsed instead.
                double speedSafeElapsed = nowUsec >= visual.StartedUsec ? (nowUsec - visual.StartedUsec) / 1_000_000.0 : 0;
                double lifetimeSec = state.DurationTicks / 60.0;
                if (speedSafeElapsed * speed >= lifetimeSec)
                {
                    staleIds.Add(state.LinkId);
                    continue;
                }
            }

            BattleUnitEntity? source = resolveUnit(state.SourceUnit);
            BattleUnitEntity? target = resolveUnit(state.TargetUnit);
            if (!IsUnitValidForLink(source, state.SourceUnit, isUnitTerminal) || !IsUnitValidForLink(target, state.TargetUnit, isUnitTerminal))
            {
                staleIds.Add(state.LinkId);
                continue;
            }

            UpdateVisualTransform(visual, source!, target!, nowUsec, speed);
        }

        foreach (string id in staleIds)
        {
            _tracker.RemoveLink(id);
            FreeVisual(id);
        }

        // Second sweep frees visuals whose ids the tracker no longer knows, including any left
        // behind by other removal paths.
        foreach (string id in _visuals.Keys.Where(id => !_tracker.TryGetLink(id, out _)).ToArray())
        {
            FreeVisual(id);
        }
    }

    /// <summary>
    /// Frees the visuals of every link the tracker removed for this unit and returns those ids to
    /// the caller.
    /// </summary>
    public IReadOnlyList<string> RemoveLinksForUnit(int unitId)
    {
        IReadOnlyList<string> removed = _tracker.RemoveUnit(unitId);
        foreach (string id in removed)
        {
            FreeVisual(id);
        }

        return removed;
    }

    public void ClearAll()
    {
        _tracker.ClearAll();
        foreach (string id in _visuals.Keys.ToArray())
        {
            FreeVisual(id);
        }

        _visuals.Clear();
    }

    /// <summary>
    /// Style-derived assets are resolved on every call. An existing visual is reused only while its
    /// root is valid and not queued for deletion. A reused visual keeps the anchor sprites it was
    /// built with, so a visual created without anchors never gains them later.
    /// </summary>
    private ActiveLinkVisual CreateOrUpdateVisual(BattleLinkState state, ulong nowUsec)
    {
        ImageTexture[] frames = ResolveLinkFrames(state.AssetId, state.Style);
        int tintRgb = ResolveStyleTintRgb(state.Style);
        bool additive = IsAdditiveStyle(state.Style);
        float thicknessPx = ResolveStyleThicknessPx(state.Style);
        ImageTexture? anchorTex = ResolveAnchorGlowTexture(state.Style);

        if (_visuals.TryGetValue(state.LinkId, out ActiveLinkVisual? existing) && GodotObject.IsInstanceValid(existing.Root) && !existing.Root.IsQueuedForDeletion())
        {
            existing.State = state;
            existing.Frames = frames;
            existing.StartedUsec = nowUsec;
            existing.BaseThicknessPx = thicknessPx;
            existing.TintRgb = tintRgb;
            existing.Additive = additive;
            ApplyStyleToSprites(existing, anchorTex);
            return existing;
        }

        // ZAsRelative is false so the ZIndex set in UpdateVisualTransform is absolute, not added
        // to this renderer's own.
        var root = new Node2D { Name = "BattleLink_" + SanitizeNodeName(state.LinkId), ZAsRelative = false };
        var beam = new Sprite2D { Name = "LinkBeam", Centered = true };
        root.AddChild(beam);

        Sprite2D? sourceAnchorSprite = null;
        Sprite2D? targetAnchorSprite = null;
        // Anchor sprites exist only when an anchor texture was resolved at creation.
        if (anchorTex != null)
        {
            sourceAnchorSprite = new Sprite2D { Name = "SourceAnchor", Centered = true, Texture = anchorTex };
            targetAnchorSprite = new Sprite2D { Name = "TargetAnchor", Centered = true, Texture = anchorTex };
            root.AddChild(sourceAnchorSprite);
            root.AddChild(targetAnchorSprite);
        }

        AddChild(root);
        var visual = new ActiveLinkVisual
        {
            State = state,
            Root = root,
            BeamSprite = beam,
            SourceAnchorSprite = sourceAnchorSprite,
            TargetAnchorSprite = targetAnchorSprite,
            Frames = frames,
            StartedUsec = nowUsec,
            BaseThicknessPx = thicknessPx,
            TintRgb = tintRgb,
            Additive = additive,
        };
        ApplyStyleToSprites(visual, anchorTex);
        // The indexer overwrites any entry whose root had already become invalid.
        _visuals[state.LinkId] = visual;
        return visual;
    }

    /// <summary>
    /// The beam uses additive blending only for additive styles, with a null material meaning
    /// default blending, and alpha 235. Anchors are always additive with alpha 210. The first frame
    /// is assigned so the beam has a texture before its first transform update.
    /// </summary>
    private static void ApplyStyleToSprites(ActiveLinkVisual visual, ImageTexture? anchorTex)
    {
        Material? beamMaterial = visual.Additive ? OfficialKitAssets.GetAdditiveMaterial() : null;
        visual.BeamSprite.Material = beamMaterial;
        visual.BeamSprite.Modulate = OfficialKitAssets.Rgb(visual.TintRgb, 235);
        if (visual.Frames.Length > 0)
        {
            visual.BeamSprite.Texture = visual.Frames[0];
        }

        CanvasItemMaterial anchorMat = OfficialKitAssets.GetAdditiveMaterial();
        Color anchorMod = OfficialKitAssets.Rgb(visual.TintRgb, 210);
        if (visual.SourceAnchorSprite != null && GodotObject.IsInstanceValid(visual.SourceAnchorSprite))
        {
            if (anchorTex != null)
            {
                visual.SourceAnchorSprite.Texture = anchorTex;
            }

            visual.SourceAnchorSprite.Material = anchorMat;
            visual.SourceAnchorSprite.Modulate = anchorMod;
        }

        if (visual.TargetAnchorSprite != null && GodotObject.IsInstanceValid(visual.TargetAnchorSprite))
        {
            if (anchorTex != null)
            {
                visual.TargetAnchorSprite.Texture = anchorTex;
            }

            visual.TargetAnchorSprite.Material = anchorMat;
            visual.TargetAnchorSprite.Modulate = anchorMod;
        }
    }

    /// <summary>
    /// Hides the whole link when the geometry is invalid or there are no frames; otherwise it sets
    /// the frame, stretches the beam and places the spinning anchors.
    /// </summary>
    private static void UpdateVisualTransform(ActiveLinkVisual visual, BattleUnitEntity source, BattleUnitEntity target, ulong nowUsec, float speedMultiplier)
    {
        float sourceAnchorY = ResolveUnitBodyAnchorOffsetY(source);
        float targetAnchorY = ResolveUnitBodyAnchorOffsetY(target);
        BattleLinkGeometry geometry = BattleLinkGeometry.Compute(
            source.Position.X,
            source.Position.Y,
            target.Position.X,
            target.Position.Y,
            sourceAnchorY,
            targetAnchorY);

        if (!geometry.IsValid || visual.Frames.Length == 0)
        {
            visual.Root.Visible = false;
            return;
        }

        visual.Root.Visible = true;
        double speedSafeElapsed = nowUsec >= visual.StartedUsec ? (nowUsec - visual.StartedUsec) / 1_000_000.0 : 0.0;
        double elapsedSec = speedSafeElapsed * speedMultiplier;
        // Example: with 5 frames and 0.9 s elapsed, floor(0.9 × 12) = 10 and 10 % 5 = 0, so the
        // animation has looped back to frame 0.
        int frameIndex = visual.Frames.Length > 1
            ? (int)Math.Floor(elapsedSec * FxFrameRateHz) % visual.Frames.Length
            : 0;
        ImageTexture frameTex = visual.Frames[frameIndex];
        // The texture is only reassigned when the frame actually changes.
        if (!ReferenceEquals(visual.BeamSprite.Texture, frameTex))
        {
            visual.BeamSprite.Texture = frameTex;
        }

        // Texture sizes are clamped to at least 1 so the scale divisions below never divide by
        // zero.
        float texWidth = MathF.Max(1f, frameTex.GetWidth());
        float texHeight = MathF.Max(1f, frameTex.GetHeight());
        float pulse = 1f + PulseAmplitude * MathF.Sin((float)elapsedSec * PulseFrequencyRadPerSec);
        // Maps the texture width onto the link length and the texture height onto the pulsing
        // thickness. Example: length 200 over width 64 gives 3.125; thickness 11 × pulse 1.14 over
        // height 32 gives about 0.392.
        float scaleX = geometry.Length / texWidth;
        float scaleY = visual.BaseThicknessPx * pulse / texHeight;

        // The sprite is centered, so placing it at the midpoint and rotating it by the link angle
        // makes it span start to end.
        visual.BeamSprite.Position = OfficialSkinPresets.Vec(geometry.MidX, geometry.MidY);
        visual.BeamSprite.Rotation = geometry.AngleRadians;
        visual.BeamSprite.Scale = OfficialSkinPresets.Vec(scaleX, scaleY);

        if (visual.SourceAnchorSprite != null && visual.SourceAnchorSprite.Texture != null)
        {
            float anchorW = MathF.Max(1f, visual.SourceAnchorSprite.Texture.GetWidth());
            float anchorScale = AnchorSpriteTargetPx * pulse / anchorW;
            visual.SourceAnchorSprite.Position = OfficialSkinPresets.Vec(geometry.StartX, geometry.StartY);
            visual.SourceAnchorSprite.Rotation = (float)(elapsedSec * AnchorSpinSpeedRadPerSec);
            visual.SourceAnchorSprite.Scale = OfficialSkinPresets.Vec(anchorScale, anchorScale);
        }

        if (visual.TargetAnchorSprite != null && visual.TargetAnchorSprite.Texture != null)
        {
            float anchorW = MathF.Max(1f, visual.TargetAnchorSprite.Texture.GetWidth());
            float anchorScale = AnchorSpriteTargetPx * pulse / anchorW;
            visual.TargetAnchorSprite.Position = OfficialSkinPresets.Vec(geometry.EndX, geometry.EndY);
            visual.TargetAnchorSprite.Rotation = (float)(-elapsedSec * AnchorSpinSpeedRadPerSec);
            visual.TargetAnchorSprite.Scale = OfficialSkinPresets.Vec(anchorScale, anchorScale);
        }

        // Draw depth follows the larger of the two unit Y values plus 12, clamped to Godot's
        // canvas ZIndex range of ±4096.
        int sharedY = (int)MathF.Max(source.Position.Y, target.Position.Y) + 12;
        visual.Root.ZIndex = Math.Clamp(sharedY, -4096, 4096);
    }

    /// <summary>
    /// The dictionary entry is removed even when the root is already gone. The root is queued for
    /// freeing only if it is still valid and not already queued. Unknown ids are ignored.
    /// </summary>
    private void FreeVisual(string linkId)
    {
        if (!_visuals.Remove(linkId, out ActiveLinkVisual? visual))
        {
            return;
        }

        if (GodotObject.IsInstanceValid(visual.Root) && !visual.Root.IsQueuedForDeletion())
        {
            visual.Root.QueueFree();
        }
    }

    /// <summary>
    /// A link endpoint is rejected when its id is 0 or terminal, or when the node is null, freed,
    /// outside the tree or hidden. The terminal check runs before the unit is inspected.
    /// </summary>
    private static bool IsUnitValidForLink(BattleUnitEntity? unit, int unitId, Func<int, bool> isUnitTerminal)
    {
        if (unitId == 0 || isUnitTerminal(unitId))
        {
            return false;
        }

        if (unit == null || !GodotObject.IsInstanceValid(unit) || !unit.IsInsideTree() || unit.IsHidden)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Takes 48% of the FloatAnchor's local Y and accepts it only if it is finite and strictly
    /// between -140 and -10. Example: Y -100 gives -48, which is kept; Y -10 gives -4.8, which is
    /// rejected, so the method returns -42.
    /// </summary>
    private static float ResolveUnitBodyAnchorOffsetY(BattleUnitEntity unit)
    {
        const float fallbackAbsolute = -42f;
        if (unit.FloatAnchor != null && GodotObject.IsInstanceValid(unit.FloatAnchor))
        {
            float parsed = unit.FloatAnchor.Position.Y * 0.48f;
            if (float.IsFinite(parsed) && parsed < -10f && parsed > -140f)
            {
                return parsed;
            }
        }

        return fallbackAbsolute;
    }

    /// <summary>
    /// Tries, in order: custom asset frames, glow frames for additive styles, two fixed
    /// single-texture specs, then glow frames again. It can return an empty array, which makes
    /// UpdateVisualTransform hide the beam.
    /// </summary>
    private static ImageTexture[] ResolveLinkFrames(string? assetId, string? style)
    {
        if (!string.IsNullOrWhiteSpace(assetId))
        {
            ImageTexture[] custom = TryLoadOfficialAssetFrames(assetId!.Trim());
            if (custom.Length > 0)
            {
                return custom;
            }
        }

        if (IsAdditiveStyle(style))
        {
            ImageTexture[] glow = OfficialBattleSkillTip.LoadOfficialGlowFrames();
            if (glow.Length > 0)
            {
                return glow;
            }
        }

        ImageTexture? beam = OfficialKitAssets.GetTexture("res://client/assets/官服原始/8ddfed3cf00ff0e831b3e3cc0edb63324dbe93959e7cf9c19d6f4f7847827c9f.tp@官服原始_client0_UI_a9e1a95aa73e84e9df03b463ba81a2cb78d8f59fc80a9dd722d65e244fc99e33:0x00000229:2340");
        if (beam != null)
        {
            return new[] { beam };
        }

        ImageTexture? beam2 = OfficialKitAssets.GetTexture("res://client/assets/官服原始/d211d46f9eb218333ad494752cb6d8a825ee148c2cc65f4f20ed5e5dae6f7791.tp@官服原始_client0_UI_7a1ca5f8a2be6b7cc4563a979b85cf15702a5c5c97f6887311535d3779e47226:0x0000001B:1076");
        if (beam2 != null)
        {
            return new[] { beam2 };
        }

        ImageTexture[] fallback = OfficialBattleSkillTip.LoadOfficialGlowFrames();
        return fallback.Length > 0 ? fallback : Array.Empty<ImageTexture>();
    }

    internal static ImageTexture[] TryLoadOfficialAssetFrames(string assetId)
    {
        try
        {
            if (assetId.StartsWith("sha256:", StringComparison.Ordinal) && OfficialAssetLibrary.ContainsReference(assetId))
            {
                string candidateAssetId = assetId;
                string assetPath = OfficialAssetLibrary.Describe(candidateAssetId[7..]).AssetPath;
                var entry = WasAnimCache.GetOrDecodeSkillFx(assetPath);
                if (entry.IsValid && entry.Textures is { Length: > 0 })
                {
                    return entry.Textures.Where(t => t != null).ToArray();
                }
            }

            if (assetId.StartsWith("handle:", StringComparison.Ordinal))
            {
                var entry = WasAnimCache.GetOrDecode(assetId);
                if (entry.IsValid && entry.Textures is { Length: > 0 })
                {
                    return entry.Textures.Where(t => t != null).ToArray();
                }
            }

            if (assetId.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
            {
                ImageTexture[] frames = OfficialKitAssets.GetFrames(OfficialSkinPresets.Frames(assetId));
                if (frames.Length > 0)
                {
                    return frames.Where(t => t != null).ToArray();
                }
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[BattleUnitLinkRenderer] 自定义锁链资产回退默认官服贴图 asset='{assetId}' err={ex.Message}");
        }

        return Array.Empty<ImageTexture>();
    }

    /// <summary>
    /// Hostile styles use the attack-effect key and all others use the show-position key. The
    /// circle texture is tried when the first spec is empty or fails to load. Returning null means
    /// no anchor sprites are created.
    /// </summary>
    private static ImageTexture? ResolveAnchorGlowTexture(string? style)
    {
        OfficialStaticUiAssets.UiTex anchorKey = IsHostileStyle(style)
            ? OfficialStaticUiAssets.UiTex.BattleVxAttackEffect1
            : OfficialStaticUiAssets.UiTex.BattleVxShowPos;
        string? spec = OfficialSkinPresets.ResolveStaticUiSpec(anchorKey);
        if (!string.IsNullOrEmpty(spec))
        {
            ImageTexture? tex = OfficialKitAssets.GetTexture(spec);
            if (tex != null)
            {
                return tex;
            }
        }

        string? circleSpec = OfficialSkinPresets.ResolveStaticUiSpec(OfficialStaticUiAssets.UiTex.BattleVxCircle);
        return string.IsNullOrEmpty(circleSpec) ? null : OfficialKitAssets.GetTexture(circleSpec);
    }

    /// <summary>
    /// A plain substring test on the lowercased style, so for example "BloodChain" or "firelink"
    /// counts as hostile.
    /// </summary>
    private static bool IsHostileStyle(string? style)
    {
        string lower = (style ?? string.Empty).ToLowerInvariant();
        return lower.Contains("blood") || lower.Contains("curse") || lower.Contains("damage") || lower.Contains("fire") || lower.Contains("danger") || lower.Contains("red");
    }

    /// <summary>
    /// "beam", "spirit" and "soul" here also select the thick width in ResolveStyleThicknessPx.
    /// </summary>
    private static bool IsAdditiveStyle(string? style)
    {
        string lower = (style ?? string.Empty).ToLowerInvariant();
        return lower.Contains("spirit") || lower.Contains("soul") || lower.Contains("beam") || lower.Contains("glow") || lower.Contains("lightning") || lower.Contains("thunder") || lower.Contains("magic") || lower.Contains("heal") || lower.Contains("pulse");
    }

    /// <summary>
    /// The first matching group wins and hostile is checked first. For example, "fire_spirit" gets
    /// red 0xE74C3C rather than blue, and a style matching no group gets 0xB8C6E0.
    /// </summary>
    private static int ResolveStyleTintRgb(string? style)
    {
        string lower = (style ?? string.Empty).ToLowerInvariant();
        if (IsHostileStyle(lower))
        {
            return 0xE74C3C;
        }

        if (lower.Contains("spirit") || lower.Contains("soul") || lower.Contains("mana") || lower.Contains("ice") || lower.Contains("water"))
        {
            return 0x5DADE2;
        }

        if (lower.Contains("heal") || lower.Contains("life") || lower.Contains("nature") || lower.Contains("poison"))
        {
            return 0x50F810;
        }

        if (lower.Contains("thunder") || lower.Contains("lightning") || lower.Contains("gold") || lower.Contains("holy"))
        {
            return 0xFFD966;
        }

        if (lower.Contains("magic") || lower.Contains("purple") || lower.Contains("arcane"))
        {
            return 0xFF00FF;
        }

        return 0xB8C6E0;
    }

    /// <summary>
    /// Thick words are checked before thin ones, so "spirit_thread" gets 14 px. A style matching
    /// neither gets 11 px.
    /// </summary>
    private static float ResolveStyleThicknessPx(string? style)
    {
        string lower = (style ?? string.Empty).ToLowerInvariant();
        if (lower.Contains("beam") || lower.Contains("spirit") || lower.Contains("soul"))
        {
            return 14f;
        }

        return lower.Contains("thin") || lower.Contains("thread") ? 8f : 11f;
    }

    /// <summary>
    /// Keeps the length and replaces every character that is not a letter, digit or underscore with
    /// an underscore. For example, "a:b-1" becomes "a_b_1" and an empty id becomes "link".
    /// </summary>
    private static string SanitizeNodeName(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return "link";
        }

        char[] chars = new char[raw.Length];
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            chars[i] = char.IsLetterOrDigit(c) || c == '_' ? c : '_';
        }

        return new string(chars);
    }

    /// <summary>
    /// Per-link record. The root, beam and anchor nodes are fixed at creation, while state, frames,
    /// start time and style values are rewritten when an upsert restyles the link.
    /// </summary>
    private sealed class ActiveLinkVisual
    {
        public required BattleLinkState State { get; set; }
        public required Node2D Root { get; init; }
        public required Sprite2D BeamSprite { get; init; }
        public Sprite2D? SourceAnchorSprite { get; init; }
        public Sprite2D? TargetAnchorSprite { get; init; }
        public required ImageTexture[] Frames { get; set; }
        public ulong StartedUsec { get; set; }
        public float BaseThicknessPx { get; set; }
        public int TintRgb { get; set; }
        public bool Additive { get; set; }
    }
}
