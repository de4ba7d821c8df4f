/*
 * Draws battle environment effects on a Godot stage and keeps them in step with a BattleEnvState
 * model: a dim overlay, up to three formation aura sprites, weather (one fullscreen asset or a
 * ring of drifting particles) and firework bursts. Public calls (ApplyOp, ApplySnapshot, Tick)
 * first update the state, then free firework nodes the state dropped, then either hide the owned
 * layers or run SyncAllVisualLayers. That sync lazily builds one env root with four fixed-z child
 * layers under whatever stage the resolver returns, rebuilding everything if the stage changes.
 * Animation is driven by a local visual clock advanced only in Tick, plus each firework cue's own
 * elapsed time and progress.
 */
using System;
using System.Collections.Generic;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// Owns every Godot node it creates under its env root; ResetEnv keeps that root for reuse, while
/// ClearAll frees it and drops every cache so the next sync starts from nothing.
/// </summary>
public sealed class BattleEnvController
{
    /// <summary>
    /// Overlay and formation layers use negative absolute z so they sort below items at z 0;
    /// weather and fireworks use large positive z so they sort above them.
    /// </summary>
    private const int EnvOverlayZIndex = -2900;
    private const int EnvFormationZIndex = -2800;
    private const int EnvWeatherZIndex = 2400;
    private const int EnvFireworkZIndex = 2600;
    /// <summary>
    /// Also drives formation aura frame cycling, not only weather frames.
    /// </summary>
    private const double WeatherFrameRateHz = 12d;
    private const double FireworkFrameRateHz = 14d;
    /// <summary>
    /// Reused as the base term of the firework burst scale curve in UpdateFireworkVisuals.
    /// </summary>
    private const float FormationSpinSpeedRadPerSec = 0.45f;
    private const float FormationPulseFreqRadPerSec = 2.4f;
    private const float FormationPulseAmplitude = 0.06f;
    /// <summary>
    /// Target on-screen size of the longer texture edge before the pulse and the vertical squash
    /// are applied.
    /// </summary>
    private const float FormationTargetSizePx = 220f;
    private const int AmbientWeatherParticleCount = 12;
    /// <summary>
    /// Caps how many burst sprites one cue creates, whatever its Count says.
    /// </summary>
    private const int MaxRenderedFireworkBurstsPerCue = 8;

    /// <summary>
    /// Called on every sync so the stage can change between calls; a null or freed result makes the
    /// sync a no-op.
    /// </summary>
    private readonly Func<Node2D?> _resolveStage;
    private readonly BattleEnvState _state;
    /// <summary>
    /// Keyed by trimmed asset id with ordinal (case-sensitive) comparison; empty arrays are cached
    /// too, so a missing asset is logged and marked degraded once until ClearAll.
    /// </summary>
    private readonly Dictionary<string, ImageTexture[]> _optionalAssetCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most the three slot keys "global", "ally" and "enemy".
    /// </summary>
    private readonly Dictionary<string, FormationSlotVisual> _formationSlots = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by FireworkCue.Sequence, so at most one node tree exists per cue.
    /// </summary>
    private readonly Dictionary<long, ActiveFireworkVisual> _fireworkNodes = new();
    /// <summary>
    /// Either one fullscreen sprite or AmbientWeatherParticleCount particle sprites, matching
    /// _activeWeatherIsFullscreenAsset.
    /// </summary>
    private readonly List<Sprite2D> _weatherSprites = new();

    /// <summary>
    /// Stage the current _envRoot was added to; a different stage from the resolver forces a full
    /// rebuild.
    /// </summary>
    private Node2D? _boundStage;
    private Node2D? _envRoot;
    private ColorRect? _overlayRect;
    private Node2D? _formationLayer;
    private Node2D? _weatherLayer;
    private Node2D? _fireworkLayer;
    /// <summary>
    /// Weather name and asset key joined with "|"; an empty value forces the next weather update to
    /// rebuild its sprites.
    /// </summary>
    private string _activeWeatherVisualKey = string.Empty;
    private ImageTexture[] _activeWeatherFrames = Array.Empty<ImageTexture>();
    private bool _activeWeatherIsFullscreenAsset;
    /// <summary>
    /// Seconds accumulated from positive Tick deltas; drives formation spin, pulse and frame
    /// cycling and the weather particle motion.
    /// </summary>
    private double _visualClockSec;

    /// <summary>
    /// When no state is passed, a fresh BattleEnvState is created and owned by this controller.
    /// </summary>
    public BattleEnvController(
        Func<Node2D?> resolveStage,
        BattleEnvState? state = null)
    {
        _resolveStage = resolveStage ?? throw new ArgumentNullException(nameof(resolveStage));
        _state = state ?? new BattleEnvState();
    }

    public BattleEnvState State => _state;

    public EnvRenderSample CurrentSample => _state.CurrentSample;

    /// <summary>
    /// Stays true while firework nodes remain, even if the state sample has nothing active.
    /// </summary>
    public bool HasActiveVisual => _state.HasActiveVisual || _fireworkNodes.Count > 0;

    public int ActiveFireworkNodeCount => _fireworkNodes.Count;

    public bool IsRootLive => IsLive(_envRoot);

    /// <summary>
    /// Applies one network op to the state and then mirrors the result onto nodes; unchanged ops
    /// touch no node.
    /// </summary>
    public EnvApplyResult ApplyOp(BattleEnvOpPayload payload)
    {
        EnvApplyResult result = _state.ApplyOp(payload);
        if (!result.Changed)
        {
            return result;
        }

        // Fireworks cleared by the op are freed first, then any other node whose cue is no longer
        // active is dropped, so the sync below never animates stale bursts.
        DestroyFireworkNodes(result.ClearedFireworks);
        ReconcileFireworkNodesWithState();
        // A reset that leaves nothing active only hides layers and skips building the env root; a
        // non-reset op always goes through the full sync.
        if (result.WasReset)
        {
            EnvRenderSample resetSample = result.Sample;
            if (!resetSample.HasActiveVisual)
            {
                HideOwnedVisualLayers();
                return result;
            }
        }

        EnvRenderSample sample = result.Sample;
        // The newly spawned cue, if any, gets its nodes built immediately in the same sync.
        SyncAllVisualLayers(in sample, result.SpawnedFirework);
        return result;
    }

    /// <summary>
    /// Replaces state from a snapshot; all firework nodes are freed and no cue is spawned directly,
    /// so nodes for fireworks still in the snapshot are rebuilt by UpdateFireworkVisuals, which
    /// spawns any active cue lacking nodes.
    /// </summary>
    public EnvApplyResult ApplySnapshot(BattleEnvSnapshotDto snapshot)
    {
        EnvApplyResult result = _state.ApplySnapshot(snapshot);
        DestroyAllFireworkNodes();
        EnvRenderSample sample = result.Sample;
        if (!sample.HasActiveVisual)
        {
            HideOwnedVisualLayers();
            return result;
        }

        sample = result.Sample;
        SyncAllVisualLayers(in sample, null);
        return result;
    }

    /// <summary>
    /// Advances the visual clock and the state by the frame delta, frees completed fireworks, then
    /// hides or resyncs the layers.
    /// </summary>
    public EnvAdvanceResult Tick(double realDeltaSeconds)
    {
        // NaN, infinity, zero or negative deltas become 0: the visual clock stays put but the
        // state is still advanced with a zero step and the layers are still resynced.
        double safeDelta = double.IsFinite(realDeltaSeconds) && realDeltaSeconds > 0d
            ? realDeltaSeconds
            : 0d;
        if (safeDelta > 0d)
        {
            _visualClockSec += safeDelta;
        }

        EnvAdvanceResult advance = _state.Advance(safeDelta);
        if (advance.CompletedFireworks.Count > 0)
        {
            DestroyFireworkNodes(advance.CompletedFireworks);
        }

        EnvRenderSample sample = advance.Sample;
        // Layers are hidden only when both the sample is idle and no firework node remains, so
        // bursts can finish after other effects end.
        if (!sample.HasActiveVisual && _fireworkNodes.Count == 0)
        {
            HideOwnedVisualLayers();
            return advance;
        }

        sample = advance.Sample;
        SyncAllVisualLayers(in sample, null);
        return advance;
    }

    /// <summary>
    /// Keeps the env root, layers, formation sprites and asset cache for reuse, but frees weather
    /// sprites and clears the weather key so the next weather sample rebuilds them.
    /// </summary>
    public EnvResetResult ResetEnv()
    {
        EnvResetResult result = _state.ResetEnv();
        DestroyAllFireworkNodes();
        ClearWeatherSprites();
        HideOwnedVisualLayers();
        _activeWeatherVisualKey = string.Empty;
        _activeWeatherFrames = Array.Empty<ImageTexture>();
        _activeWeatherIsFullscreenAsset = false;
        return result;
    }

    /// <summary>
    /// The dictionaries and weather list are cleared without freeing their nodes one by one; those
    /// nodes are children of the env root, which is queued for freeing below.
    /// </summary>
    public EnvResetResult ClearAll()
    {
        EnvResetResult result = _state.ClearAll();
        DestroyAllFireworkNodes();
        _formationSlots.Clear();
        _weatherSprites.Clear();
        _optionalAssetCache.Clear();
        _activeWeatherVisualKey = string.Empty;
        _activeWeatherFrames = Array.Empty<ImageTexture>();
        _activeWeatherIsFullscreenAsset = false;
        _visualClockSec = 0d;
        if (IsLive(_envRoot))
        {
            _envRoot!.QueueFree();
        }

        _envRoot = null;
        _overlayRect = null;
        _formationLayer = null;
        _weatherLayer = null;
        _fireworkLayer = null;
        _boundStage = null;
        return result;
    }

    /// <summary>
    /// Does nothing when no live stage exists; layer order is overlay, formations, weather, then
    /// fireworks, with the spawn happening before reconcile and animation.
    /// </summary>
    private void SyncAllVisualLayers(in EnvRenderSample sample, FireworkCue? spawnedFirework)
    {
        if (!EnsureEnvRootAttached(out Vector2 viewportSize))
        {
            return;
        }

        UpdateOverlayVisual(in sample, viewportSize);
        UpdateFormationVisuals(in sample, viewportSize);
        UpdateWeatherVisual(in sample, viewportSize);
        if (spawnedFirework is not null)
        {
            SpawnFireworkNode(spawnedFirework, viewportSize);
        }

        // Runs after the spawn so a cue spawned in this call but no longer active in state is
        // removed before it is animated.
        ReconcileFireworkNodesWithState();
        UpdateFireworkVisuals(viewportSize);
    }

    /// <summary>
    /// Returns false with a computed size when no live stage is available; returns true at once
    /// when the existing root is live and bound to the same stage.
    /// </summary>
    private bool EnsureEnvRootAttached(out Vector2 viewportSize)
    {
        Node2D? stage = ResolveLiveStage();
        viewportSize = ResolveViewportSize(stage);
        if (stage is null)
        {
            return false;
        }

        if (IsLive(_envRoot) && ReferenceEquals(_boundStage, stage))
        {
            return true;
        }

        // Reaching here means the stage changed or the root died: the old root is freed and every
        // node reference held in the maps is dropped, since those nodes sat under it.
        if (IsLive(_envRoot))
        {
            _envRoot!.QueueFree();
        }

        _formationSlots.Clear();
        _weatherSprites.Clear();
        _fireworkNodes.Clear();
        // Clearing the key forces weather sprites to be rebuilt under the new weather layer on the
        // next update.
        _activeWeatherVisualKey = string.Empty;

        _boundStage = stage;
        _envRoot = new Node2D
        {
            Name = "Pan07BattleEnvRoot",
            Position = Vector2.Zero,
            ZAsRelative = false,
            ZIndex = 0
        };
        _envRoot.SetMeta("pan07_kind", "battle_env_root");
        stage.AddChild(_envRoot);

        _overlayRect = ClassicPanelTemplate.ColorBox();
        _overlayRect.Name = "Pan07EnvOverlay";
        _overlayRect.MouseFilter = Control.MouseFilterEnum.Ignore;
        _overlayRect.Position = Vector2.Zero;
        // Sized to the viewport at creation and resized again on every overlay update.
        _overlayRect.Size = viewportSize;
        _overlayRect.ZAsRelative = false;
        _overlayRect.ZIndex = EnvOverlayZIndex;
        // Starts hidden; UpdateOverlayVisual shows it only when the dim alpha exceeds 0.001.
        _overlayRect.Visible = false;
        _overlayRect.SetMeta("pan07_kind", "env_overlay");
        _envRoot.AddChild(_overlayRect);

        _formationLayer = new Node2D
        {
            Name = "Pan07FormationLayer",
            Position = Vector2.Zero,
            ZAsRelative = false,
            ZIndex = EnvFormationZIndex
        };
        _formationLayer.SetMeta("pan07_kind", "env_formation_layer");
        _envRoot.AddChild(_formationLayer);

        _weatherLayer = new Node2D
        {
            Name = "Pan07WeatherLayer",
            Position = Vector2.Zero,
            ZAsRelative = false,
            ZIndex = EnvWeatherZIndex
        };
        _weatherLayer.SetMeta("pan07_kind", "env_weather_layer");
        _envRoot.AddChild(_weatherLayer);

        _fireworkLayer = new Node2D
        {
            Name = "Pan07FireworkLayer",
            Position = Vector2.Zero,
            ZAsRelative = false,
            ZIndex = EnvFireworkZIndex
        };
        _fireworkLayer.SetMeta("pan07_kind", "env_firework_layer");
        _envRoot.AddChild(_fireworkLayer);

        return true;
    }

    /// <summary>
    /// Overlay color comes from the preset or, if the preset is blank, the weather name; its alpha
    /// comes from the sample's dim alpha after sanitizing.
    /// </summary>
    private void UpdateOverlayVisual(in EnvRenderSample sample, Vector2 viewportSize)
    {
        if (!IsLive(_overlayRect))
        {
            return;
        }

        _overlayRect!.Position = Vector2.Zero;
        _overlayRect.Size = viewportSize;
        float alpha = BattleEnvState.SanitizeAlpha(sample.CurrentDimAlpha);
        if (alpha <= 0.001f)
        {
            _overlayRect.Visible = false;
            _overlayRect.Color = ClassicColorRules.TRANSPARENT;
            return;
        }

        Color baseColor = ResolveOverlayBaseColor(sample.OverlayPreset, sample.Weather);
        _overlayRect.Color = ClassicColorRules.With(baseColor, alpha);
        _overlayRect.Visible = true;
        _overlayRect.SetMeta("pan07_overlay_preset", sample.OverlayPreset);
    }

    /// <summary>
    /// Each slot has a fixed anchor as a fraction of the viewport: global at (0.5, 0.54), ally at
    /// (0.67, 0.66) and enemy at (0.33, 0.40); on 1280x720 the enemy anchor is (422.4, 288).
    /// </summary>
    private void UpdateFormationVisuals(in EnvRenderSample sample, Vector2 viewportSize)
    {
        if (!IsLive(_formationLayer))
        {
            return;
        }

        UpdateSingleFormationSlot(
            slotKey: "global",
            preset: sample.FormationPreset,
            formationAssetId: sample.FormationAssetId,
            anchor: OfficialSkinPresets.Vec(viewportSize.X * 0.5f, viewportSize.Y * 0.54f),
            isEnemy: false);

        UpdateSingleFormationSlot(
            slotKey: "ally",
            preset: sample.AllyFormationPreset,
            formationAssetId: sample.AllyFormationAssetId,
            anchor: OfficialSkinPresets.Vec(viewportSize.X * 0.67f, viewportSize.Y * 0.66f),
            isEnemy: false);

        UpdateSingleFormationSlot(
            slotKey: "enemy",
            preset: sample.EnemyFormationPreset,
            formationAssetId: sample.EnemyFormationAssetId,
            anchor: OfficialSkinPresets.Vec(viewportSize.X * 0.33f, viewportSize.Y * 0.40f),
            isEnemy: true);
    }

    /// <summary>
    /// Keeps one sprite per slot, reloads frames only when the preset or asset id changes, and
    /// recomputes position, spin, pulse scale and tint every call.
    /// </summary>
    private void UpdateSingleFormationSlot(
        string slotKey,
        string preset,
        string formationAssetId,
        Vector2 anchor,
        bool isEnemy)
    {
        // An empty preset hides the slot and clears its remembered preset and asset, so the next
        // non-empty preset always resolves frames again.
        if (string.IsNullOrEmpty(preset))
        {
            if (_formationSlots.TryGetValue(slotKey, out FormationSlotVisual? hidden) &&
                IsLive(hidden.Sprite))
            {
                hidden.Sprite!.Visible = false;
                hidden.ActivePreset = string.Empty;
                hidden.ActiveAssetId = string.Empty;
            }

            return;
        }

        // A missing or freed sprite is replaced by a new one under the formation layer; its frames
        // are then resolved because the new slot's remembered preset is empty.
        if (!_formationSlots.TryGetValue(slotKey, out FormationSlotVisual? visual) ||
            !IsLive(visual.Sprite))
        {
            var sprite = new Sprite2D
            {
                Name = $"Pan07Formation_{slotKey}",
                Centered = true,
                Material = OfficialKitAssets.GetAdditiveMaterial()
            };
            sprite.SetMeta("pan07_kind", "formation_aura");
            sprite.SetMeta("pan07_slot", slotKey);
            _formationLayer!.AddChild(sprite);
            visual = new FormationSlotVisual { Sprite = sprite };
            _formationSlots[slotKey] = visual;
        }

        if (!string.Equals(visual.ActivePreset, preset, StringComparison.Ordinal) ||
            !string.Equals(visual.ActiveAssetId, formationAssetId, StringComparison.Ordinal))
        {
            visual.ActivePreset = preset;
            visual.ActiveAssetId = formationAssetId;
            visual.Frames = ResolveFormationFrames(preset, formationAssetId, isEnemy);
        }

        // No frames at all leaves the sprite hidden; ResolveFormationFrames has already marked the
        // asset degraded in that case.
        if (visual.Frames.Length == 0)
        {
            visual.Sprite!.Visible = false;
            return;
        }

        // Cycles at 12 frames per second of visual clock; at clock 1.25 s with 4 frames, floor(15)
        // % 4 gives frame 3.
        int frameIndex = visual.Frames.Length > 1
            ? (int)Math.Floor(_visualClockSec * WeatherFrameRateHz) % visual.Frames.Length
            : 0;
        ImageTexture texture = visual.Frames[frameIndex];
        if (!ReferenceEquals(visual.Sprite!.Texture, texture))
        {
            visual.Sprite.Texture = texture;
        }

        // The longer texture edge is scaled to 220 px; a 440 px texture gives 0.5, multiplied by a
        // pulse between 0.94 and 1.06, and the vertical axis is further squashed to 62 percent.
        float referenceSize = MathF.Max(1f, MathF.Max(texture.GetWidth(), texture.GetHeight()));
        float pulse = 1f + FormationPulseAmplitude * MathF.Sin((float)(_visualClockSec * FormationPulseFreqRadPerSec));
        float uniformScale = (FormationTargetSizePx / referenceSize) * pulse;
        // Enemy auras turn the opposite way; at clock 10 s an ally slot sits at 4.5 rad and the
        // enemy at -4.5 rad.
        float spin = (float)(_visualClockSec * FormationSpinSpeedRadPerSec) * (isEnemy ? -1f : 1f);
        visual.Sprite.Position = anchor;
        visual.Sprite.Rotation = spin;
        visual.Sprite.Scale = OfficialSkinPresets.Vec(uniformScale, uniformScale * 0.62f);
        visual.Sprite.Modulate = OfficialKitAssets.Rgb(
            ResolveFormationTintRgb(preset, isEnemy),
            alpha: 175);
        visual.Sprite.Visible = true;
        visual.Sprite.SetMeta("pan07_formation_preset", preset);
        visual.Sprite.SetMeta("pan07_formation_asset_id", formationAssetId);
    }

    /// <summary>
    /// Weather is hidden for the name "none" or an intensity at or below 0.001; otherwise sprites
    /// are rebuilt when the weather or asset key changes and then animated.
    /// </summary>
    private void UpdateWeatherVisual(in EnvRenderSample sample, Vector2 viewportSize)
    {
        if (!IsLive(_weatherLayer))
        {
            return;
        }

        bool noWeather = string.Equals(sample.Weather, "none", StringComparison.Ordinal)
            || sample.WeatherIntensity <= 0.001f;
        if (noWeather)
        {
            _weatherLayer!.Visible = false;
            return;
        }

        // A blank weather asset id falls back to the general env asset id as the fullscreen
        // candidate.
        string candidateAssetKey = !string.IsNullOrWhiteSpace(sample.WeatherAssetId)
            ? sample.WeatherAssetId
            : sample.EnvAssetId;
        string visualKey = sample.Weather + "|" + candidateAssetKey;
        if (!string.Equals(_activeWeatherVisualKey, visualKey, StringComparison.Ordinal))
        {
            _activeWeatherVisualKey = visualKey;
            RebuildWeatherSprites(sample.Weather, candidateAssetKey);
        }

        // Covers a rebuild that found neither an asset nor fallback glow frames.
        if (_weatherSprites.Count == 0 || _activeWeatherFrames.Length == 0)
        {
            _weatherLayer!.Visible = false;
            return;
        }

        _weatherLayer!.Visible = true;
        float intensity = Math.Clamp(sample.WeatherIntensity, 0f, 1f);
        ResolveWeatherDriftProfile(sample.Weather, out float vxBase, out float vyBase, out float scaleBase);
        Color tint = ResolveWeatherTintColor(sample.Weather);
        // Fullscreen assets use only the first sprite, stretched independently on X and Y to fill
        // the viewport and faded to 85 percent of intensity.
        if (_activeWeatherIsFullscreenAsset)
        {
            int staticFrameIndex = _activeWeatherFrames.Length > 1
                ? (int)Math.Floor(_visualClockSec * WeatherFrameRateHz) % _activeWeatherFrames.Length
                : 0;
            Sprite2D full = _weatherSprites[0];
            if (IsLive(full))
            {
                ImageTexture texture = _activeWeatherFrames[staticFrameIndex];
                if (!ReferenceEquals(full.Texture, texture))
                {
                    full.Texture = texture;
                }

                float fullscreenScaleX = viewportSize.X / MathF.Max(1f, texture.GetWidth());
                float fullscreenScaleY = viewportSize.Y / MathF.Max(1f, texture.GetHeight());
                full.Position = OfficialSkinPresets.Vec(viewportSize.X * 0.5f, viewportSize.Y * 0.5f);
                full.Scale = OfficialSkinPresets.Vec(fullscreenScaleX, fullscreenScaleY);
                full.Modulate = ClassicColorRules.With(ClassicColorRules.WHITE, intensity * 0.85f);
                full.Visible = true;
            }

            return;
        }

        // Particles are placed from fixed per-index seeds rather than randomness, so the same
        // clock always gives the same layout.
        for (int particleIndex = 0; particleIndex < _weatherSprites.Count; particleIndex++)
        {
            Sprite2D sprite = _weatherSprites[particleIndex];
            if (!IsLive(sprite))
            {
                continue;
            }

            // Adding the particle index staggers frames; at clock 1.0 s (floor 12) with 4 frames,
            // particle 3 shows (12 + 3) % 4 = 3.
            int frameIndex = _activeWeatherFrames.Length > 1
                ? ((int)Math.Floor(_visualClockSec * WeatherFrameRateHz) + particleIndex) % _activeWeatherFrames.Length
                : 0;
            ImageTexture texture = _activeWeatherFrames[frameIndex];
            if (!ReferenceEquals(sprite.Texture, texture))
            {
                sprite.Texture = texture;
            }

            // Index 1 gives seedX = 250 % 100 / 100 = 0.5 and seedY = 340 % 100 / 100 = 0.4, with
            // speedJitter 0.75 + 0.18 = 0.93.
            float seedX = (particleIndex * 197 + 53) % 100 / 100f;
            float seedY = (particleIndex * 311 + 29) % 100 / 100f;
            float speedJitter = 0.75f + (particleIndex % 4) * 0.18f;
            // Position wraps inside the viewport, so drift in either direction re-enters from the
            // opposite edge instead of leaving the screen.
            float x = PositiveModulo(seedX * viewportSize.X + (float)_visualClockSec * vxBase * speedJitter, viewportSize.X);
            float y = PositiveModulo(seedY * viewportSize.Y + (float)_visualClockSec * vyBase * speedJitter, viewportSize.Y);
            float horizontalSway = MathF.Sin((float)_visualClockSec * 2.2f + particleIndex * 1.1f) * 14f;
            // At full intensity the oscillating term spans 0.12 to 0.44, always inside the 0.05 to
            // 0.7 clamp.
            float alpha = Math.Clamp(intensity * (0.28f + 0.16f * MathF.Sin((float)_visualClockSec * 3.1f + particleIndex)), 0.05f, 0.7f);
            // Normalizes texture width to 24 px, then applies the weather base scale and a
            // per-index factor of 0.65, 0.9 or 1.15.
            float scale = scaleBase * (0.65f + (particleIndex % 3) * 0.25f) * (24f / MathF.Max(1f, texture.GetWidth()));

            sprite.Position = OfficialSkinPresets.Vec(x + horizontalSway, y);
            sprite.Scale = OfficialSkinPresets.Vec(scale, scale);
            sprite.Modulate = ClassicColorRules.With(tint, alpha);
            sprite.Visible = true;
        }
    }

    /// <summary>
    /// Frees old sprites and resets the frame state first, so a failed rebuild leaves no sprites
    /// and an empty frame list, which hides the weather layer.
    /// </summary>
    private void RebuildWeatherSprites(string weather, string envAssetId)
    {
        ClearWeatherSprites();
        _activeWeatherFrames = Array.Empty<ImageTexture>();
        _activeWeatherIsFullscreenAsset = false;
        if (!IsLive(_weatherLayer))
        {
            return;
        }

        // A loadable asset yields a single fullscreen sprite and returns; an asset id that fails
        // to load falls through to the particle fallback after TryLoadOptionalFrames has marked it
        // degraded.
        if (!string.IsNullOrWhiteSpace(envAssetId))
        {
            ImageTexture[] weatherFrames = TryLoadOptionalFrames(envAssetId, "missing_weather_asset");
            if (weatherFrames.Length > 0)
            {
                _activeWeatherFrames = weatherFrames;
                _activeWeatherIsFullscreenAsset = true;
                var fullscreenSprite = new Sprite2D
                {
                    Name = "Pan07WeatherFullscreen",
                    Centered = true,
                    Texture = weatherFrames[0],
                    Material = OfficialKitAssets.GetAdditiveMaterial()
                };
                fullscreenSprite.SetMeta("pan07_kind", "weather_layer");
                fullscreenSprite.SetMeta("pan07_weather", weather);
                _weatherLayer!.AddChild(fullscreenSprite);
                _weatherSprites.Add(fullscreenSprite);
                return;
            }
        }

        ImageTexture[] fallbackFrames = ResolveFallbackGlowFrames();
        if (fallbackFrames.Length == 0)
        {
            _state.MarkAssetDegraded("weather:" + weather, "missing_weather_fallback_texture");
            return;
        }

        _activeWeatherFrames = fallbackFrames;
        CanvasItemMaterial material = OfficialKitAssets.GetAdditiveMaterial();
        // All particles share one additive material instance.
        for (int index = 0; index < AmbientWeatherParticleCount; index++)
        {
            var sprite = new Sprite2D
            {
                Name = $"Pan07WeatherParticle_{index}",
                Centered = true,
                Texture = fallbackFrames[0],
                Material = material
            };
            sprite.SetMeta("pan07_kind", "weather_particle");
            sprite.SetMeta("pan07_weather", weather);
            _weatherLayer!.AddChild(sprite);
            _weatherSprites.Add(sprite);
        }
    }

    /// <summary>
    /// Builds a root node with one burst sprite per rendered burst; a cue whose sequence already
    /// has nodes, or arriving with no live firework layer, is ignored.
    /// </summary>
    private void SpawnFireworkNode(FireworkCue cue, Vector2 viewportSize)
    {
        if (!IsLive(_fireworkLayer))
        {
            return;
        }

        if (_fireworkNodes.ContainsKey(cue.Sequence))
        {
            return;
        }

        ImageTexture[] frames = Array.Empty<ImageTexture>();
        if (!string.IsNullOrWhiteSpace(cue.AssetId))
        {
            frames = TryLoadOptionalFrames(cue.AssetId, "missing_firework_asset");
        }

        // The cue's own asset is preferred; if it is absent or fails, the shared fallback glow
        // frames are tried before giving up.
        if (frames.Length == 0)
        {
            frames = ResolveFallbackGlowFrames();
        }

        if (frames.Length == 0)
        {
            // The degrade key is the asset id when one was given, otherwise "firework:" plus the
            // preset.
            _state.MarkAssetDegraded(
                string.IsNullOrWhiteSpace(cue.AssetId) ? "firework:" + cue.Preset : cue.AssetId,
                "missing_firework_texture");
            return;
        }

        // Counts of zero or below still render one burst; counts above 8 render 8.
        int burstCount = Math.Clamp(cue.Count, 1, MaxRenderedFireworkBurstsPerCue);
        var root = new Node2D
        {
            Name = $"Pan07Firework_{cue.Sequence}",
            Position = Vector2.Zero
        };
        root.SetMeta("pan07_kind", "firework");
        root.SetMeta("pan07_firework_seq", cue.Sequence);
        root.SetMeta("pan07_firework_preset", cue.Preset);
        _fireworkLayer!.AddChild(root);

        var sprites = new Sprite2D[burstCount];
        var centers = new Vector2[burstCount];
        var phaseOffsets = new float[burstCount];
        CanvasItemMaterial material = OfficialKitAssets.GetAdditiveMaterial();
        for (int burstIndex = 0; burstIndex < burstCount; burstIndex++)
        {
            // Centers are derived from the sequence and burst index; sequence 1, burst 0 gives
            // seedBase 37, X ratio 0.22 + (1084 % 56) / 100 = 0.42 and Y ratio 0.16 + (1598 % 34)
            // / 100 = 0.16, so (537.6, 115.2) on 1280x720.
            long seedBase = cue.Sequence * 37L + burstIndex * 17L;
            // X ratios fall in 0.22 to 0.77 and Y ratios in 0.16 to 0.49 of the viewport; Math.Abs
            // keeps the modulo non-negative.
            float centerRatioX = 0.22f + (Math.Abs(seedBase * 29L + 11L) % 56) / 100f;
            float centerRatioY = 0.16f + (Math.Abs(seedBase * 43L + 7L) % 34) / 100f;
            float centerX = viewportSize.X * centerRatioX;
            float centerY = viewportSize.Y * centerRatioY;
            centers[burstIndex] = OfficialSkinPresets.Vec(centerX, centerY);
            // Each later burst starts 0.08 of the cue's progress later, capped at 0.35: burst 4
            // starts at 0.32 and bursts 5 to 7 all at 0.35.
            phaseOffsets[burstIndex] = Math.Clamp(burstIndex * 0.08f, 0f, 0.35f);

            var sprite = new Sprite2D
            {
                Name = $"Burst_{burstIndex}",
                Centered = true,
                Position = centers[burstIndex],
                Texture = frames[0],
                Material = material
            };
            root.AddChild(sprite);
            sprites[burstIndex] = sprite;
        }

        _fireworkNodes[cue.Sequence] = new ActiveFireworkVisual
        {
            Sequence = cue.Sequence,
            Root = root,
            BurstSprites = sprites,
            BurstCenters = centers,
            BurstPhaseOffsets = phaseOffsets,
            Frames = frames,
            TintRgb = ResolveFireworkTintRgb(cue.Preset)
        };
    }

    /// <summary>
    /// Animates nodes for every active cue in state order, spawning any cue that has no nodes yet.
    /// </summary>
    private void UpdateFireworkVisuals(Vector2 viewportSize)
    {
        IReadOnlyList<FireworkCue> active = _state.ActiveFireworks;
        if (active.Count == 0)
        {
            return;
        }

        for (int index = 0; index < active.Count; index++)
        {
            FireworkCue cue = active[index];
            if (!_fireworkNodes.TryGetValue(cue.Sequence, out ActiveFireworkVisual? visual))
            {
                SpawnFireworkNode(cue, viewportSize);
                if (!_fireworkNodes.TryGetValue(cue.Sequence, out visual))
                {
                    continue;
                }
            }

            // A root freed elsewhere only drops the map entry; the cue is not respawned until a
            // later update finds it missing.
            if (!IsLive(visual.Root))
            {
                _fireworkNodes.Remove(cue.Sequence);
                continue;
            }

            float progress = (float)cue.Progress;
            // Frames follow the cue's own elapsed time at 14 fps, so every burst of a cue shows
            // the same frame.
            int frameIndex = visual.Frames.Length > 1
                ? (int)Math.Floor(cue.ElapsedSeconds * FireworkFrameRateHz) % visual.Frames.Length
                : 0;

            for (int burstIndex = 0; burstIndex < visual.BurstSprites.Length; burstIndex++)
            {
                Sprite2D sprite = visual.BurstSprites[burstIndex];
                if (!IsLive(sprite))
                {
                    continue;
                }

                float phaseStart = visual.BurstPhaseOffsets[burstIndex];
                // Each burst maps overall progress onto its own 0 to 1 range after its start; with
                // start 0.32 and progress 0.66, (0.34 / 0.68) gives 0.5.
                float phaseProgress = Math.Clamp((progress - phaseStart) / MathF.Max(0.15f, 1f - phaseStart), 0f, 1f);
                if (progress < phaseStart)
                {
                    sprite.Visible = false;
                    continue;
                }

                ImageTexture texture = visual.Frames[frameIndex];
                if (!ReferenceEquals(sprite.Texture, texture))
                {
                    sprite.Texture = texture;
                }

                // Alpha ramps up over the first 15 percent of the burst's range, holds at 1 until
                // 65 percent, then falls linearly to 0; 0.075 and 0.825 both give 0.5.
                float alpha;
                if (phaseProgress < 0.15f)
                {
                    alpha = phaseProgress / 0.15f;
                }
                else if (phaseProgress < 0.65f)
                {
                    alpha = 1f;
                }
                else
                {
                    alpha = 1f - ((phaseProgress - 0.65f) / 0.35f);
                }

                // The value named spin is applied as the uniform scale: it eases out from 0.45 to
                // 1.8 over the burst, normalized so a 96 px wide texture shows exactly those
                // factors.
                float spin = (FormationSpinSpeedRadPerSec + 1.35f * (1f - MathF.Pow(1f - phaseProgress, 2f))) *
                             (96f / MathF.Max(1f, texture.GetWidth()));
                // Bursts rise by up to 18 px over their range.
                float yOffset = -18f * phaseProgress;
                sprite.Position = OfficialSkinPresets.Vec(
                    visual.BurstCenters[burstIndex].X,
                    visual.BurstCenters[burstIndex].Y + yOffset);
                sprite.Scale = OfficialSkinPresets.Vec(spin, spin);
                sprite.Modulate = OfficialKitAssets.Rgb(
                    visual.TintRgb,
                    alpha: (int)Math.Clamp(alpha * 255f, 0f, 255f));
                sprite.Visible = alpha > 0.01f;
            }
        }
    }

    /// <summary>
    /// Frees nodes for any sequence that the state no longer lists as active.
    /// </summary>
    private void ReconcileFireworkNodesWithState()
    {
        if (_fireworkNodes.Count == 0)
        {
            return;
        }

        var activeSeq = new HashSet<long>();
        IReadOnlyList<FireworkCue> active = _state.ActiveFireworks;
        for (int index = 0; index < active.Count; index++)
        {
            activeSeq.Add(active[index].Sequence);
        }

        // Removals are gathered first because the dictionary cannot be modified while its keys are
        // enumerated.
        List<long>? toRemove = null;
        foreach (long seq in _fireworkNodes.Keys)
        {
            if (!activeSeq.Contains(seq))
            {
                toRemove ??= new List<long>();
                toRemove.Add(seq);
            }
        }

        if (toRemove is null)
        {
            return;
        }

        for (int index = 0; index < toRemove.Count; index++)
        {
            DestroySingleFireworkNode(toRemove[index]);
        }
    }

    private void DestroyFireworkNodes(IReadOnlyList<FireworkCue> cues)
    {
        for (int index = 0; index < cues.Count; index++)
        {
            DestroySingleFireworkNode(cues[index].Sequence);
        }
    }

    private void DestroyAllFireworkNodes()
    {
        if (_fireworkNodes.Count == 0)
        {
            return;
        }

        foreach (ActiveFireworkVisual visual in _fireworkNodes.Values)
        {
            if (IsLive(visual.Root))
            {
                visual.Root.QueueFree();
            }
        }

        _fireworkNodes.Clear();
    }

    /// <summary>
    /// Unknown sequences are ignored, so cues already removed elsewhere can be passed again.
    /// </summary>
    private void DestroySingleFireworkNode(long sequence)
    {
        if (_fireworkNodes.Remove(sequence, out ActiveFireworkVisual? visual) &&
            IsLive(visual.Root))
        {
            visual.Root!.QueueFree();
        }
    }

    private void ClearWeatherSprites()
    {
        for (int index = 0; index < _weatherSprites.Count; index++)
        {
            if (IsLive(_weatherSprites[index]))
            {
                _weatherSprites[index]!.QueueFree();
            }
        }

        _weatherSprites.Clear();
    }

    /// <summary>
    /// Hides overlay, weather and formation sprites but leaves firework nodes alone; formation
    /// slots also forget their preset so frames are resolved afresh when shown again.
    /// </summary>
    private void HideOwnedVisualLayers()
    {
        if (IsLive(_overlayRect))
        {
            _overlayRect!.Visible = false;
            _overlayRect.Color = ClassicColorRules.TRANSPARENT;
        }

        if (IsLive(_weatherLayer))
        {
            _weatherLayer!.Visible = false;
        }

        foreach (FormationSlotVisual slot in _formationSlots.Values)
        {
            if (IsLive(slot.Sprite))
            {
                slot.Sprite!.Visible = false;
                slot.ActivePreset = string.Empty;
                slot.ActiveAssetId = string.Empty;
            }
        }
    }

    /// <summary>
    /// Tries in order: the explicit asset, the shared circle texture, then a side-dependent glow;
    /// only when every step fails is the preset marked degraded and an empty array returned.
    /// </summary>
    private ImageTexture[] ResolveFormationFrames(string preset, string envAssetId, bool isEnemy)
    {
        if (!string.IsNullOrWhiteSpace(envAssetId))
        {
            ImageTexture[] frames = TryLoadOptionalFrames(envAssetId, "missing_formation_asset");
            if (frames.Length > 0)
            {
                return frames;
            }
        }

        try
        {
            string spec = OfficialSkinPresets.ResolveStaticUiSpec(OfficialStaticUiAssets.UiTex.BattleVxCircle);
            if (!string.IsNullOrEmpty(spec))
            {
                ImageTexture? texture = OfficialKitAssets.GetTexture(spec);
                if (texture is not null)
                {
                    return new[] { texture };
                }
            }

            OfficialStaticUiAssets.UiTex fallbackGlow = isEnemy
                ? OfficialStaticUiAssets.UiTex.BattleGlowRed
                : OfficialStaticUiAssets.UiTex.BattleGlowBlue;
            string glowSpec = OfficialSkinPresets.ResolveStaticUiSpec(fallbackGlow);
            if (!string.IsNullOrEmpty(glowSpec))
            {
                ImageTexture? texture = OfficialKitAssets.GetTexture(glowSpec);
                if (texture is not null)
                {
                    return new[] { texture };
                }
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[BattleEnvController] 阵法光环官服贴图读取降级 preset='{preset}' err={ex.Message}");
        }

        _state.MarkAssetDegraded("formation:" + preset, "missing_formation_texture");
        return Array.Empty<ImageTexture>();
    }

    /// <summary>
    /// Returns cached frames for a trimmed id; a blank id returns empty without caching or marking
    /// anything.
    /// </summary>
    private ImageTexture[] TryLoadOptionalFrames(string assetId, string degradeReason)
    {
        string normalized = assetId.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            return Array.Empty<ImageTexture>();
        }

        if (_optionalAssetCache.TryGetValue(normalized, out ImageTexture[]? cached))
        {
            return cached;
        }

        ImageTexture[] frames;
        try
        {
            // Load exceptions are logged and treated like a missing asset, so they are degraded
            // and cached as empty as well.
            frames = BattleUnitLinkRenderer.TryLoadOfficialAssetFrames(normalized);
        }
        catch (Exception ex)
        {
            GameLog.W($"[BattleEnvController] 可选环境资源读取异常 asset='{normalized}' err={ex.Message}");
            frames = Array.Empty<ImageTexture>();
        }

        if (frames.Length == 0)
        {
            _state.MarkAssetDegraded(normalized, degradeReason);
            GameLog.W($"[BattleEnvController] 可选环境资源缺失已降级保留有效层 asset='{normalized}' reason={degradeReason}");
        }

        _optionalAssetCache[normalized] = frames;
        return frames;
    }

    /// <summary>
    /// Shared fallback for weather particles and fireworks: the skill-tip glow frames first, then a
    /// single glow texture, else an empty array.
    /// </summary>
    private static ImageTexture[] ResolveFallbackGlowFrames()
    {
        try
        {
            ImageTexture[] hitFx = OfficialBattleSkillTip.LoadOfficialGlowFrames();
            if (hitFx.Length > 0)
            {
                return hitFx;
            }

            string spec = OfficialSkinPresets.ResolveStaticUiSpec(OfficialStaticUiAssets.UiTex.BattleGlowBlue);
            if (!string.IsNullOrEmpty(spec))
            {
                ImageTexture? texture = OfficialKitAssets.GetTexture(spec);
                if (texture is not null)
                {
                    return new[] { texture };
                }
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[BattleEnvController] 读取官服默认环境光斑贴图失败 err={ex.Message}");
        }

        return Array.Empty<ImageTexture>();
    }

    /// <summary>
    /// Keyword matching is case-insensitive, runs in fixed order and the first match wins, so
    /// "firestorm" takes the first group through "fire" before "storm" is checked; no match gives
    /// black.
    /// </summary>
    private static Color ResolveOverlayBaseColor(string overlayPreset, string weather)
    {
        string key = !string.IsNullOrWhiteSpace(overlayPreset) ? overlayPreset.Trim().ToLowerInvariant() : weather.Trim().ToLowerInvariant();
        if (key.Contains("blood") || key.Contains("crimson") || key.Contains("fire") || key.Contains("lava"))
        {
            return OfficialKitAssets.Rgb(0xE74C3C, alpha: 255);
        }

        if (key.Contains("rain") || key.Contains("storm") || key.Contains("ice") || key.Contains("snow") || key.Contains("frost"))
        {
            return OfficialKitAssets.Rgb(0x5DADE2, alpha: 255);
        }

        if (key.Contains("poison") || key.Contains("mist") || key.Contains("wind") || key.Contains("forest"))
        {
            return OfficialKitAssets.Rgb(0x50F810, alpha: 255);
        }

        if (key.Contains("gold") || key.Contains("holy") || key.Contains("dawn") || key.Contains("sun"))
        {
            return OfficialKitAssets.Rgb(0xFFD966, alpha: 255);
        }

        if (key.Contains("purple") || key.Contains("arcane") || key.Contains("dusk") || key.Contains("void"))
        {
            return OfficialKitAssets.Rgb(0xFF00FF, alpha: 255);
        }

        return ClassicColorRules.BLACK;
    }

    /// <summary>
    /// Checked in order, so "snowstorm" gets the first tint through "snow" even though it also
    /// contains "storm"; unmatched names use the default outline color.
    /// </summary>
    private static Color ResolveWeatherTintColor(string weather)
    {
        string key = weather.Trim().ToLowerInvariant();
        if (key.Contains("snow") || key.Contains("frost") || key.Contains("ice") || key.Contains("fog") || key.Contains("mist"))
        {
            return ClassicColorRules.WHITE;
        }

        if (key.Contains("rain") || key.Contains("storm") || key.Contains("thunder"))
        {
            return ClassicColorRules.MONEY_T2;
        }

        if (key.Contains("petal") || key.Contains("sakura") || key.Contains("blossom"))
        {
            return ClassicColorRules.MONEY_T6;
        }

        if (key.Contains("sand") || key.Contains("dust") || key.Contains("gold") || key.Contains("ember"))
        {
            return ClassicColorRules.TIME;
        }

        if (key.Contains("fire") || key.Contains("ash") || key.Contains("blood"))
        {
            return ClassicColorRules.MONEY_T4;
        }

        if (key.Contains("leaf") || key.Contains("wind") || key.Contains("poison"))
        {
            return ClassicColorRules.MONEY_T3;
        }

        return ClassicColorRules.OUTLINE_DEFAULT;
    }

    /// <summary>
    /// Unlike the tint lookup, rain and storm are checked before snow, so "snowstorm" drifts at
    /// -140, 360 px/s; unmatched names use a slow -36, 64 px/s drift at scale 0.8.
    /// </summary>
    private static void ResolveWeatherDriftProfile(
        string weather,
        out float vxPxPerSec,
        out float vyPxPerSec,
        out float scaleBase)
    {
        string key = weather.Trim().ToLowerInvariant();
        if (key.Contains("rain") || key.Contains("storm"))
        {
            vxPxPerSec = -140f;
            vyPxPerSec = 360f;
            scaleBase = 0.72f;
            return;
        }

        if (key.Contains("snow") || key.Contains("petal") || key.Contains("blossom"))
        {
            vxPxPerSec = -48f;
            vyPxPerSec = 92f;
            scaleBase = 0.85f;
            return;
        }

        if (key.Contains("sand") || key.Contains("wind") || key.Contains("dust"))
        {
            vxPxPerSec = -240f;
            vyPxPerSec = 36f;
            scaleBase = 0.9f;
            return;
        }

        if (key.Contains("ember") || key.Contains("fire") || key.Contains("ash"))
        {
            vxPxPerSec = 32f;
            vyPxPerSec = -86f;
            scaleBase = 0.75f;
            return;
        }

        vxPxPerSec = -36f;
        vyPxPerSec = 64f;
        scaleBase = 0.8f;
    }

    /// <summary>
    /// Preset keyword groups pick one of four tints in order; with no match, enemy slots and other
    /// slots each get their own default tint.
    /// </summary>
    private static int ResolveFormationTintRgb(string preset, bool isEnemy)
    {
        string key = preset.Trim().ToLowerInvariant();
        if (key.Contains("天覆") || key.Contains("雷绝") || key.Contains("thunder") || key.Contains("gold"))
        {
            return 0xFFD966;
        }

        if (key.Contains("虎翼") || key.Contains("鹰啸") || key.Contains("fire") || key.Contains("attack"))
        {
            return 0xE74C3C;
        }

        if (key.Contains("地载") || key.Contains("云垂") || key.Contains("蛇蟠") || key.Contains("guard"))
        {
            return 0x50F810;
        }

        if (key.Contains("龙飞") || key.Contains("鸟翔") || key.Contains("风扬") || key.Contains("speed"))
        {
            return 0x5DADE2;
        }

        return isEnemy ? 0xE74C3C : 0x5DADE2;
    }

    /// <summary>
    /// Matched in order, so a preset containing both "star" and "red" gets the first group's tint;
    /// unmatched presets use the default returned at the end.
    /// </summary>
    private static int ResolveFireworkTintRgb(string preset)
    {
        string key = preset.Trim().ToLowerInvariant();
        if (key.Contains("blue") || key.Contains("ice") || key.Contains("star"))
        {
            return 0x5DADE2;
        }

        if (key.Contains("red") || key.Contains("crimson") || key.Contains("festival") || key.Contains("newyear"))
        {
            return 0xE74C3C;
        }

        if (key.Contains("green") || key.Contains("jade"))
        {
            return 0x50F810;
        }

        if (key.Contains("purple") || key.Contains("magic"))
        {
            return 0xFF00FF;
        }

        return 0xFFD966;
    }

    private Node2D? ResolveLiveStage()
    {
        Node2D? stage = _resolveStage();
        if (!IsLive(stage))
        {
            return null;
        }

        return stage;
    }

    /// <summary>
    /// Prefers the UIManager game size when both sides exceed 1, then the stage viewport rect if
    /// the stage is in the tree, else 1280x720.
    /// </summary>
    private static Vector2 ResolveViewportSize(Node2D? stage)
    {
        if (UIManager.GAME_W > 1 && UIManager.GAME_H > 1)
        {
            return OfficialSkinPresets.Vec(UIManager.GAME_W, UIManager.GAME_H);
        }

        if (stage is not null && stage.IsInsideTree())
        {
            Vector2 size = stage.GetViewportRect().Size;
            if (size.X > 1f && size.Y > 1f)
            {
                return size;
            }
        }

        return OfficialSkinPresets.Vec(1280f, 720f);
    }

    /// <summary>
    /// Wraps values into [0, modulus): -30 with modulus 100 gives 70; a modulus at or below 0.001
    /// returns 0 instead of dividing by it.
    /// </summary>
    private static float PositiveModulo(float value, float modulus)
    {
        if (modulus <= 0.001f)
        {
            return 0f;
        }

        float result = value % modulus;
        return result < 0f ? result + modulus : result;
    }

    /// <summary>
    /// Nodes queued for deletion count as dead, so a root freed this frame is replaced rather than
    /// reused before it disappears.
    /// </summary>
    private static bool IsLive(Node? node)
    {
        return node is not null &&
               GodotObject.IsInstanceValid(node) &&
               !node.IsQueuedForDeletion();
    }

    /// <summary>
    /// Per-slot cache of the aura sprite plus the preset and asset id its frames were resolved for.
    /// </summary>
    private sealed class FormationSlotVisual
    {
        public required Sprite2D Sprite { get; init; }

        public string ActivePreset { get; set; } = string.Empty;

        public string ActiveAssetId { get; set; } = string.Empty;

        public ImageTexture[] Frames { get; set; } = Array.Empty<ImageTexture>();
    }

    /// <summary>
    /// Node tree and per-burst animation data captured once at spawn; the arrays share one index
    /// per burst.
    /// </summary>
    private sealed class ActiveFireworkVisual
    {
        public required long Sequence { get; init; }

        public required Node2D Root { get; init; }

        public required Sprite2D[] BurstSprites { get; init; }

        public required Vector2[] BurstCenters { get; init; }

        public required float[] BurstPhaseOffsets { get; init; }

        public required ImageTexture[] Frames { get; init; }

        public required int TintRgb { get; init; }
    }
}
