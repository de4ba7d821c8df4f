/*
 * Builds palette-tinted actor frames for a unit and rewrites component clip JSON so a unit's
 * palette operations are appended to the Palette arrays of root nodes. It also exposes JSON entry
 * points that play a whole timeline or inject a single op, and fans session begin, tick, end and
 * clear calls out to the HP feedback, audio, camera, environment, snapshot, QTE and skin/mount
 * handlers. Frame data flows from the unit's spawn palette through sprite decoding into a per-key
 * cache. Component JSON is streamed property by property through WriteTracksWithPalette,
 * WriteStateWithPalette and WriteMergedPaletteArray. _wave9ASpeedupSyncedUnits records which units
 * carry a non-neutral model speed so they can later be restored to 1.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;
using Lordemex.Client.Battle.Visual;
using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
    /// <summary>回放下一帧方向：有调色段时按资源/方向/调色键缓存调色贴图，否则回落原版贴图。</summary>
    WasAnimCache.Entry ActorImagesForUnit(int unitId, TimelineOp op, int direction,
        Dictionary<int, SpawnPalette> paletteOverride = null)
    {
        // A non-null paletteOverride replaces _spawnPalettes entirely. A unit with no entry, or
        // with an empty palette program, takes the untinted path.
        if (!(paletteOverride ?? _spawnPalettes).TryGetValue(unitId, out var spawn) || spawn.Program.Length == 0)
        {
            // Assets with the "components:" prefix never go through skin resolution here. They
            // fall straight through to ActorImages.
            if (op.Fields.ContainsKey("asset_id") && !S(op, "asset_id").StartsWith("components:", StringComparison.Ordinal)
                && HasSkillSkinMetadata(op))
            {
                return ResolveSkinOrBaseImages(op, "asset_id", false, direction, false);
            }
            return ActorImages(op, direction);
        }

        var assetId = S(op, "asset_id");
        // The cache key includes the spawn key, so units sharing a palette key share entries. For
        // example, asset "sha256:ab", direction 3 and spawn key "k" give "sha256:ab#3#k".
        var key = $"{assetId}#{direction}#{spawn.Key}";
        if (_palettedActorCache.TryGetValue(key, out var hit)) return hit;

        // An asset id with none of the three prefixes below leaves sprite null, which leads to the
        // ActorImages fallback.
        byte[] sprite = null;
        if (assetId.StartsWith("sha256:", StringComparison.Ordinal))
        {
            // The range slice drops the prefix, so only the hash is passed to Describe.
            var sha256 = assetId["sha256:".Length..];
            sprite = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(sha256));
        }
        else if (assetId.StartsWith("handle:", StringComparison.Ordinal))
        {
            var handle = assetId["handle:".Length..];
            // A handle with no binding leaves sprite null, so the untinted fallback is used.
            if (BaseModelHd.TryGetBinding(handle, out var binding))
                sprite = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(binding.Sha256));
        }
        else if (assetId.StartsWith("assembly:", StringComparison.Ordinal))
        {
            var rel = assetId["assembly:".Length..];
            var path = AssetPaths.ClientAsset(rel);
            // An official binding for the assembly path takes priority. Otherwise the raw bytes
            // are read from ModelFS at the client asset path.
            sprite = BaseModelHd.TryResolveAssemblyBinding(ResourcePackRegistry.KeyFromAssetPath(path), out var binding)
                ? OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(binding.Sha256))
                : ModelFS.ReadBytes(path);
        }

        WasAnimCache.Entry entry;
        // 调色只对画格子动画（SP/TP）生效；无字节或其他格式则回落原版渲染路径。
        if (sprite != null && sprite.Length >= 2
            && ((sprite[0] == 'S' && sprite[1] == 'P') || (sprite[0] == 'T' && sprite[1] == 'P')))
        {
            // Decodes the whole clip, all directions, with the unit's program, selections and
            // adaptive ranges. SpriteClipToCacheEntry then keeps only the requested direction.
            var clip = WasReader.DecodeSourceClipWithPalette(
                sprite, spawn.Program, spawn.Selections, spawn.AdaptiveRanges, assetId, false, false);
            entry = SpriteClipToCacheEntry(clip, direction);
        }
        else
        {
            entry = ActorImages(op, direction);
        }

        // The fallback result is stored under the paletted key too, so later calls for a non-SP/TP
        // asset return it without reading the bytes again.
        _palettedActorCache[key] = entry;
        return entry;
    }

    /// <summary>
    /// Frames are laid out direction-major, and one direction is copied out at index dir * fpd + i.
    /// With 8 frames per direction and direction 2, frames 16 to 23 are used. The result is an
    /// invalid entry when the clip has no directions or no frames.
    /// </summary>
    static WasAnimCache.Entry SpriteClipToCacheEntry(WasReader.SpriteClip clip, int dirRequested)
    {
        if (clip.Directions <= 0 || clip.FramesPerDirection <= 0)
            return new WasAnimCache.Entry { IsValid = false };

        // A negative or too-large direction falls back to direction 0 rather than failing.
        var dir = dirRequested >= 0 && dirRequested < clip.Directions ? dirRequested : 0;
        var fpd = clip.FramesPerDirection;
        var frames = new WasReader.FrameData[fpd];
        var textures = new ImageTexture[fpd];
        for (var i = 0; i < fpd; i++)
        {
            var src = clip.Frames[dir * fpd + i];
            // Pixels are read as RGBA8, so the buffer must hold Width * Height * 4 bytes.
            // Zero-sized frames keep their key offsets but get a null image and a null texture.
            var img = src.Width > 0 && src.Height > 0
                ? Image.CreateFromData(src.Width, src.Height, false, Image.Format.Rgba8, src.Pixels)
                : null;
            frames[i] = new WasReader.FrameData
            {
                X = src.KeyX, Y = src.KeyY, Width = src.Width, Height = src.Height, Img = img,
            };
            if (img is not null)
                textures[i] = ImageTexture.CreateFromImage(img);
        }
        return new WasAnimCache.Entry { IsValid = true, Frames = frames, Textures = textures };
    }

    /// <summary>播放期按单位调色段重写 Component 片段的 Tracks，隐藏影子的单位清空 Shadows；
    /// 二者皆无时原样返回。</summary>
    JsonElement ActorComponentClip(int unitId, TimelineOp op, int direction)
    {
        // The untouched component clip is the base, and only Tracks and Shadows are replaced
        // below.
        var component = ComponentClip(op, direction);
        _spawnPalettes.TryGetValue(unitId, out var spawn);
        // Palette rewriting needs Operations to be a non-empty JSON array. WriteMergedPaletteArray
        // enumerates it as an array.
        var hasSpawn = spawn is not null && spawn.Operations.ValueKind == JsonValueKind.Array && spawn.Operations.GetArrayLength() > 0;
        var hiddenShadow = _hiddenShadows.Contains(unitId);
        if (!hasSpawn && !hiddenShadow)
        {
            // With nothing to change, the original element is returned without re-serialising.
            return component;
        }

        // Rebuilds the object in a single pass, so property order is preserved and only the
        // targeted properties change.
        var buffer = new ArrayBufferWriter<byte>(8192);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            var wroteShadows = false;
            foreach (var property in component.EnumerateObject())
            {
                if (property.Name == "Shadows" && hiddenShadow)
                {
                    writer.WriteStartArray("Shadows");
                    writer.WriteEndArray();
                    wroteShadows = true;
                }
                else if (property.Name == "Tracks" && hasSpawn)
                {
                    writer.WritePropertyName("Tracks");
                    var tintAllNodes = spawn.TintAllNodes;
                    WriteTracksWithPalette(writer, property.Value, spawn.Operations, tintAllNodes);
                }
                else
                {
                    property.WriteTo(writer);
                }
            }
            // A hidden-shadow unit whose clip has no Shadows property still gets an empty Shadows
            // array, appended at the end of the object.
            if (hiddenShadow && !wroteShadows)
            {
                writer.WriteStartArray("Shadows");
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        // The document is disposed when the method returns. Clone makes the returned element
        // independent of it.
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    /// <summary>Tracks 输出：根节点（Parent 为 null；tintAllNodes 时为全部节点）的 Palette 后附调色段，
    /// Transitions 中作用到这些节点的状态同样处理。</summary>
    static void WriteTracksWithPalette(Utf8JsonWriter writer, JsonElement tracks, JsonElement operations, bool tintAllNodes = false)
    {
        // Collects the ids of the nodes that receive the palette: root nodes (Parent null), or
        // every node when tintAllNodes is set. GetProperty throws if a node lacks Id, or lacks
        // Parent when tintAllNodes is false.
        var rootIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in tracks.GetProperty("Nodes").EnumerateArray())
        {
            if (!tintAllNodes)
            {
                var parent = node.GetProperty("Parent");
                if (parent.ValueKind != JsonValueKind.Null)
                {
                    continue;
                }
            }
            rootIds.Add(node.GetProperty("Id").GetString());
        }

        writer.WriteStartObject();
        foreach (var property in tracks.EnumerateObject())
        {
            if (property.Name == "Nodes")
            {
                writer.WriteStartArray("Nodes");
                foreach (var node in tracks.GetProperty("Nodes").EnumerateArray())
                {
                    // Non-root nodes are copied verbatim.
                    if (!rootIds.Contains(node.GetProperty("Id").GetString()))
                    {
                        node.WriteTo(writer);
                        continue;
                    }

                    writer.WriteStartObject();
                    var wrotePalette = false;
                    foreach (var nodeProperty in node.EnumerateObject())
                    {
                        if (nodeProperty.Name == "Palette")
                        {
                            WriteMergedPaletteArray(writer, "Palette", nodeProperty.Value, operations);
                            wrotePalette = true;
                        }
                        else
                        {
                            nodeProperty.WriteTo(writer);
                        }
                    }
                    // A target node with no Palette property gets a new Palette holding only the
                    // operations, written after its other properties.
                    if (!wrotePalette)
                    {
                        WriteMergedPaletteArray(writer, "Palette", default, operations);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            else if (property.Name == "Transitions" && property.Value.ValueKind == JsonValueKind.Object)
            {
                writer.WriteStartObject("Transitions");
                foreach (var trigger in property.Value.EnumerateObject())
                {
                    writer.WritePropertyName(trigger.Name);
                    writer.WriteStartObject();
                    foreach (var transitionProperty in trigger.Value.EnumerateObject())
                    {
                        // Only the State of each transition can carry palette changes. Other
                        // transition fields are copied as they are.
                        if (transitionProperty.Name == "State")
                        {
                            writer.WritePropertyName("State");
                            WriteStateWithPalette(writer, transitionProperty.Value, rootIds, operations);
                        }
                        else
                        {
                            transitionProperty.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            else
            {
                property.WriteTo(writer);
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>播放语境下的节点状态处理：visual.batch 递归展开，作用到根节点的 node.state 在
    /// Palette 后附单位调色段；其余状态原样输出。</summary>
    static void WriteStateWithPalette(Utf8JsonWriter writer, JsonElement state, HashSet<string> rootIds, JsonElement operations)
    {
        // Non-object states, such as null or strings, pass through unchanged.
        if (state.ValueKind != JsonValueKind.Object)
        {
            state.WriteTo(writer);
            return;
        }
        // opName stays null when Operation is missing or not a string, so such states fall through
        // to the verbatim copy at the end.
        var opName = state.TryGetProperty("Operation", out var opProperty) && opProperty.ValueKind == JsonValueKind.String
            ? opProperty.GetString()
            : null;

        // A batch's Values items are each run through this same method, so nested batches are
        // expanded to any depth.
        if (opName == "visual.batch" && state.TryGetProperty("Values", out var batchItems)
            && batchItems.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartObject();
            foreach (var property in state.EnumerateObject())
            {
                if (property.Name == "Values")
                {
                    writer.WriteStartArray("Values");
                    foreach (var item in batchItems.EnumerateArray())
                    {
                        // Recursion shares rootIds and operations, so nested node.state entries
                        // targeting root nodes are merged as well.
                        WriteStateWithPalette(writer, item, rootIds, operations);
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    property.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
            return;
        }

        // A node.state is rewritten only when it targets a root id and its Values already has a
        // Palette. Unlike base nodes, a state without a Palette is not given one.
        if (opName == "node.state"
            && state.TryGetProperty("Node", out var nodeProperty) && nodeProperty.ValueKind == JsonValueKind.String
            && rootIds.Contains(nodeProperty.GetString())
            && state.TryGetProperty("Values", out var valuesProperty) && valuesProperty.ValueKind == JsonValueKind.Object
            && valuesProperty.TryGetProperty("Palette", out _))
        {
            writer.WriteStartObject();
            foreach (var property in state.EnumerateObject())
            {
                if (property.Name == "Values")
                {
                    writer.WriteStartObject("Values");
                    foreach (var value in valuesProperty.EnumerateObject())
                    {
                        if (value.Name == "Palette")
                        {
                            WriteMergedPaletteArray(writer, "Palette", value.Value, operations);
                        }
                        else
                        {
                            value.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    property.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
            return;
        }

        state.WriteTo(writer);
    }

    /// <summary>调色段与已有的 Palette 项合并，先写已有项再追加调色段。</summary>
    static void WriteMergedPaletteArray(Utf8JsonWriter writer, string propertyName, JsonElement existing, JsonElement operations)
    {
        // Existing items come first and operations are appended. For example, existing [a, b] with
        // operations [x] gives [a, b, x].
        writer.WriteStartArray(propertyName);
        // A default (Undefined) or non-array existing value contributes nothing, so the array
        // holds only the operations.
        if (existing.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in existing.EnumerateArray())
            {
                item.WriteTo(writer);
            }
        }
        foreach (var item in operations.EnumerateArray())
        {
            item.WriteTo(writer);
        }
        writer.WriteEndArray();
    }


    /// <summary>
    /// Playback still being prepared counts as busy, so PlayActionTimelineJson rejects new
    /// timelines during preparation too.
    /// </summary>
    public bool IsTimelinePlaying()
    {
        return IsPlaying || _isPreparingPlayback;
    }

    public string GetLastPlaybackError()
    {
        return _lastPlaybackError;
    }

    /// <summary>
    /// Returns true once playback has been started, not once it has finished. A later failure is
    /// visible only through GetLastPlaybackError.
    /// </summary>
    public bool PlayActionTimelineJson(string timelineJson)
    {
        if (string.IsNullOrWhiteSpace(timelineJson))
        {
            _lastPlaybackError = "empty timelineJson";
            GameLog.W($"[Timeline.PLAY_JSON_ERR] empty timelineJson");
            return false;
        }

        // A busy rejection returns false but leaves _lastPlaybackError as it was.
        if (IsTimelinePlaying())
        {
            GameLog.W($"[Timeline.PLAY_JSON_REJECT] busy");
            return false;
        }

        ActionTimeline timeline;
        try
        {
            timeline = JsonSerializer.Deserialize<ActionTimeline>(timelineJson, TimelineJsonOptions);
        }
        catch (Exception ex)
        {
            _lastPlaybackError = ex.Message;
            GameLog.W($"[Timeline.PLAY_JSON_ERR] {ex.Message}");
            return false;
        }

        // A Duration of 0 is accepted, but a negative one, or a missing Ops list, is rejected.
        if (timeline == null || timeline.Ops == null || timeline.Duration < 0)
        {
            _lastPlaybackError = "invalid ActionTimeline payload";
            GameLog.W($"[Timeline.PLAY_JSON_ERR] invalid ActionTimeline payload");
            return false;
        }

        // The error is cleared before playback starts, so a stale message does not survive a
        // successful start.
        _lastPlaybackError = string.Empty;
        StartPlayTimelineJsonAsync(timeline);
        return true;
    }

    /// <summary>
    /// Runs as async void and catches everything, because an exception escaping an async void
    /// method would be raised on the synchronisation context instead of reaching a caller.
    /// </summary>
    async void StartPlayTimelineJsonAsync(ActionTimeline timeline)
    {
        try
        {
            await PlayAsync(timeline);
        }
        catch (Exception ex)
        {
            _lastPlaybackError = ex.Message;
            GameLog.W($"[Timeline.PLAY_JSON_ERR] {ex.Message}");
        }
    }

    /// <summary>
    /// Executes one op immediately, outside any timeline. Returns false for empty, unparsable or
    /// nameless ops, and for track ops that fail validation.
    /// </summary>
    public bool ExecuteTimelineOpJson(string opJson)
    {
        if (string.IsNullOrWhiteSpace(opJson))
        {
            return false;
        }

        try
        {
            var op = JsonSerializer.Deserialize<TimelineOp>(opJson, TimelineJsonOptions);
            if (op == null || string.IsNullOrWhiteSpace(op.Op))
            {
                return false;
            }
            // The flag stays set only while this op runs. The finally block clears it on every
            // exit, including early returns and exceptions.
            _adhocInjection = true;
            try
            {
                // Track ops are checked twice: TryValidateTrackOp checks the op itself, then
                // CanAcceptTrackTimelineOp checks it against the current session. Other ops skip
                // both checks.
                if (TimelineOpNames.IsTrackOp(op.Op))
                {
                    if (!TimelineMath.TryValidateTrackOp(op, out var validationError))
                    {
                        GameLog.W($"[Timeline.EXEC_OP_JSON_REJECT] op={op.Op} t={op.T} err={validationError}");
                        return false;
                    }
                    if (!CanAcceptTrackTimelineOp(op, out var sessionError))
                    {
                        GameLog.W($"[Timeline.EXEC_OP_JSON_REJECT] op={op.Op} t={op.T} err={sessionError}");
                        return false;
                    }
                }
                // Converts engine microseconds into 60-per-second ticks, multiplying before
                // dividing to keep precision. For example, 2,500,000 µs becomes 150.
                var now = (long)(Godot.Time.GetTicksUsec() * 60UL / 1000000UL);
                Execute(op, now);
                // Processing is switched on so per-frame ticking runs for whatever the op started.
                SetProcess(true);
                return true;
            }
            finally
            {
                _adhocInjection = false;
            }
        }
        catch (Exception ex)
        {
            GameLog.W($"[Timeline.EXEC_OP_JSON] failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only ids 1 to 64 are probed, so units outside that range are never reported. An empty array
    /// is returned when no resolver is set.
    /// </summary>
    public Godot.Collections.Array<int> GetResolvableUnitIds()
    {
        var result = new Godot.Collections.Array<int>();
        if (_resolve == null)
        {
            return result;
        }

        for (var unitId = 1; unitId <= 64; unitId++)
        {
            var entity = _resolve(unitId);
            // Entities already queued for deletion are excluded even while still valid.
            if (entity != null && GodotObject.IsInstanceValid(entity) && !entity.IsQueuedForDeletion())
            {
                result.Add(unitId);
            }
        }
        return result;
    }

    Node2D ResolveBattleStageNode2D()
    {
        // Walks up from the parent to the nearest Node2D ancestor. It stops with null at the root
        // or at an invalid node.
        for (var n = GetParent(); n != null && GodotObject.IsInstanceValid(n); n = n.GetParent())
        {
            if (n is Node2D n2d)
            {
                return n2d;
            }
        }
        return null;
    }

    void PrecheckTrackOrAudioOp(TimelineOp op) {
        // Track ops take precedence over audio ops. Ops that are neither are not prechecked.
        if (TimelineOpNames.IsTrackOp(op.Op)) { PrecheckTrackOp(op); return; }
        if (TimelineOpNames.IsAudioOp(op.Op)) PrecheckAudioOp(op);
    }

    void ApplyMpWithFeedback(TimelineOp op) {
        var unitId = I(op, "unit");
        var newMp = I(op, "value");
        var entity = Unit(unitId);
        // The old value is read before syncing so OnMpChanged receives both sides of the change.
        var oldMp = entity.魔法;
        entity.同步魔法(newMp);
        OnMpChanged(unitId, oldMp, newMp, op);
    }

    void ApplyRageWithFeedback(TimelineOp op) {
        var unitId = I(op, "unit");
        var newRage = I(op, "value");
        var entity = Unit(unitId);
        // Same pattern as MP: capture the old rage, sync the new value, then report the pair.
        var oldRage = entity.愤怒;
        entity.同步愤怒(newRage);
        OnRageChanged(unitId, oldRage, newRage, op);
    }

    void ApplyMaxHpWithFeedback(TimelineOp op) {
        var unitId = I(op, "unit");
        var newHpCap = I(op, "value");
        var entity = Unit(unitId);
        // The previous cap is captured before 设置气血上限 overwrites it.
        var oldHpCap = entity.最大气血;
        entity.设置气血上限(newHpCap);
        OnHpCapChanged(unitId, oldHpCap, newHpCap, op);
    }

    /// <summary>按当前速率在本地累加采样进度，返回已推进的整 tick 数。</summary>
    int AdvanceWave9ASampleLocal(Drawing drawing, int tick, float currentRate) {
        // NaN, infinite, zero and negative rates are treated as 1.
        var rate = float.IsFinite(currentRate) && currentRate > 0f ? currentRate : 1f;
        if (!_wave9ASampleProgress.TryGetValue(drawing, out var progress)) {
            // On first sight, progress is seeded with the ticks elapsed since the op's start times
            // the current rate. For example, op.T 100, tick 110 and rate 0.5 give 5.
            var elapsedTicks = Math.Max(0, tick - drawing.Op.T);
            progress = new Wave9ASampleProgress { LastTick = tick, AccumulatedTicks = elapsedTicks * rate };
            _wave9ASampleProgress.Add(drawing, progress);
            return Math.Max(0, (int)Math.Floor(progress.AccumulatedTicks));
        }
        var deltaTicks = tick - progress.LastTick;
        // Only forward tick movement accumulates, at the current rate. A repeated or earlier tick
        // adds nothing and leaves LastTick alone. Continuing the example, tick 114 at rate 2
        // brings the total to 13.
        if (deltaTicks > 0) {
            progress.AccumulatedTicks += deltaTicks * rate;
            progress.LastTick = tick;
        }
        return Math.Max(0, (int)Math.Floor(progress.AccumulatedTicks));
    }

    // ---------------- 会话生命周期 ----------------
    void BeginWave8BTimelineSession(ActionTimeline timeline) {
        // The skill skin index is loaded before any sub-session begins. The begin ends with a
        // speed sync so model multipliers match the fresh QTE state.
        EnsureSkillSkinIndexLoaded();
        BeginEnvTimelineSession(timeline);
        BeginSchoolQteTimelineSession();
        BeginSnapshotTimelineSession(timeline);
        BeginHpFeedbackTimelineSession(timeline);
        SyncAllWave9ALocalModelSpeedups();
    }

    void EndWave8BTimelineSession() {
        EndHpFeedbackTimelineSession();
        EndCameraAfterimageTimelineSession();
        EndEnvTimelineSession();
        EndSnapshotTimelineSession();
        // The final sync resets units whose speedups ended along with the session.
        SyncAllWave9ALocalModelSpeedups();
    }

    /// <summary>当前 op 所在 tick 之后已推进的秒数（按播放倍速折算）；未在回放时为 0。</summary>
    double ComputeWave8BIntraFrameElapsedSec(int opTick) {
        // Returns 0 when no playback completion is pending.
        if (_completion == null) return 0;
        // Speed is floored at 0.01 to avoid dividing by zero. For example, 2.0 s of playback,
        // opTick 90 (1.5 s) and 2x speed give 0.5 / 2 = 0.25 s.
        return Math.Max(0.0, (_playbackSeconds - opTick / 60d)
            / Math.Max(0.01, (double)SpeedMultiplier));
    }

    /// <summary>推进 HP 反馈、音频与镜头/残影状态。</summary>
    void TickWave8B(int tick, double deltaSeconds) {
        TickHpAndFeedback(tick, deltaSeconds);
        TickAudio(tick, deltaSeconds);
        TickCameraAndAfterimage(tick, deltaSeconds);
    }

    /// <summary>每帧推进环境、快照、门派量表/QTE 与技能皮肤/坐骑状态并同步本地模型加速。</summary>
    void TickWave9A(int tick, double realDeltaSeconds) {
        TickBattleEnv(realDeltaSeconds);
        TickSnapshot(tick);
        TickSchoolQte(realDeltaSeconds);
        TickSkinMount(realDeltaSeconds);
        SyncAllWave9ALocalModelSpeedups();
    }

    /// <summary>清空 HP 反馈、音频与镜头/残影状态。</summary>
    void ClearAllWave8BStates() {
        ClearAllHpFeedbackStates();
        ClearAllAudioStates();
        ClearAllCameraAfterimageStates();
    }

    /// <summary>外部用：立刻清空所有 9.A 状态。</summary>
    public void ClearAllWave9AStates() {
        ClearEnvState();
        ClearSnapshotState();
        ClearAllSchoolQteStates();
        ClearAllSkinMountStates();
        ResetAllWave9ALocalModelSpeedups();
        // Processing stops only when no playback is pending and no persistent visuals remain.
        if (_completion == null && !HasPersistentVisuals) {
            SetProcess(false);
        }
    }

    void SyncWave9ALocalModelSpeedup(int unitId) {
        // Unit 0 and a missing resolver are ignored entirely, so nothing is recorded.
        if (unitId == 0 || _resolve == null) return;
        var multiplier = GetUnitModelSpeedMultiplier(unitId);
        var entity = _resolve(unitId);
        if (entity is not null && GodotObject.IsInstanceValid(entity) &&
            entity.Model is not null && GodotObject.IsInstanceValid(entity.Model)) {
            entity.Model.LocalSpeedMultiplier = multiplier;
        }

        // Any multiplier within 0.001 of 1 counts as neutral and drops the unit from tracking.
        // Other values are tracked even when no live model could be updated, so a later reset
        // still visits the unit.
        if (Mathf.Abs(multiplier - 1f) > 0.001f) {
            _wave9ASpeedupSyncedUnits.Add(unitId);
        } else {
            _wave9ASpeedupSyncedUnits.Remove(unitId);
        }
    }

    void SyncAllWave9ALocalModelSpeedups() {
        // Skips all work when no unit is tracked and no QTE speedup is active.
        if (_wave9ASpeedupSyncedUnits.Count == 0 && _schoolQteState.ActiveSpeedups.Count == 0) return;

        // The snapshots via ToArray are needed because the sync and reset calls add to and remove
        // from the tracking set while it is being looped over.
        foreach (var unitId in _schoolQteState.ActiveSpeedups.Keys.ToArray()) {
            SyncWave9ALocalModelSpeedup(unitId);
        }

        // Second pass: units still tracked but no longer in ActiveSpeedups are restored to speed
        // 1.
        foreach (var unitId in _wave9ASpeedupSyncedUnits.ToArray()) {
            if (!_schoolQteState.ActiveSpeedups.ContainsKey(unitId)) {
                ResetWave9ALocalModelSpeedup(unitId);
            }
        }
    }

    void ResetWave9ALocalModelSpeedup(int unitId) {
        // The unit is untracked before the early return, so tracking ends even when it cannot be
        // resolved.
        _wave9ASpeedupSyncedUnits.Remove(unitId);
        if (unitId == 0 || _resolve == null) return;
        var entity = _resolve(unitId);
        if (entity is not null && GodotObject.IsInstanceValid(entity) &&
            entity.Model is not null && GodotObject.IsInstanceValid(entity.Model)) {
            entity.Model.LocalSpeedMultiplier = 1f;
        }
    }

    void ResetAllWave9ALocalModelSpeedups() {
        foreach (var unitId in _wave9ASpeedupSyncedUnits.ToArray()) {
            ResetWave9ALocalModelSpeedup(unitId);
        }
        _wave9ASpeedupSyncedUnits.Clear();
    }

    /// <summary>
    /// The attach.unit value wins over the top-level unit. For example,
    /// {"attach":{"unit":5},"unit":2} gives 5. The result is 0 when neither is an Int32 number.
    /// </summary>
    static int TryGetFxTargetUnit(TimelineOp op) {
        if (op.Fields.TryGetValue("attach", out var attach) && attach.ValueKind == JsonValueKind.Object
            && attach.TryGetProperty("unit", out var attachUnit) && attachUnit.ValueKind == JsonValueKind.Number
            && attachUnit.TryGetInt32(out var attachUnitId)) {
            return attachUnitId;
        }
        return op.Fields.TryGetValue("unit", out var unit) && unit.ValueKind == JsonValueKind.Number
            && unit.TryGetInt32(out var unitId) ? unitId : 0;
    }

    void BeginHpFeedbackTimelineSession(ActionTimeline timeline) {
        _hpFeedbackState.BeginTimelineSession(timeline);
    }

    void EndHpFeedbackTimelineSession() {
        _hpFeedbackState.EndTimelineSession();
    }

    void ApplyPhaseStepOp(TimelineOp op) {
        var payload = op.ReadPayload<PhaseStepOpPayload>();
        // Unit 0 means no target, so the op is ignored.
        if (payload.Unit == 0) return;
        var (bar, cue) = EnsureBossHpBarMount().ApplyPhaseStep(payload, op.T);
        // The phase cue is spawned only when the step produced one and the unit resolves to a live
        // entity.
        if (cue is CueRecord phaseCue) {
            var entity = ResolveHpFeedbackLiveEntity(payload.Unit);
            if (entity is not null) SpawnGraphicCue(entity, phaseCue, op);
        }
        SyncHpFeedbackPersistenceFlag();
        GameLog.I($"[Timeline.PAN06_PHASE_STEP] t={op.T} unit={payload.Unit} phase={payload.PhaseIndex}/{payload.PhaseCount} name='{payload.PhaseName}' cutin='{payload.CutinAssetId}' mounted={bar?.ShouldMountBossBar ?? false}");
    }

    void ApplyHpBarStyleOp(TimelineOp op) {
        var payload = op.ReadPayload<HpBarStyleOpPayload>();
        if (payload.Unit == 0) return;
        var bossState = EnsureBossHpBarMount().ApplyHpBarStyle(payload, op.T);
        var entity = ResolveHpFeedbackLiveEntity(payload.Unit);
        if (entity is not null) {
            if (payload.HpCap >= 0) {
                // HpCap 为负时表示血上限不变。
                if (entity.最大气血 != payload.HpCap) {
                    entity.设置气血上限(payload.HpCap);
                }
                SyncWoundBloodBar(payload.Unit, entity);
            }
            // Only enemies have their blood bar revealed, and only for the Entering style.
            if (HpFeedbackState.ParseHpBarStyle(payload.Style) == HpBarVisualStyle.Entering
                && entity.IsEnemy) {
                entity.RevealBloodBar();
            }
        }
        SyncHpFeedbackPersistenceFlag();
        GameLog.I($"[Timeline.PAN06_HP_BAR_STYLE] t={op.T} unit={payload.Unit} style='{payload.Style}' seg={payload.CurrentSegment}/{payload.Segments} hp_cap={payload.HpCap} mounted={bossState?.ShouldMountBossBar ?? false}");
    }

    void OnHpChanged(int unitId, int oldHp, int newHp, TimelineOp op) {
        var entity = ResolveHpFeedbackLiveEntity(unitId);
        var trueMaxHp = entity is null ? 0 : Math.Max(0, entity.最大气血);
        var wound = _hpFeedbackState.GetWoundCap(unitId);
        // The bar's denominator is the larger of the wound record's true max and the entity's
        // current cap. For example, 300 HP, cap 400 and wound max 600 give a ratio of 0.5.
        var woundMaxHp = Math.Max(wound?.TrueMaxHp ?? 0, trueMaxHp);
        // The boss bar mount is used only if it already exists or the unit has a boss bar record,
        // so ordinary HP changes do not create one.
        if (_bossHpBarMount != null || _hpFeedbackState.GetBossBar(unitId) != null)
        {
            EnsureBossHpBarMount().SyncUnitHp(unitId, newHp, woundMaxHp, op.T);
        }
        if (entity?.BloodBar is { } bar && GodotObject.IsInstanceValid(bar) && woundMaxHp > 0)
        {
            // The ratio reads the entity's current 气血 and is clamped to 0 through 1.
            bar.HpRatio = Mathf.Clamp((float)entity.气血 / woundMaxHp, 0f, 1f);
            if (wound is not null) bar.HpCapRatio = wound.HpCapRatio;
        }
    }

    void OnMpChanged(int unitId, int oldMp, int newMp, TimelineOp op) {
        var entity = ResolveHpFeedbackLiveEntity(unitId);
        var maxMp = entity is null ? 0 : entity.最大魔法;
        var isSuppressed = IsFloatSuppressed(op);
        // The suppression flag is passed into the state, which decides whether a cue should spawn
        // a new tip.
        var (state, cue) = _hpFeedbackState.RecordMpChange(unitId, oldMp, newMp, maxMp, op.T, isSuppressed);
        // The bar's MP ratio is updated only when the recorded max MP is positive, which avoids a
        // ratio for units without MP.
        if (entity?.BloodBar is { } bar && GodotObject.IsInstanceValid(bar) && state.MaxMp > 0)
        {
            bar.MpRatio = state.MpRatio;
        }
        if (cue is { } c && c.ShouldSpawnNewTip)
        {
            if (entity is not null) SpawnGraphicCue(entity, c, op);
        }
    }
}
