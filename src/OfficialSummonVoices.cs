/*
 * Caches summon voice data per shape and plays it through Godot audio players attached to a host
 * node. The cached data covers scenario lines, action sound bindings and cue definitions.
 * IngestVoiceView fills the shared tables under the Gate lock. Lookups such as TryGetVoiceId and
 * GetActionSfx read those tables, and on a miss they start RequestVoiceAsync to fetch and ingest
 * the shape's data. PlayScenarioVoice and PlayActionSfx pick a line or binding and hand its cue to
 * PlayCue, which creates one AudioStreamPlayer per cue layer. Voices are tracked per unit key in a
 * channel, so a new voice fades out the previous one first.
 */
using Godot;

public static class OfficialSummonVoices
{
    /// <summary>
    /// One scenario line as ingested from a voice view. A line with an empty CueId is text-only,
    /// and PlayScenarioVoice logs it instead of playing it.
    /// </summary>
    public sealed record VoiceLine(
        string ScenarioKey,
        string Slot,
        string Text,
        string CueId,
        string? Label = null,
        string? Action = null,
        string? Unlock = null);

    /// <summary>
    /// Binds a canonical action key to a cue. PlayActionSfx converts DelayFrame to seconds by
    /// dividing by 30, so a DelayFrame of 15 plays after 0.5 s.
    /// </summary>
    public sealed record ActionSfxBinding(
        string ActionKey,
        string CueId,
        int DelayFrame,
        float Volume);

    /// <summary>
    /// Maps each trigger to the scenario key used in the per-shape scenario tables and in rotation
    /// cursor keys. GetVoices indexes it directly, so a trigger absent here would throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<SummonVoiceTrigger, string> TriggerKeys = new()
    {
        [SummonVoiceTrigger.Appear] = "appear",
        [SummonVoiceTrigger.HostLowHp] = "host_low_hp",
        [SummonVoiceTrigger.HostDead] = "host_dead",
        [SummonVoiceTrigger.Escape] = "escape",
        [SummonVoiceTrigger.Dead] = "dead",
        [SummonVoiceTrigger.Anlei] = "anlei",
        [SummonVoiceTrigger.Feed] = "feed",
        [SummonVoiceTrigger.Interact] = "interact",
        [SummonVoiceTrigger.Scene] = "scene",
        [SummonVoiceTrigger.Npc] = "npc",
        [SummonVoiceTrigger.Watch] = "watch",
        [SummonVoiceTrigger.CombatInteract] = "combat_interact",
        [SummonVoiceTrigger.ExploreSpecial] = "explore_special",
    };

    /// <summary>
    /// Normalizes localized and English action names to canonical keys, ignoring case. Several
    /// aliases share one key; for example, "cast" and "magic" both yield "magic". Names not listed
    /// pass through unchanged in GetActionSfx and ResolvePreviewTriggersForAction.
    /// </summary>
    private static readonly Dictionary<string, string> ActionKeyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["站立"] = "stand", ["stand"] = "stand", ["待机"] = "guard", ["待战"] = "guard", ["guard"] = "guard",
        ["行走"] = "walk", ["跑去"] = "walk", ["返回"] = "walk", ["walk"] = "walk",
        ["攻击"] = "attack", ["attack"] = "attack",
        ["攻击二"] = "attacka", ["攻击2"] = "attacka", ["暴击"] = "attacka", ["attacka"] = "attacka",
        ["攻击三"] = "attackb", ["攻击3"] = "attackb", ["attackb"] = "attackb",
        ["攻击四"] = "attackc", ["攻击4"] = "attackc", ["attackc"] = "attackc",
        ["攻击五"] = "attackd", ["攻击5"] = "attackd", ["attackd"] = "attackd",
        ["attacke"] = "attacke", ["attackf"] = "attackf",
        ["施法"] = "magic", ["magic"] = "magic", ["cast"] = "magic",
        ["施法二"] = "magica", ["magica"] = "magica",
        ["挨打"] = "hit", ["hit"] = "hit",
        ["防御"] = "defend", ["defend"] = "defend",
        ["死亡"] = "die", ["die"] = "die", ["death"] = "die",
    };

    /// <summary>
    /// Lock object for the static tables below and for each channel's Slots list.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by the ShapeId of an ingested view, then by scenario key, giving the lines for that
    /// scenario.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<string, VoiceLine[]>> SummonScenarios = new();
    /// <summary>
    /// Maps a requested shape to the ShapeId of the voice view returned for it. Only
    /// RequestVoiceAsync writes it, and the last view in a response wins.
    /// </summary>
    private static readonly Dictionary<int, int> ShapeToVoiceId = new();
    private static readonly Dictionary<int, int> AdvancedToBaseShape = new();
    private static readonly Dictionary<string, int> ModelToShape = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each shape to a table from canonical action key to sound binding. A view replaces the
    /// whole table only when it carries at least one binding.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<string, ActionSfxBinding>> ShapeActionSfx = new();
    /// <summary>
    /// Cue definitions by cue id, shared by all shapes. A later ingest with the same id overwrites
    /// the earlier definition.
    /// </summary>
    private static readonly Dictionary<string, CueDef> Cues = new(StringComparer.Ordinal);
    /// <summary>
    /// Last chosen index per cursor key. PickSample uses keys of the form cueId#layer and NextIndex
    /// uses vo:shape:trigger, so the two share this table without clashing.
    /// </summary>
    private static readonly Dictionary<string, int> LastSampleCursor = new(StringComparer.Ordinal);
    /// <summary>
    /// Used only inside the Gate lock, since System.Random is not thread-safe.
    /// </summary>
    private static readonly Random Rng = new();

    /// <summary>按单位实例号记录当前语音通道；切换语音时整体淡出。</summary>
    private static readonly Dictionary<ulong, ActiveVoiceChannel> ActiveUnitVoicePlayers = new();

    /// <summary>形象 ShapeId → EntityToken，由 RegisterShapeToken 登记。</summary>
    private static readonly Dictionary<int, string> TokenByShape = new();

    /// <summary>正在拉取语音的形象，避免并发重复请求。</summary>
    private static readonly HashSet<int> InFlightVoiceShapes = new();
    private static bool _loaded;
    /// <summary>
    /// Incremented atomically so that each created player node gets a unique name.
    /// </summary>
    private static long _audioNodeSeq;

    /// <summary>切语音时的淡出时长（秒）。</summary>
    public const float DefaultVoiceFadeSec = 0.18f;

    /// <summary>
    /// Volume in dB that a fading player is tweened to before it is stopped and freed.
    /// </summary>
    public const float VoiceFadeTargetDb = -42f;

    /// <summary>
    /// 向缓存登记形象 token。
    /// </summary>
    public static void RegisterShapeToken(int shapeId, string? token, int? voiceShapeId = null)
    {
        // Blank tokens are ignored, so an existing entry is never overwritten with an empty value.
        if (string.IsNullOrWhiteSpace(token)) return;
        lock (Gate)
        {
            // Both the display shape and the voice shape map to the same token, so a fetch can
            // start from either id.
            if (shapeId > 0) TokenByShape[shapeId] = token;
            if (voiceShapeId is > 0) TokenByShape[(int)voiceShapeId] = token;
        }
    }

    /// <summary>
    /// 合服/解压包中的 voice 字段：缓存提示条场景台词与 ruleengine 音效事件表（不拉服务端旧 API）。
    /// </summary>
    public static void IngestVoiceView(Lordemex.SharedLogic.Network.Dto.Game.SummonVoiceViewDto? dto)
    {
        // Views without a positive ShapeId are dropped before any table is touched.
        if (dto == null || dto.ShapeId <= 0) return;
        lock (Gate)
        {
            // An empty scenario or binding set leaves the tables already cached for this shape in
            // place rather than clearing them.
            if (dto.Scenarios.Count > 0)
            {
                var parsed = new Dictionary<string, VoiceLine[]>(StringComparer.Ordinal);
                foreach (var kv in dto.Scenarios)
                    parsed[kv.Key] = kv.Value.Select(v => new VoiceLine(
                        v.Scenario, v.Slot, v.Text, v.CueId, v.Label, v.Action, v.Unlock)).ToArray();
                SummonScenarios[dto.ShapeId] = parsed;
            }

            if (dto.ActionSfx.Count > 0)
            {
                var actions = new Dictionary<string, ActionSfxBinding>(StringComparer.Ordinal);
                foreach (var kv in dto.ActionSfx)
                    actions[kv.Key] = new ActionSfxBinding(kv.Value.ActionKey, kv.Value.CueId, kv.Value.DelayFrame, kv.Value.Volume);
                ShapeActionSfx[dto.ShapeId] = actions;
            }

            // cues：此处记录定义；实际文件在 PlayCue 首次触发时按需解压，避免切壳预读卡顿
            foreach (var kv in dto.Cues)
            {
                // Each sample's bank hash is resolved to an asset path. Samples that cannot be
                // described keep an empty path and are filtered out, and layers left with no
                // samples are dropped. A cue can therefore end up with zero layers, which PlayCue
                // treats as unplayable.
                var layers = kv.Value.Layers.Select(l => new CueLayer(
                    l.Volume,
                    l.Selection,
                    l.Samples.Select(s =>
                    {
                        var relPath = string.Empty;
                        try { relPath = OfficialAssetLibrary.Describe(s.BankSha256).AssetPath; }
                        catch { /* Missing from active publication. */ }

                        return new CueSample(relPath, s.SampleIndex, s.Weight);
                    }).Where(s => !string.IsNullOrEmpty(s.BankAssetPath)).ToArray()
                )).Where(l => l.Samples.Length > 0).ToArray();

                // The cue id is also stored as the event path shown in logs, and MaxInstances is
                // raised to at least 1.
                Cues[kv.Key] = new CueDef(kv.Key, kv.Key, Math.Max(1, kv.Value.MaxInstances), layers);
            }

            _loaded = true;
        }
    }

    /// <summary>面板/状态框仅有形象 token 时补拉语音（战斗、动作表视图可能只含 EntityToken）。</summary>
    public static async System.Threading.Tasks.Task<bool> RequestVoiceAsync(
        string? entityKeyOrToken, int shapeId, Action? onLoaded = null)
    {
        // Shapes of 0 or below cannot be fetched.
        if (shapeId <= 0) return false;

        // Tries the given key or token through the model binding client first, then the token
        // registered for this shape, then the codex view for the shape. The first non-empty result
        // wins.
        var token = string.Empty;
        if (!string.IsNullOrWhiteSpace(entityKeyOrToken))
            DORSAREN.Net.ModelBindingClient.TryResolveToken(entityKeyOrToken, out token);
        if (string.IsNullOrEmpty(token))
        {
            // On a miss, TryGetValue sets token to null, which the IsNullOrEmpty checks that
            // follow handle.
            lock (Gate) TokenByShape.TryGetValue(shapeId, out token!);
        }
        if (string.IsNullOrEmpty(token)
            && BaseModelHd.TryGetView("pet_codex:" + shapeId, out var petView) && petView != null)
            token = petView.EntityToken ?? string.Empty;

        if (string.IsNullOrEmpty(token)) return false;

        lock (Gate)
        {
            // Any cached scenarios, bindings or voice id count as loaded for the shape. In that
            // case the callback runs synchronously on the caller's thread.
            if (SummonScenarios.ContainsKey(shapeId) || ShapeActionSfx.ContainsKey(shapeId)
                || ShapeToVoiceId.ContainsKey(shapeId))
            {
                onLoaded?.Invoke();
                return true;
            }
            // Allows only one fetch per shape at a time. A concurrent caller gets false at once,
            // and its callback is never run.
            if (!InFlightVoiceShapes.Add(shapeId)) return false;
        }

        try
        {
            // Reuses the runtime-visual request with the shape in the Direction field and 8000 as
            // the timeout argument. Because of ConfigureAwait(false), the code after the await may
            // run off the main thread.
            var response = await DORSAREN.Net.ModelBindingClient.ResolveRuntimeVisualAsync(
                new Lordemex.SharedLogic.Network.Dto.Game.ResolveRuntimeVisualRequestDto
                {
                    Kind = "summon_voice",
                    TargetId = token,
                    Direction = shapeId,
                },
                8000).ConfigureAwait(false);
            if (response is { Success: true } && response.SummonVoices is { Count: > 0 })
            {
                // Each returned view is ingested and the requested shape is mapped to that view's
                // ShapeId. With several views, the last one decides the voice id.
                foreach (var voiceView in response.SummonVoices)
                {
                    IngestVoiceView(voiceView);
                    lock (Gate) ShapeToVoiceId[shapeId] = voiceView.ShapeId;
                }
                if (onLoaded != null)
                {
                    // When a scene tree is running, the callback is deferred with CallDeferred so
                    // that it runs on the main thread after the await.
                    if (Engine.GetMainLoop() is SceneTree)
                        Callable.From(onLoaded).CallDeferred();
                    else
                        onLoaded();
                }
                return true;
            }
            // A failed or empty response returns false without caching anything, so a later lookup
            // will request again.
            return false;
        }
        finally
        {
            // Runs even if the request throws, so a failure never leaves the shape blocked from
            // future fetches.
            lock (Gate) InFlightVoiceShapes.Remove(shapeId);
        }
    }

    /// <summary>仅标记已加载；数据由 <see cref="OfficialSummonVoices.IngestVoiceView"/> 与 <see cref="OfficialSummonVoices.RequestVoiceAsync"/> 填充。</summary>
    private static void EnsureLoaded()
    {
        _loaded = true;
    }

    /// <summary>
    /// Resolves a model name to a shape id. It tries the avatar loader first, then the pet codex
    /// view, then the local model table, both with the trimmed name and with the name passed
    /// through ToHalfWidthParen.
    /// </summary>
    public static bool TryResolveShape(string? model, bool advanced, out int shape)
    {
        EnsureLoaded();
        shape = 0;
        if (string.IsNullOrWhiteSpace(model)) return false;
        if (OfficialAvatarLoader.TryResolveShape(model, advanced, out shape)) return true;

        var trimmed = model.Trim();
        if (BaseModelHd.TryGetView($"pet_codex:{trimmed}", out var petView) && petView != null)
        {
            // Registers the view's token so later fetches for either of its shape ids can find it.
            RegisterShapeToken(petView.ShapeId, petView.EntityToken, petView.VoiceShapeId);
            // VoiceShapeId takes priority. Otherwise the advanced shape is used only when advanced
            // is requested and that shape is positive; else the base ShapeId is used. A result of
            // 0 or below falls through to the model table.
            shape = petView.VoiceShapeId ?? (advanced && petView.AdvancedShapeId is > 0
                ? petView.AdvancedShapeId.Value
                : petView.ShapeId);
            if (shape > 0) return true;
        }

        return ModelToShape.TryGetValue(trimmed, out shape)
            || ModelToShape.TryGetValue(BaseModelHd.ToHalfWidthParen(trimmed), out shape);
    }

    /// <summary>shapeId 绑定行（战词/战号）→ 音效事件 ShapeId</summary>
    public static bool TryGetVoiceId(int shape, out int voiceId)
    {
        EnsureLoaded();
        lock (Gate)
        {
            // Checks the explicit voice mapping first, then the voice mapping of an advanced
            // shape's base shape. Last, it accepts scenarios stored directly under the shape id.
            if (ShapeToVoiceId.TryGetValue(shape, out voiceId)) return true;
            if (AdvancedToBaseShape.TryGetValue(shape, out var baseShape) && ShapeToVoiceId.TryGetValue(baseShape, out voiceId))
                return true;
            if (SummonScenarios.ContainsKey(shape))
            {
                voiceId = shape;
                return true;
            }
        }

        // Starts a background fetch without awaiting it. This call returns false now, and a later
        // call can succeed once the data arrives.
        _ = RequestVoiceAsync(null, shape);
        voiceId = 0;
        return false;
    }

    public static IReadOnlyDictionary<string, VoiceLine[]> GetAllScenarios(int shape)
    {
        EnsureLoaded();
        // Returns the cached dictionary itself when found, otherwise a new empty one.
        return TryGetVoiceId(shape, out var id) && TryGetScenarios(id, out var scenarios)
            ? scenarios
            : new Dictionary<string, VoiceLine[]>();
    }

    private static bool TryGetScenarios(int id, out Dictionary<string, VoiceLine[]> scenarios)
    {
        // Returns the dictionary by reference, and callers read it outside the lock.
        lock (Gate) return SummonScenarios.TryGetValue(id, out scenarios!);
    }

    public static VoiceLine[] GetVoices(int shape, SummonVoiceTrigger trigger)
    {
        EnsureLoaded();
        // Each failed step yields an empty array rather than null.
        return TryGetVoiceId(shape, out var id)
            && TryGetScenarios(id, out var scenarios)
            && scenarios.TryGetValue(TriggerKeys[trigger], out var lines)
                ? lines
                : [];
    }

    public static VoiceLine[] GetVoices(string? model, SummonVoiceTrigger trigger, bool advanced = false)
    {
        return TryResolveShape(model, advanced, out var shape) ? GetVoices(shape, trigger) : [];
    }

    public static ActionSfxBinding? GetActionSfx(int shape, string action)
    {
        EnsureLoaded();
        // A null action becomes an empty key, and unmapped names are looked up as given.
        var key = ActionKeyMap.TryGetValue(action ?? "", out var mapped) ? mapped : (action ?? "");
        lock (Gate)
        {
            // Tries the shape's own table first, then its voice shape's table, then the table of
            // an advanced shape's base shape.
            if (ShapeActionSfx.TryGetValue(shape, out var actions) && actions.TryGetValue(key, out var found))
                return found;
            if (ShapeToVoiceId.TryGetValue(shape, out var voiceShape)
                && ShapeActionSfx.TryGetValue(voiceShape, out var voiceActions)
                && voiceActions.TryGetValue(key, out found))
                return found;
            if (AdvancedToBaseShape.TryGetValue(shape, out var baseShape)
                && ShapeActionSfx.TryGetValue(baseShape, out var baseActions)
                && baseActions.TryGetValue(key, out found))
                return found;
        }
        // The shape's own table, its voice shape's and its base shape's all missed, so a fetch is
        // started. Shapes of 0 or below never trigger one.
        if (shape > 0) _ = RequestVoiceAsync(null, shape);
        return null;
    }

    /// <summary>
    /// A miss here also starts a fetch, because it goes through GetActionSfx.
    /// </summary>
    public static bool HasActionSfx(int shape, string action) => GetActionSfx(shape, action) != null;

    /// <summary>调试：不播放，仅返回 cue 第一层第一采样解码后的流与路径。</summary>
    public static AudioStreamWav? DecodeCuePrimaryStream(string cueId, out string bankAssetPath, out int sampleIndex)
    {
        EnsureLoaded();
        bankAssetPath = "";
        sampleIndex = -1;
        // A missing or layerless cue returns null, with the out values left at an empty path and
        // -1.
        if (string.IsNullOrEmpty(cueId) || !Cues.TryGetValue(cueId, out var def) || def.Layers.Length == 0)
            return null;
        // Uses the same cursor key as layer 0 in PlayCue, so decoding advances that cue's sample
        // rotation just as a real play would.
        var sample = PickSample(cueId + "#0", def.Layers[0]);
        bankAssetPath = sample.BankAssetPath;
        sampleIndex = sample.SampleIndex;
        return OfficialAudioLoader.LoadFsbStream(sample.BankAssetPath, sample.SampleIndex);
    }

    private static ulong ResolveUnitKey(Godot.Node? host, ulong explicitUnitKey)
    {
        // A nonzero explicit key wins. Otherwise the host's instance id is used, or 0 when the
        // host is gone, which callers treat as having no channel.
        if (explicitUnitKey != 0) return explicitUnitKey;
        return GodotObject.IsInstanceValid(host) ? host!.GetInstanceId() : 0UL;
    }

    /// <summary>
    /// Reads the marker that FadeOutUnitVoice sets on a player it is fading.
    /// </summary>
    public static bool IsVoicePlayerFadingOut(AudioStreamPlayer? player) =>
        player != null && GodotObject.IsInstanceValid(player)
        && player.HasMeta("voice_fading_out") && player.GetMeta("voice_fading_out").AsBool();

    /// <summary>
    /// 当前挂在宿主下、尚未被淡出的召唤语音数量（淡出中的旧层不计入）。
    /// </summary>
    public static int GetActiveVoicePlayerCount(Godot.Node? host, ulong explicitUnitKey = 0)
    {
        var key = ResolveUnitKey(host, explicitUnitKey);
        if (key == 0) return 0;
        lock (Gate)
        {
            // An absent or cancelled channel counts as zero.
            if (!ActiveUnitVoicePlayers.TryGetValue(key, out var channel) || channel.Cancelled)
                return 0;
            var n = 0;
            // Walks backwards so that freed or queued players can be removed from the list in
            // place while counting.
            for (var i = channel.Slots.Count - 1; i >= 0; i--)
            {
                var p = channel.Slots[i].Player;
                if (p is null || !GodotObject.IsInstanceValid(p) || p.IsQueuedForDeletion())
                {
                    channel.Slots.RemoveAt(i);
                    continue;
                }

                if (!IsVoicePlayerFadingOut(p))
                    n++;
            }

            return n;
        }
    }

    /// <summary>音量淡出后释放当前过场语音；<paramref name="explicitUnitKey"/> 为 0 时会尝试用宿主实例号。</summary>
    public static void FadeOutUnitVoice(Godot.Node? host, float fadeSec = DefaultVoiceFadeSec, ulong explicitUnitKey = 0)
    {
        var key = ResolveUnitKey(host, explicitUnitKey);
        if (key == 0) return;

        ActiveVoiceChannel? ch;
        lock (Gate)
        {
            // The channel leaves the map before fading, so a voice registered later under the same
            // key is not affected by this call.
            if (!ActiveUnitVoicePlayers.TryGetValue(key, out ch)) return;
            ActiveUnitVoicePlayers.Remove(key);
        }

        if (ch == null) return;
        // Marks the channel so that players still waiting on a delay timer free themselves instead
        // of starting.
        ch.Cancelled = true;

        var fd = Math.Max(0f, fadeSec);
        foreach (var slot in ch.Slots)
        {
            var player = slot.Player;
            if (player == null || !GodotObject.IsInstanceValid(player) || player.IsQueuedForDeletion()) continue;

            // Unstarted players, near-zero fades and players outside the tree are stopped and
            // freed at once, with no tween.
            if (!slot.Started || fd <= 0.001f || !player.IsInsideTree())
            {
                player.Stop();
                player.QueueFree();
                continue;
            }

            // The marker stops the Finished handler in PlayCue from freeing the player early. It
            // also excludes the player from GetActiveVoicePlayerCount.
            player.SetMeta("voice_fading_out", true);
            var nameStr = player.Name.ToString();
            // Adds the suffix only once, so repeated fades do not grow the name.
            if (!nameStr.EndsWith("_FadeOut", StringComparison.Ordinal))
                player.Name = nameStr + "_FadeOut";

            // volume_db 用原始值补间（alpha 属性在对 AudioStreamPlayer 属性上不生效）
            var tw = player.CreateTween();
            // Over fd seconds the volume drops to the target. The queued callback then stops and
            // frees the player if it still exists.
            tw.TweenProperty(player, "volume_db", VoiceFadeTargetDb, fd);
            tw.TweenCallback(Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(player))
                {
                    player.Stop();
                    player.QueueFree();
                }
            }));
        }
    }

    /// <summary>立即停止宿主下的召唤语音与音效节点。</summary>
    public static void StopHostAudio(Godot.Node? host, ulong explicitUnitKey = 0)
    {
        // A zero fade stops and frees every player in the unit's channel at once.
        FadeOutUnitVoice(host, 0f, explicitUnitKey);
        if (host == null || !GodotObject.IsInstanceValid(host)) return;

        // Also removes direct children whose names carry the OfficialAudio_ prefix that PlayCue
        // gives its players. This covers sound effects that belong to no channel.
        foreach (var child in host.GetChildren(false))
        {
            if (child is not AudioStreamPlayer p) continue;
            if (!p.Name.ToString().StartsWith("OfficialAudio_", StringComparison.Ordinal)) continue;
            p.Stop();
            if (!p.IsQueuedForDeletion()) p.QueueFree();
        }
    }

    /// <summary>
    /// Called from player events and timers. It removes the slot, and drops the channel from the
    /// map only when the channel is empty and is still the current one for its unit, so a newer
    /// channel under that key is kept.
    /// </summary>
    private static void DetachSlotFromVoiceChannel(ActiveVoiceChannel? channel, VoicePlayerSlot? slot)
    {
        if (channel is null || slot is null) return;
        lock (Gate)
        {
            channel.Slots.Remove(slot);
            if (channel.Slots.Count == 0
                && ActiveUnitVoicePlayers.TryGetValue(channel.UnitKey, out var cur)
                && ReferenceEquals(cur, channel))
            {
                ActiveUnitVoicePlayers.Remove(channel.UnitKey);
            }
        }
    }

    public static bool PlayActionSfx(Node host, int shape, string action)
    {
        var binding = GetActionSfx(shape, action);
        // Action sounds play without a voice channel, so later voices do not fade them out.
        return binding != null && PlayCue(host, binding.CueId, binding.Volume, binding.DelayFrame / 30f, "SFX",
            $"shape={shape} action={action} key={binding.ActionKey}");
    }

    /// <summary>按战词/交互/场景等语境随机播一段 scenario 语音。</summary>
    public static bool PlayScenarioVoice(
        Godot.Node? host,
        int shape,
        SummonVoiceTrigger trigger,
        out VoiceLine? played,
        ulong explicitUnitKey = 0,
        float delaySeconds = 0f)
    {
        played = null;
        var lines = GetVoices(shape, trigger);
        // When there are no lines for the trigger, the current voice is left playing.
        if (lines.Length == 0) return false;

        VoiceLine[] playable;
        // Prefers lines whose cue is defined. If there are none, all lines are used, so a
        // text-only line or one with an undefined cue can still be chosen.
        lock (Gate) playable = lines.Where(c => !string.IsNullOrEmpty(c.CueId) && Cues.ContainsKey(c.CueId!)).ToArray();
        var pool = playable.Length > 0 ? playable : lines;
        var key = $"vo:{shape}:{TriggerKeys[trigger]}";
        // Lines rotate in order per shape and trigger. With 3 lines, successive calls return
        // indexes 0, 1, 2, 0.
        var index = NextIndex(key, pool.Length);
        var line = pool[index];
        played = line;

        // The previous voice fades out even when the chosen line turns out to be text-only.
        FadeOutUnitVoice(host, DefaultVoiceFadeSec, explicitUnitKey);

        // A line without a cue is logged and counted as played.
        if (string.IsNullOrEmpty(line.CueId))
        {
            GameLog.I($"[OfficialSummonVoices.VOICE] shape={shape} trigger={TriggerKeys[trigger]} slot={line.Slot} cue=text_only text={line.Text}");
            return true;
        }

        var ik = ResolveUnitKey(host, explicitUnitKey);
        ActiveVoiceChannel? newChannel = null;
        // The channel is registered before PlayCue so that players join it as they are created.
        if (ik != 0)
        {
            newChannel = new ActiveVoiceChannel(ik);
            lock (Gate) ActiveUnitVoicePlayers[ik] = newChannel;
        }

        var ok = PlayCue(
            host,
            line.CueId!,
            1f,
            delaySeconds,
            "VOICE",
            $"shape={shape} trigger={TriggerKeys[trigger]} slot={line.Slot} text={line.Text}",
            newChannel);

        if (newChannel != null)
        {
            lock (Gate)
            {
                // If PlayCue added no players, the empty channel is removed, but only when no
                // newer channel has replaced it. This happens, for example, when the host is
                // outside the tree or the cue is missing.
                if (newChannel.Slots.Count == 0 && ActiveUnitVoicePlayers.TryGetValue(ik, out var cur)
                    && ReferenceEquals(cur, newChannel))
                    ActiveUnitVoicePlayers.Remove(ik);
            }
        }
        return ok;
    }

    /// <summary>在形象预览页试听单个动作：优先播动作音效，再播近似战词。</summary>
    public static bool PlayPreviewActionAudio(
        Node? host,
        int shape,
        string action,
        out VoiceLine? voicePlayed,
        ulong explicitUnitKey = 0)
    {
        voicePlayed = null;
        if (shape <= 0) return false;
        FadeOutUnitVoice(host, DefaultVoiceFadeSec, explicitUnitKey);

        // The sound effect joins no channel, so the scenario voice started below does not cut it
        // off.
        var playedSfx = PlayActionSfx(host!, shape, action);
        var triggers = ResolvePreviewTriggersForAction(action);
        var playedVoice = false;
        // Triggers are tried in order, and the first one that plays ends the loop. voicePlayed
        // holds whatever the last attempt reported.
        foreach (var trigger in triggers)
        {
            if (!PlayScenarioVoice(host, shape, trigger, out voicePlayed, explicitUnitKey))
                continue;
            playedVoice = true;
            break;
        }

        return playedSfx || playedVoice;
    }

    /// <summary>
    /// Maps an action to an ordered list of triggers to try. Unmapped actions and the attack
    /// variants from attackb onward fall to the default pair.
    /// </summary>
    private static SummonVoiceTrigger[] ResolvePreviewTriggersForAction(string? action)
    {
        var key = ActionKeyMap.TryGetValue(action ?? "", out var mapped) ? mapped : (action ?? string.Empty);
        return key switch
        {
            "stand" or "guard" => [
                SummonVoiceTrigger.Appear,
                SummonVoiceTrigger.Interact,
                SummonVoiceTrigger.Scene,
            ],
            "walk" => [
                SummonVoiceTrigger.Scene,
                SummonVoiceTrigger.Npc,
                SummonVoiceTrigger.Appear,
            ],
            "attack" or "attacka" => [
                SummonVoiceTrigger.Anlei,
                SummonVoiceTrigger.CombatInteract,
                SummonVoiceTrigger.Appear,
            ],
            "magic" or "magica" => [
                SummonVoiceTrigger.CombatInteract,
                SummonVoiceTrigger.Interact,
                SummonVoiceTrigger.Appear,
            ],
            "defend" or "hit" => [
                SummonVoiceTrigger.HostLowHp,
                SummonVoiceTrigger.Escape,
            ],
            "die" => [
                SummonVoiceTrigger.Dead,
                SummonVoiceTrigger.HostDead,
            ],
            _ => [
                SummonVoiceTrigger.Appear,
                SummonVoiceTrigger.Interact,
            ],
        };
    }

    /// <summary>
    /// Starts every layer of a cue together, each as its own player on the host. Layer volume times
    /// gainScale is clamped to the range 0.0001 to 2 and converted to dB, so 0.5 gives about -6 dB.
    /// An exception ends the loop and returns false, even if earlier layers have already started.
    /// </summary>
    private static bool PlayCue(
        Godot.Node? host,
        string cueId,
        float gainScale,
        float delaySeconds,
        string tag,
        string context,
        ActiveVoiceChannel? voiceChannel = null)
    {
        EnsureLoaded();
        CueDef? cue;
        lock (Gate) Cues.TryGetValue(cueId, out cue);
        if (cue == null || cue.Layers.Length == 0) return false;

        try
        {
            for (var i = 0; i < cue.Layers.Length; i++)
            {
                var layer = cue.Layers[i];
                var sample = PickSample(cueId + "#" + i, layer);
                // The sample is loaded and logged even when no player can be created, so the
                // sample cursor still advances.
                var stream = OfficialAudioLoader.LoadFsbStream(sample.BankAssetPath, sample.SampleIndex);
                var db = Mathf.LinearToDb(Math.Clamp(layer.Volume * gainScale, 0.0001f, 2f));
                // Without a valid host in the tree no player is created, yet the method still
                // returns true.
                if (host != null && GodotObject.IsInstanceValid(host) && host.IsInsideTree())
                {
                    var serial = System.Threading.Interlocked.Increment(ref _audioNodeSeq);
                    var player = new AudioStreamPlayer
                    {
                        Name = $"OfficialAudio_{tag}_{serial}_{i}",
                        Stream = stream,
                        VolumeDb = db,
                    };
                    VoicePlayerSlot? slot = null;
                    // Delays of 0.005 s or less play at once. Longer delays wait on a scene-tree
                    // timer, and their slot starts as not started, so a fade frees it without
                    // tweening.
                    var useScheduledPlay = delaySeconds > 0.005f;
                    if (voiceChannel != null)
                    {
                        slot = new VoicePlayerSlot(player, started: !useScheduledPlay);
                        lock (Gate) voiceChannel.Slots.Add(slot!);
                    }

                    host.AddChild(player);
                    // When playback finishes, the slot leaves its channel. A player that is fading
                    // is left for its tween callback to free.
                    player.Finished += () =>
                    {
                        DetachSlotFromVoiceChannel(voiceChannel, slot);
                        if (GodotObject.IsInstanceValid(player) && !IsVoicePlayerFadingOut(player))
                            player.QueueFree();
                    };
                    // Freeing the player, or the host it belongs to, also detaches the slot.
                    if (voiceChannel != null)
                        player.TreeExiting += () => DetachSlotFromVoiceChannel(voiceChannel, slot);
                    if (useScheduledPlay)
                    {
                        // When the timer fires, the player is dropped instead of played if its
                        // channel was cancelled or it was already freed. It is also dropped if a
                        // CanvasItem host is gone or hidden.
                        host.GetTree().CreateTimer(delaySeconds!).Timeout += () =>
                        {
                            if (voiceChannel is { Cancelled: true })
                            {
                                DetachSlotFromVoiceChannel(voiceChannel, slot);
                                if (GodotObject.IsInstanceValid(player) && !player.IsQueuedForDeletion())
                                    player.QueueFree();
                                return;
                            }

                            if (!GodotObject.IsInstanceValid(player) || player.IsQueuedForDeletion())
                            {
                                DetachSlotFromVoiceChannel(voiceChannel, slot);
                                return;
                            }
                            if (host is CanvasItem ci && (!GodotObject.IsInstanceValid(ci) || !ci.IsVisibleInTree()))
                            {
                                DetachSlotFromVoiceChannel(voiceChannel, slot);
                                if (GodotObject.IsInstanceValid(player) && !player.IsQueuedForDeletion())
                                    player.QueueFree();
                                return;
                            }

                            // Marking the slot as started lets a later fade tween it instead of
                            // cutting it off.
                            if (slot != null) slot.Started = true;
                            player.Play();
                        };
                    }
                    else
                    {
                        player.Play();
                    }
                }

                GameLog.I($"[OfficialSummonVoices.{tag}] {context} cue={cueId} event={cue.EventPath} bank={sample.BankAssetPath} sample={sample.SampleIndex} delay={delaySeconds:F3}s");
            }

            return true;
        }
        catch (Exception e)
        {
            GameLog.W($"[OfficialSummonVoices.{tag}] 播放异常 {context} cue={cueId}: {e.Message}");
            return false;
        }
    }

    private static CueSample PickSample(string key, CueLayer layer)
    {
        // A single sample skips the cursor entirely.
        if (layer.Samples.Length == 1) return layer.Samples[0];
        lock (Gate)
        {
            LastSampleCursor.TryGetValue(key, out var last);
            // Sequential mode steps through the samples in order. With no stored cursor, last is
            // 0, so with 3 samples the picks go 1, 2, 0.
            if (string.Equals(layer.Selection, "sequential_event_restart", StringComparison.Ordinal))
            {
                var next = (last + 1) % layer.Samples.Length;
                LastSampleCursor[key] = next;
                return layer.Samples[next];
            }

            // Weighted mode counts weights below 1 as 1. With weights 3 and 1 the total is 4:
            // rolls 0 to 2 pick index 0, and roll 3 picks index 1.
            var totalWeight = layer.Samples.Sum(s => Math.Max(1, s.Weight));
            var roll = Rng.Next(totalWeight);
            var selectedIndex = 0;
            for (var i = 0; i < layer.Samples.Length; i++)
            {
                roll -= Math.Max(1, layer.Samples[i].Weight);
                if (roll >= 0) continue;
                selectedIndex = i;
                break;
            }

            // A pick equal to the previous one is moved to the next index, so consecutive plays
            // for a key never repeat. Since last defaults to 0, the very first pick also avoids
            // index 0.
            if (layer.Samples.Length > 1 && selectedIndex == last)
                selectedIndex = (selectedIndex + 1) % layer.Samples.Length;
            LastSampleCursor[key] = selectedIndex;
            return layer.Samples[selectedIndex];
        }
    }

    /// <summary>
    /// Counts of 0 or 1 return 0 without storing anything. Otherwise the method steps on from the
    /// stored index, starting at 0 when none is stored.
    /// </summary>
    private static int NextIndex(string key, int count)
    {
        if (count <= 1) return 0;
        lock (Gate)
        {
            var next = LastSampleCursor.TryGetValue(key, out var last) ? (last + 1) % count : 0;
            LastSampleCursor[key] = next;
            return next;
        }
    }

    /// <summary>
    /// A player tracked by a voice channel. Started stays false while the player waits on a delay
    /// timer.
    /// </summary>
    private sealed class VoicePlayerSlot(AudioStreamPlayer player, bool started)
    {
        public AudioStreamPlayer Player { get; } = player;
        public bool Started { get; set; } = started;
    }

    /// <summary>
    /// Holds the players of one voice playback for a unit key. Cancelled is set when the channel is
    /// faded, and pending timers check it.
    /// </summary>
    private sealed class ActiveVoiceChannel(ulong unitKey)
    {
        public ulong UnitKey { get; } = unitKey;
        public bool Cancelled { get; set; }
        public List<VoicePlayerSlot> Slots { get; } = new();
    }

    /// <summary>
    /// At ingest, EventPath is filled with the cue id.
    /// </summary>
    private sealed record CueDef(string CueId, string EventPath, int MaxInstances, CueLayer[] Layers);
    private sealed record CueLayer(float Volume, string Selection, CueSample[] Samples);
    private sealed record CueSample(string BankAssetPath, int SampleIndex, int Weight);
}
