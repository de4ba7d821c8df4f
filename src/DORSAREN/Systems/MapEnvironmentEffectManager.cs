/*
 * Shows animated map decoration sprites and plays positional ambient sounds for the current map.
 * LoadMap clears the previous map, then applies a server-resolved scene view. The view comes from
 * a static per-map cache or from an async fetch, whose result is applied on the main thread only
 * if the map id and load version still match. Each _Process tick culls placements against the
 * camera's world rect, activates at most four newly visible ones as Sprite2D nodes, advances their
 * frames or route motion, and releases those that left view. Sound emitters share a pool of up to
 * four AudioStreamPlayer voices, assigned nearest-first and attenuated by distance.
 */
using System.Text.Json;
using Godot;
using Lordemex.SharedLogic.World;
using DORSAREN.Net;
using Lordemex.SharedLogic.Network.Dto.Game;
using System.Collections.Concurrent;
namespace DORSAREN.Systems;

public partial class MapEnvironmentEffectManager : Node2D
{
    /// <summary>
    /// Replaced with a new list, never mutated, by ApplySceneEffectsInternal and UnloadMap;
    /// existing sprites are released before each replacement.
    /// </summary>
    private List<Placement> _placements = new();
    private List<AmbientSoundEmitter> _soundEmitters = new();
    /// <summary>
    /// Pool of voice players. An emitter stores its slot's index in ActiveVoiceIndex, so slots are
    /// only removed all at once (StopAmbientSoundsInternal(true)), which keeps the stored indices
    /// valid.
    /// </summary>
    private readonly List<AmbientVoiceSlot> _ambientVoices = new();
    /// <summary>
    /// Used when a scene view's CoordinateScale is zero or negative.
    /// </summary>
    private const float LegacyCoordinateScale = 20f;
    /// <summary>
    /// Multiplies map coordinates into world units: placement anchors, route points, sound
    /// positions and sound radii. It is set each time a view is applied.
    /// </summary>
    private float _coordinateScale = 1;
    /// <summary>
    /// Fallback frame duration that Advance uses when a placement's FrameInterval is not positive.
    /// </summary>
    private const float FrameIntervalSeconds = 0.1f;
    /// <summary>
    /// Margin in world units added on every side of the visible rect, so sprites activate slightly
    /// before entering view and release slightly after leaving it.
    /// </summary>
    private const float CullMarginPixels = 100;
    /// <summary>
    /// Caps activation attempts per _Process call; visible placements over the cap are retried on
    /// the next frame.
    /// </summary>
    private const int MaxActivationsPerFrame = 4;
    private const int MaxAmbientVoices = 4;
    private const float AmbientGainBoost = 1.0f;
    /// <summary>
    /// Compiled clip bytes by key, shared by all instances and maps; entries are added in
    /// LoadCompiled and never removed.
    /// </summary>
    private static readonly Dictionary<string, byte[]> CompiledBytes = new();
    /// <summary>
    /// Concurrent because LoadMapFromServerAsync writes to it after ConfigureAwait(false), which
    /// may run off the main thread.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SceneVisualViewDto> MapVisualCache = new();
    private readonly RandomNumberGenerator _random = new();
    private Node2D _topLayer;
    private Node2D _sortedLayer;
    private bool _ambientPaused;
    private bool _audioBackendUnavailable;
    /// <summary>
    /// Zero means no map is loaded.
    /// </summary>
    private int _currentMapId;
    /// <summary>
    /// Number of placements that currently own a live FxInstance: incremented in TryActivate,
    /// decremented in Release.
    /// </summary>
    private int _activeCount;
    /// <summary>
    /// Incremented by LoadMap and UnloadMap so a server response that arrives after a later load or
    /// unload is dropped.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Created lazily for the first additive placement and then shared by every additive sprite.
    /// </summary>
    private CanvasItemMaterial _additive;

    public int CurrentMapId => _currentMapId;
    public int PlacementCount => _placements.Count;
    public int SoundEventCount => _soundEmitters.Count;
    public int SortedPlacementCount => _placements.Count(p => p.IsSortedLayer);
    public int SortedSpriteCount => _placements.Count(p => p.IsSortedLayer && p.Active?.Sprite != null);

    public override void _Ready()
    {
        // Either layer may be missing here; ApplySceneEffectsInternal looks them up again before
        // use.
        _topLayer = GetNodeOrNull<Node2D>("../MapEnvironmentFxTopLayer");
        _sortedLayer = GetNodeOrNull<Node2D>("../YSortLayer");
        // Seeds the generator, so route start points, rest intervals and sound choices differ from
        // run to run.
        _random.Randomize();
        // Disabled while no FX source; ApplySceneEffectsInternal enables it
        // for maps that contain placements or sounds outside battle.
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        // Map effects are suspended while a battle is in progress.
        if (SceneManager.Instance?.IsInBattle == true)
            return;
        if (_placements.Count == 0 && _soundEmitters.Count == 0)
            return;

        var viewport = GetViewport();
        var camera = viewport.GetCamera2D();
        var viewSize = viewport.GetVisibleRect().Size;
        // Sprite positions are in world units; the camera gives center and zoom.
        // Zoom>1 means zoom-in, so the visible world rect is ViewSize / Zoom.
        // Without a camera the view center is used; invalid zoom falls back to one.
        var center = camera?.GetScreenCenterPosition() ?? viewSize * 0.5f;
        var zoom = camera?.Zoom ?? Vector2.One;
        if (zoom.X <= 0 || zoom.Y <= 0)
            zoom = Vector2.One;
        // Example: a 1280x720 viewport at zoom 2 sees 640x360 world units centred on the camera;
        // Grow then makes the cull rect 840x560.
        var worldHalf = (viewSize / zoom) * 0.5f;
        var cullRect = new Rect2(center - worldHalf, viewSize / zoom).Grow(CullMarginPixels);

        if (_placements.Count > 0)
        {
            var activeBefore = _activeCount;
            var activationsThisFrame = 0;
            foreach (var placement in _placements)
            {
                if (placement.Disabled) continue;
                // Anchors are map units scaled into world units; for example X=10 at scale 20
                // gives 200.
                var anchor = new Vector2(placement.X, placement.Y) * _coordinateScale;
                // Static placements are tested by their anchor point. Routed placements are tested
                // against the bounds of their whole route, so a walking sprite stays active
                // anywhere along its path.
                var visible = placement.Points == null
                    ? cullRect.HasPoint(anchor)
                    : cullRect.Intersects(placement.RouteBounds);
                if (!visible)
                {
                    if (placement.Active != null) Release(placement);
                    continue;
                }
                if (placement.Active == null)
                {
                    // The budget counts attempts, not successes. A failed attempt disables the
                    // placement through DisableMissing, so it is not retried.
                    if (activationsThisFrame == MaxActivationsPerFrame) continue;
                    activationsThisFrame++;
                    if (!TryActivate(placement, anchor)) continue;
                }
                // A placement activated in this frame is also advanced in this frame.
                Advance(placement, anchor, delta);
            }
            // Logs only when the active count changed, or on a zero-delta frame.
            if (_activeCount != activeBefore || delta == 0)
                GameLog.D($"[MapEnvironmentFx·Visibility] map={_currentMapId} rect={cullRect} active={_activeCount}/{_placements.Count}");
        }

        if (_soundEmitters.Count > 0)
        {
            // The listener is the party leader if one exists; otherwise the camera centre is used.
            var listenerPosition = PartyLeader.Instance?.GlobalPosition
                ?? PartyManager.Instance?.Leader?.GlobalPosition
                ?? center;
            UpdateAmbientSounds((float)delta, listenerPosition);
        }
    }

    /// <summary>Loads the server-resolved placements of a map, from the cache
    /// when present and otherwise from the server.</summary>
    public void LoadMap(int mapId)
    {
        // The previous map's sprites and voices are released, and the version bumped, before the
        // new id is set.
        UnloadMap();
        _currentMapId = mapId;
        // Captured after UnloadMap's own increment; any later LoadMap or UnloadMap makes this
        // value stale.
        var load = ++_loadVersion;
        // A non-positive id leaves the manager unloaded with processing off.
        if (mapId <= 0) return;
        if (MapVisualCache.TryGetValue(mapId, out var resolved))
        {
            ApplySceneEffectsInternal(resolved);
            return;
        }

        // Fire-and-forget; LoadMapFromServerAsync catches and logs its own exceptions.
        _ = LoadMapFromServerAsync(mapId, load);
    }

    /// <summary>Seeds the server-resolved scene-visual cache without applying it.</summary>
    public static void IngestServerSceneEffects(SceneVisualViewDto? view)
    {
        // Only fills the cache; the applied map is left alone even if the ids match.
        if (view is null || view.MapId <= 0) return;
        MapVisualCache[view.MapId] = view;
    }

    /// <summary>Caches server-resolved scene effects and applies them when they
    /// belong to the current map.</summary>
    public void ApplyServerSceneEffects(SceneVisualViewDto? view)
    {
        if (view is null || view.MapId <= 0) return;
        MapVisualCache[view.MapId] = view;
        // Reapplying to the current map first releases its existing sprites and voices inside
        // ApplySceneEffectsInternal.
        if (_currentMapId == view.MapId) ApplySceneEffectsInternal(view);
    }

    public void UnloadMap()
    {
        foreach (var placement in _placements)
            if (placement.Active != null) Release(placement);
        // Free all ambient voices when switching maps.
        StopAmbientSoundsInternal(true);
        // Logs only when something was actually loaded.
        if (_currentMapId != 0 || _placements.Count != 0 || _soundEmitters.Count != 0)
            GameLog.I($"[MapEnvironmentFx·UnloadMap] map={_currentMapId} descriptors={_placements.Count} sound_events={_soundEmitters.Count}");
        _loadVersion++;
        _placements = new List<Placement>();
        _soundEmitters = new List<AmbientSoundEmitter>();
        _ambientPaused = false;
        _currentMapId = 0;
        _activeCount = 0;
        // Stays off until a view with placements or sounds is applied.
        SetProcess(false);
    }

    /// <summary>Stops the ambient voices when entering battle; the sound
    /// emitters are kept for resuming afterwards.</summary>
    public void PauseAmbientSounds()
    {
        _ambientPaused = true;
        // Passing false stops playback but keeps the player nodes and the emitter list for reuse.
        StopAmbientSoundsInternal(false);
    }

    /// <summary>The player has returned to the world map — allow map ambient
    /// audio again.</summary>
    public void ResumeAmbientSounds()
    {
        // Voices restart on the next UpdateAmbientSounds tick that finds idle emitters in range.
        _ambientPaused = false;
    }

    public override void _ExitTree() => UnloadMap();

    private async Task LoadMapFromServerAsync(int mapId, int version)
    {
        try
        {
            // The target map id is sent as invariant-culture text, so the request does not depend
            // on locale.
            var response = await ModelBindingClient.ResolveRuntimeVisualAsync(new ResolveRuntimeVisualRequestDto
            {
                Kind   = "scene_effects",
                TargetId = mapId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }, 8000).ConfigureAwait(false);
            // Accepted only on success and when the returned SceneEffects carries the requested
            // map id; otherwise nothing is cached.
            var view = response is { Success: true, SceneEffects: { } loaded } && loaded.MapId == mapId
                ? loaded : null;
            if (view is null)
            {
                GameLog.D($"[MapEnvironmentFx·LoadMap] map={mapId} server_descriptors=0");
                return;
            }
            // Cached even if the user has since left this map, so a later LoadMap for it skips the
            // fetch.
            MapVisualCache[mapId] = view;
            // Deferred to the main thread because scene-tree changes must not run on the awaited
            // continuation. The guard drops results for a freed node, another map, or a newer
            // load.
            Callable.From(() =>
            {
                if (!IsInstanceValid(this) || _currentMapId != mapId || _loadVersion != version) return;
                ApplySceneEffectsInternal(view);
            }).CallDeferred();
        }
        catch (Exception ex)
        {
            GameLog.E($"[MapEnvironmentFx·ServerFetchError] map={mapId} {ex}");
        }
    }

    private void ApplySceneEffectsInternal(SceneVisualViewDto view)
    {
        // Releases current sprites and voices first, so applying a view twice does not leave
        // duplicates behind.
        foreach (var placement in _placements)
            if (placement.Active != null) Release(placement);
        StopAmbientSoundsInternal(true);
        _ambientPaused = false;
        _coordinateScale = view.CoordinateScale > 0 ? view.CoordinateScale : LegacyCoordinateScale;

        // Clips are registered in the shared sound cache so TryDecodeAmbientStream can resolve
        // emitter keys.
        if (view.SoundClips is { Count: > 0 })
            Lordemex.Client.Battle.Visual.BattleVisualCache.IngestSounds(view.SoundClips);

        var loaded = new List<Placement>(view.Placements?.Count ?? 0);
        if (view.Placements is not null)
        {
            foreach (var dto in view.Placements)
            {
                // Entries with no frame interval, a negative direction or no asset key are
                // dropped.
                if (dto is null || dto.FrameInterval <= 0 || dto.Direction < 0
                    || string.IsNullOrWhiteSpace(dto.PackEntryKey))
                    continue;
                // True for a routed entry whose route is unusable: SourceKind is not 2, there are
                // fewer than 1 or more than 32 points, the speed is not positive, or the walk key
                // is missing. Entries without Points are never rejected here.
                var path = dto.Points is not null
                    && (dto.SourceKind != 2
                        || dto.Points is not { Length: >= 1 and <= 32 }
                        || dto.MoveSpeed <= 0
                        || string.IsNullOrWhiteSpace(dto.WalkPackEntryKey));
                if (path) continue;
                var item = new Placement
                {
                    X                  = dto.X,
                    Y                  = dto.Y,
                    AssetKey           = dto.PackEntryKey,
                    CompiledKey        = dto.CompiledKey ?? "",
                    CompiledAlphaReady = dto.CompiledAlphaReady,
                    TopLayer           = dto.TopLayer,
                    IsSortedLayer      = !dto.TopLayer && (dto.Mask || dto.Points != null),
                    InstanceId         = dto.InstanceId,
                    FrameInterval      = dto.FrameInterval,
                    Direction          = dto.Direction,
                    SourceKind         = dto.SourceKind,
                    Interval           = dto.Interval,
                    IntervalRange      = dto.IntervalRange is { Length: > 0 } ? dto.IntervalRange[0] : 0,
                    Additive           = dto.Additive,
                    Mask               = dto.Mask,
                    Points             = dto.Points,
                    WalkAssetKey       = dto.WalkPackEntryKey ?? "",
                    MoveSpeed          = dto.MoveSpeed
                };
                // Bounds start as a 1x1 rect at the first point, and every point with two
                // coordinates expands them. For example, points (1,1) and (3,2) at scale 20 give
                // position (20,20) and size (40,20).
                if (item.Points is { Length: > 0 } pts && pts[0].Length >= 2)
                {
                    var b = new Rect2(new Vector2(pts[0][0], pts[0][1]) * _coordinateScale, Vector2.One);
                    foreach (var p in pts)
                        if (p is { Length: >= 2 })
                            b = b.Expand(new Vector2(p[0], p[1]) * _coordinateScale);
                    item.RouteBounds = b;
                }
                loaded.Add(item);
            }
        }

        // Sound is independent of image existence: a map can be visually
        // empty while still carrying sound events.
        var loadedSounds = new List<AmbientSoundEmitter>(view.SoundEvents?.Count ?? 0);
        // Sound events with a blank key are skipped.
        if (view.SoundEvents is not null)
            foreach (var sound in view.SoundEvents)
                if (sound is not null && !string.IsNullOrWhiteSpace(sound.SoundKey))
                    loadedSounds.Add(new AmbientSoundEmitter { Dto = sound });

        _placements = loaded;
        _soundEmitters = loadedSounds;
        // With nothing to draw or play, processing stays off.
        if (_placements.Count == 0 && _soundEmitters.Count == 0)
        {
            SetProcess(false);
            GameLog.D($"[MapEnvironmentFx·LoadMap] map={view.MapId} descriptors=0 sound_events=0");
            return;
        }
        // Retries the layer lookups in case _Ready ran before these sibling nodes existed.
        _topLayer ??= GetNodeOrNull<Node2D>("../MapEnvironmentFxTopLayer");
        _sortedLayer ??= GetNodeOrNull<Node2D>("../YSortLayer");
        var inBattle = SceneManager.Instance?.IsInBattle == true;
        // When applied during battle, processing is left off and the top layer hidden; _Process
        // would also return early in battle.
        SetProcess(!inBattle);
        if (inBattle && _topLayer != null && IsInstanceValid(_topLayer))
            _topLayer.Visible = false;
        GameLog.I($"[MapEnvironmentFx·LoadMap] map={view.MapId} descriptors={loaded.Count} sound_events={loadedSounds.Count} coordinate_scale={_coordinateScale} activation_budget={MaxActivationsPerFrame}");
    }

    private bool TryActivate(Placement placement, Vector2 anchor)
    {
        // A compiled clip whose alpha is not merged disables the placement for as long as this
        // view stays applied.
        if (!string.IsNullOrEmpty(placement.CompiledKey) && !placement.CompiledAlphaReady)
            return DisableMissing(placement, "Original companion alpha is not merged; video suppressed, raw source retained");
        WasReader? reader = null;
        OfficialRgbaFrameStream? compiled = null;
        if (!string.IsNullOrEmpty(placement.CompiledKey))
        {
            // Stream the compiled movie by frame; never expand the full clip
            // into many textures.
            compiled = LoadCompiled(placement.CompiledKey);
        }
        else
        {
            // An index error during decoding is logged with the placement's context and rethrown,
            // so it propagates out of _Process.
            try { reader = LayeredWasStack.LoadPackReader("地图特效", placement.AssetKey); }
            catch (IndexOutOfRangeException ex)
            {
                GameLog.E($"[MapEnvironmentFx·DecodeError] map={_currentMapId} instance={placement.InstanceId} key={placement.AssetKey} source_descriptor={placement.SourceDescriptor}: {ex}");
                throw;
            }
            if (reader is not { IsValid: true } || reader.FrameNum <= 0)
                return DisableMissing(placement, "Original animation missing or invalid");
        }
        // Sorted-layer FX are y-sorted together with the characters, so
        // characters pass in front when lower and behind when upper. Top-layer
        // FX stay above everything; all others stay on this node.
        var host = placement.TopLayer ? _topLayer
            : placement.IsSortedLayer ? _sortedLayer
            : this;
        if (host is null)
            return DisableMissing(placement, "Source rendering layer missing");
        // Single-direction sources always use direction 0. Compiled clips have no reader and keep
        // the placement's direction.
        var direction = reader is null || reader.DirectionNum == 1 ? 0 : placement.Direction;
        // Example: a source with 4 directions and a placement direction of 5 disables the
        // placement.
        if (reader is not null && direction >= reader.DirectionNum)
            return DisableMissing(placement, $"Source direction={direction} directions={reader.DirectionNum}");
        var sprite = new Sprite2D
        {
            Centered = false,
            Position = anchor,
            Name     = "OfficialMapFx_" + placement.InstanceId.ToString()
        };
        if (placement.Additive)
        {
            _additive ??= new CanvasItemMaterial
            {
                BlendMode = CanvasItemMaterial.BlendModeEnum.Add
            };
            sprite.Material = _additive;
        }
        // Added as a normal child so the sorted layer orders it among the other children.
        host.AddChild(sprite, false, InternalMode.Disabled);
        placement.Active = new FxInstance
        {
            Sprite = sprite,
            Reader = reader,
            Compiled = compiled,
            Direction = direction,
            IsSortedLayer = placement.IsSortedLayer
        };
        if (placement.Points != null)
        {
            // Routed placements need both a stand and a walk animation; a missing walk animation
            // throws instead of disabling the placement.
            var walkReader = LayeredWasStack.LoadPackReader("地图特效", placement.WalkAssetKey);
            if (walkReader is not { IsValid: true } || walkReader.FrameNum <= 0)
                throw new InvalidDataException($"Original walk animation missing: map={_currentMapId} instance={placement.InstanceId} key={placement.WalkAssetKey}");
            placement.Active.WalkReader = walkReader;
            // The start point is a random 16-bit value modulo the point count; for example 40000
            // with 3 points starts at index 1. The callback supplies further random values from 0
            // to 65535.
            placement.Active.Motion = new OfficialMapMotion(
                placement.Points, placement.MoveSpeed,
                (int)(_random.Randi() & 0xffff) % placement.Points.Length,
                reader.FrameNum, walkReader.FrameNum, reader.DirectionNum,
                () => (uint)(_random.Randf() * 65535f));
            GameLog.D($"[MapEnvironmentFx·Motion] map={_currentMapId} instance={placement.InstanceId} points={placement.Points.Length} speed={placement.MoveSpeed} stand={reader.FrameNum} walk={walkReader.FrameNum} directions={reader.DirectionNum}");
        }
        _activeCount++;
        // Draws the first frame at once so the new sprite is never blank.
        DrawFrame(placement.Active, anchor);
        return true;
    }

    private void Advance(Placement placement, Vector2 anchor, double delta)
    {
        // The caller only advances placements that are active.
        var active = placement.Active!;
        if (active.Motion != null)
        {
            active.MotionElapsed += delta;
            // Route motion ticks in fixed 1/30 s steps whatever the frame rate: a delta of 0.1
            // gives three ticks. The epsilon lets accumulated floating error still reach a full
            // step.
            while (active.MotionElapsed + 0.000000001 >= 1.0 / 30)
            {
                active.MotionElapsed -= 1.0 / 30;
                active.Motion.Tick();
            }
            active.Frame     = active.Motion.Frame;
            active.Direction = active.Motion.Direction;
            // Motion positions are in map units and are scaled like anchors.
            DrawFrame(active, (Vector2)active.Motion.Position * _coordinateScale);
            return;
        }
        // While an asset waits in its idle interval before the next burst,
        // keep showing the current frame.
        if (active.IntervalWait > 0)
        {
            // Time left over once the wait crosses zero is not carried into frame timing.
            active.IntervalWait -= (float)delta;
            if (active.IntervalWait > 0) return;
        }

        var frameSeconds = placement.FrameInterval > 0
            ? placement.FrameInterval
            : FrameIntervalSeconds;
        active.Elapsed += (float)delta;
        if (active.Elapsed < frameSeconds) return;

        // Lag skips frames rather than slowing playback. Example: a 0.1 s frame with 0.25 s
        // elapsed advances 2 frames and keeps 0.05 s.
        var advance = (int)(active.Elapsed / frameSeconds);
        active.Elapsed -= advance * frameSeconds;
        var next = active.Frame + advance;
        // SourceKind 4 plays once, then rests on frame 0 for Interval plus a random share of
        // IntervalRange seconds. Other kinds loop: frame 7 + 1 of 8 wraps to 0.
        if (placement.SourceKind == 4 && next >= active.FrameCount)
        {
            active.Frame = 0;
            active.IntervalWait = placement.Interval
                + _random.Randf() * placement.IntervalRange;
        }
        else active.Frame = next % active.FrameCount;
        DrawFrame(active, anchor);
    }

    /// <summary>
    /// Uploads the current frame to the sprite and places it so the frame's pivot lands on the
    /// anchor.
    /// </summary>
    private static void DrawFrame(FxInstance active, Vector2 anchor)
    {
        Vector2 framePivot;
        if (active.Compiled != null)
        {
            var compiledFrame = active.Compiled.GetFrame(active.Frame);
            // The first frame allocates the image and texture, and later frames overwrite them in
            // place. Godot's ImageTexture.Update expects the same size and format as the image the
            // texture was created from.
            if (active.FrameImage == null)
            {
                active.FrameImage = Image.CreateFromData(
                    compiledFrame.Width, compiledFrame.Height, false,
                    Image.Format.Rgba8, compiledFrame.Pixels);
                active.VideoTexture = ImageTexture.CreateFromImage(active.FrameImage);
                active.Sprite.Texture = active.VideoTexture;
            }
            else
            {
                active.FrameImage.SetData(
                    compiledFrame.Width, compiledFrame.Height, false,
                    Image.Format.Rgba8, compiledFrame.Pixels);
                active.VideoTexture.Update(active.FrameImage);
            }
            // Compiled frames give their offset directly, while reader offsets are negated below.
            framePivot = new(compiledFrame.X, compiledFrame.Y);
        }
        else
        {
            // While the route motion is walking, frames come from the walk animation instead of
            // the stand animation.
            var sourceReader = active.Motion?.Walking == true ? active.WalkReader : active.Reader;
            var (tex, offX, offY) = LayeredWasStack.GetCachedFrameTextureWithOffset(sourceReader, active.Direction, active.Frame);
            active.Sprite.Texture = tex;
            framePivot = new(-offX, -offY); // BMP upper-left to sprite-origin conversion
        }
        if (active.IsSortedLayer)
        {
            // For sorted sprites the vertical placement is split between node Y and sprite offset,
            // so y-sorting works on the node position while the image stays in place.
            var (nodeY, offsetY) = WorldEnvironmentMath.ComputeSortedSpriteAnchorAndOffsetY(
                anchor.Y, framePivot.Y, 26);
            active.Sprite.Position = new Vector2(anchor.X, nodeY);
            active.Sprite.Offset = new Vector2(framePivot.X, offsetY);
        }
        else
        {
            active.Sprite.Position = anchor;
            active.Sprite.Offset = framePivot;
        }
    }

    /// <summary>
    /// Bytes are read once per key. Every call builds a new stream, which the activation owns and
    /// Release disposes.
    /// </summary>
    private static OfficialRgbaFrameStream LoadCompiled(string key)
    {
        if (!CompiledBytes.TryGetValue(key, out var bytes))
        {
            bytes = ResourcePackRegistry.Get("地图特效", key);
            CompiledBytes[key] = bytes;
        }
        var stream = new OfficialRgbaFrameStream(bytes, key);
        GameLog.I($"[MapEnvironmentFx·StreamClip] key={key} frames={stream.FrameCount} compressed_bytes={bytes.Length}");
        return stream;
    }

    private void Release(Placement placement)
    {
        var active = placement.Active!;
        var sprite = active.Sprite;
        // The texture is detached before the video texture it may point to is disposed.
        sprite.Texture = null;
        active.Compiled?.Dispose();
        active.VideoTexture?.Dispose();
        active.FrameImage?.Dispose();
        // Removed at once so the sprite stops drawing and sorting this frame; QueueFree deletes it
        // later.
        sprite.GetParent().RemoveChild(sprite);
        sprite.QueueFree();
        placement.Active = null;
        _activeCount--;
    }

    private bool DisableMissing(Placement placement, string reason)
    {
        // Disabled placements are skipped by _Process until a newly applied view builds fresh
        // Placement objects.
        placement.Disabled = true;
        GameLog.E($"[MapEnvironmentFx·MissingAsset] map={_currentMapId} instance={placement.InstanceId} key={placement.AssetKey} reason={reason}");
        return false;
    }

    /// <summary>
    /// Returns the first free slot whose player is still valid, otherwise grows the pool up to
    /// MaxAmbientVoices, otherwise returns -1. Slots whose player was freed are not reused but
    /// still count toward the cap.
    /// </summary>
    private int FindOrAllocateAmbientVoiceSlot()
    {
        for (var i = 0; i < _ambientVoices.Count; i++)
            if (_ambientVoices[i].Emitter is null && IsInstanceValid(_ambientVoices[i].Player))
                return i;
        if (_ambientVoices.Count >= MaxAmbientVoices)
            return -1;
        var player = new AudioStreamPlayer
        {
            Name = $"MapAmbientVoice_{_ambientVoices.Count}",
            Bus  = "Master"
        };
        AddChild(player);
        _ambientVoices.Add(new AmbientVoiceSlot { Player = player });
        return _ambientVoices.Count - 1;
    }

    /// <summary>
    /// Clears both sides of the emitter-slot link and stops the player, leaving the slot free for
    /// reuse.
    /// </summary>
    private void ReleaseVoiceSlot(AmbientVoiceSlot slot)
    {
        if (slot.Emitter is not null)
        {
            slot.Emitter.ActiveVoiceIndex = -1;
            slot.Emitter = null;
        }
        if (IsInstanceValid(slot.Player))
        {
            slot.Player.Stop();
            slot.Player.Stream = null;
        }
    }

    /// <summary>
    /// With true, players are freed and the pool emptied; with false, players are only stopped and
    /// stay for reuse.
    /// </summary>
    private void StopAmbientSoundsInternal(bool clearEmitters)
    {
        for (var i = 0; i < _ambientVoices.Count; i++)
        {
            var slot = _ambientVoices[i];
            ReleaseVoiceSlot(slot);
            if (!clearEmitters || !IsInstanceValid(slot.Player))
                continue;
            if (slot.Player.GetParent() == this)
                RemoveChild(slot.Player);
            slot.Player.QueueFree();
        }
        if (clearEmitters) _ambientVoices.Clear();
    }

    /// <summary>
    /// Ticks emitter cooldowns, frees voices whose sound ended or whose emitter left its radius,
    /// then gives free voices to the nearest idle emitters in range. Gain falls off linearly to
    /// zero at the emitter radius; a radius of 0 or less is heard everywhere at full gain.
    /// </summary>
    private void UpdateAmbientSounds(float delta, Vector2 listenerPosition)
    {
        if (_ambientPaused || _audioBackendUnavailable) return;
        // Gain example: radius 10 at scale 20 reaches 200 world units, so at distance 50 the gain
        // is 0.75 times the layer volume.
        float Distance(AmbientSoundEmitter emitter) =>
            listenerPosition.DistanceTo(new Vector2(emitter.Dto.X, emitter.Dto.Y) * _coordinateScale);
        bool InRange(AmbientSoundEmitter emitter, float distance) =>
            emitter.Dto.Radius <= 0 || distance <= emitter.Dto.Radius * _coordinateScale;
        float Gain(AmbientSoundEmitter emitter, float distance, float layerVolume) =>
            layerVolume * AmbientGainBoost * (emitter.Dto.Radius <= 0 ? 1f
                : Math.Clamp(1f - distance / (emitter.Dto.Radius * _coordinateScale), 0f, 1f));
        // Cooldowns only count down while ambient audio is not paused and the backend is
        // available.
        foreach (var emitter in _soundEmitters)
            if (emitter.CooldownSec > 0) emitter.CooldownSec = Math.Max(0f, emitter.CooldownSec - delta);
        foreach (var slot in _ambientVoices)
        {
            if (slot.Emitter is null) continue;
            var distance = Distance(slot.Emitter);
            // A voice is freed when its sound ends, so every play is one-shot; the emitter can be
            // picked again on a later tick if it is still idle and in range.
            if (!IsInstanceValid(slot.Player) || !slot.Player.Playing || !InRange(slot.Emitter, distance))
            {
                ReleaseVoiceSlot(slot);
                continue;
            }
            // The gain is floored at 0.0001 (-80 dB) so LinearToDb never receives zero.
            slot.Player.VolumeDb = Mathf.LinearToDb(Math.Max(Gain(slot.Emitter, distance, slot.LayerVolume), 0.0001f));
        }
        // Candidates are idle emitters that are off cooldown and in range, ordered nearest first.
        var candidates = _soundEmitters
            .Where(emitter => emitter.ActiveVoiceIndex < 0 && emitter.CooldownSec <= 0)
            .Select(emitter => (Emitter: emitter, Distance: Distance(emitter)))
            .Where(entry => InRange(entry.Emitter, entry.Distance))
            .OrderBy(entry => entry.Distance)
            .ToList();
        foreach (var (emitter, distance) in candidates)
        {
            var index = FindOrAllocateAmbientVoiceSlot();
            // Once the pool is full, the farther candidates wait for a later tick.
            if (index < 0) break;
            // On a decode failure the emitter gets a cooldown and the slot stays free for the next
            // candidate.
            if (!TryDecodeAmbientStream(emitter, out var stream, out var layerVolume) || stream is null) continue;
            var slot = _ambientVoices[index];
            slot.Emitter = emitter;
            slot.LayerVolume = layerVolume;
            emitter.ActiveVoiceIndex = index;
            slot.Player.Stream = stream;
            slot.Player.VolumeDb = Mathf.LinearToDb(Math.Max(Gain(emitter, distance, layerVolume), 0.0001f));
            slot.Player.Play();
        }
    }

    private bool TryDecodeAmbientStream(AmbientSoundEmitter emitter, out AudioStream? stream, out float layerVolume)
    {
        stream = null;
        layerVolume = 1.0f;
        // A missing or empty sound is logged once per emitter and retried every 10 seconds.
        if (!Lordemex.Client.Battle.Visual.BattleVisualCache.TryGetSound(emitter.Dto.SoundKey, out var resolved)
            || resolved.Layers.Count == 0)
        {
            if (!emitter.MissingLogged)
            {
                emitter.MissingLogged = true;
                GameLog.D($"[MapEnvironmentFx·Audio] 环境音效未下发/安全降级 key={emitter.Dto.SoundKey}");
            }
            emitter.CooldownSec = 10f;
            return false;
        }
        var layer = resolved.Layers[0];
        if (layer.Samples.Count == 0)
        {
            emitter.CooldownSec = 10f;
            return false;
        }
        layerVolume = layer.Volume > 0 ? layer.Volume : 1.0f;
        // Weighted pick in which weights below 1 count as 1. With weights 3 and 1 the total is 4:
        // a pick of 1 to 3 selects the first sample, 4 selects the second.
        var total = Math.Max(1, layer.Samples.Sum(s => Math.Max(1, s.Weight)));
        var pick = _random.RandiRange(1, total);
        var selected = layer.Samples[0];
        foreach (var candidate in layer.Samples)
        {
            pick -= Math.Max(1, candidate.Weight);
            if (pick <= 0)
            {
                selected = candidate;
                break;
            }
        }
        try
        {
            stream = OfficialAudioLoader.DecodeFsbStreamOnceBySha(
                selected.BankSha256, selected.SampleIndex, false);
            if (stream is null)
            {
                emitter.CooldownSec = 5f;
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException)
        {
            // Stops all ambient updates for the rest of this node's life; UnloadMap does not clear
            // this flag.
            _audioBackendUnavailable = true;
            GameLog.D($"[MapEnvironmentFx·Audio] 无声卡/原生 FMOD 不可用，安全降级: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            // Any other decode failure retries after 5 seconds.
            emitter.CooldownSec = 5f;
            GameLog.D($"[MapEnvironmentFx·Audio] 解码失败 key={emitter.Dto.SoundKey}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// One decoration entry from the applied view. Active is non-null only while its sprite exists;
    /// Disabled stops further activation attempts.
    /// </summary>
    private sealed class Placement
    {
        public float X { get; set; }
        public float Y { get; set; }
        public bool CompiledAlphaReady { get; set; }
        public bool TopLayer { get; set; }
        public bool IsSortedLayer { get; set; }
        public int InstanceId { get; set; }
        public float FrameInterval { get; set; }
        public int Direction { get; set; }
        public int SourceKind { get; set; }
        public float Interval { get; set; }
        public float IntervalRange { get; set; }
        public bool Additive { get; set; }
        public bool Mask { get; set; }
        /// <summary>
        /// Route points, each holding [x, y] in map units.
        /// </summary>
        public int[][]? Points { get; set; }
        public int MoveSpeed { get; set; }
        public FxInstance? Active { get; set; }
        public bool Disabled { get; set; }
        public Rect2 RouteBounds { get; set; }
        public string AssetKey { get; set; } = "";
        public string CompiledKey { get; set; } = "";
        public string SourceDescriptor { get; set; } = "";
        public string WalkAssetKey { get; set; } = "";
    }

    /// <summary>
    /// Render state for one activated placement, created in TryActivate and torn down in Release.
    /// </summary>
    private sealed class FxInstance
    {
        public Sprite2D Sprite = null!;
        public WasReader? Reader;
        public WasReader? WalkReader;
        public OfficialMapMotion? Motion;
        public OfficialRgbaFrameStream? Compiled;
        public Image? FrameImage;
        public ImageTexture? VideoTexture;
        public bool IsSortedLayer;
        public int Frame;
        public int Direction;
        public double MotionElapsed;
        public float Elapsed;
        public float IntervalWait;
        /// <summary>
        /// Taken from the reader when there is one, otherwise from the compiled stream.
        /// </summary>
        public int FrameCount => Reader?.FrameNum ?? Compiled!.FrameCount;
    }

    private sealed class AmbientSoundEmitter
    {
        public required SceneSoundEventDto Dto;
        public float CooldownSec;
        public bool MissingLogged;
        /// <summary>
        /// -1 means no voice is assigned; otherwise this is an index into _ambientVoices.
        /// </summary>
        public int ActiveVoiceIndex = -1;
    }

    private sealed class AmbientVoiceSlot
    {
        public AudioStreamPlayer Player = null!;
        /// <summary>
        /// Null when the slot is free.
        /// </summary>
        public AmbientSoundEmitter? Emitter;
        /// <summary>
        /// The chosen layer's volume, multiplied into the distance gain on every update.
        /// </summary>
        public float LayerVolume = 1f;
    }
}
