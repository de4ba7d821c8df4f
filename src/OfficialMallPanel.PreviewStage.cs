/*
 * Drives the mall panel's outfit preview stage: it looks up try-on control catalogs, samples a
 * component playback into Godot image nodes under _previewArt, and warms other facing directions
 * in the background. _Process calls DisplayComponents every frame while the first nav page is
 * visible; PositionPreview runs the same method once with repositioning to recompute the foot
 * anchor. The async helpers capture version, sequence, wearer or signature values and re-check
 * them after each await, so their results are dropped once the panel has moved on or been freed.
 * The selection, save and leader-sync helpers keep _selection and the saved-outfit fields in step
 * with the server's leader character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Network;
using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;

public partial class OfficialMallPanel : DataBoundPanel
{
    /// <summary>
    /// 试装目录的本地缓存键。<br/>
    /// 覆盖影响目录输出的维度：模型、挂载语义、视野裁剪开关、选装快照。
    /// </summary>
    private static string BuildControlsCacheKey(string model, string controlsContext, IReadOnlyDictionary<string, string> selection)
    {
        // The skill_skins, chat_bubble and cute_pet entries are left out of the key, so changing
        // them alone never forces a new catalog fetch; the rest are sorted ordinally so equal
        // selections built in a different order produce the same JSON.
        var selectionCanon = selection
            .Where(kv => kv.Key != "skill_skins" && kv.Key != "chat_bubble" && kv.Key != "cute_pet")
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // For example, a selection added as weapon=3 then mount=0 serializes as
        // {"mount":"0","weapon":"3"}, the same text as one added in the opposite order.
        var selectionJson = JsonSerializer.Serialize(selectionCanon);
        // The garment and mount view scopes are part of the key, so toggling either setting makes
        // an older cached snapshot miss even when the model, context and selection are unchanged.
        return $"{model}|{controlsContext}|{ClientConfig.GetGarmentViewScope()}|{ClientConfig.GetMountViewScope()}|{selectionJson}";
    }

    /// <summary>
    /// 给定模型 + requested 选装 + 上下文，优先返回命中的本地目录，否则通过 Core 加载。
    /// </summary>
    private async Task<TryOnControlsSnapshot> GetOrFetchTryOnControlsAsync(string model, IReadOnlyDictionary<string, string> requestedSelection, string controlsContext, CancellationToken token)
    {
        // This method only reads _cachedControlsSnapshot and _cachedControlsKey and never writes
        // them; a freshly fetched snapshot is returned without being stored here.
        var key = BuildControlsCacheKey(model, controlsContext, requestedSelection);
        // A hit needs both a non-null snapshot and an ordinal match of the full key; a null
        // _cachedControlsKey never matches because the computed key is never null.
        if (_cachedControlsSnapshot != null && string.Equals(_cachedControlsKey, key, StringComparison.Ordinal))
        {
            return _cachedControlsSnapshot;
        }
        // Cancellation of token surfaces as an exception to the caller, since nothing here catches
        // it.
        var element = await OfficialComponentRuntime.TryOnControlsAsync(model, requestedSelection, controlsContext, true, token);
        return TryOnControlsSnapshot.Capture(element);
    }

    // ==================== 外观渲染管线 ====================
    private void RefreshAppearance()
    {
        RefreshAppearanceCore(CancelPendingPreview());
    }

    /// <summary>
    /// Runs after the first frame has been shown: it configures map effects for the given playback,
    /// then redraws once so the new effect layers are placed.
    /// </summary>
    private async Task ConfigureMapEffectsPostFirstFrameAsync(
        WasReader.ComponentPlayback playback,
        int version,
        int switchSeq,
        long capturedWearerId,
        int capturedLibraryCharId,
        CancellationToken token)
    {
        try
        {
            await _mapEffectPreview.ConfigureAsync(playback, version);
            // Any mismatch means that during the await a newer appearance version, a character
            // switch, a different wearer or library load, a replaced playback or a freed panel
            // took over; drawing then would mix old effects into the new outfit.
            if (token.IsCancellationRequested || version != _appearanceVersion || switchSeq != _switchCharSeq ||
                _wearerId != capturedWearerId || _loadedLibraryCharId != capturedLibraryCharId ||
                !GodotObject.IsInstanceValid(this) || !ReferenceEquals(_componentPlayback, playback))
            {
                return;
            }

            // A zero delta re-lays out the stage, including PlaceUnderlay and PlaceOverlay,
            // without advancing the animation.
            DisplayComponents(0, false);
        }
        catch (OperationCanceledException) { /* 切装已生成新 token */ }
        catch (Exception ex)
        {
            // 地效是可退化装饰项：单个视频故障不能撤销角色装备外观。
            GameLog.W("[OfficialMall.MapEffect] " + ex.Message);
        }
    }

    /// <summary>
    /// Static and stateless: it only pulls the sources of one map-context action and direction into
    /// the runtime's source store, so a later playback of that slice does not wait on them.
    /// </summary>
    private static async Task PrefetchCompanionSliceSilentlyAsync(
        string model, Dictionary<string, string> selectionCopy, string action, int direction, CancellationToken token)
    {
        try
        {
            var descriptor = await OfficialComponentRuntime.DescribeAsync(model, selectionCopy, "map", action, direction, true, true, true, true, token);
            if (token.IsCancellationRequested) return;
            // If a descriptor lacks "Sources" or "Id", GetProperty throws and the general catch
            // below logs it at debug level; empty ids are dropped and duplicates are fetched once.
            var ids = descriptor.GetProperty("Sources").EnumerateArray()
                .Select(s => s.GetProperty("Id").GetString())
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // An empty id list skips Task.WhenAll entirely.
            if (ids.Length != 0)
            {
                // 这里只缓存源，不开始播放。
                await Task.WhenAll(ids.Select(sha => OfficialComponentRuntime.EnsureSourceAvailableAsync(sha, true, token)));
            }
        }
        catch (OperationCanceledException) { /* 换装已经生成新 token */ }
        catch (Exception ex)
        {
            // Prefetch is optional, so failures are only logged and never reach the caller.
            GameLog.D($"[OfficialMall] companion_prefetch_skipped action={action} dir={direction} reason={ex.Message}");
        }
    }

    /// <summary>
    /// Clears the fields before cancelling, so a running prewarm that compares _dirPrewarmSignature
    /// with its own signature fails that check right away, even between cancellation checks.
    /// </summary>
    private void CancelDirectionPrewarm(bool clearCache)
    {
        var previous = _dirPrewarmCts;
        _dirPrewarmCts = null;
        _dirPrewarmSignature = null;
        if (previous != null)
        {
            // Cancel on an already disposed source throws ObjectDisposedException, which is
            // swallowed; Dispose in finally runs whether Cancel succeeded or not.
            try { previous.Cancel(); }
            catch { /* 已释放的 CTS 取消无意义 */ }
            finally { previous.Dispose(); }
        }
        // 只清空「方向预热」这一目录。
        if (clearCache)
        {
            // Cached playbacks are keyed as "outfitSig|direction", so keeping them is correct when
            // the next round uses the same signature.
            _prewarmedDirectionPlaybacks.Clear();
        }
    }

    /// <summary>
    /// 在后台预热当前方向以外的其余方向；同一装备签名的预热已在进行时不重启。
    /// </summary>
    private void EnsureBackgroundDirectionPrewarm(
        string model, Dictionary<string, string> selectionCopy, string renderContext, string action,
        int[] supportedDirections, int currentDirection, string outfitSig)
    {
        // With zero or one supported direction there is nothing besides the current one to warm.
        if (supportedDirections == null || supportedDirections.Length <= 1)
        {
            return;
        }
        // _dirPrewarmCts is not cleared when a round finishes, so a completed round for the same
        // signature also returns here rather than starting again.
        if (string.Equals(_dirPrewarmSignature, outfitSig, StringComparison.Ordinal) && _dirPrewarmCts != null)
        {
            return; // 同一轮预热已在跑
        }
        // The cache is cleared only when the signature changes; restarting the same signature
        // keeps earlier entries, and the loop below skips their keys.
        CancelDirectionPrewarm(clearCache: !string.Equals(_dirPrewarmSignature, outfitSig, StringComparison.Ordinal));
        var cts = new CancellationTokenSource();
        _dirPrewarmCts = cts;
        _dirPrewarmSignature = outfitSig;
        var token = cts.Token;
        // Directions come in ClockwiseDirs8 order first, then any supported directions missing
        // from that table, all excluding the current one; for example, supported {a, b, c} with
        // current b and all three in the table gives a and c in table order.
        var others = ClockwiseDirs8.Where(d => d != currentDirection && supportedDirections.Contains(d))
            .Concat(supportedDirections.Where(d => d != currentDirection && !ClockwiseDirs8.Contains(d))).Distinct().ToArray();
        // The CTS and signature stay assigned even here, so a repeat call with the same signature
        // returns early at the check above.
        if (others.Length == 0)
        {
            return;
        }
        // Fire-and-forget; every exception is caught inside the called method, so the discarded
        // task never faults unobserved.
        _ = PrewarmRemainingDirectionsAsync(model, selectionCopy, renderContext, action, others, outfitSig, token);
    }

    private async Task PrewarmRemainingDirectionsAsync(
        string model, Dictionary<string, string> selectionCopy, string renderContext, string action,
        int[] otherDirections, string outfitSig, CancellationToken ct)
    {
        try
        {
            // 与主预览相同的环境 + 动作；只换方向。不改共享的 _direction 字段。
            var need = otherDirections.Select(d => (action, d, true)).ToArray();
            var bundle = await OfficialComponentRuntime.DescribeBundleAsync(
                model, selectionCopy, renderContext, need, true, true, false, ct);
            // Re-checked after every await, because CancelDirectionPrewarm or a new signature may
            // have replaced this round in the meantime.
            if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested ||
                !string.Equals(_dirPrewarmSignature, outfitSig, StringComparison.Ordinal))
            {
                return;
            }
            // All directions' sources go into one deduplicated batch, so a source shared by
            // several directions is prepared only once.
            var preparedBySha = await OfficialComponentRuntime.PrepareSourcesByShaAsync(
                bundle.Values.SelectMany(d => d.GetProperty("Sources").EnumerateArray()
                    .Select(s => s.GetProperty("Id").GetString()))
                    .Where(sha => !string.IsNullOrEmpty(sha))
                    .Distinct(StringComparer.Ordinal).ToArray(), false, ct);
            if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested ||
                !string.Equals(_dirPrewarmSignature, outfitSig, StringComparison.Ordinal))
            {
                return;
            }
            foreach (var d in otherDirections)
            {
                if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested ||
                    !string.Equals(_dirPrewarmSignature, outfitSig, StringComparison.Ordinal))
                {
                    return;
                }
                var cacheKey = $"{outfitSig}|{d}";
                // Already cached, missing from the bundle, or holding transiently unavailable
                // parts: such directions are skipped, and the last kind stays uncached so a later
                // round can try it again.
                if (_prewarmedDirectionPlaybacks.ContainsKey(cacheKey) ||
                    !bundle.TryGetValue((action, d, true), out var descriptor) ||
                    OfficialComponentRuntime.HasTransientUnavailableParts(descriptor))
                {
                    continue;
                }
                // Narrows the batch-wide prepared map to this descriptor's own sources before
                // building its playback.
                var preparedSources = descriptor.GetProperty("Sources").EnumerateArray()
                    .Select(s => s.GetProperty("Id").GetString())
                    .Where(sha => !string.IsNullOrEmpty(sha) && preparedBySha.ContainsKey(sha))
                    .Distinct(StringComparer.Ordinal)
                    .ToDictionary(sha => sha, sha => preparedBySha[sha], StringComparer.Ordinal);
                var playback = new WasReader.ComponentPlayback(
                    descriptor, OfficialComponentRuntime.Sources, previous: null, preparedBySha: preparedSources);
                // 逐帧解码放入后台线程，不阻塞主线程。
                var warmFrames = await Task.Run(() => playback.PrewarmAllFrames(ct, 16), ct);
                if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested ||
                    !string.Equals(_dirPrewarmSignature, outfitSig, StringComparison.Ordinal))
                {
                    return;
                }
                // Only the first warm frame is passed to Keep; an empty frame array still caches
                // the playback.
                if (warmFrames.Length != 0)
                {
                    OfficialComponentTextures.Keep(warmFrames[0]);
                }
                _prewarmedDirectionPlaybacks[cacheKey] = playback;
            }
        }
        catch (OperationCanceledException) { /* 模式切换取消，下一轮重算 */ }
        catch (Exception ex)
        {
            GameLog.D("[OfficialMall] direction_prewarm_skipped action=" + action + " reason=" + ex.Message);
        }
    }

    // ==================== 方案套装管理 ====================
    private void RestoreSelectionInPlace(IReadOnlyDictionary<string, string> snapshot)
    {
        // A null snapshot leaves the current selection untouched rather than emptying it.
        if (snapshot == null)
        {
            return;
        }
        // Cleared and refilled in place, so every holder of the _selection reference sees the
        // restored values.
        _selection.Clear();
        foreach (var pair in snapshot)
        {
            _selection[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Order-independent comparison with ordinal string equality on values; two nulls are equal
    /// through ReferenceEquals, while one null side is unequal.
    /// </summary>
    private static bool SelectionsEqual(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        if (left == null || right == null || left.Count != right.Count)
        {
            return false;
        }
        foreach (var pair in left)
        {
            if (!right.TryGetValue(pair.Key, out var value) || pair.Value != value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Each node's texture is released and the node detached from _previewArt before QueueFree, so
    /// it is no longer counted by PlaceStageChild indexing while it waits to be freed.
    /// </summary>
    private void ClearPreviewLayers()
    {
        _mapEffectPreview?.Clear();
        foreach (var shadow in _componentShadows.Values)
        {
            shadow.Texture = null;
            if (_previewArt != null && GodotObject.IsInstanceValid(_previewArt) && shadow.GetParent() == _previewArt)
            {
                _previewArt.RemoveChild(shadow);
            }
            shadow.QueueFree();
        }
        _componentShadows.Clear();
        foreach (var layer in _componentLayers.Values)
        {
            layer.Image.Texture = null;
            if (_previewArt != null && GodotObject.IsInstanceValid(_previewArt) && layer.Image.GetParent() == _previewArt)
            {
                _previewArt.RemoveChild(layer.Image);
            }
            layer.Image.QueueFree();
        }
        _componentLayers.Clear();
        // A null playback makes _Process and DisplayComponents return without drawing.
        _componentPlayback = null;
    }

    /// <summary>
    /// Children that are invalid or not under _previewArt are skipped without advancing nextIndex,
    /// so the following children close the gap; MoveChild is called only when the index actually
    /// differs.
    /// </summary>
    private void PlaceStageChild(Control child, ref int nextIndex)
    {
        if (child == null || !GodotObject.IsInstanceValid(child) || child.GetParent() != _previewArt)
        {
            return;
        }
        if (child.GetIndex() != nextIndex)
        {
            _previewArt.MoveChild(child, nextIndex);
        }
        nextIndex++;
    }

    /// <summary>
    /// Replaces the characters ':', '/', '.' and '@', which Godot rejects in node names; for
    /// example "a:1/b.c" becomes "a_1_b_c", and null or empty input becomes "item".
    /// </summary>
    private static string SafeStageNodeSuffix(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return "item";
        }
        return raw.Replace(':', '_').Replace('/', '_').Replace('.', '_').Replace('@', '_');
    }

    private void DisplayComponents(double delta, bool reposition = false)
    {
        if (_componentPlayback == null || _previewArt == null || !GodotObject.IsInstanceValid(_previewArt))
        {
            return;
        }
        // Sample advances the playback by delta; the returned order also sets the stacking order
        // of the layers further down.
        var layers = _componentPlayback.Sample(delta);
        // 每次 tick 都剔除本帧未返回的旧组件层。
        var activeIds = layers.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        // Keys are copied with ToArray first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var stale in _componentLayers.Keys.Where(k => !activeIds.Contains(k)).ToArray())
        {
            var layer = _componentLayers[stale];
            layer.Image.Texture = null;
            if (layer.Image.GetParent() == _previewArt)
            {
                _previewArt.RemoveChild(layer.Image);
            }
            layer.Image.QueueFree();
            _componentLayers.Remove(stale);
        }

        if (reposition)
        {
            // 脚底中心锚定在预览表面的水平中心、底边上方 26。
            var stagePt = _previewArt.Size.X > 0 ? _previewArt.Size : OfficialSkinPresets.Vec(197f, 220f);
            _previewOrigin = OfficialSkinPresets.Vec(stagePt.X * 0.5f, stagePt.Y - 26f);
            // A missing or "0" mount value means no mount, and the plain anchor is kept.
            if (_selection.GetValueOrDefault("mount", "0") != "0")
            {
                var actor = layers.FirstOrDefault(l => l.Actor && l.Frame.Width > 0 && l.Frame.Height > 0);
                if (actor != null)
                {
                    var f = actor.Frame;
                    var used = OfficialComponentTextures.GetUsedBounds(f);
                    if (used.HasArea())
                    {
                        // actorPos is the top-left of the actor's used pixels relative to the
                        // origin. For example, with width 197, actorPos.X −60 and used width 120,
                        // origin.X is clamped to [60, 137]; with used width 250 it becomes
                        // (197−250)/2+60 = 33.5.
                        var actorPos = used.Position + new Vector2I(f.X, f.Y);
                        // 骑乘时把演员可见区域限制在预览表面内；放不下时居中。
                        _previewOrigin = OfficialSkinPresets.Vec(
                            used.Size.X <= stagePt.X
                                ? Mathf.Clamp(_previewOrigin.X, -actorPos.X, stagePt.X - actorPos.X - used.Size.X)
                                : (stagePt.X - used.Size.X) * 0.5f - actorPos.X,
                            used.Size.Y <= stagePt.Y
                                ? Mathf.Clamp(_previewOrigin.Y, -actorPos.Y, stagePt.Y - actorPos.Y - used.Size.Y)
                                : (stagePt.Y - used.Size.Y) * 0.5f - actorPos.Y);
                    }
                }
            }
        }

        foreach (var component in layers)
        {
            // Layers are keyed by component Id and created on first sight with a null frame, so
            // the reference check below always fails on their first draw and a texture gets
            // assigned.
            var hasLayer = _componentLayers.TryGetValue(component.Id, out var layer);
            if (!hasLayer)
            {
                var image = ClassicImage.Of(null, keepAspect: false);
                image.Name = "PreviewActor_" + SafeStageNodeSuffix(component.Id);
                image.ZIndex = 0;
                image.Material = OfficialAssemblyMaterial.Premultiplied();
                image.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                _previewArt.AddChild(image);
                layer = (image, null);
                _componentLayers[component.Id] = layer;
            }

            var frame = component.Frame;
            // Reference equality means the playback returned the same frame object as last time,
            // so the texture is left alone and only the position moves on reposition.
            if (ReferenceEquals(layer.Frame, frame))
            {
                if (reposition)
                {
                    // 同一帧：只更新位置，不触碰 Texture
                    layer.Image.Position = _previewOrigin + OfficialSkinPresets.Vec(frame.X, frame.Y);
                }
                continue;
            }
            // A zero-sized frame clears the texture but is still recorded, so later ticks
            // returning the same frame object take the shortcut above.
            if (frame.Width == 0 || frame.Height == 0)
            {
                layer.Image.Texture = null;
                _componentLayers[component.Id] = (layer.Image, frame);
            }
            else
            {
                layer.Image.Texture = OfficialComponentTextures.Get(frame);
                OfficialSkinPresets.ApplyBox(
                    layer.Image,
                    _previewOrigin.X + frame.X,
                    _previewOrigin.Y + frame.Y,
                    frame.Width,
                    frame.Height);
                _componentLayers[component.Id] = (layer.Image, frame);
            }
        }

        var shadows = _componentPlayback.Shadows();
        // Shadows are keyed by Kind; kinds absent this tick are hidden rather than freed and get
        // reused when they return.
        var shadowKinds = shadows.Select(v => v.Kind).ToHashSet();
        foreach (var cached in _componentShadows)
        {
            if (!shadowKinds.Contains(cached.Key))
            {
                cached.Value.Visible = false;
            }
        }
        foreach (var shadow in shadows)
        {
            if (!_componentShadows.TryGetValue(shadow.Kind, out var image))
            {
                image = ClassicImage.Of(null, keepAspect: false);
                image.Name = "PreviewShadow_" + SafeStageNodeSuffix(shadow.Kind.ToString());
                image.ZIndex = 0;
                image.Material = OfficialAssemblyMaterial.Premultiplied();
                image.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
                _previewArt.AddChild(image);
                _componentShadows.Add(shadow.Kind, image);
            }
            image.Texture = OfficialComponentTextures.Get(shadow.Frame);
            // Frame size and frame offset are both scaled; for example, a 40×10 frame at (−20, −5)
            // with ScaleX 1.5 gives width 60 and x = origin.X + shadow.X − 30.
            var w = shadow.Frame.Width * shadow.ScaleX;
            var h = shadow.Frame.Height * shadow.ScaleY;
            var x = _previewOrigin.X + shadow.X + shadow.Frame.X * shadow.ScaleX;
            var y = _previewOrigin.Y + shadow.Y + shadow.Frame.Y * shadow.ScaleY;
            OfficialSkinPresets.ApplyBox(image, x, y, w, h);
            image.Modulate = new Color(Colors.White, shadow.Alpha);
            // Zero alpha hides the shadow even when the playback marks it visible.
            image.Visible = shadow.Visible && shadow.Alpha > 0f;
        }

        // 施法动作不推进地效。
        var battle = PreviewActionCycle[Math.Clamp(_actionCycleIdx, 0, PreviewActionCycle.Length - 1)].Action == "battle";
        if (!battle)
        {
            _mapEffectPreview?.Tick(delta, _componentPlayback, _previewOrigin, _direction, _action);
        }
        // 挂载序：阴影 → 地效底层 → 组件层 → 地效顶层。
        int nextIndex;
        // Children placed later draw on top, so this index sequence sets the final draw order
        // among the stage's nodes.
        nextIndex = 0;
        foreach (var preview in _componentShadows)
        {
            PlaceStageChild(preview.Value, ref nextIndex);
        }
        _mapEffectPreview?.PlaceUnderlay(ref nextIndex);
        foreach (var layer in layers)
        {
            if (_componentLayers.TryGetValue(layer.Id, out var imgPair))
            {
                PlaceStageChild(imgPair.Image, ref nextIndex);
            }
        }
        _mapEffectPreview?.PlaceOverlay(ref nextIndex);
    }

    private void PositionPreview()
    {
        DisplayComponents(0, reposition: true);
    }

    /// <summary>
    /// Frames advance only while the panel is visible in the tree and on nav page 0; on other pages
    /// the animation pauses.
    /// </summary>
    public override void _Process(double delta)
    {
        base._Process(delta);
        if (IsVisibleInTree() && _activeNavPage == 0 && _componentPlayback != null)
        {
            DisplayComponents(delta);
        }
    }

    /// <summary>
    /// The disabled button serves as the re-entry guard; it is re-enabled in finally even when the
    /// flush throws, but only if the panel and button are still valid after the await.
    /// </summary>
    private async Task SaveOutfitGuardedAsync()
    {
        if (_btnSaveScheme == null || _btnSaveScheme.IsDisabled)
        {
            return;
        }
        _btnSaveScheme.SetDisabledState(true);
        try
        {
            await FlushPendingWearAsync();
        }
        finally
        {
            if (GodotObject.IsInstanceValid(this) && _btnSaveScheme != null && GodotObject.IsInstanceValid(_btnSaveScheme))
            {
                _btnSaveScheme.SetDisabledState(false);
            }
        }
    }

    private void SyncLeaderCharacter(bool force)
    {
        // Without a character catalog, loading is started asynchronously and not awaited; this
        // call then ends without touching the leader fields.
        if (_characters.Length == 0)
        {
            EnsureCatalogAndSyncLeaderAsync(force);
            return;
        }
        var leader = ClientStore.Instance?.Characters.FirstOrDefault();
        var id = leader?.Id ?? 0;
        var leaderModel = leader?.Model ?? string.Empty;
        // Non-outfit keys are stripped before canonicalizing, so only outfit changes count as
        // differences.
        var json = leader == null ? null : StripNonOutfitKeys(leader.OfficialWardrobeJson);
        var canonicalFromJson = OfficialComponentRuntime.CanonicalizeOutfitJson(json);
        // The library counts as matching when it is loaded, not a placeholder, and either the
        // leader has no model or the models match ordinally.
        var inModelLibrary = _library != null
            && !_library.IsPlaceholder
            && (string.IsNullOrEmpty(leaderModel) || string.Equals(_library.Data.Character, leaderModel, StringComparison.Ordinal));
        // 同一角色、同一模型且装扮未变化时跳过；有在飞的保存时只记录回显。
        if (!force
            && inModelLibrary
            && leader != null
            && id == _leaderId
            && string.Equals(leaderModel, _leaderModel, StringComparison.Ordinal))
        {
            // Either the raw JSON or its canonical form matching the saved outfit means nothing
            // changed.
            if (json == _savedSelectionJson || canonicalFromJson == _savedSelectionCanonical)
            {
                return;
            }
            // While a save is in flight, the server value is only noted as an echo and adopted if
            // it matches the pending canonical outfit; returning here avoids SwitchCharacter
            // overwriting the local selection with an older server state.
            if (_pendingSavesByChar.TryGetValue(id, out var pendingEqual) && pendingEqual.InFlight)
            {
                pendingEqual.EchoObserved = true;
                if (pendingEqual.MatchesCanonical(canonicalFromJson))
                {
                    _savedSelectionJson = json;
                    _savedSelectionCanonical = canonicalFromJson;
                }
                return;
            }
        }
        // Reached on force, a leader or model change, an unready library, or a changed outfit with
        // no save in flight: server values become the saved baseline.
        _leaderId = id;
        _leaderModel = leaderModel;
        _savedSelectionJson = json;                 // 服务端权威 Character.OfficialWardrobeJson
        _savedSelectionCanonical = canonicalFromJson;
        // Falls back to the first catalog entry when none is named after the leader's model; the
        // early return above keeps _characters non-empty.
        var leaderCharacter = _characters.FirstOrDefault(c => c.Name == leaderModel) ?? _characters[0];
        SwitchCharacter(leaderCharacter.Id);
    }

    protected override void Refresh()
    {
        // A hidden panel skips leader syncing, and the next Refresh while visible performs it.
        if (!Visible)
        {
            return;
        }
        SyncLeaderCharacter(false);
    }
}
