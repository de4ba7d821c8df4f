/*
 * Handles presentation around a character body: where speech bubbles and name/title labels sit,
 * which of eight directions it faces, grid helpers for walking paths, the flight lift and scale
 * blend, and ground map effects (auras and footprints). Bubble tops come from component playback
 * bounds or body frames and are cached under a key of model, canonical name and flying flag.
 * FlightPosition is the shared transform, so labels, effects and bubbles rise and shrink together
 * as _flightBlend moves between 0 and 1. Map effects load asynchronously under a version stamp,
 * and results that arrive after a reload or clear are discarded. Per frame, TickMapEffects turns
 * elapsed time into whole ticks that drive aura phases and the footprint schedule.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class CharacterEntity : CharacterBody2D
{
    /// <summary>
    /// Returns the highest (most negative) bubble top among the playback's bounds entries, or null.
    /// An entry counts only if it has at least four values, its fourth value is positive and its
    /// second value is below -20; the result is that second value minus 4. For example, entries
    /// with second values -90 and -120 give -124. Any exception while reading bounds also yields
    /// null.
    /// </summary>
    float? TryResolveComponentPlaybackTopY(WasReader.ComponentPlayback playback)
    {
        if (playback == null) return null;
        try
        {
            var bounds = playback.Bounds;
            if (bounds == null || bounds.Length == 0) return null;
            var topY = float.PositiveInfinity;
            for (var i = 0; i < bounds.Length; i++)
            {
                var b = bounds[i];
                if (b == null || b.Length < 4 || b[3] <= 0 || b[1] >= -20) continue;
                topY = MathF.Min(topY, b[1] - 4f);
            }
            // Infinity is left only when no entry qualified.
            return float.IsInfinity(topY) ? null : topY;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Keeps the cached component bubble top current as actions change. A key change empties the
    /// cache. For actions other than the stand action or the loaded action, the cache is filled
    /// only when empty. Otherwise new tops merge by minimum, so the cached top can only move up:
    /// cached -100 with new -120 becomes -120, while new -90 leaves -100.
    /// </summary>
    void PrimeComponentBubbleHeadTopCache(string action, WasReader.ComponentPlayback next)
    {
        var bubbleKey = $"{_componentModel}|{_componentCanonical}|{_flying}";
        if (!string.Equals(_cachedComponentBubbleKey, bubbleKey, StringComparison.Ordinal))
        {
            _cachedComponentBubbleKey = bubbleKey;
            _cachedComponentBubbleTopY = null;
        }
        // The stand action is "fly_stand" only when flying and the component supports flight.
        var standAction = _flying && _componentHasFlight ? "fly_stand" : "stand";
        if (!string.Equals(action, standAction, StringComparison.Ordinal)
            && !string.Equals(action, _componentLoadedAction, StringComparison.Ordinal)
            && _cachedComponentBubbleTopY != null)
            return;
        var topY = TryResolveComponentPlaybackTopY(next);
        if (topY != null)
            _cachedComponentBubbleTopY = _cachedComponentBubbleTopY == null
                ? topY.Value
                : MathF.Min(_cachedComponentBubbleTopY.Value, topY.Value);
    }
    /// <summary>
    /// Gives the bubble anchor's Y relative to the node, falling back to -110 locally. Component
    /// characters use the cached playback top, then the body frame (Y minus 4 when Y is below -20).
    /// Other characters take the tallest frame of the first idle layer or main body once and cache
    /// that. The cache stays empty, and is retried next call, while no reader or no frames exist.
    /// </summary>
    public float GetBubbleHeadTopOffsetY()
    {
        var localTopY = -110f;
        if (HasComponents && _componentPlayback != null)
        {
            var bubbleKey = $"{_componentModel}|{_componentCanonical}|{_flying}";
            if (!string.Equals(_cachedComponentBubbleKey, bubbleKey, StringComparison.Ordinal))
            {
                _cachedComponentBubbleKey = bubbleKey;
                _cachedComponentBubbleTopY = TryResolveComponentPlaybackTopY(_componentPlayback);
            }
            if (_cachedComponentBubbleTopY == null)
            {
                // An empty cache is retried from playback first and from the body frame only when
                // the bounds give nothing.
                if (TryResolveComponentPlaybackTopY(_componentPlayback) is float topY)
                    _cachedComponentBubbleTopY = topY;
                else if (_componentBodyFrame is { Y: < -20 } frame)
                    _cachedComponentBubbleTopY = frame.Y - 4f;
            }
            else if (_componentPlayback.Bounds is not { Length: > 0 }
                     && _componentBodyFrame is { Y: < -20 } frame)
                _cachedComponentBubbleTopY = MathF.Min(_cachedComponentBubbleTopY.Value, frame.Y - 4f);
            if (_cachedComponentBubbleTopY is float computedTopY)
                localTopY = computedTopY;
        }
        else
        {
            if (!_cachedBubbleHeadLocalTopY.HasValue)
            {
                var reader = _idleLayers.Count > 0 ? _idleLayers[0] : _body?.Main;
                if (reader != null && reader.FrameNum > 0)
                {
                    var headTop = 0;
                    // At least one direction is scanned even if the reader reports none.
                    var directions = Math.Max(1, reader.DirectionNum);
                    for (var dir = 0; dir < directions; dir++)
                    for (var frame = 0; frame < reader.FrameNum; frame++)
                    {
                        var frameData = reader.GetFrame(dir, frame);
                        if (frameData is { } bodyFrame && bodyFrame.Y > headTop) headTop = bodyFrame.Y;
                    }
                    // Only heads taller than 20 count; a largest frame Y of 96 gives -100, and
                    // anything up to 20 falls back to -110.
                    _cachedBubbleHeadLocalTopY = headTop > 20 ? -headTop - 4f : -110f;
                }
            }
            if (_cachedBubbleHeadLocalTopY is float cachedTopY) localTopY = cachedTopY;
        }
        // The local top goes through the flight transform, and 6 more pixels of margin are added
        // above it.
        var visualTopY = FlightPosition(new Vector2(0f, localTopY)).Y;
        return visualTopY - 6f;
    }
    /// <summary>
    /// Picks the label baseline below the body in this order: an explicit frame, the component body
    /// frame, then the main body frame at the current direction and frame. Each gives its bottom
    /// minus 10, never less than DEFAULT_LABEL_BASE_Y. Explicit and main frames use -Y + Height (Y
    /// 80, Height 120 gives 30), while the component frame uses Y + Height.
    /// </summary>
    float ResolveLabelBaseY(WasReader.FrameData? frameOverride = null)
    {
        if (frameOverride is { Height: > 0 } activeFrame)
            return Mathf.Max(DEFAULT_LABEL_BASE_Y, -activeFrame.Y + activeFrame.Height - 10);
        if (_componentBodyFrame is { Height: > 0 } component)
            return Mathf.Max(DEFAULT_LABEL_BASE_Y, component.Y + component.Height - 10);
        var reader = _body?.Main;
        if (reader != null && reader.FrameNum > 0 &&
            reader.GetFrame(reader.BaseDirection(_currentDir), _currentFrame % reader.FrameNum) is WasReader.FrameData explicitFrame &&
            explicitFrame.Height > 0)
            return Mathf.Max(DEFAULT_LABEL_BASE_Y, -explicitFrame.Y + explicitFrame.Height - 10);
        return DEFAULT_LABEL_BASE_Y;
    }
    /// <summary>
    /// Lays out title, name, liuguang sprite and title effect layers from one baseline. The title
    /// sits on the baseline plus any special-title offset, and the name goes one gap below the
    /// title when a title shows, otherwise on the baseline. Labels are centred by their half
    /// content width, then passed through the flight transform and rounded to whole pixels.
    /// </summary>
    void RefreshNameLabelPosition(WasReader.FrameData? frameOverride = null)
    {
        if (_nameLabel == null && _titleLabel == null) return;
        var baseY = ResolveLabelBaseY(frameOverride);
        var hasLiuguang = HasActiveLiuguangTitle;
        var titleVisible = (_titleLabel?.Visible == true) || hasLiuguang;
        var specialTitle = OfficialTitleEffectCatalog.TryGetSpecialTitleNameParam(_activeTitleEffectId, out var param);
        var titleY = baseY + (specialTitle ? param.TitleExtraOffsetY : 0f);
        // The gap comes from the special title parameters, else the line gap plus the liuguang
        // vertical offset, else the plain line gap.
        var titleToNameGap = specialTitle ? param.TitleToNameGap
            : hasLiuguang ? OVERWORLD_PLAYER_TITLE_LINE_GAP + _activeLiuguangSpec.OffsetY : OVERWORLD_PLAYER_TITLE_LINE_GAP;
        if (_titleLabel != null)
            _titleLabel.Position = FlightPosition(new Vector2(-_titleLabel.ContentWidth / 2f, titleY)).Round();
        if (_nameLabel != null)
        {
            var nameY = titleVisible ? titleY + titleToNameGap : baseY;
            _nameLabel.Position = FlightPosition(new Vector2(-_nameLabel.ContentWidth / 2f, nameY)).Round();
        }
        if (hasLiuguang && _liuguangSprite != null && GodotObject.IsInstanceValid(_liuguangSprite))
        {
            var spec = _activeLiuguangSpec;
            var centerX = 0f;
            // The liuguang sprite is centred 8 pixels below the title line and raised by its extra
            // offset.
            var centerY = titleY + 8f;
            var x = centerX - spec.Width / 2f;
            var y = centerY - spec.Height / 2f - spec.ExtraOffsetY;
            _liuguangSprite.Position = FlightPosition(new Vector2(x, y)).Round();
            _liuguangSprite.Scale = Vector2.One * FlightScale;
        }
        if (_titleEffectLayers.Count > 0)
        {
            // Effect layers anchor to a rectangle of the liuguang size, the title label size, or
            // 64 by 16 when neither is known.
            var contentW = hasLiuguang ? _activeLiuguangSpec.Width
                : _titleLabel != null && _titleLabel.ContentWidth > 0 ? _titleLabel.ContentWidth : 64f;
            var contentH = hasLiuguang ? _activeLiuguangSpec.Height
                : _titleLabel != null && _titleLabel.ContentHeight > 0 ? _titleLabel.ContentHeight : 16f;
            var rectX = -contentW / 2f;
            var rectY = titleY;
            foreach (var l in _titleEffectLayers)
            {
                var pl = l.Spec.ComputeAnchor(rectX, rectY, contentW, contentH);
                l.BaseAnchor = new Vector2(pl.X, pl.Y);
                l.ResizeW = pl.ResizeW;
                l.ResizeH = pl.ResizeH;
                if (GodotObject.IsInstanceValid(l.Sprite))
                    l.Sprite.Position = FlightPosition(l.BaseAnchor).Round();
            }
            // Frames are redrawn after anchors change so the sprites use the new resize values.
            RenderTitleEffectFrames();
        }
    }
    /// <summary>
    /// Turns gradually toward a target: the smoothed vector moves a DirSmooth fraction toward the
    /// new direction each call before it is quantised, so one stray target does not flip the facing
    /// at once.
    /// </summary>
    void UpdateFacingDirection(Vector2 targetPos)
    {
        var dir = (targetPos - GlobalPosition).Normalized();
        _smoothedDir = _smoothedDir.Lerp(dir, DirSmooth);
        _currentDir = VectorToDir(_smoothedDir.Normalized());
    }
    /// <summary>
    /// Divides the offset from the region origin by OVERWORLD_PLAYER_TITLE_LINE_GAP as the cell
    /// size, truncates, and clamps into the region, so points outside map to edge cells.
    /// </summary>
    Vector2I WorldToGrid(Vector2 worldPos) =>
        new(Mathf.Clamp((int)((worldPos.X - _gridRegion.Position.X) / OVERWORLD_PLAYER_TITLE_LINE_GAP), 0, _gridRegion.Size.X - 1),
            Mathf.Clamp((int)((worldPos.Y - _gridRegion.Position.Y) / OVERWORLD_PLAYER_TITLE_LINE_GAP), 0, _gridRegion.Size.Y - 1));
    /// <summary>
    /// Searches square rings of radius 1 to 49 around the target and returns the first in-region
    /// non-solid cell, scanning dx then dy. The target cell itself is never tested, and null means
    /// nothing walkable lies within 49 cells.
    /// </summary>
    Vector2I? FindNearestWalkable(Vector2I target)
    {
        for (var r = 1; r < 50; r++)
        for (var dx = -r; dx <= r; dx++)
        for (var dy = -r; dy <= r; dy++)
        {
            // Skips interior cells so each ring tests only its perimeter.
            if (Math.Abs(dx) != r && Math.Abs(dy) != r) continue;
            var c = new Vector2I(target.X + dx, target.Y + dy);
            if (!_gridRegion.HasPoint(c)) continue;
            if (!_astarGrid.IsPointSolid(c)) return c;
        }
        return null;
    }
    /// <summary>
    /// True when a teleport point of the current scene lies within 2 cells on both axes, a 5 by 5
    /// square. It is false when either singleton is missing.
    /// </summary>
    bool IsTeleportPoint(Vector2I gridCell)
    {
        if (GameData.Instance == null || SceneManager.Instance == null) return false;
        var currentScene = SceneManager.Instance.CurrentSceneId;
        foreach (var tp in GameData.Instance.TeleportPoints)
            if (tp.FromScene == currentScene &&
                Math.Abs(tp.X - gridCell.X) <= 2 &&
                Math.Abs(tp.Y - gridCell.Y) <= 2)
                return true;
        return false;
    }
    /// <summary>
    /// Quantises a vector into one of eight 45 degree sectors, starting at the sector centred on
    /// negative Y (screen up), then remaps the sector through the table. For example, (1, 0) gives
    /// 0 degrees, adjusted 112.5, sector 2, result 7; (0, 1) gives 90, adjusted 202.5, sector 4,
    /// result 4.
    /// </summary>
    public static int VectorToDir(Vector2 v)
    {
        var deg = Mathf.RadToDeg(Mathf.Atan2(v.Y, v.X));
        if (deg < 0) deg += 360;
        var adjusted = (deg + 90f + 22.5f) % 360f;
        int raw = (int)(adjusted / 45f);
        return new[] { 6, 3, 7, 0, 4, 1, 5, 2 }[raw % 8];
    }
    /// <summary>
    /// Shortens a path in place. For each kept point it finds the farthest later point reachable in
    /// a clear line and deletes the points between. For A, B, C, D with A to D clear, B and C are
    /// removed. Paths of two or fewer points are unchanged.
    /// </summary>
    void SmoothPath(List<Vector2> path)
    {
        if (path.Count <= 2) return;
        for (var i = 0; i < path.Count - 2; i++)
        {
            var bestJ = i + 1;
            // Scanning from the end makes the longest clear shortcut win; with none clear, bestJ
            // stays on the next point and nothing is removed.
            for (var j = path.Count - 1; j > i + 1; j--)
                if (!HasLineObstacle(path[i], path[j])) { bestJ = j; break; }
            var removeCount = bestJ - i - 1;
            if (removeCount > 0) path.RemoveRange(i + 1, removeCount);
        }
    }
    /// <summary>
    /// Samples the segment every DEFAULT_LABEL_BASE_Y units from the start up to one unit short of
    /// the end and reports whether any sample's grid cell is solid. The end cell itself is not
    /// tested, and points closer than 0.01 never count as blocked.
    /// </summary>
    bool HasLineObstacle(Vector2 from, Vector2 to)
    {
        var dist = from.DistanceTo(to);
        if (dist < 0.01f) return false;
        var step = DEFAULT_LABEL_BASE_Y;
        var dir = (to - from).Normalized();
        for (float t = 0; t < dist - 1f; t += step)
        {
            var checkPos = from + dir * t;
            var gridCell = WorldToGrid(checkPos);
            if (_astarGrid.IsPointSolid(gridCell)) return true;
        }
        return false;
    }
    /// <summary>
    /// Scale goes from 1 on the ground to 1 / ViewScale when fully airborne.
    /// </summary>
    float FlightScale => Mathf.Lerp(1f, 1f / OfficialFlightVisuals.ViewScale, _flightBlend);
    /// <summary>
    /// Scales a local point and lifts it by the flight height times the blend plus any jump height;
    /// with blend 0 and no jump it returns the point unchanged.
    /// </summary>
    Vector2 FlightPosition(Vector2 position) => position * FlightScale - new Vector2(0f, OfficialFlightVisuals.Height * _flightBlend + _contentJumpHeight);

    /// <summary>
    /// Returns early when nothing changes, unless immediate is set. On take-off from a fully
    /// grounded state the current ZIndex is saved for landing. Immediate snaps the blend to its
    /// end, and a forced zero-delta update then reapplies all visuals.
    /// </summary>
    public void SetFlying(bool flying, bool immediate = false)
    {
        if (_flying == flying && !immediate) return;
        if (flying && !_flying && _flightBlend == 0f) _groundZ = ZIndex;
        _flying = flying;
        if (immediate) _flightBlend = flying ? 1f : 0f;
        UpdateFlightVisual(0, true);
    }

    /// <summary>
    /// Moves the blend toward 1 or 0 by delta / Duration, so a full transition takes Duration
    /// seconds; if Duration were 0.5, a 0.1 second frame would move it by 0.2. Force skips the
    /// settled check so a zero delta still reapplies offsets, scales, label layout and render
    /// order.
    /// </summary>
    void UpdateFlightVisual(double delta, bool force = false)
    {
        var target = _flying ? 1f : 0f;
        if (!force && _flightBlend == target) return;
        _flightBlend = Mathf.MoveToward(_flightBlend, target, (float)delta / OfficialFlightVisuals.Duration);
        var offset = new Vector2(0f, -OfficialFlightVisuals.Height * _flightBlend - _contentJumpHeight);
        var scale = Vector2.One * FlightScale;
        if (_bodyRoot != null) { _bodyRoot.Position = offset; _bodyRoot.Scale = scale; }
        if (_weaponRoot != null) { _weaponRoot.Position = offset; _weaponRoot.Scale = scale; }
        UpdateComponentFlight();
        if (_nameLabel != null) _nameLabel.Scale = scale;
        if (_titleLabel != null) _titleLabel.Scale = scale;
        RefreshNameLabelPosition();
        // Any nonzero blend draws in the sky layer; only a fully landed body returns to the saved
        // ground Z.
        var renderOrder = _flightBlend > 0f ? SkyRenderOrder : _groundZ;
        if (ZIndex != renderOrder)
        {
            ZIndex = renderOrder;
            GameLog.D($"[Flight.RenderOrder] actor={Name} flying={_flying} blend={_flightBlend:R} z={ZIndex} ground_z={_groundZ}");
        }
    }

    bool HasKernelAlignedAura => _lowerAura?.Plan.UsesKernelAnchor == true || _upperAura?.Plan.UsesKernelAnchor == true;
    /// <summary>
    /// Ground effects need a fully landed, non-flying, visible character; footprints only need
    /// visibility.
    /// </summary>
    bool ShowGroundMapEffects => _desiredVisible && IsVisibleInTree() && _flightBlend == 0f && !_flying;
    bool ShowFootprintEffects => _desiredVisible && IsVisibleInTree();
    /// <summary>
    /// Clears current effects and stamps the load with the component version, so later reloads make
    /// this load's results stale.
    /// </summary>
    internal Task LoadMapEffectsAsync(System.Text.Json.JsonElement effects, System.Text.Json.JsonElement capabilities)
    {
        ClearMapEffects();
        _mapEffectsVersion = _componentVersion;
        return LoadMapEffectsAsync(effects, capabilities, _mapEffectsVersion);
    }
    async Task LoadMapEffectsAsync(System.Text.Json.JsonElement effects, System.Text.Json.JsonElement capabilities, int version)
    {
        // Aura and footprint load in parallel, and each part logs its own failures.
        await Task.WhenAll(LoadAuraAsync(), LoadFootprintAsync());

        async Task LoadAuraAsync()
        {
            if (!effects.TryGetProperty("aura", out var aura) || !aura.GetProperty("Ready").GetBoolean())
                return;
            try
            {
                var roleOffset = OfficialMapEffectPlayback.ParseActorOffset(aura);
                var lower = await PrepareAuraLayerAsync(aura.GetProperty("Lower"));
                var upper = await PrepareAuraLayerAsync(aura.GetProperty("Upper"));
                // The node may have been freed or its components or map effects reloaded while the
                // layers were prepared; a version mismatch means this result is stale.
                if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()
                    || version != _componentVersion || version != _mapEffectsVersion)
                    return;
                _mapAuraRoleOffset = roleOffset;
                if (lower != null)
                    _lowerAura = NewAuraView(lower, "OfficialAuraLower", lower.UsesTopAnchor ? -31 : -21);
                if (upper != null)
                    _upperAura = NewAuraView(upper, "OfficialAuraUpper", upper.UsesTopAnchor ? 31 : 21);
                if (lower != null || upper != null)
                {
                    // The aura clock starts at the current map effect tick.
                    _mapAuraStart = _mapEffectTick;
                    int shadowAlpha = aura.GetProperty("ShadowAlpha").GetInt32();
                    // Scaled by 255.99 so 255 maps just under 1.0; values above the 0.99 cap or
                    // negative leave the shadow alpha unchanged.
                    if (shadowAlpha >= 0 && shadowAlpha / 255.99 <= 0.99)
                        _mapAuraShadowAlpha = (float)(shadowAlpha / 255.99);
                    GameLog.I("[MapAppearanceEffect] aura ready for ground map");
                }
            }
            catch (Exception e)
            {
                GameLog.E("[MapAppearanceEffect] aura: " + e.Message);
            }
        }

        // Returns null for a non-object value, or when the cycle, or a trigger object when
        // present, has an unsupported direction count.
        async Task<OfficialMapEffectPlayback.Layer> PrepareAuraLayerAsync(System.Text.Json.JsonElement value)
        {
            if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;
            // Only 1, 4 or 8 directions can be played; other counts skip the layer.
            if (value.GetProperty("Cycle").GetProperty("Directions").GetInt32() is not (1 or 4 or 8))
            {
                GameLog.I("[MapAppearanceEffect] aura layer awaiting original direction support");
                return null;
            }
            if (value.TryGetProperty("Trigger", out var trigger) && trigger.ValueKind == System.Text.Json.JsonValueKind.Object
                && trigger.GetProperty("Directions").GetInt32() is not (1 or 4 or 8))
            {
                GameLog.I("[MapAppearanceEffect] aura trigger awaiting original direction support");
                return null;
            }
            return await OfficialMapEffectPlayback.PrepareLayerAsync(value, capabilities);
        }

        async Task LoadFootprintAsync()
        {
            if (!effects.TryGetProperty("footprint", out var footprint) || !footprint.GetProperty("Ready").GetBoolean())
                return;
            try
            {
                if (footprint.GetProperty("Source").GetProperty("Directions").GetInt32() is not (1 or 4 or 8))
                {
                    GameLog.I("[MapAppearanceEffect] footprint awaiting original direction mapping");
                    return;
                }
                // The footprint plan is stored only if the node and both version stamps are still
                // current when preparation finishes.
                var plan = await OfficialMapEffectPlayback.PrepareFootprintAsync(footprint, capabilities);
                if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()
                    || version != _componentVersion || version != _mapEffectsVersion)
                    return;
                _footprintPlan = plan;
                // At least 1, so a zero or negative interval cannot be used downstream.
                _footprintInterval = Math.Max(1, footprint.GetProperty("Interval").GetInt32());
                GameLog.I("[MapAppearanceEffect] footprint ready for ground map");
            }
            catch (Exception e)
            {
                GameLog.E("[MapAppearanceEffect] footprint: " + e.Message);
            }
        }
    }
    /// <summary>
    /// Builds the aura sprite plus one child part sprite per part, sized to the larger part count
    /// of the cycle and trigger. A set without pivots counts as zero parts.
    /// </summary>
    AuraView NewAuraView(OfficialMapEffectPlayback.Layer plan, string name, int z)
    {
        var sprite = NewMapEffectSprite(name, z);
        var parts = new Sprite2D[Math.Max(plan.Cycle.Pivots != null ? plan.Cycle.Parts.Length : 0, plan.Trigger?.Pivots != null ? plan.Trigger.Parts.Length : 0)];
        for (var i = 0; i < parts.Length; i++) parts[i] = NewMapEffectSprite("OriginalPart" + i, 0, sprite);
        return new AuraView(plan, sprite, parts);
    }
    /// <summary>
    /// Makes a hidden, top-left anchored sprite with premultiplied material under the given parent
    /// or this node, with a readable unique name.
    /// </summary>
    Sprite2D NewMapEffectSprite(string name, int z, Node parent = null)
    {
        var sprite = new Sprite2D
        {
            Name = name,
            Centered = false,
            ZIndex = z,
            Visible = false,
            Material = OfficialAssemblyMaterial.Premultiplied()
        };
        (parent ?? this).AddChild(sprite, true);
        return sprite;
    }
    /// <summary>
    /// Draws a frame at an anchor or hides the sprite for an empty frame. Each source frame is
    /// converted once through mapEffectFrames, with its key point negated into a top-left offset.
    /// The texture is reassigned only when it changed, and the offset is multiplied by the sprite's
    /// scale.
    /// </summary>
    static void ShowMapEffect(Sprite2D sprite, WasReader.SpriteFrame frame, Vector2 anchor)
    {
        if (frame == null || frame.Width == 0 || frame.Height == 0)
        {
            sprite.Visible = false;
            return;
        }
        var component = mapEffectFrames.GetValue(frame, static f => new OfficialWardrobeLibrary.Frame(-f.KeyX, -f.KeyY, f.Width, f.Height, f.Pixels, f.Auxiliary));
        var texture = OfficialComponentTextures.Get(component);
        if (!ReferenceEquals(sprite.Texture, texture)) sprite.Texture = texture;
        sprite.Position = anchor + new Vector2(component.X, component.Y) * sprite.Scale;
        sprite.Visible = true;
    }
    /// <summary>
    /// Advances map effects in whole ticks at TITLE_EFFECT_TICKS_PER_SEC, carrying the fraction. A
    /// remainder of 0.4 plus 1.8 new ticks gives 2 steps and leaves 0.2. Each tick may resample
    /// aura phases and spawn or fade footprints, then every layer and mark is redrawn and finished
    /// marks are freed.
    /// </summary>
    void TickMapEffects(double delta, WasReader.ComponentPlayback playback = null)
    {
        if (_lowerAura == null && _upperAura == null && _footprintPlan == null) return;
        var beforeTicks = _mapEffectRemainder;
        double advancedSeconds = 0;
        var exactTicks = beforeTicks + delta * TITLE_EFFECT_TICKS_PER_SEC;
        var steps = (int)exactTicks;
        _mapEffectRemainder = exactTicks - steps;
        // With a playback and a kernel-anchored aura, this method advances the playback tracks
        // itself so phases are read at exact tick boundaries.
        var integratedAura = playback != null && HasKernelAlignedAura;
        var show = ShowGroundMapEffects;
        var showFootprint = ShowFootprintEffects;
        System.Text.Json.JsonElement offsets = default;
        // Script offsets from the playback's aura take over positioning, and phases are then not
        // captured.
        var scripted = (playback ?? _componentPlayback) is { } componentPlayback
            && componentPlayback.TryGetMapEffects(out var scriptedEffects, out _)
            && scriptedEffects.TryGetProperty("aura", out var aura)
            && aura.TryGetProperty("ScriptOffsets", out offsets);
        if (!showFootprint) ClearFootprintMarks();
        if (!scripted)
        {
            // Hidden auras drop their captured phase height.
            if (show) CaptureAuraPhases(playback);
            else { if (_lowerAura != null) _lowerAura.PhaseY = null; if (_upperAura != null) _upperAura.PhaseY = null; }
        }
        // Zero means no footprint is scheduled; motion schedules the first one interval after the
        // current tick.
        if (showFootprint && _moving && _footprintPlan != null && _nextFootprintTick == 0)
            _nextFootprintTick = _mapEffectTick + _footprintInterval;
        for (var step = 1; step <= steps; step++)
        {
            _mapEffectTick++;
            // When an aura's phase start differs at this tick, the tracks are advanced to this
            // tick's time boundary first. With beforeTicks 0.4, step 1 lies 0.6 ticks into the
            // frame, and only the part not yet advanced is added.
            if (show && !scripted && integratedAura &&
                ((_lowerAura != null && _lowerAura.Phase != _lowerAura.Plan.PhaseStart(_mapEffectTick - _mapAuraStart)) ||
                 (_upperAura != null && _upperAura.Phase != _upperAura.Plan.PhaseStart(_mapEffectTick - _mapAuraStart))))
            {
                var segmentSeconds = (step - beforeTicks) / TITLE_EFFECT_TICKS_PER_SEC;
                playback.Tracks.Advance(segmentSeconds - advancedSeconds);
                advancedSeconds = segmentSeconds;
                CaptureAuraPhases(playback);
            }
            // Ticks start at 1 after clearing, so a schedule of 0 never matches.
            if (_mapEffectTick != _nextFootprintTick) continue;
            if (_moving)
            {
                // Airborne marks use a high Z, flight scale and the lifted anchor; ground marks
                // sit below the body. TopLevel keeps a mark at its world spot as the character
                // moves.
                var airborne = _flying || _flightBlend > 0f;
                var sprite = NewMapEffectSprite("OfficialFootprint", airborne ? 989 : -35);
                sprite.TopLevel = true;
                sprite.ZAsRelative = false;
                if (airborne) sprite.Scale = Vector2.One * FlightScale;
                var anchor = airborne ? GlobalPosition + FlightPosition(Vector2.Zero) : GlobalPosition;
                _footprintMarks.Add((sprite, _mapEffectTick, _currentDir, anchor, null));
                _nextFootprintTick += _footprintInterval;
            }
            else
            {
                // Stopping cancels the schedule and starts fading only the newest mark, when the
                // plan fades at all.
                _nextFootprintTick = 0;
                if (_footprintPlan.FadeStep > 0 && _footprintMarks.Count > 0)
                {
                    var mark = _footprintMarks[^1];
                    if (mark.FadeStart == null)
                    {
                        mark.FadeStart = _mapEffectTick;
                        _footprintMarks[^1] = mark;
                    }
                }
            }
        }
        // The remaining time is advanced so the tracks move by exactly delta this frame.
        if (integratedAura && delta > advancedSeconds) playback.Tracks.Advance(delta - advancedSeconds);
        if (show && !scripted) CaptureAuraPhases(playback);
        // A jump height overrides the playback's aura stand height, which defaults to 0.
        var standY = _contentJumpHeight != 0f ? -(int)_contentJumpHeight : playback?.MapAuraStandY ?? 0;
        ShowAuraLayer(_lowerAura, scripted, show, offsets, standY);
        ShowAuraLayer(_upperAura, scripted, show, offsets, standY);
        // Iterating backward keeps indices valid across RemoveAt. Fading marks lose FadeStep per
        // tick from 256; with FadeStep 32, a mark is removed 8 ticks after its fade starts. A mark
        // whose sample has ended is removed as well.
        for (var i = _footprintMarks.Count - 1; i >= 0; i--)
        {
            var mark = _footprintMarks[i];
            var frame = _footprintPlan.Sample(_mapEffectTick - mark.Start, mark.Dir);
            var alpha = mark.FadeStart is { } fadeStart ? 256 - (_mapEffectTick - fadeStart) * _footprintPlan.FadeStep : 256L;
            if (frame == null || alpha <= 0)
            {
                mark.Sprite.Visible = false;
                mark.Sprite.QueueFree();
                _footprintMarks.RemoveAt(i);
                continue;
            }
            if (mark.FadeStart != null)
            {
                var color = mark.Sprite.Modulate;
                color.A = alpha / 256f;
                mark.Sprite.Modulate = color;
            }
            ShowMapEffect(mark.Sprite, frame, mark.Anchor);
        }
    }
    /// <summary>
    /// Phases are sampled in ticks since the aura started.
    /// </summary>
    void CaptureAuraPhases(WasReader.ComponentPlayback playback)
    {
        var tick = _mapEffectTick - _mapAuraStart;
        UpdateAuraPhase(_lowerAura, tick, playback);
        UpdateAuraPhase(_upperAura, tick, playback);
    }
    /// <summary>
    /// Hides and frees every mark and cancels the schedule.
    /// </summary>
    void ClearFootprintMarks()
    {
        foreach (var mark in _footprintMarks)
        {
            mark.Sprite.Visible = false;
            mark.Sprite.QueueFree();
        }
        _footprintMarks.Clear();
        _nextFootprintTick = 0;
    }
    /// <summary>
    /// Detaches aura sprites at once, before they are freed, and resets plans, shadow, offset,
    /// marks and tick counters. The version becomes -1 until a load stamps it again.
    /// </summary>
    void ClearMapEffects()
    {
        foreach (var view in new[] { _lowerAura, _upperAura })
        {
            if (view == null) continue;
            view.Sprite.Visible = false;
            view.Sprite.GetParent()?.RemoveChild(view.Sprite);
            view.Sprite.QueueFree();
        }
        _lowerAura = _upperAura = null;
        _footprintPlan = null;
        _mapAuraShadowAlpha = null;
        _mapAuraRoleOffset = Vector2.Zero;
        ClearFootprintMarks();
        _mapEffectsVersion = -1;
        _mapEffectTick = 0;
        _mapEffectRemainder = 0;
    }
}
