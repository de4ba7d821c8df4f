/*
 * Renders official-wardrobe components one (action, direction) slice at a time, with a fallback to
 * the layered body. LoadComponents describes, sources and decodes a slice asynchronously and
 * caches it in _preparedComponents. Slices with transient missing parts are marked degraded and
 * given a retry deadline. TickComponents runs every frame: it switches to prepared slices, starts
 * loads for missing or due slices, turns the sampled layers into Sprite2D views and shadow
 * sprites, and drives weapon frames. After each await the code checks the version counter and
 * cancellation token, and ClearComponents resets all slice state.
 */
using DORSAREN.Autoload;
using Godot;
using static OfficialWardrobeLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Environment = System.Environment;

public partial class CharacterEntity
{
    /// <summary>
    /// If a complete prepared slice exists, it is activated at once. Otherwise _loadingSlices
    /// allows one load per slice key, and a degraded prepared slice is shown while the fresh load
    /// runs.
    /// </summary>
    private async Task LoadComponents(string? action, int direction, int version,
        CancellationToken ct)
    {
        _componentAction = action;
        _componentDirection = direction;
        var sliceKey = (action!, direction);
        var addedToLoading = false;
        try
        {
            var hasPreparedSlice = _preparedComponents.TryGetValue(sliceKey, out var prepared);
            var degraded = _preparedDegradedSlices.Contains(sliceKey);
            if (hasPreparedSlice && !degraded)
            {
                // ContinueFrom is handed the live playback only when the action is unchanged;
                // after an action change it gets null.
                var preparedPlayback = prepared!.ContinueFrom(
                    _componentLoadedAction == action ? _componentPlayback : null);
                ActivatePreparedPlayback(action!, direction, version, preparedPlayback);
                TickComponents(0);
                if (_componentBodyFrame is { } readyFrame)
                    RefreshNameLabelPosition(new WasReader.FrameData
                    {
                        X = -readyFrame.X,
                        Y = -readyFrame.Y,
                        Width = readyFrame.Width,
                        Height = readyFrame.Height,
                    });
                return;
            }

            // HashSet.Add returns false while the same slice is already loading. addedToLoading
            // makes sure the finally block removes only the entry this call added.
            if (!_loadingSlices.Add(sliceKey))
                return;
            addedToLoading = true;
            // A degraded prepared slice is activated as a placeholder, but only if it is not
            // already the slice on screen.
            if (hasPreparedSlice && (_componentLoadedAction != action || _componentLoadedDirection != direction))
            {
                var preparedPlayback = prepared!.ContinueFrom(
                    _componentLoadedAction == action ? _componentPlayback : null);
                ActivatePreparedPlayback(action!, direction, version, preparedPlayback);
                TickComponents(0);
                if (_componentBodyFrame is { } visibleFrame)
                    RefreshNameLabelPosition(new WasReader.FrameData
                    {
                        X = -visibleFrame.X,
                        Y = -visibleFrame.Y,
                        Width = visibleFrame.Width,
                        Height = visibleFrame.Height,
                    });
            }

            var desc = await OfficialComponentRuntime.DescribeAsync(
                _componentModel, new Dictionary<string, string>(_componentSelection!), "map",
                action!, direction, true, CosmeticOwner, false, CosmeticOwner, ct);
            // The entity may have been freed, the load cancelled or the wardrobe version bumped
            // during the await, so every await is followed by this check.
            if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested ||
                version != _componentVersion)
                return;
            var stillDegraded = OfficialComponentRuntime.HasTransientUnavailableParts(desc);
            // A still-incomplete description never replaces an existing slice. The slice is marked
            // degraded and retried once SliceRetryBackoffMs has passed, measured from TickCount64.
            if (stillDegraded && _preparedComponents.ContainsKey(sliceKey))
            {
                _preparedDegradedSlices.Add(sliceKey);
                _sliceRetryAfterTicks[sliceKey] =
                    Environment.TickCount64 + SliceRetryBackoffMs;
                return;
            }

            var sources = await OfficialComponentRuntime.PrepareSourcesAsync(desc, CosmeticOwner, ct);
            if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested ||
                version != _componentVersion) return;
            var playback = new WasReader.ComponentPlayback(desc,
                OfficialComponentRuntime.Sources, null, sources);
            // Walking and standing actions decode every frame on a worker thread through Task.Run
            // and keep all their textures. Other actions decode lazily.
            if (IsOverworldLocomotionAction(action))
            {
                var frames = await Task.Run(
                    () => playback.PrewarmAllFrames(ct, 48), ct);
                if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested ||
                    version != _componentVersion) return;
                // Checked again after the long prewarm: if another load has since stored a
                // complete slice, this degraded result is dropped.
                if (stillDegraded && _preparedComponents.ContainsKey(sliceKey) &&
                    !_preparedDegradedSlices.Contains(sliceKey))
                    return;
                foreach (var frame in frames)
                    OfficialComponentTextures.Keep(frame);
            }
            else
            {
                // Ordinary cosmetic actions stay lazy; only the textures of the
                // first sampled frame are kept up front.
                foreach (var layer in playback.Sample(0))
                    if (layer.Frame.Width > 0 && layer.Frame.Height > 0)
                        OfficialComponentTextures.Keep(layer.Frame);
            }

            if (stillDegraded && _preparedComponents.ContainsKey(sliceKey) &&
                !_preparedDegradedSlices.Contains(sliceKey))
                return;
            // A complete slice may arrive after a degraded one. Promote it
            // immediately, while still keeping the older source alive until a
            // ready playback is actually displayed.
            if (!_preparedComponents.ContainsKey(sliceKey) || !stillDegraded)
                _preparedComponents[sliceKey] = playback;
            if (stillDegraded)
            {
                _preparedDegradedSlices.Add(sliceKey);
                _sliceRetryAfterTicks[sliceKey] =
                    Environment.TickCount64 + SliceRetryBackoffMs;
            }
            else
            {
                _preparedDegradedSlices.Remove(sliceKey);
                _sliceRetryAfterTicks.Remove(sliceKey);
            }
            // The result is activated only if this slice is still the one wanted now; otherwise it
            // just stays cached for later.
            if (action != ComponentAction() || direction != _currentDir ||
                action != _componentAction || direction != _componentDirection) return;
            var current = _preparedComponents[sliceKey].ContinueFrom(
                _componentLoadedAction == action ? _componentPlayback : null);
            ActivatePreparedPlayback(action!, direction, version, current);
            TickComponents(0);
            GameLog.I($"[WardrobeMap] component_ready model={_componentModel} action={action} direction={direction} reads={OfficialComponentRuntime.Sources.ReadCount} decoded={OfficialComponentRuntime.Sources.DecodeCount}");
            // Expand the name-label kernel quad to cover this frame's content.
            if (_componentBodyFrame is { } nlFrame)
                RefreshNameLabelPosition(new WasReader.FrameData
                {
                    X = -nlFrame.X,
                    Y = -nlFrame.Y,
                    Width = nlFrame.Width,
                    Height = nlFrame.Height,
                });
            // Unless lazy prewarm is on, the other map actions and directions are prepared in the
            // background once the first slice is ready.
            if (!_lazyDirectionPrewarm && _componentMapActions.Length > 0)
                EnsureMapDirectionsPrepared(_componentModel,
                    new Dictionary<string, string>(_componentSelection!),
                    _componentMapActions, version, ct);
            return;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // A failure is acted on only if this load is still the current slice; errors from
            // stale loads are only logged.
            if (GodotObject.IsInstanceValid(this) && !ct.IsCancellationRequested &&
                version == _componentVersion && action == ComponentAction() &&
                direction == _currentDir && action == _componentAction &&
                direction == _componentDirection)
            {
                if (OfficialComponentRuntime.IsResourceDownloadFailure(ex) && CosmeticOwner)
                    OfficialComponentRuntime.NotifyResourceDownloadFallback(ex.Message);
                // If nothing was ever displayed, components are torn down (the target is kept
                // while a wardrobe swap is pending) and the layered body is restored. If a
                // playback is showing, only a retry is scheduled.
                if (_componentPlayback == null)
                {
                    ClearComponents(_pendingWardrobeCts == null);
                    _componentJson = null;
                    _componentCanonical = null;
                    _bodyRoot.Visible = true;
                    _weaponRoot.Visible = true;
                    if (!_body.HasLayers) LoadWas();
                }
                else
                {
                    _sliceRetryAfterTicks[(action!, direction)] =
                        Environment.TickCount64 + SliceRetryBackoffMs;
                }
            }
            GameLog.E($"[WardrobeMap] current component failed action={action} direction={direction} reason={ex.Message}");
            return;
        }
        finally
        {
            // Skipped when the version has moved on, so an entry added by a newer generation's
            // load of the same key is left in place.
            if (addedToLoading && GodotObject.IsInstanceValid(this) && version == _componentVersion)
                _loadingSlices.Remove(sliceKey);
        }
    }

    /// <summary>
    /// Returns true when component playback drew this frame, and false when the layered body is
    /// showing.
    /// </summary>
    private bool TickComponents(double delta)
    {
        // A scheduled wardrobe swap retry runs when it is due and no swap is in flight. The flag
        // is set only for the duration of the call.
        if (_retryPendingModel != null && _pendingWardrobeCts == null &&
            Environment.TickCount64 >= _retryPendingAtTicks)
        {
            var retryModel = _retryPendingModel;
            var retryJson = _retryPendingJson;
            _invokingScheduledSwapRetry = true;
            try { ApplyOfficialWardrobeAsync(retryModel, retryJson); }
            finally { _invokingScheduledSwapRetry = false; }
        }
        var moveAnimScale = ResolveMoveAnimScale();
        if (!HasComponents)
        {
            // For the layered body, a faster walk is applied by adding the extra time to the frame
            // timer: a scale of 1.5 with a delta of 0.016 adds 0.008.
            if (_moving && _bodyShowingWalk && moveAnimScale > 1.001f)
                _frameTimer += (moveAnimScale - 1f) * (float)delta;
            return false;
        }
        var action = ComponentAction();
        // Slice switching and loading are paused while a wardrobe switch is in progress.
        if (!_switchingWardrobe)
        {
            _componentAction = action;
            _componentDirection = _currentDir;
            var sliceKey = (action, _currentDir);
            // On a slice change, a prepared slice is activated; otherwise a load starts unless one
            // is already running or its retry deadline has not passed.
            if (action != _componentLoadedAction || _currentDir != _componentLoadedDirection)
            {
                if (_preparedComponents.TryGetValue(sliceKey, out var prepared))
                {
                    if (!_preparedDegradedSlices.Contains(sliceKey))
                        _sliceRetryAfterTicks.Remove(sliceKey);
                    var current = prepared.ContinueFrom(
                        _componentLoadedAction == action ? _componentPlayback : null);
                    ActivatePreparedPlayback(action, _currentDir, _componentVersion,
                        current);
                }
                else if (!_loadingSlices.Contains(sliceKey) &&
                    (!_sliceRetryAfterTicks.TryGetValue(sliceKey, out var retryAfter) ||
                     Environment.TickCount64 >= retryAfter))
                {
                    _sliceRetryAfterTicks.Remove(sliceKey);
                    _ = LoadComponents(action, _currentDir, _componentVersion,
                        _componentLoadToken);
                }
            }
            // A degraded slice is loaded again once its backoff has expired, even while it is on
            // screen.
            if (_preparedDegradedSlices.Contains(sliceKey) &&
                !_loadingSlices.Contains(sliceKey) &&
                (!_sliceRetryAfterTicks.TryGetValue(sliceKey, out var degradedRetryAfter) ||
                 Environment.TickCount64 >= degradedRetryAfter))
            {
                _sliceRetryAfterTicks.Remove(sliceKey);
                _ = LoadComponents(action, _currentDir, _componentVersion,
                    _componentLoadToken);
            }
        }
        // Components are shown when a playback exists and a wardrobe switch is in progress, or any
        // slice is prepared, or the loaded slice matches the wanted one.
        var componentVisible = _componentPlayback is not null &&
            (_switchingWardrobe || _preparedComponents.Count > 0 ||
             (_componentLoadedAction == action && _componentLoadedDirection == _currentDir));
        foreach (var shadow in _componentShadows.Values)
            shadow.Visible = componentVisible &&
                UseOwnShadow && _desiredVisible && IsVisibleInTree() &&
                shadow.Modulate.A > 0f;
        foreach (var (view, _, _) in _componentViews.Values)
            view.Visible = componentVisible;
        if (!componentVisible)
        {
            if (_moving && _bodyShowingWalk && moveAnimScale > 1.001f)
                _frameTimer += (moveAnimScale - 1f) * (float)delta;
            _bodyRoot.Visible = true;
            _weaponRoot.Visible = true;
            if (!_body.HasLayers) LoadWas();
            return false;
        }
        _bodyRoot.Visible = false;
        // With a kernel-aligned aura, map effects tick with the raw delta and the playback is
        // sampled with zero delta. Otherwise effects tick after sampling, using the same scaled
        // delta.
        var kernelAligned = HasKernelAlignedAura;
        var playbackDelta = kernelAligned ? 0d : delta * moveAnimScale;
        if (kernelAligned)
            TickMapEffects(delta, _componentPlayback);
        var layers = _componentPlayback!.Sample(playbackDelta);
        if (!kernelAligned)
            TickMapEffects(playbackDelta, _componentPlayback);
        // Views whose layer id is absent from this sample are detached and freed.
        var active = layers.Select(layer => layer.Id).ToHashSet();
        foreach (var id in _componentViews.Keys.Where(id => !active.Contains(id)).ToArray())
        {
            var orphan = _componentViews[id];
            orphan.Sprite.GetParent()?.RemoveChild(orphan.Sprite);
            orphan.Sprite.QueueFree();
            _componentViews.Remove(id);
        }
        foreach (var layer in layers)
        {
            if (!_componentViews.TryGetValue(layer.Id, out var entry))
            {
                // One sprite is created per layer id, and ZIndex is set only at creation. The
                // actor layer also becomes _wardrobeSprite.
                var view = new Sprite2D
                {
                    Centered = false,
                    Name = layer.Actor ? "OfficialWardrobe" : "OfficialWardrobeWorld",
                    ZIndex = layer.Z,
                    Material = OfficialAssemblyMaterial.Premultiplied(),
                };
                AddChild(view);
                _componentViews[layer.Id] = entry = (view, null, layer.Actor);
                if (layer.Actor)
                    _wardrobeSprite = view;
            }
            var frame = layer.Frame;
            // Repeated frame data skips texture reconversion.
            if (!ReferenceEquals(entry.Frame, frame))
            {
                // Zero-sized frames clear the texture instead of requesting one.
                entry.Sprite.Texture = frame.Width == 0 || frame.Height == 0 ? null :
                    OfficialComponentTextures.Get(frame);
                _componentViews[layer.Id] = (entry.Sprite, frame, layer.Actor);
            }
            entry.Sprite.Visible = true;
            entry.Sprite.Scale = Vector2.One * FlightScale;
            entry.Sprite.Position = FlightPosition(new Vector2(frame.X, frame.Y));
            // The actor frame is remembered for foot placement, the name label and HasAppearance.
            if (layer.Actor) _componentBodyFrame = frame;
        }
        _bodyShowingWalk = _moving;
        _weaponRoot.Visible = _componentPlayback.UsesEquippedWeapon;
        if (_shadow is not null) _shadow.Visible = false;
        // Without UseOwnShadow the list is empty, so the loop below removes every component
        // shadow. The single legacy shadow is hidden in both cases.
        var shadows = UseOwnShadow ? _componentPlayback.Shadows() : Array.Empty<WasReader.ComponentPlayback.Shadow>();
        var shadowKinds = shadows.Select(value => value.Kind).ToHashSet();
        foreach (var kind in _componentShadows.Keys.Where(kind => !shadowKinds.Contains(kind)).ToArray())
        {
            var orphan = _componentShadows[kind];
            orphan.GetParent()?.RemoveChild(orphan);
            orphan.QueueFree();
            _componentShadows.Remove(kind);
            _componentShadowStates.Remove(kind);
        }
        foreach (var shadow in shadows)
        {
            if (!_componentShadows.TryGetValue(shadow.Kind, out var sprite))
            {
                // Component shadows live in the scene's shadow layer, not under the actor.
                if (SceneManager.GetGameRoot()?.GetNodeOrNull<Node2D>("ShadowLayer") is not { } shadowRoot) continue;
                sprite = ShadowResource.MakeShadowSprite(Vector2.Zero);
                if (sprite is null) continue;
                sprite.Name = $"OfficialShadow_{Name}_{shadow.Kind}";
                shadowRoot.AddChild(sprite);
                _componentShadows.Add(shadow.Kind, sprite);
            }
            _componentShadowStates[shadow.Kind] = shadow;
        }
        RefreshComponentShadows();
        // Both weapon sprites take their frame index from the primary node's track.
        if (_componentPlayback.UsesEquippedWeapon)
        {
            var frame = _componentPlayback.Tracks.Frame(_componentPlayback.PrimaryNode);
            RenderWeaponFrame(_currentDir, frame, _wpnIdle, _wpnWalk, _wpnSprite);
            RenderWeaponFrame(_currentDir, frame, _wpn2Idle, _wpn2Walk, _wpn2Sprite);
        }
        return true;
    }

    /// <summary>
    /// When clearTarget is false, the pending target wardrobe fields survive, so a swap already
    /// under way can still finish.
    /// </summary>
    private void ClearComponents(bool clearTarget = true)
    {
        ClearMapEffects();
        foreach (var shadow in _componentShadows.Values)
        {
            shadow.GetParent()?.RemoveChild(shadow);
            shadow.QueueFree();
        }
        _componentShadows.Clear();
        _componentShadowStates.Clear();
        // The legacy shadow goes back to the requested visibility, because component playback had
        // hidden it.
        if (_shadow is not null) _shadow.Visible = _desiredVisible;
        foreach (var (view, _, _) in _componentViews.Values)
        {
            view.GetParent()?.RemoveChild(view);
            view.QueueFree();
        }
        _componentViews.Clear();
        _componentPlayback = null;
        _componentSelection = null;
        _componentMapActions = Array.Empty<ActionChoice>();
        _componentBodyFrame = null;
        _wardrobeSprite = null;
        _preparingAllMapDirections = false;
        _switchingWardrobe = false;
        _componentAction = null;
        _componentLoadedAction = null;
        _componentLoadedDirection = -1;
        _componentCanonical = null;
        _componentGarmentScope = -1;
        _componentMountScope = -1;
        if (clearTarget)
        {
            _targetComponentModel = null;
            _targetComponentJson = null;
            _targetComponentCanonical = null;
            _targetGarmentScope = -1;
            _targetMountScope = -1;
        }
        _componentFeet.Clear();
        _preparedComponents.Clear();
        _preparedDegradedSlices.Clear();
        _loadingSlices.Clear();
        _sliceRetryAfterTicks.Clear();
        InvalidateBubbleHeadTopCache();
    }

    /// <summary>Re-scales component sprites + re-anchors each kernel position
    /// after a FlightScale change. No re-decode needed; positions are arithmetic.</summary>
    private void UpdateComponentFlight()
    {
        foreach (var (view, frame, _) in _componentViews.Values)
        {
            view.Scale = Vector2.One * FlightScale;
            if (frame != null)
                view.Position = FlightPosition(new Vector2(frame.X, frame.Y));
        }
    }

    /// <summary>
    /// Scans from the bottom row upward for the first row that has any pixel with alpha above 0.
    /// The foot is the midpoint of the first and last opaque x in that row: opaque x 3 to 7 gives
    /// frame.X+5.
    /// </summary>
    private Vector2? ComponentFoot()
    {
        if (_componentBodyFrame is not { } frame) return default;
        // Kernel places body content with its bottom-left anchor on the root;
        // artificial body height must not lift the foot off the map cell,
        // so we scan the frame's own opaque footprint instead.
        if (!_componentFeet.TryGetValue(frame, out var localFoot))
        {
            for (var y = frame.Height - 1; y >= 0 && !localFoot.HasValue; y--)
            {
                var first = -1; var last = -1;
                for (var x = 0; x < frame.Width; x++)
                    if (frame.Pixels[(y * frame.Width + x) * 4 + 3] > 0)
                    {
                        if (first < 0) first = x;
                        last = x;
                    }
                if (first >= 0)
                    localFoot = ((frame.X + (first + last) / 2), frame.Y + y);
            }
            // The result is cached per frame key, including the null result for a fully
            // transparent frame, so the scan is not repeated.
            _componentFeet[frame] = localFoot;
        }
        if (!localFoot.HasValue) return default;
        return GlobalPosition + new Vector2(localFoot.Value.Item1, localFoot.Value.Item2);
    }

    /// <summary>
    /// Buffers are de-duplicated by reference, so an array shared by several slices is counted
    /// once.
    /// </summary>
    public long ComponentOwnedBytes => ComponentOwnedBuffers.Distinct(System.Collections.Generic.ReferenceEqualityComparer.Instance).Cast<byte[]>().Sum(value => (long)value.Length);
    /// <summary>Memory referenced by prepared slices, the current decoder result,
    /// and foot metadata. Shared owners are de-duplicated by exact reference.</summary>
    public System.Collections.Generic.IEnumerable<byte[]> ComponentOwnedBuffers =>
        _preparedComponents.Values.Append(_componentPlayback).Where(playback => playback != null).SelectMany(playback => playback!.OwnedBuffers)
            .Concat(_componentFeet.Keys.SelectMany(frame => new[] { frame.Pixels, frame.Auxiliary }));

    /// <summary>
    /// Only an explicit false blocks animation: the walk flag applies while moving and the step
    /// flag while standing, and null means allowed.
    /// </summary>
    private bool ContentAnimationAllowed =>
        _moving ? _contentWalkAnime != false : _contentStepAnime != false;

    public void ApplyContentAppearance(Lordemex.SharedLogic.Network.Dto.Content.WorldActorAppearanceDto appearance)
    {
        // 0-255 wire opacity; transparent wins independently.
        ApplyContentOpacity(appearance.Opacity, appearance.Transparent);
        _contentWalkAnime = appearance.WalkAnime;
        _contentStepAnime = appearance.StepAnime;
        if (appearance.ResetPattern)
        {
            // Restart the animation pattern from its first frame.
            _currentFrame = 0; _frameTimer = 0f; ShowFrame(_currentDir, _currentFrame);
        }
    }

    public void ApplyContentOpacity(double opacity, bool? transparent)
    {
        // Transparent forces 0; otherwise the 0–255 value is scaled and clamped: 128 gives about
        // 0.502, and 300 gives 1.
        var value = transparent == true ? 0f : Mathf.Clamp((float)(opacity / 255.0), 0f, 1f);
        // The Color(Color, alpha) constructor keeps the RGB tint and replaces only alpha.
        Modulate = new Color(Modulate, value);
        if (_shadow is not null) _shadow.Modulate = new Color(_shadow.Modulate, value);
        RefreshComponentShadows();
    }

    public void ApplyContentJumpHeight(float height)
    {
        _contentJumpHeight = height;
        // A zero delta with force set applies the new height at once, without advancing any
        // animation.
        UpdateFlightVisual(0, force: true);
    }
}
