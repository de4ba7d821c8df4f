/*
 * Routes each battle event stream from the server to the right client playback path. Streams
 * holding a server_timeline event are turned into an ActionTimeline and played by a child
 * TimelinePlayer. Streams made only of control events are handled one by one through scene
 * callbacks and the HUD and feedback helpers, and any other stream is rejected with an exception.
 * Init must run first: it stores the callbacks, creates the TimelinePlayer and turns on per-frame
 * polling, which picks up the initial visual snapshot and opens a battle session keyed by the
 * trimmed id kept in _activeBattleId. The opening batch path merges several opening timelines into
 * one, keeps only the first init animation per unit, gives effect handles a per-stream prefix,
 * plays the result sped up and then runs the control streams; several public members only forward
 * to the TimelinePlayer and do nothing, or return false, before Init.
 */
using Godot;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lordemex.Client.Battle.Timeline;
using Lordemex.Client.Battle.UI;

namespace Lordemex.Client.Battle.Visual
{
    /// <summary>
    /// 战斗回放路由器（归一播放入口）。
    /// 整场主表现只接受服务端时间轴资产（server_timeline）。
    /// 可调度纯视觉台词和短态气泡。
    /// 控制类事件仍走 SceneCallback（ATB 快照、死亡删除、气泡等）。
    /// </summary>
    public partial class BattlePlaybackRouter : Node
    {
        /// <summary>
        /// Raised with the "winner" field (an empty string when the field is missing) after a
        /// battle_end control event has cleared the timeline states and the active battle id, so
        /// handlers already see a closed session.
        /// </summary>
        public event System.Action<string> OnBattleEndEvent;
        /// <summary>
        /// True from the start of PlayAsync or a non-empty opening batch until it finishes or
        /// throws, because both reset it in a finally block.
        /// </summary>
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// False before Init, and otherwise true only while the timeline player reports that it
        /// controls units.
        /// </summary>
        public bool ControlsUnitZOrder => _serverTimeline != null && _serverTimeline.HasControlledUnits;

        /// <summary>
        /// Reads 0 before Init has created the timeline player.
        /// </summary>
        public double LastPlaybackMs => _serverTimeline?.LastPlaybackMs ?? 0d;

        /// <summary>
        /// Created and added as a child by Init; most members check it for null because they can be
        /// called before Init.
        /// </summary>
        private Lordemex.Client.Battle.Timeline.TimelinePlayer _serverTimeline;

        private Func<int, BattleUnitEntity> _unitResolver;
        private Action<Dictionary<int, float>, Dictionary<int, int>, float?, int?> _atbSnapshotCallback;
        private Action<Dictionary<int, float>, Dictionary<int, int>, float?, int?, int?> _atbSnapshotDetailedCallback;
        private Action<int> _unitRemovedCallback;
        private Action<int> _petLeaveFieldRemoveCallback;
        private Action<int, bool> _unitPresenceCallback;
        private Action<int, string, string> _unitMessageCallback; // unitId, text, optional log text
        /// <summary>
        /// Trimmed id of the current battle session, or null. It filters the snapshot peek in
        /// _Process and stops EnsureWave9ABattleSession from restarting a session that is already
        /// open.
        /// </summary>
        private string _activeBattleId;

        /// <summary>
        /// Must be called once before playback. Optional callbacks left null make the matching
        /// events do nothing, except unit_presence and unit_message, which throw when their
        /// callback is missing.
        /// </summary>
        public void Init(Func<int, BattleUnitEntity> unitResolver, Action<int> ackCallback = null,
            Action<Dictionary<int, float>, Dictionary<int, int>, float?, int?> atbSnapshotCallback = null,
            Action<int> unitRemovedCallback = null,
            // petSpawnCallback：宠物出场时交给时间轴播放器
            Func<int, bool> petSpawnCallback = null,
            // petRecalledCallback：宠物被收回时调用
            Action<int> petRecalledCallback = null,
            // petLeaveFieldRemoveCallback：宠物离场事件到达时调用
            Action<int> petLeaveFieldRemoveCallback = null,
            // visualSpawnCallback：时间轴生成视觉实体的回调
            Func<int, string, Godot.Vector2, bool, bool> visualSpawnCallback = null,
            // visualDespawnCallback：时间轴移除视觉实体的回调
            Action<int> visualDespawnCallback = null,
            // unitPresenceCallback：单位显隐请求
            Action<int, bool> unitPresenceCallback = null,
            // unitMessageCallback：纯视觉台词
            Action<int, string, string> unitMessageCallback = null,
            Action<Dictionary<int, float>, Dictionary<int, int>, float?, int?, int?> atbSnapshotDetailedCallback = null)
        {
            _unitResolver = unitResolver;
            _atbSnapshotCallback = atbSnapshotCallback;
            _atbSnapshotDetailedCallback = atbSnapshotDetailedCallback;
            _unitRemovedCallback = unitRemovedCallback;
            _petLeaveFieldRemoveCallback = petLeaveFieldRemoveCallback;
            _unitPresenceCallback = unitPresenceCallback;
            _unitMessageCallback = unitMessageCallback;
            _activeBattleId = null;

            // The player is added as a child node so that it joins the scene tree with this router
            // and is freed with it.
            _serverTimeline = new TimelinePlayer { Name = "ServerTimelinePlayer" };
            AddChild(_serverTimeline);
            // Delegate combination makes both petRecalledCallback and petLeaveFieldRemoveCallback
            // run for each recall; if one of them is null the result is just the other, and if
            // both are null it is null.
            _serverTimeline.Init(
                unitResolver, visualSpawnCallback, visualDespawnCallback,
                // 同一份宠物离队真相同时驱动外部清点回调和 caster 绑定收口。
                petRecalledCallback + petLeaveFieldRemoveCallback,
                petSpawnCallback,
                petLeaveFieldRemoveCallback);
            // Peeks with a null battle id because no session exists yet. A snapshot that carries a
            // battle id opens that session before the snapshot is consumed, so its state lands in
            // the right session.
            var bootstrapSnapshot = BattleVisualCache.PeekInitialVisualSnapshot(null);
            if (bootstrapSnapshot != null && !string.IsNullOrWhiteSpace(bootstrapSnapshot.BattleId))
                EnsureWave9ABattleSession(bootstrapSnapshot.BattleId);
            _serverTimeline.TryConsumeBootstrapVisualSnapshot();

            // Turns on per-frame polling so that a snapshot arriving after Init is still picked
            // up.
            SetProcess(true);
        }

        public override void _Process(double delta)
        {
            // _Process can run before Init has created the player.
            if (_serverTimeline == null)
                return;
            var snapshot = BattleVisualCache.PeekInitialVisualSnapshot(_activeBattleId);
            if (snapshot != null)
            {
                // Adopts the snapshot's battle id only when no session is active, so a snapshot
                // for another battle never replaces the current session.
                if (string.IsNullOrEmpty(_activeBattleId) && !string.IsNullOrWhiteSpace(snapshot.BattleId))
                    EnsureWave9ABattleSession(snapshot.BattleId);
                _serverTimeline.TryConsumeBootstrapVisualSnapshot();
            }
        }

        public override void _ExitTree()
        {
            _serverTimeline?.ClearAllWave9AStates();
            _activeBattleId = null;
            base._ExitTree();
        }

        /// <summary>
        /// 入队事件流播放。
        /// 识别 server_timeline 事件 → 反序列化时间轴 → 委托 TimelinePlayer。
        /// 控制事件（ATB、死亡、气泡）走 SceneCallback。
        /// </summary>
        public async Task PlayAsync(BattleEventStream stream)
        {
            IsPlaying = true;
            try
            {
                // Opens a session for the stream's battle id unless that id, once trimmed, is
                // already the active one; the snapshot is then consumed under that session.
                EnsureWave9ABattleSession(stream.BattleId);
                _serverTimeline?.TryConsumeBootstrapVisualSnapshot();

                // 查找 server_timeline 事件
                var timelineEvent = stream.Events.SingleOrDefault(ev => ev.Type == "server_timeline");
                if (timelineEvent != null)
                {
                    // The field arrives as an untyped object, so it is written back to JSON and
                    // read again to get a typed ActionTimeline. SingleOrDefault above throws if a
                    // stream holds more than one server_timeline event.
                    var timelineJson = JsonSerializer.Serialize(timelineEvent.Fields["timeline"]);
                    var timeline = JsonSerializer.Deserialize<ActionTimeline>(timelineJson);

                    await _serverTimeline.PlayAsync(timeline);
                    // A timeline stream is played only through the timeline, even if it also holds
                    // control events.
                    return;
                }

                // A stream with no events passes this check and is played as an empty control
                // stream, so it does nothing.
                if (stream.Events.All(IsControlEvent))
                {
                    PlayControlStream(stream);
                    return;
                }

                // Lists each distinct event type once in the exception message to help trace which
                // stream was rejected.
                var types = string.Join(",", stream.Events.Select(ev => ev.Type).Distinct());
                throw new InvalidOperationException($"[BattlePlaybackRouter] 收到未编译为 server_timeline 的旧表现流: battle={stream.BattleId} types=[{types}]");
            }
            finally
            {
                IsPlaying = false;
            }
        }

        /// <summary>
        /// Lists the event types that PlayControlStream handles; a stream is played there only if
        /// every event passes this test.
        /// </summary>
        private static bool IsControlEvent(BattleEvent ev)
        {
            switch (ev.Type)
            {
                case "atb_snapshot":
                case "unit_removed":
                case "unit_message":
                case "unit_balloon":
                case "status_decay":
                case "battle_end":
                case "system_tip":
                case "unit_presence":
                case "battle_drama_beat":
                case "reveal_info":
                case "status_removed":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>来源不是剧情内容（content.*）的台词不显示；无来源的照常显示。</summary>
        private static bool ShouldSuppressNonStoryUnitMessage(BattleEvent ev)
        {
            // GetStr returns an empty string for a missing field, so Trim never sees null. For
            // example, "content.ch1" is shown, "ai" is suppressed, and a missing or blank source
            // is shown.
            var source = GetStr(ev, "source").Trim();
            return !string.IsNullOrEmpty(source) && !source.StartsWith("content.", StringComparison.OrdinalIgnoreCase);
        }

        private void PlayControlStream(BattleEventStream stream)
        {
            // Events are handled in stream order, and each one acts right away with nothing
            // awaited; an exception stops the rest of the stream.
            foreach (var ev in stream.Events)
            {
                switch (ev.Type)
                {
                    case "atb_snapshot":
                        HandleAtbSnapshot(ev);
                        break;

                    case "battle_end":
                        // The session is cleared before the end event fires, so listeners can
                        // start a new battle without it being overwritten afterwards.
                        _serverTimeline?.ClearAllWave9AStates();
                        _activeBattleId = null;
                        OnBattleEndEvent?.Invoke(GetStr(ev, "winner"));
                        break;

                    case "unit_removed":
                        HandleUnitRemoved(ev);
                        break;

                    case "unit_presence":
                        // A missing callback throws rather than dropping the event silently.
                        // int.Parse and bool.Parse also throw on malformed fields, so "1" and
                        // "true" work but "yes" does not.
                        var presenceChanged = _unitPresenceCallback
                            ?? throw new InvalidOperationException("单位显隐缺少场景绑定");
                        presenceChanged(
                            int.Parse(GetStr(ev, "unit_id"), System.Globalization.CultureInfo.InvariantCulture),
                            bool.Parse(GetStr(ev, "is_hidden")));
                        break;

                    case "unit_message":
                        // A suppressed message skips the callback check, so it never throws even
                        // if no message callback is bound.
                        if (ShouldSuppressNonStoryUnitMessage(ev))
                            break;
                        var unitMessage = _unitMessageCallback
                            ?? throw new InvalidOperationException("单位台词缺少场景绑定");
                        unitMessage(
                            int.Parse(GetStr(ev, "unit_id"), System.Globalization.CultureInfo.InvariantCulture),
                            GetStr(ev, "text"),
                            GetStr(ev, "log_text"));
                        break;

                    case "battle_drama_beat":
                        BattleNarrativeRuleBannerHud.HandleDramaBeat(
                            GetStr(ev, "speaker"), GetStr(ev, "text"),
                            GetStr(ev, "portrait_model"), GetStr(ev, "atmosphere_preset"),
                            GetStr(ev, "emotion_style"), GetStr(ev, "red_annotation"),
                            GetInt(ev, "hold_ms"));
                        break;

                    case "unit_balloon":
                        {
                            // Throws when no resolver is bound or the unit id is unknown.
                            var entity = _unitResolver?.Invoke(
                                int.Parse(GetStr(ev, "unit_id"), System.Globalization.CultureInfo.InvariantCulture))
                                ?? throw new InvalidOperationException("气泡目标未登记");
                            // The height is passed as a lambda, so it is read from the anchor at
                            // the time it is called, not fixed when the event is handled.
                            ClassicPanelTemplate.PlayBalloon(entity,
                                int.Parse(GetStr(ev, "icon_id"), System.Globalization.CultureInfo.InvariantCulture),
                                () => entity.FloatAnchor.Position.Y);
                            break;
                        }

                    case "system_tip":
                        var systemTipText = GetStr(ev, "message");
                        // An empty message shows no tip.
                        if (string.IsNullOrEmpty(systemTipText))
                            break;
                        Feedback.ShowBattleSystemTip(systemTipText);
                        break;

                    case "reveal_info":
                        HandleRevealInfo(ev);
                        break;

                    case "status_removed":
                        // An unparsable target id skips the event without throwing.
                        if (!int.TryParse(GetStr(ev, "target_id"), out var removeTid))
                            break;
                        var statusId = GetStr(ev, "status_id");
                        // The status is cleared from the timeline's own state before the entity,
                        // so this happens even when the entity is missing or freed.
                        _serverTimeline.RemoveStatus(removeTid, statusId);
                        var removedTarget = _unitResolver?.Invoke(removeTid);
                        if (removedTarget == null || !GodotObject.IsInstanceValid(removedTarget))
                            break;
                        removedTarget.取消状态(statusId);
                        break;

                    case "status_decay":
                        if (!int.TryParse(GetStr(ev, "target_id"), out var decayTid))
                            break;
                        var decayId = GetStr(ev, "status_id");
                        // The duration is truncated toward zero, so 2.9 becomes 2 rounds; a
                        // missing field gives 0.
                        var decayDuration = (int)GetDbl(ev, "duration");
                        var decayTarget = _unitResolver?.Invoke(decayTid);
                        if (decayTarget == null || !GodotObject.IsInstanceValid(decayTarget))
                            break;
                        StatusVisualState decayState = decayTarget.取状态(decayId);
                        // Only a status the entity already has is updated; a decay for an unknown
                        // status is ignored.
                        if (decayState == null)
                            break;
                        decayState.回合 = decayDuration;
                        // The entity is told about the change after its round count is written.
                        decayTarget.通知状态变化();
                        break;
                }
            }
        }

        /// <summary>
        /// Does nothing before Init.
        /// </summary>
        public void RemoveStatus(int unitId, string statusId)
            => _serverTimeline?.RemoveStatus(unitId, statusId);

        /// <summary>
        /// 将时间轴状态与服务端当前状态名集合同步。
        /// </summary>
        public void SyncAuthoritativeStatuses(int unitId, IReadOnlySet<string> activeStatusNames)
            => _serverTimeline?.SyncAuthoritativeStatuses(unitId, activeStatusNames);

        // ==================== 控制事件处理 ====================

        /// <summary>ATB 快照 → 推进条回调。</summary>
        private void HandleAtbSnapshot(BattleEvent ev)
        {
            // Parsing is skipped when no listener is bound.
            if (_atbSnapshotCallback == null && _atbSnapshotDetailedCallback == null) return;
            Dictionary<int, float> progress;
            if (ev.Fields.TryGetValue("all_units_progress", out var p))
            {
                // A missing map gives an empty dictionary instead of null, so listeners can always
                // look units up.
                progress = ParseUnitMap<float>(p, ConvertFloat, je =>
                    je.ValueKind == JsonValueKind.Number ? je.GetSingle() : null);
            }
            else
            {
                progress = new Dictionary<int, float>();
            }
            // 与 all_units_progress 并行的整数级行动计数映射；字段缺失时为空字典。
            Dictionary<int, int> actionCount;
            if (ev.Fields.TryGetValue("all_units_action_count", out var ac))
            {
                actionCount = ParseUnitMap<int>(ac, ConvertInt, je =>
                    je.ValueKind == JsonValueKind.Number ? je.GetInt32() : null);
            }
            else
            {
                actionCount = new Dictionary<int, int>();
            }
            // Each optional scalar is null when its field is missing or is not numeric, for
            // example a string.
            float? crossedBreakpoint = ev.Fields.TryGetValue("crossed_breakpoint", out var cb) ? ConvertFloat(cb) : null;
            int? crossedUnitId = ev.Fields.TryGetValue("crossed_unit_id", out var cu) ? ConvertInt(cu) : null;
            int? completedActorId = ev.Fields.TryGetValue("completed_actor_id", out var co) ? ConvertInt(co) : null;
            // The detailed listener gets the extra completed-actor id and runs before the plain
            // listener.
            _atbSnapshotDetailedCallback?.Invoke(progress, actionCount, crossedBreakpoint, crossedUnitId, completedActorId);
            _atbSnapshotCallback?.Invoke(progress, actionCount, crossedBreakpoint, crossedUnitId);
        }

        /// <summary>
        /// 统一处理带 reason 的 unit_removed：
        /// captured / escaped / wave_cleared / mechanism_escape / twin_both_killed / sacrificed / unsummoned
        /// 释放时间轴视觉并隐藏实体；除 captured 外还触发宠物离场回调。
        /// 之后总是通知 unitRemovedCallback。
        /// </summary>
        private void HandleUnitRemoved(BattleEvent ev)
        {
            // An unparsable id returns before the removed-unit callback, so no listener hears
            // about it.
            if (!int.TryParse(GetStr(ev, "unit_id"), out var rmId)) return;
            var reason = GetStr(ev, "reason");
            // Only these reasons release and hide the visual. Other reasons, such as a plain
            // death, leave the entity as it is but still reach the callback below.
            if (reason is "captured" or "escaped" or "wave_cleared" or "mechanism_escape" or "twin_both_killed" or "sacrificed" or "unsummoned")
            {
                _serverTimeline?.ReleaseUnitOnLeaveField(rmId);
                var rmEntity = _unitResolver?.Invoke(rmId);
                // The entity may already be freed, so it is checked with IsInstanceValid before it
                // is hidden.
                if (rmEntity != null && GodotObject.IsInstanceValid(rmEntity))
                    rmEntity.Visible = false;
                // 宠物离场清理：captured 以外的离场都交给场景端回调。
                if (reason != "captured")
                    _petLeaveFieldRemoveCallback?.Invoke(rmId);
            }
            _unitRemovedCallback?.Invoke(rmId);
        }

        /// <summary>
        /// 解析 reveal_info 事件 → 调用 Feedback.ShowBattleRevealInfo。
        /// for_unit 是玩家友方单位 id（鉴定者）；敌方或宠物鉴定者忽略。
        /// </summary>
        private void HandleRevealInfo(BattleEvent ev)
        {
            var forUnit = GetInt(ev, "for_unit");
            // A non-positive for_unit is never resolved, so the event is dropped.
            var viewer = forUnit > 0 ? _unitResolver?.Invoke(forUnit) : null;
            if (viewer == null || viewer.IsEnemy || viewer.IsPet) return;
            var wuxing = GetStr(ev, "wuxing");
            // Accepts a numeric value first, then the text form of the field, for example "3"; a
            // missing or unparsable value gives null.
            int? remaining = ev.Fields.TryGetValue("remaining_items", out var ri) ? (ConvertInt(ri) ?? (int.TryParse(ri?.ToString(), out var rii) ? rii : null)) : null;
            Feedback.ShowBattleRevealInfo(
                GetStr(ev, "target_name"),
                GetInt(ev, "hp"), GetInt(ev, "mp"), GetInt(ev, "rage"),
                string.IsNullOrEmpty(wuxing) ? null : wuxing,
                remaining);
        }

        // ==================== 工具方法 ====================

        private static Dictionary<int, T> ParseUnitMap<T>(object raw, Func<object, T?> convertScalar, Func<JsonElement, T?> convertJson) where T : struct
        {
            var result = new Dictionary<int, T>();
            switch (raw)
            {
                // A typed dictionary is copied into a new one, so the caller never gets the
                // event's own instance.
                case Dictionary<int, T> typed:
                    foreach (var kv in typed) result[kv.Key] = kv.Value;
                    break;
                case Dictionary<string, object> dict:
                    foreach (var kv in dict)
                    {
                        if (!int.TryParse(kv.Key, out var unitId)) continue;
                        var value = convertScalar(kv.Value);
                        if (value.HasValue) result[unitId] = value.Value;
                    }
                    break;
                case JsonElement json when json.ValueKind == JsonValueKind.Object:
                    foreach (var item in json.EnumerateObject())
                    {
                        if (!int.TryParse(item.Name, out var unitId)) continue;
                        var value = convertJson(item.Value);
                        if (value.HasValue) result[unitId] = value.Value;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Integer and decimal inputs are widened or cast to float; strings and non-numeric JSON
        /// give null.
        /// </summary>
        private static float? ConvertFloat(object v) => v switch
        {
            double d => (float)d,
            float f => f,
            int i => i,
            long l => l,
            decimal m => (float)m,
            JsonElement je when je.ValueKind == JsonValueKind.Number => je.GetSingle(),
            _ => null,
        };

        /// <summary>
        /// Floating inputs are truncated toward zero by the cast, for example 2.9 becomes 2 and
        /// -1.5 becomes -1.
        /// </summary>
        private static int? ConvertInt(object v) => v switch
        {
            int i => i,
            long l => (int)l,
            double d => (int)d,
            float f => (int)f,
            decimal m => (int)m,
            JsonElement je when je.ValueKind == JsonValueKind.Number => je.GetInt32(),
            _ => null,
        };

        /// <summary>
        /// Strings come back unchanged, other values through ToString, and a missing or null field
        /// gives an empty string, so callers never get null.
        /// </summary>
        private static string GetStr(BattleEvent ev, string key) =>
            ev.Fields.TryGetValue(key, out var val) ? val as string ?? val?.ToString() ?? "" : "";

        private static int GetInt(BattleEvent ev, string key)
        {
            if (!ev.Fields.TryGetValue(key, out var val)) return 0;
            var converted = ConvertInt(val);
            // Falls back to parsing the text form, so "12" gives 12, while "abc" or a missing
            // field gives 0.
            return converted ?? (int.TryParse(val?.ToString(), out var parsed) ? parsed : 0);
        }

        private static double GetDbl(BattleEvent ev, string key)
        {
            if (!ev.Fields.TryGetValue(key, out var val)) return 0;
            // Values that are not double or float are parsed from their text form, and the result
            // is 0 when that fails.
            return val switch
            {
                double d => d,
                float f => f,
                _ => double.TryParse(val?.ToString(), out var d2) ? d2 : 0,
            };
        }

        /// <summary>
        /// 开战时间轴合播：把所有开战时间轴合并为一条并以加速倍率一次播完，
        /// 同一单位的 init 进场只保留第一条；控制类事件流在时间轴播完后依次处理。
        /// </summary>
        public async Task PlayOpeningCastBatchAsync(
            IReadOnlyList<BattleEventStream> streams, float speedMultiplier = 2.0f)
        {
            // An empty batch returns before IsPlaying is set.
            if (streams.Count == 0) return;
            IsPlaying = true;
            try
            {
                var timelineStreams = new List<ActionTimeline>();
                var controlStreams = new List<BattleEventStream>();
                // Every stream is sorted into a list before anything plays, so a rejected stream
                // throws before any playback starts.
                foreach (var stream in streams)
                {
                    var timelineEvent = stream.Events.SingleOrDefault(ev => ev.Type == "server_timeline");
                    if (timelineEvent != null)
                    {
                        var raw = timelineEvent.Fields["timeline"];
                        // The field may already be a typed timeline. A JsonElement is read from
                        // its raw text, and any other object is serialized first.
                        if (raw is not ActionTimeline timeline)
                        {
                            var json = raw is JsonElement raw_je ? raw_je.GetRawText() : JsonSerializer.Serialize(raw);
                            timeline = JsonSerializer.Deserialize<ActionTimeline>(json);
                        }
                        timelineStreams.Add(timeline);
                    }
                    else if (stream.Events.All(IsControlEvent))
                    {
                        controlStreams.Add(stream);
                    }
                    else
                    {
                        var types = string.Join(",", stream.Events.Select(ev => ev.Type).Distinct());
                        throw new InvalidOperationException($"[BattlePlaybackRouter.OpeningCast] 收到未编译为 server_timeline 的开战旧表现流: types=[{types}]");
                    }
                }

                // Timelines play before the control streams so that units are spawned before ATB,
                // removal or message events refer to them.
                if (timelineStreams.Count > 0)
                {
                    var merged = MergeOpeningTimelines(timelineStreams);
                    await PlayMergedOpeningTimelineAsync(merged, speedMultiplier);
                }
                // Control streams run in their input order and are not sped up.
                foreach (var stream in controlStreams)
                    PlayControlStream(stream);
            }
            finally
            {
                IsPlaying = false;
            }
        }

        /// <summary>
        /// Needs at least one timeline, because it reads the first sequence number and the longest
        /// duration.
        /// </summary>
        internal static ActionTimeline MergeOpeningTimelines(IReadOnlyList<ActionTimeline> timelineStreams)
        {
            var seenInitUnits = new HashSet<int>();
            var mergedOps = new List<(TimelineOp Op, int InitOrder, int StreamIdx, int OpIdx)>();

            for (int s = 0; s < timelineStreams.Count; s++)
            {
                var tl = timelineStreams[s];
                for (int o = 0; o < tl.Ops.Count; o++)
                {
                    var op = tl.Ops[o];
                    // Cast notices are dropped from the merged opening.
                    if (op.Op == "cast_notice") continue;

                    bool isInit = op.Op == "anim"
                        && op.Fields.TryGetValue("initialize", out var initEl)
                        && initEl.ValueKind == JsonValueKind.True;

                    // Streams are read in order, so the first stream's init animation for a unit
                    // is kept and later ones are dropped. An init op without a numeric unit is
                    // always kept.
                    if (isInit && op.Fields.TryGetValue("unit", out var uidEl)
                        && uidEl.ValueKind == JsonValueKind.Number)
                    {
                        if (!seenInitUnits.Add(uidEl.GetInt32())) continue;
                    }

                    // 合播时每个 stream 的 fx/sfx handle 都带唯一前缀 "openN:"，
                    // 避免不同 stream 的同名 handle 互相顶替或被错误停止。
                    TimelineOp outOp = op;
                    bool isHandleOp = op.Op is "fx" or "fx_stop" or "sfx" or "sfx_stop";
                    if (isHandleOp && op.Fields.TryGetValue("handle", out var hEl)
                        && hEl.ValueKind == JsonValueKind.String)
                    {
                        // For example, handle "aura" in stream 1 becomes "open1:aura".
                        var handleStr = $"open{s}:{hEl.GetString()}";
                        // The fields are copied into a new op, so the input timeline is never
                        // changed.
                        var newFields = new Dictionary<string, JsonElement>(op.Fields, StringComparer.Ordinal);
                        newFields["handle"] = JsonSerializer.SerializeToElement<string>(handleStr);
                        outOp = new TimelineOp { T = op.T, Op = op.Op, Fields = newFields };
                    }

                    // The init flag becomes a sort key, so init ops play before other ops that
                    // share their time.
                    mergedOps.Add((outOp, isInit ? 0 : 1, s, o));
                }
            }

            // The ordering is by time, then init first, then stream index, then original position.
            // For example, stream 1's non-init op at T=0 plays after stream 0's init op at T=0 and
            // before any op at T=100.
            var sorted = mergedOps
                .OrderBy(e => e.Op.T)
                .ThenBy(e => e.InitOrder)
                .ThenBy(e => e.StreamIdx)
                .ThenBy(e => e.OpIdx)
                .Select(e => e.Op)
                .ToList();

            return new ActionTimeline
            {
                ActionSeq = timelineStreams[0].ActionSeq,
                Duration = timelineStreams.Max(t => t.Duration),
                Ops = sorted,
            };
        }

        private async Task PlayMergedOpeningTimelineAsync(ActionTimeline timeline, float speedMultiplier)
        {
            // The speed is put back to 1, not to its earlier value, even when playback throws.
            _serverTimeline.SpeedMultiplier = speedMultiplier;
            try
            {
                await _serverTimeline.PlayAsync(timeline);
            }
            finally
            {
                _serverTimeline.SpeedMultiplier = 1f;
            }
        }

        public void BeginBattleSession(string battleId)
        {
            // Unlike EnsureWave9ABattleSession, this always restarts the session, even for the
            // same id, and a blank id is passed on as null.
            _activeBattleId = string.IsNullOrWhiteSpace(battleId) ? null : battleId.Trim();
            _serverTimeline?.BeginBattleSession(_activeBattleId);
        }

        private void EnsureWave9ABattleSession(string battleId)
        {
            if (_serverTimeline == null || string.IsNullOrWhiteSpace(battleId))
                return;
            var normalized = battleId.Trim();
            // Uses an ordinal match on the trimmed id, so " b1 " and "b1" count as the same
            // session and are not restarted.
            if (string.Equals(_activeBattleId, normalized, StringComparison.Ordinal))
                return;
            _activeBattleId = normalized;
            _serverTimeline.BeginBattleSession(normalized);
        }

        /// <summary>
        /// 消费服务端初始视觉快照。
        /// </summary>
        public bool TryConsumeBootstrapVisualSnapshot()
            => _serverTimeline != null && _serverTimeline.TryConsumeBootstrapVisualSnapshot();

        /// <summary>
        /// Returns false before Init or for a unit the timeline does not mark as terminal.
        /// </summary>
        public bool IsUnitTerminal(int unitId)
            => _serverTimeline != null && _serverTimeline.IsUnitTerminal(unitId);

        /// <summary>
        /// 在战斗彻底退出时调用，清掉同场残留状态。
        /// </summary>
        public void ClearAllWave9AStates()
        {
            _serverTimeline?.ClearAllWave9AStates();
            // The id is reset so that the next stream or snapshot opens a new session.
            _activeBattleId = null;
        }

        /// <summary>
        /// 服务端权威的离场事实由渲染器释放视觉。
        /// </summary>
        public void ReleaseUnitOnLeaveField(int unitId)
            => _serverTimeline?.ReleaseUnitOnLeaveField(unitId);

        /// <summary>
        /// 将服务端权威死亡同步到时间轴视觉。
        /// </summary>
        public void ApplyAuthoritativeDeath(int unitId)
            => _serverTimeline?.ApplyAuthoritativeDeath(unitId);

        /// <summary>
        /// 将服务端权威复活同步到时间轴视觉。
        /// </summary>
        public void ApplyAuthoritativeRevive(int unitId)
            => _serverTimeline?.ApplyAuthoritativeRevive(unitId);
    }
}
