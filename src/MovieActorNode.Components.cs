/*
 * Assembles an actor's look from separately drawn wardrobe components and plays them back each
 * frame. RefreshComponentAppearanceAsync decides whether assembly applies, fetches the model's map
 * actions, prepares the slices for the current direction, picks a first playback and then starts
 * PrepareRemainingComponentDirectionsAsync to fill in the other stand and walk slices (plus flight
 * ones) in batches. The loaders share _preparedComponents, keyed by (action, direction), together
 * with _componentVersion and a cancellation token. After every await each loader checks cleanup,
 * node validity, cancellation and version, so results from a superseded load are dropped.
 * TickComponentViews samples the active playback, switches slices when action or direction changes
 * (loading a missing one through LoadComponentSliceAsync) and keeps one Sprite2D per layer id;
 * UpdateComponentFlightTransforms reapplies flight scale and position without resampling.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using System.Collections.Generic;
using Lordemex.SharedLogic.MovieScript;
using DORSAREN.UI.Wardrobe;

/// <summary>MovieActorNode: 官方组件装配运行时状态机。</summary>
public partial class MovieActorNode
{
    public bool IsHero { get; private set; }
    public bool IsPlayerOrChar { get; private set; }
    public string ResolvedModelKey { get; private set; }
    public int PrimaryShapeId { get; private set; }
    public int MountShapeId { get; private set; }
    /// <summary>
    /// Null when no mount idle state is held.
    /// </summary>
    public string ResolvedMountKey => _mountIdle?.ResolvedKey;
    /// <summary>
    /// Needs all three: a mount idle state, its body, and that body reporting valid.
    /// </summary>
    public bool HasMountAppearance =>
        _mountIdle != null && _mountIdle.Body != null && _mountIdle.Body.IsValid;
    public string ColorStr { get; private set; }
    public int RecolorCount { get; private set; }
    public string DefaultBubbleBox { get; private set; }
    public float? LastSpokenBubbleDurationSec { get; private set; }
    public int? PendingMoveEndOfficialDir => _pendingMoveEndOfficialDir;
    public bool IsPlaceholder { get; private set; }
    public bool IsMoving { get; private set; }
    public int CurrentDir => _currentDir;
    public int CurrentFrame => _currentFrame;
    public bool HasAppearance => _body != null && _body.HasLayers;
    /// <summary>
    /// A placeholder body has layers but is not counted as a real appearance.
    /// </summary>
    public bool HasRealAppearance => HasAppearance && !IsPlaceholder;
    public string Avt5 { get; private set; }
    public string AvatarSpec { get; private set; }
    public bool HasAvatarWardrobe { get; private set; }
    public int AvatarVisualRefreshCount { get; private set; }
    public string ResolvedAvatarWeaponKey => _avatarWeaponIdle?.ResolvedKey;
    public string ResolvedAvatarOrnamentKey => _avatarOrnamentIdle?.ResolvedKey;
    public bool HasAvatarAccessoryVisual =>
        (_avatarOrnamentIdle != null && _avatarOrnamentIdle.Body != null && _avatarOrnamentIdle.Body.IsValid) ||
        (_avatarWeaponIdle != null && _avatarWeaponIdle.Body != null && _avatarWeaponIdle.Body.IsValid);
    public Sprite2D AvatarOrnamentSprite => _avatarOrnamentSprite;
    public bool LastPathfindFailed { get; private set; }
    public bool LastMovementBlockedByDynamicObstacle { get; private set; }
    public string DescSpec { get; private set; }
    public string RideDescSpec { get; private set; }
    public int ParsedRideDesc { get; private set; }
    public string XuanKaSpec { get; private set; }
    public int ParsedXuanKaId { get; private set; }
    /// <summary>
    /// The spec is trimmed before comparing with "0", so " 0 " counts as no XuanKa while "12"
    /// counts as one; null, empty or blank also count as none.
    /// </summary>
    public bool HasXuanKa =>
        !string.IsNullOrWhiteSpace(XuanKaSpec) &&
        !string.Equals(XuanKaSpec.Trim(), "0", StringComparison.Ordinal);
    /// <summary>
    /// No separate key is kept for XuanKa; the model key is reported only while HasXuanKa holds.
    /// </summary>
    public string ResolvedXuanKaKey => HasXuanKa ? ResolvedModelKey : null;
    public bool HasXuanKaVisual => HasXuanKa && HasAppearance && !IsPlaceholder;
    public int SpecVersion { get; private set; }
    public int BlockType { get; private set; }
    public string NSColor { get; private set; }
    public bool HasNSColorApplied { get; private set; }
    public bool IsOptionalActor { get; private set; }
    public int OverrideWeaponShapeId { get; private set; }
    public string ResolvedOverrideWeaponKey => _overrideBaseWeaponId;
    /// <summary>
    /// Both parts must hold: a positive shape id and a non-empty base weapon id.
    /// </summary>
    public bool HasOverrideWeaponLoaded =>
        OverrideWeaponShapeId > 0 && !string.IsNullOrEmpty(_overrideBaseWeaponId);
    public MovieEmoteType LastEmote { get; private set; }
    public int LastEmoteAttr { get; private set; }
    public MovieEmoteTier LastEmoteLevel { get; private set; }
    public MovieEmoteTier LastAttemptedEmoteTier { get; private set; }
    public bool CustomEmoteSlotHit { get; private set; }
    public bool CustomEmoteAssetLoaded { get; private set; }
    public string LastCustomEmoteId { get; private set; }
    public int LastSubstituteShapeId { get; private set; }
    public string LastSubstituteModelKey { get; private set; }
    /// <summary>
    /// Derived from the tier alone, so it follows LastEmoteLevel even if the substitute fields hold
    /// older values.
    /// </summary>
    public bool UsedSubstituteForLastEmote =>
        LastEmoteLevel == MovieEmoteTier.SubstituteModelAnimation;
    public int LastEmoteBalloonIconId { get; private set; }
    public Sprite2D ShadowSprite => _shadow;
    public Node2D MountRoot => _mountRoot;
    public Sprite2D MountSprite => _mountSprite;
    public Sprite2D WeaponSprite => _wpnSprite;
    public Sprite2D SecondaryWeaponSprite => _wpn2Sprite;

    /// <summary>
    /// Returns void, so callers cannot await it; its results land only in the component fields that
    /// TickComponentViews reads.
    /// </summary>
    private async void RefreshComponentAppearanceAsync()
    {
        if (_cleanedUp || !GodotObject.IsInstanceValid(this))
            return;
        ComponentRefreshCountForTesting++;
        // XuanKa actors never use components; TickComponentViews also hides component views while
        // HasXuanKa is true.
        if (HasXuanKa)
        {
            ClearComponents();
            return;
        }
        var model = ResolveHeroModelNameForWardrobe();
        if (string.IsNullOrEmpty(model))
        {
            ClearComponents();
            return;
        }
        var selection = BuildEffectiveComponentSelection(model);
        // A copy with ordinal keys, so later changes to the returned selection do not reach the
        // stored one.
        _componentSelection = new Dictionary<string, string>(selection, StringComparer.Ordinal);
        // An empty selection is written as "{}" directly rather than serialized.
        var selectionJson = selection.Count == 0 ? "{}" :
            System.Text.Json.JsonSerializer.Serialize(selection);
        if (!OfficialWardrobeAnimation.RequiresAssembly(
                selectionJson, model))
        {
            ClearComponents();
            return;
        }
        // A cache hit finishes synchronously and skips every fetch below.
        if (TryActivateCachedComponentSync(model, selection))
            return;
        AsyncComponentFetchCountForTesting++;
        // The fresh token and the incremented version mark this load as current; any later refresh
        // bumps the version and all checks below then abandon this one.
        var ct = ResetComponentLoadToken();
        var version = ++_componentVersion;
        try
        {
            var actions = await OfficialComponentRuntime
                .ActionsAsync(model, selection, "map", true, true, false, ct);
            // Repeated after each await: the node may have been cleaned up, freed, cancelled or
            // superseded while waiting.
            if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                ct.IsCancellationRequested || version != _componentVersion)
                return;
            // No actions leaves whatever views are already shown untouched.
            if (actions == null || actions.Length == 0)
                return;
            var loadAction = ResolveComponentActionName(actions);
            // The flight output is stored in _componentHasFlight, which later decides whether
            // fly_stand and fly_walk are preloaded.
            var needed = BuildInitialSliceRequests(
                actions, loadAction, _currentDir, out var flight);
            _componentMapActions = actions;
            _componentHasFlight = flight;
            _componentModel = model;
            _componentSelection = new Dictionary<string, string>(selection, StringComparer.Ordinal);
            // Slices from an earlier model or selection are discarded before the new ones are
            // added.
            _preparedComponents.Clear();
            _loadingComponentSlices.Clear();
            if (needed.Count == 0)
                return;
            var descs = await OfficialComponentRuntime.DescribeBundleAsync(
                model, selection, "map", needed.ToArray(),
                true, true, false, ct);
            if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                ct.IsCancellationRequested || version != _componentVersion)
                return;
            // Source ids from all descriptors are gathered, empties dropped and duplicates
            // removed, so every source is prepared once in a single call.
            var shas = descs.Values
                .SelectMany(d => d.GetProperty("Sources").EnumerateArray())
                .Select(s => s.GetProperty("Id").GetString())
                .Where(sha => !string.IsNullOrEmpty(sha))
                .Cast<string>().Distinct(StringComparer.Ordinal).ToArray();
            var prepared = await OfficialComponentRuntime.PrepareSourcesByShaAsync(
                shas, false, ct);
            if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                ct.IsCancellationRequested || version != _componentVersion)
                return;
            foreach (var request in needed)
            {
                // A request with no descriptor in the answer is skipped and simply stays
                // unprepared.
                if (!descs.TryGetValue(request, out var descriptor))
                    continue;
                // Only ids that were actually prepared are passed on; an id missing from the
                // prepared map is left out instead of failing the slice.
                var requestShas = descriptor.GetProperty("Sources")
                    .EnumerateArray()
                    .Select(s => s.GetProperty("Id").GetString())
                    .Where(sha => !string.IsNullOrEmpty(sha))
                    .Cast<string>().Distinct(StringComparer.Ordinal)
                    .Where(prepared.ContainsKey)
                    .ToDictionary(sha => sha, sha => prepared[sha], StringComparer.Ordinal);
                var playback = new WasReader.ComponentPlayback(
                    descriptor, OfficialComponentRuntime.Sources, null, requestShas);
                // The frames at time 0 are registered up front so the first display has textures;
                // zero-size frames are skipped.
                foreach (var layer in playback.Sample(0))
                    if (layer.Frame.Width > 0 && layer.Frame.Height > 0)
                        OfficialComponentTextures.Keep(layer.Frame);
                _preparedComponents[(request.Item1, request.Item2)] = playback;
            }
            var initialAction = ResolveComponentActionName();
            var initialDirection = _currentDir;
            // If the current action and direction were not prepared, whichever prepared entry
            // enumerates first is used instead.
            if (!_preparedComponents.TryGetValue((initialAction, _currentDir), out var initialPlayback))
            {
                foreach (var pair in _preparedComponents)
                { initialAction = pair.Key.Item1; initialDirection = pair.Key.Item2; initialPlayback = pair.Value; break; }
            }
            if (initialPlayback != null)
            {
                _componentPlayback = initialPlayback;
                _componentLoadedAction = initialAction;
                _componentLoadedDirection = initialDirection;
                // A delta of 0 shows the first frame without advancing playback.
                TickComponentViews(0);
            }
            // Not awaited: the remaining directions load in the background, bound to the same
            // version and token so they stop once superseded.
            PrepareRemainingComponentDirectionsAsync(model, _componentSelection, actions, version, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is only logged; components stay as they were and the base model
            // remains.
            GameLog.D($"[MovieActorNode·Components] 组件加载退回基础模型 model={model}: {ex.Message}");
        }
    }

    /// <summary>
    /// Preloads every missing direction of the actions the actor is likely to switch to, so turning
    /// or starting to walk finds a ready slice.
    /// </summary>
    private async Task PrepareRemainingComponentDirectionsAsync(
        string model, Dictionary<string, string> selection,
        OfficialWardrobeLibrary.ActionChoice[] actions, int version,
        System.Threading.CancellationToken ct)
    {
        try
        {
            // Only stand and walk are preloaded, plus their flight forms when flight was reported.
            var wantedActionSet = new HashSet<string>(StringComparer.Ordinal) { "stand", "walk" };
            if (_componentHasFlight) { wantedActionSet.Add("fly_stand"); wantedActionSet.Add("fly_walk"); }
            var priorityAction = ResolveComponentActionName(actions);
            // The priority action's directions come first; each direction becomes one (id,
            // direction, true) request, and ones already prepared are left out.
            var missingSlices = actions
                .Where(a => wantedActionSet.Contains(a.Id) && a.Directions.Length > 0)
                .OrderBy(a => a.Id == priorityAction ? 0 : 1)
                .SelectMany(a => a.Directions.Select(d => (a.Id, d, true)))
                .Where(s => !_preparedComponents.ContainsKey((s.Id, s.d)))
                .ToArray();
            if (missingSlices.Length == 0)
                return;
            // Worked example: 10 missing slices give batches at offsets 0, 4 and 8 taking 4, 4 and
            // 2 requests.
            const int batchSize = 4;
            var offset = 0;
            while (offset < missingSlices.Length)
            {
                if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                    ct.IsCancellationRequested || version != _componentVersion)
                    return;
                var take = Math.Min(batchSize, missingSlices.Length - offset);
                var wanted = new (string, int, bool)[take];
                Array.Copy(missingSlices, offset, wanted, 0, take);
                // Filtered again because on-demand loads may have prepared some of these slices
                // while earlier batches were awaited.
                var needed = wanted
                    .Where(s => !_preparedComponents.ContainsKey((s.Item1, s.Item2)))
                    .ToArray();
                if (needed.Length == 0)
                {
                    offset += take;
                    continue;
                }
                var descs = await OfficialComponentRuntime.DescribeBundleAsync(
                    model, selection, "map", needed, true, true, false, ct);
                if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                    ct.IsCancellationRequested || version != _componentVersion)
                    return;
                var shas = descs.Values
                    .SelectMany(d => d.GetProperty("Sources").EnumerateArray())
                    .Select(s => s.GetProperty("Id").GetString())
                    .Where(sha => !string.IsNullOrEmpty(sha))
                    .Cast<string>().Distinct(StringComparer.Ordinal).ToArray();
                var prepared = await OfficialComponentRuntime.PrepareSourcesByShaAsync(
                    shas, false, ct);
                if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                    ct.IsCancellationRequested || version != _componentVersion)
                    return;
                foreach (var request in needed)
                {
                    var key = (request.Item1, request.Item2);
                    // An entry already present is never replaced, so a playback a tick may be
                    // using keeps its place.
                    if (_preparedComponents.ContainsKey(key) ||
                        !descs.TryGetValue(request, out var descriptor))
                        continue;
                    var requestShas = descriptor.GetProperty("Sources")
                        .EnumerateArray()
                        .Select(s => s.GetProperty("Id").GetString())
                        .Where(sha => !string.IsNullOrEmpty(sha))
                        .Cast<string>().Distinct(StringComparer.Ordinal)
                        .Where(prepared.ContainsKey)
                        .ToDictionary(sha => sha, sha => prepared[sha], StringComparer.Ordinal);
                    var playback = new WasReader.ComponentPlayback(
                        descriptor, OfficialComponentRuntime.Sources, null, requestShas);
                    foreach (var layer in playback.Sample(0))
                        if (layer.Frame.Width > 0 && layer.Frame.Height > 0)
                            OfficialComponentTextures.Keep(layer.Frame);
                    _preparedComponents[key] = playback;
                }
                offset += batchSize;
            }
        }
        catch { }
    }

    /// <summary>
    /// Loads one slice on demand when TickComponentViews asks for an action and direction not yet
    /// prepared.
    /// </summary>
    private async void LoadComponentSliceAsync(
        string action, int direction, int version,
        System.Threading.CancellationToken ct)
    {
        // Needs the model and selection stored by a refresh that reached its actions.
        if (string.IsNullOrEmpty(_componentModel) || _componentSelection == null)
            return;
        var key = (action, direction);
        // The in-flight set stops repeated ticks from starting the same load twice; a second
        // request for a loading key returns at once.
        if (!_loadingComponentSlices.Add(key))
            return;
        try
        {
            var needed = new[] { (action, direction, true) };
            var descs = await OfficialComponentRuntime.DescribeBundleAsync(
                _componentModel, _componentSelection, "map", needed, true, true, false, ct);
            if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                ct.IsCancellationRequested || version != _componentVersion)
                return;
            // The descriptor is looked up under the same (action, direction, true) key that was
            // requested.
            if (!descs.TryGetValue((action, direction, true), out var desc))
                return;
            var uniqueShas = desc.GetProperty("Sources").EnumerateArray()
                .Select(s => s.GetProperty("Id").GetString())
                .Where(sha => !string.IsNullOrEmpty(sha))
                .Cast<string>().Distinct(StringComparer.Ordinal).ToArray();
            var preparedBySha = await OfficialComponentRuntime.PrepareSourcesByShaAsync(
                uniqueShas, false, ct);
            if (_cleanedUp || !GodotObject.IsInstanceValid(this) ||
                ct.IsCancellationRequested || version != _componentVersion)
                return;
            // Keeps only the source ids that were prepared, keyed by id.
            var prepared = uniqueShas
                .Where(preparedBySha.ContainsKey)
                .ToDictionary(sha => sha, sha => preparedBySha[sha], StringComparer.Ordinal);
            var playback = new WasReader.ComponentPlayback(
                desc, OfficialComponentRuntime.Sources, null, prepared);
            foreach (var layer in playback.Sample(0))
                if (layer.Frame.Width > 0 && layer.Frame.Height > 0)
                    OfficialComponentTextures.Keep(layer.Frame);
            _preparedComponents[key] = playback;
        }
        catch { }
        finally
        {
            // The key is released only while this version is still current, so a slice that failed
            // to load can be asked for again on a later tick.
            if (GodotObject.IsInstanceValid(this) && version == _componentVersion)
                _loadingComponentSlices.Remove(key);
        }
    }

    /// <summary>每帧根据组件运行时采样并显示多块子精灵；无组件播放时退回基础身体。</summary>
    private bool TickComponentViews(double delta)
    {
        // Fallback: component sprites are hidden and the ordinary body and weapon roots shown;
        // false tells the caller that no components were drawn.
        if (_componentPlayback == null || HasXuanKa || _playingEmote)
        {
            foreach (var item in _componentViews.Values)
                if (item.Item1 != null && GodotObject.IsInstanceValid(item.Item1)) item.Item1.Visible = false;
            if (_bodyRoot != null && GodotObject.IsInstanceValid(_bodyRoot)) _bodyRoot.Visible = true;
            if (_weaponRoot != null && GodotObject.IsInstanceValid(_weaponRoot)) _weaponRoot.Visible = true;
            return false;
        }

        // 动作/方向变化：优先复用已装载缓存，缺失时异步按官方分块下载补齐。
        var action = ResolveComponentActionName();
        // An action or direction change switches slices at once if prepared; otherwise the old
        // playback keeps running and this check repeats each tick until the slice arrives.
        if (!string.Equals(action, _componentLoadedAction, StringComparison.Ordinal)
            || _currentDir != _componentLoadedDirection)
        {
            var switchKey = (action, _currentDir);
            if (_preparedComponents.TryGetValue(switchKey, out var switchPlayback))
            {
                // A direction-only change passes the previous playback to ContinueFrom, while an
                // action change passes null.
                _componentPlayback = switchPlayback.ContinueFrom(
                    string.Equals(_componentLoadedAction, action, StringComparison.Ordinal) ? _componentPlayback : null);
                _componentLoadedAction = action;
                _componentLoadedDirection = _currentDir;
            }
            else if (_componentLoadCts != null)
                LoadComponentSliceAsync(action, _currentDir, _componentVersion, _componentLoadCts.Token);
        }

        // Components replace body, weapon and mount sprites while they are being drawn.
        if (_bodyRoot != null && GodotObject.IsInstanceValid(_bodyRoot)) _bodyRoot.Visible = false;
        if (_weaponRoot != null && GodotObject.IsInstanceValid(_weaponRoot)) _weaponRoot.Visible = false;
        if (_mountSprite != null && GodotObject.IsInstanceValid(_mountSprite)) _mountSprite.Visible = false;
        var layers = _componentPlayback.Sample(delta);
        // Views whose layer id is absent from this sample are detached and freed, so layers that
        // disappear after a switch leave no sprites behind.
        var activeIds = layers.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in _componentViews.Keys.Where(id => !activeIds.Contains(id)).ToArray())
        {
            var stale = _componentViews[id];
            if (stale.Item1 != null && GodotObject.IsInstanceValid(stale.Item1))
            {
                stale.Item1.GetParent()?.RemoveChild(stale.Item1);
                stale.Item1.QueueFree();
            }
            _componentViews.Remove(id);
        }
        // Grey material applies above 0.001 grey; otherwise the premultiplied assembly material is
        // used.
        Material material = CurrentGrey01 > 0.001f ? _greyMaterial : null;
        foreach (var layer in layers)
        {
            // A sprite is created when the id is new or its earlier sprite was freed outside this
            // code.
            if (!_componentViews.TryGetValue(layer.Id, out var view) ||
                view.Item1 == null || !GodotObject.IsInstanceValid(view.Item1))
            {
                var sprite = new Sprite2D
                {
                    Centered = false,
                    Name = layer.Actor
                        ? "MovieOfficialWardrobe" : "MovieOfficialWardrobeWorld",
                    ZIndex = layer.Z,
                    Material = material ?? OfficialAssemblyMaterial.Premultiplied()
                };
                AddChild(sprite);
                // The tuple holds the sprite, the last frame shown (null here, forcing the texture
                // to be set below) and the actor flag.
                view = (sprite, null, layer.Actor);
                _componentViews[layer.Id] = view;
            }
            var frame = layer.Frame;
            // The texture is looked up only when a different frame object arrives; zero-size
            // frames clear it.
            if (!ReferenceEquals(view.Item2, frame))
            {
                view.Item1.Texture = frame.Width == 0 || frame.Height == 0
                    ? null : OfficialComponentTextures.Get(frame);
                _componentViews[layer.Id] = (view.Item1, frame, layer.Actor);
            }
            view.Item1.Material = material ?? OfficialAssemblyMaterial.Premultiplied();
            view.Item1.Visible = true;
            // Scale and position are reapplied each tick, so flight changes follow without a new
            // frame.
            view.Item1.Scale = Vector2.One * FlightScale;
            view.Item1.Position =
                FlightPosition(new Vector2(frame.X, frame.Y));
        }
        return true;
    }

    /// <summary>
    /// Reapplies flight scale to every live view and position to those that already have a frame,
    /// for flight changes between samples.
    /// </summary>
    private void UpdateComponentFlightTransforms()
    {
        foreach (var item in _componentViews.Values)
            if (item.Item1 != null && GodotObject.IsInstanceValid(item.Item1))
            {
                item.Item1.Scale = Vector2.One * FlightScale;
                if (item.Item2 != null)
                    item.Item1.Position =
                        FlightPosition(new Vector2(item.Item2.X, item.Item2.Y));
            }
    }
}
