/*
 * Plays a parsed war-script command list as a small animated battle on its own canvas layer,
 * running one command at a time. PlayAsync resets all per-play state, builds the stage and turns
 * on per-frame processing. StepSimulation, driven by _Process or by tests, advances unit motions
 * and frame animation, counts down the current command's hold, then lets AdvanceCommandQueue run
 * commands until one returns a positive hold. Handlers share the unit dictionary and the motion
 * list; attacks, guards and escapes queue motions whose impact callbacks later apply damage,
 * defeat and removal. Every way of ending, whether completion, End, Stop, Abort, replacement or
 * leaving the tree, goes through CompleteAndCleanup, which tears down the stage and signals the
 * task, the callback and the event.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using DORSAREN.UI.OfficialKit;
using Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 指令剧本 DSL 的**轻量战中演武器**（WarScript Player）。
///
/// <para>
/// 依次执行 <c>WarScriptDocument</c> 中的命令：单位出场 → 排兵布阵 → 发言 → 攻击 / 施法 / 防御 / 保护 / 逃跑
/// → 被击败离场 → 回合推进 → 结束。每条命令返回一段节拍时长，由 <see cref="StepSimulation"/> 按帧推进。
/// </para>
/// <para>
/// 舞台极简：战斗层 CanvasLayer(85) + 一个 Node2D 舞台 + 按 unitId 维护的单位
/// （官方模型 + 名字 + 发言气泡 + 伤害数字），并可按命令播放 WDF 特效。
/// </para>
/// </summary>
public partial class WarScriptPlayer : Node
{
    #region State

    /// <summary>
    /// The document being played. It is null before the first PlayAsync and stays set after
    /// playback ends, so WarScriptId keeps reporting the last script.
    /// </summary>
    private WarScriptDocument _document;
    private int _heroShapeId;
    private string _heroName = "少侠";
    /// <summary>
    /// Index of the next command to run, not the one currently holding. It is incremented before
    /// the command executes, so after the first command runs it is 1.
    /// </summary>
    private int _commandIndex;
    /// <summary>
    /// Seconds left before the queue may advance. It is set from a command's returned hold and
    /// counted down in StepSimulation; time that overshoots zero in a frame is dropped, not carried
    /// into the next hold.
    /// </summary>
    private double _stepRemainSec;
    /// <summary>
    /// Re-entrancy flag, set only while CompleteAndCleanup runs. Callbacks fired during cleanup
    /// that call Stop or Abort return immediately, and StepSimulation and the queue loop bail out
    /// while it is set.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// Completion source for the current PlayAsync task. It is cleared before it is resolved, so
    /// each play's task gets exactly one result.
    /// </summary>
    private TaskCompletionSource<string> _playTcs;
    private Action<string> _onCompleted;
    private CanvasLayer _stageLayer;
    private Node2D _stageRoot;
    private OfficialNineSlice _bannerShell;
    private OfficialRichText _bannerLabel;

    /// <summary>
    /// Live stage units keyed by the script's unit ID. A re-added ID replaces its entry, and
    /// removed or escaped units leave the map, so a command naming a missing ID silently does
    /// nothing.
    /// </summary>
    private readonly Dictionary<int, StageUnit> _units = new Dictionary<int, StageUnit>();
    /// <summary>
    /// Pending guard, attack and escape movements. The list is stepped backwards each frame so
    /// finished entries can be removed in place.
    /// </summary>
    private readonly List<ActiveMotion> _motions = new List<ActiveMotion>();
    /// <summary>
    /// WDF effect players spawned by ScreenCapEffect, kept so that an Oper=1 command or cleanup can
    /// stop and free all of them.
    /// </summary>
    private readonly List<OfficialFramePlayer> _activeFxPlayers = new List<OfficialFramePlayer>();
    /// <summary>
    /// One token per non-null command executed, unknown kinds included. It survives cleanup and is
    /// cleared only by the next PlayAsync.
    /// </summary>
    private readonly List<string> _executedTrace = new List<string>();
    /// <summary>
    /// IDs removed by defeat, escape or delete, in order. A unit replaced by a re-add with the same
    /// ID is not recorded, and an ID can appear twice if it is added and removed again.
    /// </summary>
    private readonly List<int> _removedUnitIds = new List<int>();

    #endregion

    #region Node Lifecycle

    public bool IsPlaying { get; private set; }
    /// <summary>
    /// Reports 0 when nothing has been played.
    /// </summary>
    public int WarScriptId => _document?.WarScriptId ?? 0;
    public int CurrentCommandIndex => _commandIndex;
    public int ExecutedCommandCount => _executedTrace.Count;
    public IReadOnlyList<string> ExecutedCommandTrace => _executedTrace;
    public int ActiveUnitCount => _units.Count;
    public int RemovedUnitCount => _removedUnitIds.Count;
    public IReadOnlyList<int> RemovedUnitIds => _removedUnitIds;
    /// <summary>
    /// Starts at 1 on each play and only moves forward, through NextTurn.
    /// </summary>
    public int CurrentTurn { get; private set; }
    public int AlliedLineup { get; private set; }
    public int EnemyLineup { get; private set; }
    public int FightType { get; private set; }
    public double ElapsedSec { get; private set; }
    /// <summary>动作改用 OfficialModelLoader 后的调用次数。</summary>
    public int OfficialModelLoaderCallCount { get; private set; }
    public string LastFinishReason { get; private set; } = string.Empty;
    public string LastSpokenText { get; private set; } = string.Empty;
    /// <summary>
    /// True when no stage layer exists or Godot has already freed it. _ExitTree uses this to catch
    /// a stage left behind even when nothing is playing.
    /// </summary>
    public bool IsStageCleanedUp => _stageLayer == null || !GodotObject.IsInstanceValid(_stageLayer);

    /// <summary>
    /// Raised last in CompleteAndCleanup with the finish reason, after the task result and the
    /// per-play callback.
    /// </summary>
    public event Action<string> PlaybackFinished;

    /// <summary>
    /// 战斗执行期完全改走 <see cref="OfficialModelLoader"/> 显式加载官方模型：
    /// 入场先 <c>hero</c>/<c>party:0</c>，怪物等带 shape 的单位用 shape 解析候选键（<c>npc:N</c> / 裸数字…）。
    /// 再 spell_slots：<c>战斗待机</c> → <c>站立</c> → 历史 stand 名。
    /// </summary>
    private static readonly string[] BattleStandSlots = { "战斗待机", "站立", "待机", "stand", "idle" };
    /// <summary>
    /// Each slot list is an ordered preference handed to OfficialModelLoader. Attack, magic and hit
    /// fall back to the standing slot, and die falls back to the hit slot; the battle fallback path
    /// uses only the first entry.
    /// </summary>
    private static readonly string[] BattleAttackSlots = { "攻击", "物理攻击", "attack", "站立" };
    private static readonly string[] BattleMagicSlots = { "施法", "法术", "magic", "cast", "站立" };
    private static readonly string[] BattleHitSlots = { "挨打", "受击", "hit", "站立" };
    private static readonly string[] BattleDieSlots = { "倒地", "死亡", "die", "挨打" };
    private static readonly string[] BattleDefendSlots = { "防御", "defend", "战斗待机", "站立" };
    private static readonly string[] BattleWalkSlots = { "跑去", "行走", "walk", "run", "站立" };

    /// <summary>
    /// 战斗单位在 Official 模型中的候选键：
    /// 主角（shape=0）→ <c>hero</c> / <c>party:0</c>；
    /// 怪物 / NPC（shape>0）→ <c>npc:N</c>、裸数字、<c>shape:N</c>，以及替身造型的 <c>npc:N</c> / 裸数字。
    /// </summary>
    private List<string> BuildCandidateModelKeys(StageUnit unit)
    {
        // Keys are tried in list order, so earlier ones win. An allied unit with shape 0 yields
        // hero, party:0, npc:1, because the repeated hero keys are dropped. An enemy with shape
        // 2001 yields npc:2001, 2001, shape:2001, plus the substitute keys when the lookup returns
        // a different positive shape. An allied unit with shape 5 gets its shape keys first and
        // the hero keys after them.
        var keys = new List<string>(8);
        if (unit.IsAllied && unit.ShapeId <= 0)
        {
            AddKey("hero",     ref keys);
            AddKey("party:0",  ref keys);
        }
        if (unit.ShapeId > 0)
        {
            AddKey($"npc:{unit.ShapeId}", ref keys);
            AddKey(unit.ShapeId.ToString(CultureInfo.InvariantCulture), ref keys);
            AddKey($"shape:{unit.ShapeId}", ref keys);
            // The substitute lookup also takes the unit's name, so renaming a unit through Change
            // can alter its keys even when the shape stays the same.
            int sub = MovieScriptConstants.ResolveSubstituteFullActionShape(unit.ShapeId, unit.Name);
            if (sub > 0 && sub != unit.ShapeId)
            {
                AddKey($"npc:{sub}", ref keys);
                AddKey(sub.ToString(CultureInfo.InvariantCulture), ref keys);
            }
        }
        // 兜底：己方单位再试一次主角键。
        if (unit.IsAllied)
        {
            AddKey("hero",    ref keys);
            AddKey("party:0", ref keys);
            AddKey("npc:1",   ref keys);
        }

        return keys;
    }

    private static void AddKey(string k, ref List<string> keys)
    {
        // Blank keys are skipped, and duplicates are compared ordinally. The first position of a
        // key is kept, so the priority order the caller built survives.
        if (string.IsNullOrWhiteSpace(k)) return;
        if (keys.Contains(k, StringComparer.Ordinal)) return;
        keys.Add(k);
    }

    /// <summary>
    /// Builds a fresh map on each call from live units only, so removed units are absent. The
    /// status set is copied into an array, so later SetStatus commands don't alter a snapshot
    /// already taken.
    /// </summary>
    public IReadOnlyDictionary<int, WarScriptUnitSnapshot> CaptureUnitSnapshots()
    {
        var map = new Dictionary<int, WarScriptUnitSnapshot>(_units.Count);
        foreach (var kv in _units)
        {
            var u = kv.Value;
            map[kv.Key] = new WarScriptUnitSnapshot(
                u.UnitId, u.ShapeId, u.Name, u.IsAllied, u.Place, u.IsAlive,
                u.IsDefending, u.ProtectTargetId, u.CurrentAction,
                u.LastDamageTaken, u.LastSpokenText, u.HasRealModel,
                u.ResolvedModelKey, u.ActiveStatuses.ToArray());
        }
        return map;
    }

    /// <summary>
    /// Builds the same snapshot as CaptureUnitSnapshots, for one unit. It returns false with a null
    /// snapshot when the ID isn't on stage.
    /// </summary>
    public bool TryGetUnitSnapshot(int unitId, out WarScriptUnitSnapshot snapshot)
    {
        if (_units.TryGetValue(unitId, out var u))
        {
            snapshot = new WarScriptUnitSnapshot(
                u.UnitId, u.ShapeId, u.Name, u.IsAllied, u.Place, u.IsAlive,
                u.IsDefending, u.ProtectTargetId, u.CurrentAction,
                u.LastDamageTaken, u.LastSpokenText, u.HasRealModel,
                u.ResolvedModelKey, u.ActiveStatuses.ToArray());
            return true;
        }
        snapshot = null;
        return false;
    }

    /// <summary>
    /// The returned task resolves with the finish reason. That is completed, replaced or exit_tree,
    /// or the reason given to Stop or Abort, whose defaults are stopped and aborted.
    /// </summary>
    public Task<string> PlayAsync(
        WarScriptDocument document,
        int heroShapeId = 0,
        string heroName = "",
        Action<string> onCompleted = null)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        // A running play is ended with reason replaced before any field is overwritten, so its
        // task, callback and event fire with the old play's values.
        if (IsPlaying) Stop("replaced");

        _document = document;
        _heroShapeId = heroShapeId;
        // A blank hero name falls back to the default. The name and shape are used by QuickAdd
        // units that don't give their own Name or Shape.
        _heroName = string.IsNullOrWhiteSpace(heroName) ? "少侠" : heroName.Trim();
        _commandIndex = 0;
        _stepRemainSec = 0;
        ElapsedSec = 0;
        CurrentTurn = 1;
        AlliedLineup = 0;
        EnemyLineup = 0;
        FightType = 0;
        LastFinishReason = string.Empty;
        LastSpokenText = string.Empty;
        OfficialModelLoaderCallCount = 0;

        _executedTrace.Clear();
        _removedUnitIds.Clear();
        _finishing = false;
        _onCompleted = onCompleted;

        // Continuations run asynchronously, so awaiting code never runs inside CompleteAndCleanup
        // while it is tearing down. This includes an empty document, which completes before
        // PlayAsync returns.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _playTcs = tcs;
        IsPlaying = true;
        // The stage is rebuilt here because the cleanup of any previous play freed it and nulled
        // the fields.
        EnsureStageBuilt();
        SetProcess(true);

        // With no commands the play completes at once, and the returned task is already finished.
        if (_document.Commands == null || _document.Commands.Count == 0)
        {
            CompleteAndCleanup("completed");
            return tcs.Task;
        }

        // Runs the first commands synchronously so the opening beat starts without waiting for a
        // frame.
        AdvanceCommandQueue();
        return tcs.Task;
    }

    /// <summary>
    /// Leaving the tree mid-play resolves the task with exit_tree instead of leaving awaiters
    /// hanging. The stage check also covers a layer that outlived a play.
    /// </summary>
    public override void _ExitTree()
    {
        if (IsPlaying || !IsStageCleanedUp)
            CompleteAndCleanup("exit_tree");
        base._ExitTree();
    }

    /// <summary>
    /// Lets tests drive the same step as _Process with a chosen delta. It still does nothing when
    /// not playing.
    /// </summary>
    public void StepClockForTest(double deltaSec) => StepSimulation(deltaSec);

    /// <summary>
    /// Stop and Abort differ only in their default reason. Both go through the same cleanup, and
    /// both replace a blank reason with the default.
    /// </summary>
    public void Stop(string reason = "stopped")
    {
        CompleteAndCleanup(string.IsNullOrWhiteSpace(reason) ? "stopped" : reason);
    }

    public void Abort(string reason = "aborted")
    {
        CompleteAndCleanup(string.IsNullOrWhiteSpace(reason) ? "aborted" : reason);
    }

    #endregion

    #region Simulation

    /// <summary>
    /// PlayAsync enables processing and cleanup disables it; the IsPlaying check covers frames that
    /// arrive in between.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsPlaying) return;
        StepSimulation(delta);
    }

    /// <summary>
    /// 可直接调用的"模拟一步"：测试和未来适配器都可以驱动这里。
    /// 逻辑：
    /// 1. 推进单位动效（位移 / 弹起）；
    /// 2. 推进单位常驻状态（chat / damage 计时）；
    /// 3. 若 _stepRemainSec > 0 则继续等待；否则连续处理指令直到下一条需要阻塞的指令
    ///    或播放结束（最多连续 64 条以免死循环）。
    /// </summary>
    public void StepSimulation(double deltaSec)
    {
        // Deltas that are zero, negative, NaN or infinite are ignored entirely, so they neither
        // advance ElapsedSec nor count down holds.
        if (!IsPlaying || _finishing || deltaSec <= 0 || !double.IsFinite(deltaSec)) return;
        ElapsedSec += deltaSec;

        // Motions step before the command queue. When a motion ends in the same frame as the hold,
        // its impact or removal lands before the next command reads the unit dictionary.
        StepActiveMotions(deltaSec);
        StepUnitsVisuals(deltaSec);

        // Example: a 0.12 s spawn hold with 0.05 s frames runs out on the third frame (0.12, 0.07,
        // 0.02, then -0.03). The queue advances in that same frame and the leftover 0.03 s is
        // discarded.
        if (_stepRemainSec > 0)
        {
            _stepRemainSec -= deltaSec;
            if (_stepRemainSec > 0) return;
        }

        AdvanceCommandQueue();
    }

    private void AdvanceCommandQueue()
    {
        // Also covers a call made after cleanup has already run.
        if (!IsPlaying || _finishing || _document?.Commands == null) return;

        // Caps how many commands one call can run, and null entries use up the cap too. If the cap
        // is reached with commands left, the hold is still zero, so the next StepSimulation
        // resumes from _commandIndex.
        const int guard = 64;
        int guardCount = 0;
        while (IsPlaying && !_finishing && _commandIndex < _document.Commands.Count && guardCount++ < guard)
        {
            // The index advances before the command executes, so a command that ends playback is
            // not run again.
            var cmd = _document.Commands[_commandIndex++];
            if (cmd == null) continue;

            // A command whose Kind wasn't set at parse time gets a second lookup from its raw
            // name. If that also fails, it runs as Unknown and takes the default short beat.
            var kind = cmd.Kind != WarScriptCommandKind.Unknown
                ? cmd.Kind
                : (WarScriptDslParser.TryResolveCommandKind(cmd.Cmd, out var resolved) ? resolved : WarScriptCommandKind.Unknown);
            // 未知命令也要入记录 → 让 Coverage 报告知道"解析时被吞掉的词汇"。
            double hold = ExecuteCommand(cmd, kind);
            // The token is added even when the command ended playback, so the trace includes End.
            _executedTrace.Add(WarScriptDslParser.ToCommandToken(kind));
            // Once a command has finished playback, return without touching the hold.
            if (!IsPlaying || _finishing) return;
            if (hold > 0)
            {
                _stepRemainSec = hold;
                return;
            }
        }

        // Completion after the last command also needs the hold to be spent, so the final
        // command's beat plays out before the stage is torn down. This is reached from
        // StepSimulation once that hold hits zero.
        if (IsPlaying && !_finishing && _commandIndex >= _document.Commands.Count && _stepRemainSec <= 0)
            CompleteAndCleanup("completed");
    }

    /// <summary>
    /// 战斗舞台节拍常量：把"一次完整攻击 / 施法"的时间显式写出来，
    /// 作者通过 <c>WaitTime Seconds=</c> 加**附加停顿**，而不会把已有节拍再叠 0.X 秒。
    ///
    /// 设计原则：
    /// - 动作基础时长 = 离开原位 + 接触目标闪现 + 回原位；
    /// - 附加停顿再从作者 <c>Seconds=</c> / <c>WaitFrame=</c> 读取，最短 0.01s。
    /// </summary>
    private const double DefaultFrameIntervalSec = 0.085;

    /// <summary>开场 / 批量铺排每条命令的节拍。</summary>
    private const double StartStepSec = 0.15;
    /// <summary>
    /// Beats for spawning, deleting and changing turns. Several units added in a row each still
    /// cost 0.12 s.
    /// </summary>
    private const double SpawnStepSec = 0.12;
    private const double DelStepSec = 0.1;
    private const double TurnStepSec = 0.1;

    /// <summary>单次攻击基础占位（冲到被击者 → 闪现 → 回原位）。</summary>
    private const double AttackBaseStepSec = 0.65;
    /// <summary>连击（Series > 0）每多一段额外多占 0.22s。</summary>
    private const double AttackSeriesExtraSec = 0.22;
    /// <summary>施法节拍 ≥ 单次攻击：要呈现双手 cast + 特效播放。</summary>
    private const double MagicStepSec = 0.75;
    /// <summary>防御 / 保护坐姿切换。</summary>
    private const double DefendStepSec = 0.3;
    private const double ProtectStepSec = 0.35;
    /// <summary>Escape = 跑离开战场。</summary>
    private const double EscapeStepSec = 0.45;
    /// <summary>对成员加/减 BUFF / DEBUFF 的无闪烁节拍。</summary>
    private const double ItemStepSec = 0.4;
    /// <summary>Chat（战中发言）：给气泡"读一句话"的时间。</summary>
    private const double ChatStepSec = 0.85;
    /// <summary>
    /// Beats for an appearance change and for a status change.
    /// </summary>
    private const double ChangeStepSec = 0.25;
    private const double SetStatusStepSec = 0.2;
    /// <summary>Animation（战中演武专属）的默认节拍。</summary>
    private const double AnimationStepSec = 0.35;

    private double ExecuteCommand(WarScriptCommand cmd, WarScriptCommandKind kind)
    {
        // Each case returns the hold in seconds before the next command runs. Handlers that start
        // a motion return that motion's duration, so it finishes within its own beat.
        switch (kind)
        {
            // ===== 战前 / 战斗执行 集合 =====
            case WarScriptCommandKind.PlayWar:
                // Lineup and fight type are only stored and exposed as properties; no handler here
                // reads them.
                AlliedLineup = cmd.GetInt("Alineup", 0);
                EnemyLineup = cmd.GetInt("Elineup", 0);
                FightType = cmd.GetInt("FightType", 0);
                // Clears units and pending motions but keeps effects and the banner, so a second
                // PlayWar in one script starts a fresh lineup.
                ClearStageUnitsOnly();
                UpdateBanner("战中演武 · " + (_document?.Name ?? "WarScript"));
                return StartStepSec;

            case WarScriptCommandKind.TeachWord:    // LoadActor 对应（SpawnUnit）
            {
                HandleAddUnit(cmd, isQuickAdd: false);
                return SpawnStepSec;
            }

            case WarScriptCommandKind.MakeSpriteAdd:    // QuickAdd：AddUnit 的轻量别名
            {
                HandleAddUnit(cmd, isQuickAdd: true);
                return SpawnStepSec;
            }

            case WarScriptCommandKind.ClrAllSprite:     // DelUnit 对应（.ClrAllSprite）
            {
                // ID takes precedence over TargetID. With neither given the ID is 0, which matches
                // no unit unless one was added as 0, and the command only spends its beat.
                int delId = cmd.GetInt("ID", cmd.GetInt("TargetID", 0));
                RemoveUnitById(delId, recordRemoval: true);
                return DelStepSec;
            }

            case WarScriptCommandKind.NextTurn:
            {
                // The turn only moves forward. From turn 3, Turn=1 gives 4 and Turn=7 gives 7;
                // with no Turn argument the turn becomes 4.
                CurrentTurn = Math.Max(CurrentTurn + 1, cmd.GetInt("Turn", CurrentTurn + 1));
                // Defend and guard states last only until the next turn.
                foreach (var u in _units.Values)
                {
                    u.IsDefending = false;
                    u.ProtectTargetId = 0;
                }
                return TurnStepSec;
            }

            case WarScriptCommandKind.Attack:
                return HandleAttack(cmd);

            case WarScriptCommandKind.MagAttack:
                return HandleMagic(cmd);

            case WarScriptCommandKind.Warding:      // Defend：防御架势
            {
                // The defend flag is only state for snapshots; the pose itself comes from the
                // defend slot list.
                int defId = cmd.GetInt("ID", cmd.GetInt("AttackID", 0));
                if (_units.TryGetValue(defId, out var defUnit))
                {
                    defUnit.IsDefending = true;
                    LoadUnitActionViaOfficialLoader(defUnit, "defend", BattleDefendSlots);
                }
                return DefendStepSec;
            }

            case WarScriptCommandKind.GuardFor:     // BackUpSprite：保护单位
            {
                // The protector ID is looked up in the order ID, ProtectID, ProtectorID. The guard
                // target is recorded even if that unit isn't on stage, but the protector only
                // steps toward it when it is.
                int protId = cmd.GetInt("ID", cmd.GetInt("ProtectID", cmd.GetInt("ProtectorID", 0)));
                int victimId = cmd.GetInt("TargetID", cmd.GetInt("VictimID", 0));
                if (_units.TryGetValue(protId, out var protectorUnit))
                {
                    protectorUnit.ProtectTargetId = victimId;
                    if (_units.TryGetValue(victimId, out var guarded))
                    {
                        // The stop point is offset 36 px across and 18 px vertically from the
                        // guarded unit, toward the opposing formation: up-left for allies,
                        // down-right for enemies. The protector stands there during the hold
                        // phase, then returns home.
                        var peak = guarded.HomePos
                            + (protectorUnit.IsAllied
                                ? OfficialSkinPresets.Vec(-36f, -18f)
                                : OfficialSkinPresets.Vec(36f, 18f));
                        EnqueueMotion(protectorUnit, protectorUnit.HomePos, peak, ProtectStepSec,
                            returnHome: true, escapeOffStage: false, onImpact: null);
                    }
                }
                return ProtectStepSec;
            }

            case WarScriptCommandKind.Escape:
            {
                int escId = cmd.GetInt("ID", cmd.GetInt("AttackID", 0));
                if (_units.TryGetValue(escId, out var escapeUnit))
                {
                    // The walk pose stays until the unit is removed, because the escape path never
                    // restores the stand pose.
                    LoadUnitActionViaOfficialLoader(escapeUnit, "walk", BattleWalkSlots);
                    // The 260 by 160 px offset carries allied units toward the lower right and
                    // enemies toward the upper left, away from the other side. Removal happens in
                    // the motion's completion callback and is recorded.
                    var peak = escapeUnit.HomePos
                        + (escapeUnit.IsAllied
                            ? OfficialSkinPresets.Vec(260f, 160f)
                            : OfficialSkinPresets.Vec(-260f, -160f));
                    EnqueueMotion(escapeUnit, escapeUnit.HomePos, peak, EscapeStepSec,
                        returnHome: false, escapeOffStage: true,
                        onImpact: () => RemoveUnitById(escId, recordRemoval: true));
                }
                return EscapeStepSec;
            }

            // UseItem：成员 BUFF / DEBUFF 加载并让头像显示对应动作，不把成员删除。
            case WarScriptCommandKind.UseItem:
            {
                // The source is read from ID, then AttackID. The target falls back to the source,
                // so a self-applied item needs only ID.
                int itemSrc = cmd.GetInt("ID", cmd.GetInt("AttackID", 0));
                int itemTgt = cmd.GetInt("TargetID", cmd.GetInt("VictimID", itemSrc));
                int hpChange = cmd.GetInt("HpChange", cmd.GetInt("Value", 0));
                if (_units.TryGetValue(itemSrc, out var castBuff))
                {
                    LoadUnitActionViaOfficialLoader(castBuff, "magic", BattleMagicSlots);
                }
                // Zero HpChange shows nothing. A positive value shows with a plus and a negative
                // one keeps its own minus, both in green, and the popup stays for its full 0.55 s.
                if (_units.TryGetValue(itemTgt, out var target) && hpChange != 0)
                {
                    target.LastDamageTaken = hpChange;
                    ShowUnitPopup(target, hpChange > 0 ? $"+{hpChange}" : hpChange.ToString(CultureInfo.InvariantCulture), 0x0E7A2B);
                }
                return ItemStepSec;
            }

            case WarScriptCommandKind.Chat:                 // BookSpeak：角色发言气泡
            case WarScriptCommandKind.LegacyTeamTalk:       // LegacyCmd_TeamTalk
            {
                // The speaker is read from ChatID, then ID, then SpeakerID, defaulting to unit 1.
                // When no such unit is on stage, the line goes to the top banner instead.
                int chatId = cmd.GetInt("ChatID", cmd.GetInt("ID", cmd.GetInt("SpeakerID", 1)));
                string text = cmd.GetString("Content", cmd.GetString("Text", string.Empty));
                // Recorded even when the text is empty and even when no unit speaks it.
                LastSpokenText = text;
                if (_units.TryGetValue(chatId, out var speaker))
                {
                    speaker.LastSpokenText = text;
                    // The bubble lasts 1.35 s, longer than the 0.85 s beat, so it can still show
                    // while the next commands run.
                    ShowUnitSpeech(speaker, text, 1.35);
                }
                else
                {
                    UpdateBanner(text);
                }
                return ChatStepSec;
            }

            case WarScriptCommandKind.WaitTime:
            {
                // WaitFrame takes precedence, then Seconds, then Delay, then 0.5, and the value is
                // used as seconds as it stands. A parsable, non-negative Ms overrides all of them:
                // Ms=250 gives 0.25 s.
                double sec = cmd.GetDouble("WaitFrame", cmd.GetDouble("Seconds", cmd.GetDouble("Delay", 0.5)));
                if (cmd.TryGetArg("Ms", out var msRaw) && double.TryParse(msRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) && ms >= 0)
                    sec = ms / 1000.0;
                // Bounds the wait: Seconds=0 becomes 0.01 and Ms=45000 becomes 30.
                return Math.Clamp(sec, 0.01, 30);
            }

            case WarScriptCommandKind.Change:               // LoadSprite：换外观
            {
                int id = cmd.GetInt("ID", 0);
                if (_units.TryGetValue(id, out var unit))
                {
                    // A missing or non-positive shape keeps the current one, and a blank Name
                    // keeps the current name and label.
                    var shape = cmd.GetInt("Shape", cmd.GetInt("ShapeId", unit.ShapeId));
                    if (shape > 0) unit.ShapeId = shape;
                    var name = cmd.GetString("Name", string.Empty);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        unit.Name = name;
                        unit.NameLabel?.SetContent(name);
                    }
                    // Reloading the stand pose rebuilds the candidate keys from the new shape and
                    // name.
                    LoadUnitActionViaOfficialLoader(unit, "stand", BattleStandSlots);
                }
                return ChangeStepSec;
            }

            case WarScriptCommandKind.SetStatus:            // SetUnitSpacialState
            {
                int stId = cmd.GetInt("ID", cmd.GetInt("TargetID", 0));
                // The status is read from Status, then StatusID, then State. Oper 0 removes it and
                // any other value, including the default 1, adds it. The set ignores case and
                // duplicates, so adding Poison twice keeps one entry and removing poison clears
                // it.
                string status = cmd.GetString("Status", cmd.GetString("StatusID", cmd.GetString("State", string.Empty)));
                int oper = cmd.GetInt("Oper", cmd.GetInt("Type", 1));
                if (_units.TryGetValue(stId, out var unit) && !string.IsNullOrWhiteSpace(status))
                {
                    if (oper == 0) unit.ActiveStatuses.Remove(status);
                    else unit.ActiveStatuses.Add(status);
                }
                return SetStatusStepSec;
            }

            case WarScriptCommandKind.IMoveSprite:          // NormalMoveTimes：闪现位移（Animation）
                // Time is divided by 30 and clamped. The default 15 gives 0.5 s, Time=1 gives 0.08
                // after clamping and Time=60 gives 1.5; no unit moves, it is only a hold.
                return Math.Clamp(cmd.GetInt("Time", 15) / 30.0, 0.08, 1.5);

            case WarScriptCommandKind.ScreenCapEffect:  // PlayScreenCapEffect：按 Oper 播/停 WDF 特效
            {
                int oper = cmd.GetInt("Oper", 0);
                // Oper 1 stops and frees every running effect; any other Oper spawns one.
                if (oper == 1)
                {
                    ClearActiveFxPlayers();
                    return 0.05;
                }
                string fxPath = cmd.GetString("Path", "wzife");
                string fxFile = cmd.GetString("Filename", string.Empty);
                // The position defaults to the centre of the game area and is applied in
                // stage-layer coordinates, not relative to the stage root.
                int fxX = cmd.GetInt("X", (int)(UIManager.GAME_W * 0.5f));
                int fxY = cmd.GetInt("Y", (int)(UIManager.GAME_H * 0.5f));
                // Once defaults to on; Once=0 loops until an Oper=1 command or cleanup.
                bool fxOnce = cmd.GetInt("Once", 1) != 0;
                TrySpawnWdfEffect(fxPath, fxFile, fxX, fxY, fxOnce);
                // 循环特效只留一拍，单次特效多停一会儿。
                if (!fxOnce) return 0.1;
                return 0.35;
            }

            case WarScriptCommandKind.End:
                // Cleanup runs inside the queue loop. The returned 0 is never used as a hold,
                // because the loop checks IsPlaying right after.
                CompleteAndCleanup("completed");
                return 0;

            default:
                // 战斗层未知命令保持微小节拍，保证剧本能"顺利走完"而不因单条命令卡死。
                return 0.05;
        }
    }

    private void HandleAddUnit(WarScriptCommand cmd, bool isQuickAdd)
    {
        // ID defaults to 1 and Place to 0, so several adds without arguments replace one another
        // in the same slot.
        int id = cmd.GetInt("ID", 1);
        bool allied = cmd.GetInt("Allied", isQuickAdd ? 1 : 1) != 0;
        int place = cmd.GetInt("Place", 0);
        int owner = cmd.GetInt("Owner", 0);
        int type = cmd.GetInt("Type", 0);
        // A QuickAdd without Shape uses the hero shape given to PlayAsync, 0 by default, which
        // selects the hero keys for an allied unit. A plain add defaults to shape 1.
        int shape = cmd.GetInt("Shape", cmd.GetInt("ShapeId", isQuickAdd ? _heroShapeId : 1));
        // Default names: QuickAdd uses the hero name; otherwise the label is built from the shape,
        // or from the ID when the shape isn't positive.
        string name = cmd.GetString("Name", isQuickAdd ? _heroName
            : shape > 0 ? $"单位#{shape}" : $"单位#{id}");
        string avatar = cmd.GetString("Avatar", "0,0,0,0");

        // 覆盖：若同 ID 已存在，先清理（不记入 RemovedUnitIds——这是"重新加载"而非"删除"）。
        if (_units.ContainsKey(id)) RemoveUnitById(id, recordRemoval: false);

        // Example: Place 7 on the allied side lands at (866, 522); see ComputeFormationPosition.
        var home = ComputeFormationPosition(allied, place);
        int firstDir = allied ? 3 : 0; // 己方 / 敌方各自朝向对方

        // A Z index taken from the home Y draws lower units over higher ones. The return-home
        // motion keeps it updated while the unit moves.
        var root = new Node2D
        {
            Name = $"WarUnit_{id}",
            Position = home,
            ZIndex = (int)home.Y,
        };
        _stageRoot?.AddChild(root);

        // The body stack starts without layers, and RenderUnitFrame skips it until a model action
        // loads.
        var body = new LayeredWasStack(root, $"WarBody_{id}");
        // Weapon sprites start hidden and are shown only once a weapon frame resolves.
        var weapon = new Sprite2D { Name = $"WarWeapon_{id}", Centered = false, Visible = false };
        var weapon2 = new Sprite2D { Name = $"WarWeapon2_{id}", Centered = false, Visible = false };
        root.AddChild(weapon);
        root.AddChild(weapon2);

        // 名字标签：默认显示真实角色名（不再只是 "单位#ID"）。
        var nameLabel = OfficialModalHelper.CreateRichLabel(
            root,
            $"WarUnitName_{id}",
            -60f,
            10f,
            120f,
            24f,
            name,
            fontSize: 16,
            alignMode: 1,
            singleLine: true,
            colorRgb: allied ? 0x0E7A2B : 0xFFD966,
            edgeLen: 1);

        var unit = new StageUnit
        {
            UnitId = id,
            ShapeId = shape,
            Name = name,
            IsAllied = allied,
            Place = place,
            Owner = owner,
            UnitType = type,
            Avatar = avatar,
            FacingDir8 = firstDir,
            HomePos = home,
            ActivePos = home,
            Root = root,
            BodyStack = body,
            WeaponSprite = weapon,
            SecondaryWeaponSprite = weapon2,
            NameLabel = nameLabel,
        };
        // The unit is registered before its model loads, so a failed load still leaves a unit that
        // commands can target.
        _units[id] = unit;
        // 战斗执行期走 Official API：主角 hero → 怪物 npc:N → 类别兜底；
        // 读不到则保留占位。
        LoadUnitActionViaOfficialLoader(unit, "stand", BattleStandSlots);
    }

    private double HandleAttack(WarScriptCommand cmd)
    {
        // The defaults pair unit 1 against unit 2.
        int attackerId = cmd.GetInt("AttackID", 1);
        int victimId = cmd.GetInt("VictimID", 2);
        int hpChange = cmd.GetInt("HpChange", 0);
        // Each extra hit adds 0.22 s. Series=3 gives 0.65 + 0.66 = 1.31 s, and values above 6 are
        // clamped, capping the beat at 1.97 s.
        int series = Math.Clamp(cmd.GetInt("Series", 0), 0, 6);
        int vicStatus = cmd.GetInt("VicStatus", 0);

        double span = AttackBaseStepSec + series * AttackSeriesExtraSec;

        _units.TryGetValue(attackerId, out var attacker);
        _units.TryGetValue(victimId, out var victim);

        // Runs once, when the motion reaches its hold phase. It checks again that the attacker
        // still has a live node and the victim ID is still on stage, since units may have been
        // removed while the attacker moved.
        Action onImpact = () =>
        {
            // 接触瞬间让攻击者切换攻击 + fighter 切换挨打 + 数字/闪光 + 判定 KO
            if (attacker != null && GodotObject.IsInstanceValid(attacker.Root))
            {
                LoadUnitActionViaOfficialLoader(attacker, "attack", BattleAttackSlots);
            }
            if (victim != null && _units.ContainsKey(victimId))
            {
                victim.LastDamageTaken = hpChange;
                // Shows the magnitude with a minus sign, whatever the sign of HpChange.
                if (hpChange != 0) ShowUnitPopup(victim, $"-{Math.Abs(hpChange)}", 0xD92B2B);
                // VicStatus 2 marks a defeat: the die pose is loaded, then the unit leaves the
                // dictionary, is recorded as removed and its node is queued for freeing. Any other
                // value plays the hit pose.
                if (vicStatus == 2)
                {
                    victim.IsAlive = false;
                    LoadUnitActionViaOfficialLoader(victim, "die", BattleDieSlots);
                    RemoveUnitById(victimId, recordRemoval: true);
                }
                else
                {
                    LoadUnitActionViaOfficialLoader(victim, "hit", BattleHitSlots);
                    // ShowUnitPopup has just set 0.55 s. This shortens it, so the number hides
                    // after 0.25 s.
                    victim.DamageFlashRemainSec = 0.25;
                }
            }
        };

        // The attacker dashes only when both units exist. Otherwise the impact applies at once to
        // whichever unit exists, and the full span is still returned as the hold.
        if (attacker != null && victim != null)
        {
            // Example: an attacker at (910, 390) and a victim at (430, 230) give direction (-480,
            // -160), about 506 long. The stop point is 52 px short of the victim along that line,
            // about (479.3, 246.4); units on the same spot use a point 48 px left of the victim
            // instead.
            var direction = (victim.HomePos - attacker.HomePos);
            var peak = victim.HomePos - (direction.LengthSquared() > 1f
                ? direction.Normalized() * 52f
                : OfficialSkinPresets.Vec(48f, 0f));
            // The walk pose plays on the way out; the impact switches to the attack pose and
            // arriving home switches back to stand.
            LoadUnitActionViaOfficialLoader(attacker, "walk", BattleWalkSlots);
            EnqueueMotion(attacker, attacker.HomePos, peak, span, returnHome: true, escapeOffStage: false,
                onImpact: onImpact);
        }
        else
        {
            // 找不到任一单位时直接结算命中效果，仍按节拍顺序演出。
            onImpact();
        }

        return span;
    }

    private double HandleMagic(WarScriptCommand cmd)
    {
        // The caster is read from AttackID, then ID, defaulting to 1.
        int attackerId = cmd.GetInt("AttackID", cmd.GetInt("ID", 1));
        // Victims come from VictimInfo. Only when it yields none and a VictimID argument exists is
        // a single victim built from the attack-style arguments.
        var victims = WarScriptMagicVictim.ParseVictimInfo(cmd.GetString("VictimInfo", string.Empty));
        if (victims.Count == 0 && cmd.TryGetArg("VictimID", out _))
        {
            victims.Add(new WarScriptMagicVictim(
                cmd.GetInt("VictimID", 2),
                cmd.GetInt("HpChange", 0),
                cmd.GetInt("VicStatus", 0)));
        }

        // There is no movement and no impact delay: the caster pose and every victim's result
        // apply during this command. The hold is a fixed 0.75 s however many victims there are.
        if (_units.TryGetValue(attackerId, out var caster))
        {
            LoadUnitActionViaOfficialLoader(caster, "magic", BattleMagicSlots);
        }

        // 施法演出不位移：但要逐个受击单位显示数字 + 受击动作 + 判定 KO。
        foreach (var v in victims)
        {
            if (!_units.TryGetValue(v.VictimId, out var fighter)) continue;
            fighter.LastDamageTaken = v.HpChange;
            // A positive HpChange shows with a minus and a negative one as a plus, both in red;
            // zero shows nothing.
            if (v.HpChange != 0) ShowUnitPopup(fighter, v.HpChange > 0 ? $"-{v.HpChange}" : $"+{Math.Abs(v.HpChange)}", 0xD92B2B);

            if (v.VicStatus == 2)
            {
                fighter.IsAlive = false;
                LoadUnitActionViaOfficialLoader(fighter, "die", BattleDieSlots);
                RemoveUnitById(v.VictimId, recordRemoval: true);
            }
            else
            {
                LoadUnitActionViaOfficialLoader(fighter, "hit", BattleHitSlots);
                // Overrides the 0.55 s set by the popup, so the number hides after 0.28 s.
                fighter.DamageFlashRemainSec = 0.28;
            }
        }

        return MagicStepSec;
    }

    #endregion

    #region Official Model Adapter

    /// <summary>
    /// 完全走 <see cref="OfficialModelLoader"/> 的战斗执行入口：
    /// 先按候选键 + 动作槽加载；失败则走战斗兜底（可能是类别默认）；再失败取大地图模型的待机动作。
    /// 成功后拆分 body / weapon / weapon2 三层，分别成为舞台单位的 body stack / weapon sprite / 双持副手。
    /// 全部失败时保留原有画面，不会闪退。
    /// </summary>
    private void LoadUnitActionViaOfficialLoader(
        StageUnit unit,
        string logicalAction,
        string[] candidateSlots)
    {
        // The action name and frame counters reset before loading, so they change even when every
        // load fails; the old layers then play on from frame 0.
        unit.CurrentAction = logicalAction;
        unit.AnimElapsedSec = 0;
        unit.CurrentFrame = 0;

        var keys = BuildCandidateModelKeys(unit);
        // Counts every attempt, failed ones included.
        OfficialModelLoaderCallCount++;

        // Three tiers, and the first success wins: all keys against all slots, then the battle
        // fallback, then the overworld model's idle action.
        LoadedModelAction action = null;
        if (OfficialModelLoader.TryLoadAction(keys, candidateSlots, out var loaded))
        {
            action = loaded;
            unit.HasRealModel = true;
        }
        else if (keys.Count > 0 && OfficialModelLoader.TryLoadActionForBattle(
                     keys[0],
                     keys.Count > 1 ? keys[1] : null,
                     candidateSlots[0],
                     null,
                     out var battleFallback,
                     out var isClassDefault))
        {
            // The battle fallback is tried only when at least one key exists, and it uses only the
            // first two keys and the first slot.
            action = battleFallback;
            // 类别兜底不算真实模型。
            unit.HasRealModel = !isClassDefault;
        }
        else if (OfficialModelLoader.TryLoadOverworld(keys, out var ow))
        {
            // The overworld idle action counts as a real model, unlike a class default.
            action = ow.Idle;
            unit.HasRealModel = true;
        }

        if (action is null)
        {
            // 官方资源读取失败时不闪退：保留原图占位。
            return;
        }

        unit.ResolvedModelKey = action.ResolvedKey;
        unit.BodyStack.SetLayers(action.ToBodyLayers());
        // The body layers are replaced and both weapon readers swapped in; a null weapon reader
        // hides that sprite on the next render.
        unit.WeaponWas = action.Weapon;
        unit.SecondaryWeaponWas = action.SecondaryWeapon;
        // Renders frame 0 at once, so the new pose shows without waiting for the next frame tick.
        RenderUnitFrame(unit);
    }

    /// <summary>
    /// 动画节拍推进：任何**动作状态**（站 / 跑 / 攻击 / 施法 / 挨打 / 倒地 / 防御）都要持续刷帧。
    /// 维度：
    /// - <see cref="DefaultFrameIntervalSec"/> = 85ms / 帧（≈ 11.8 fps）；
    /// - 保持当前 <c>FacingDir8</c>：攻击 / 施法 / 挨打等短动作都是"原地"层次感的表达，不翻面；
    /// - 走位（攻击冲刺 / 逃跑 / 防御移动）由 ActiveMotion 驱动 position，x 不再由本层管理。
    /// </summary>
    private void StepUnitsVisuals(double deltaSec)
    {
        // Only units still in the dictionary animate, so a removed unit freezes on its last frame
        // until its node is freed.
        foreach (var unit in _units.Values)
        {
            if (unit.Root is null || !GodotObject.IsInstanceValid(unit.Root)) continue;

            unit.AnimElapsedSec += deltaSec;
            if (unit.AnimElapsedSec >= DefaultFrameIntervalSec)
            {
                // A long delta can consume several frames. 0.05 s left over plus a 0.2 s delta
                // gives 0.25 s, which is two frames of 0.085 s with 0.08 s left. CurrentFrame
                // keeps growing, and the weapon path wraps it with a modulo.
                int consumed = (int)(unit.AnimElapsedSec / DefaultFrameIntervalSec);
                unit.AnimElapsedSec -= consumed * DefaultFrameIntervalSec;
                unit.CurrentFrame += consumed;
                RenderUnitFrame(unit);
            }

            // 说话气泡衰减（带状态 unit）——只清气泡开关，保留 SpeechCard 以便下一次 Chat 复用。
            if (unit.ChatRemainSec > 0)
            {
                unit.ChatRemainSec -= deltaSec;
                // The card is only hidden once the countdown crosses zero, and a new Chat makes
                // the same card visible again.
                if (unit.ChatRemainSec <= 0 && unit.SpeechCard is not null && GodotObject.IsInstanceValid(unit.SpeechCard))
                    unit.SpeechCard.Visible = false;
            }

            // 数字 / 闪光衰减。
            if (unit.DamageFlashRemainSec > 0)
            {
                unit.DamageFlashRemainSec -= deltaSec;
                // The damage popup is hidden the same way and reused by ShowUnitPopup.
                if (unit.DamageFlashRemainSec <= 0 && unit.DamagePopup is not null && GodotObject.IsInstanceValid(unit.DamagePopup))
                    unit.DamagePopup.Visible = false;
            }
        }
    }

    private static void RenderUnitFrame(StageUnit unit)
    {
        // A unit whose body hasn't loaded skips the body draw but still refreshes its weapons,
        // which hide themselves when they have no reader.
        if (unit.BodyStack.HasLayers)
            unit.BodyStack.ShowFrame(unit.FacingDir8, unit.CurrentFrame);

        ApplyWeaponFrame(unit.WeaponSprite, unit.WeaponWas, unit.FacingDir8, unit.CurrentFrame);
        ApplyWeaponFrame(unit.SecondaryWeaponSprite, unit.SecondaryWeaponWas, unit.FacingDir8, unit.CurrentFrame);
    }

    private static void ApplyWeaponFrame(Sprite2D sprite, WasReader was, int dir, int frame)
    {
        if (sprite is null || !GodotObject.IsInstanceValid(sprite)) return;
        // A missing, invalid or frameless reader hides the sprite and drops its texture.
        if (was is null || !was.IsValid || was.FrameNum <= 0)
        {
            sprite.Texture = null;
            sprite.Visible = false;
            return;
        }
        // The unit's direction is mapped through the reader before the lookup, and the frame index
        // wraps: frame 25 on a 10-frame weapon shows frame 5.
        int baseDir = was.BaseDirection(dir);
        int frameIdx = frame % was.FrameNum;
        var f = was.GetFrame(baseDir, frameIdx);
        if (f is null || f.Value.Img is null)
        {
            sprite.Texture = null;
            sprite.Visible = false;
            return;
        }
        // A new texture is created from the frame image on every draw. The offset is the frame's X
        // and Y negated, which shifts the image relative to the unit root.
        sprite.Texture = ImageTexture.CreateFromImage(f.Value.Img);
        sprite.Offset = OfficialSkinPresets.Vec(-f.Value.X, -f.Value.Y);
        sprite.Visible = true;
    }

    #endregion

    #region Motion / Removal

    /// <summary>
    /// 记录一条位移 / 逃跑动效。此处参数语义：
    /// <list type="bullet">
    ///   <item><description><c>fromPos</c>：动效起始位置（通常是 unit.HomePos）；</description></item>
    ///   <item><description><c>peakPos</c>：Attack 的"闪现点"、Support 的"挡路点"，
    ///     Escape 的"跑出屏幕的终点"；</description></item>
    ///   <item><description><c>returnHome</c>：true = 前进 / 停顿 / 回家；
    ///     false = 单程（逃跑 / 被击飞）；</description></item>
    ///   <item><description><c>onImpact</c>：往返位移到达 peak（45%）时触发、单程位移到达终点时触发的"命中"副效果
    ///     （闪光 + 数字 + 状态），让 DSL 的 HpChange / VicStatus 有演出落点。</description></item>
    /// </list>
    /// </summary>
    private void EnqueueMotion(
        StageUnit unit,
        Vector2 fromPos,
        Vector2 peakPos,
        double durationSec,
        bool returnHome,
        bool escapeOffStage,
        Action onImpact)
    {
        // Motions for the same unit are not merged; each entry runs on its own until it finishes.
        _motions.Add(new ActiveMotion
        {
            Unit = unit,
            FromPos = fromPos,
            PeakPos = peakPos,
            DurationSec = durationSec,
            ReturnHome = returnHome,
            EscapeOffStage = escapeOffStage,
            OnImpact = onImpact,
        });
    }

    private void StepActiveMotions(double deltaSec)
    {
        // The loop runs backwards so RemoveAt doesn't skip the next entry. A motion whose unit
        // node is gone is dropped without firing its impact.
        for (int i = _motions.Count - 1; i >= 0; i--)
        {
            var m = _motions[i];
            if (m.Unit is null || !GodotObject.IsInstanceValid(m.Unit.Root))
            {
                _motions.RemoveAt(i);
                continue;
            }

            m.ElapsedSec += deltaSec;
            // The 0.01 s floor keeps a zero duration from dividing by zero, and the clamp makes a
            // frame that overshoots land exactly on the end.
            double total = Math.Max(0.01, m.DurationSec);
            double ratio = Math.Clamp(m.ElapsedSec / total, 0, 1);

            // A one-way escape fires its callback on arrival, then the motion is removed.
            if (m.EscapeOffStage)
            {
                // 单向冲刺：From → Peak，到顶后移除（Escape）
                m.Unit.ActivePos = m.FromPos.Lerp(m.PeakPos, (float)ratio);
                m.Unit.Root.Position = m.Unit.ActivePos;
                if (ratio >= 1)
                {
                    m.OnImpact?.Invoke();
                    _motions.RemoveAt(i);
                }
            }
            else if (m.ReturnHome)
            {
                // 三段式"跑去 → 在场上顿一下 → 跑回来"：
                // 0 ~ 45% 前往 peak；
                // 45% ~ 65% 保持 peak（挥臂 / 施法僵直视觉平台）；
                // 65% ~ 100% 回家。
                if (ratio < 0.45)
                {
                    // For a 0.65 s single attack, the unit approaches until about 0.29 s, holds at
                    // the peak until about 0.42 s, then returns until 0.65 s.
                    float t = (float)(ratio / 0.45);
                    m.Unit.ActivePos = m.FromPos.Lerp(m.PeakPos, t);
                }
                else if (ratio < 0.65)
                {
                    m.Unit.ActivePos = m.PeakPos;
                    if (!m.ImpactApplied)
                    {
                        m.ImpactApplied = true;
                        m.OnImpact?.Invoke();
                    }
                }
                else
                {
                    // A frame long enough to skip the whole hold window still fires the impact
                    // before the return leg.
                    if (!m.ImpactApplied)
                    {
                        m.ImpactApplied = true;
                        m.OnImpact?.Invoke();
                    }
                    float t = (float)((ratio - 0.65) / 0.35);
                    m.Unit.ActivePos = m.PeakPos.Lerp(m.FromPos, Math.Clamp(t, 0f, 1f));
                }
                m.Unit.Root.Position = m.Unit.ActivePos;
                // Z follows the moving Y, so overlap with other units stays correct during the
                // dash.
                m.Unit.Root.ZIndex = (int)m.Unit.ActivePos.Y;

                // At the end the unit snaps exactly home and reloads the stand pose.
                if (ratio >= 1)
                {
                    m.Unit.ActivePos = m.FromPos;
                    m.Unit.Root.Position = m.FromPos;
                    LoadUnitActionViaOfficialLoader(m.Unit, "stand", BattleStandSlots);
                    _motions.RemoveAt(i);
                }
            }
            else
            {
                // 单向移动（冲击挡路点，停留）：用于 Support 挡路、走动姿态
                m.Unit.ActivePos = m.FromPos.Lerp(m.PeakPos, (float)ratio);
                m.Unit.Root.Position = m.Unit.ActivePos;
                if (ratio >= 1)
                {
                    // The unit stays at the end point, and the impact fires once on arrival.
                    if (!m.ImpactApplied)
                    {
                        m.ImpactApplied = true;
                        m.OnImpact?.Invoke();
                    }
                    _motions.RemoveAt(i);
                }
            }
        }
    }

    private void RemoveUnitById(int unitId, bool recordRemoval = true)
    {
        // Unknown IDs are ignored and not recorded.
        if (!_units.TryGetValue(unitId, out var unit)) return;
        _units.Remove(unitId);
        if (recordRemoval) _removedUnitIds.Add(unitId);
        // QueueFree defers the free to the end of the frame, so callers in the same frame still
        // see a valid node.
        if (unit.Root is not null && GodotObject.IsInstanceValid(unit.Root))
            unit.Root.QueueFree();
    }

    #endregion

    #region Stage / Banner / FX / Speech

    private void EnsureStageBuilt()
    {
        // Does nothing while the existing layer is still alive.
        if (_stageLayer is not null && GodotObject.IsInstanceValid(_stageLayer)) return;

        // Layer 85 draws above canvas layers with lower numbers, and the root sorts its children
        // by Y.
        _stageLayer = new CanvasLayer { Name = "WarScriptStageLayer", Layer = 85 };
        AddChild(_stageLayer);

        _stageRoot = new Node2D { Name = "WarScriptStageRoot", YSortEnabled = true };
        _stageLayer.AddChild(_stageRoot);

        // 顶部 banner：水平居中，固定 448×38，距顶 18px。
        const float bannerW = 448f;
        const float bannerH = 38f;
        // Centres the banner horizontally on the game width.
        float bannerX = MathF.Round((UIManager.GAME_W - bannerW) * 0.5f);
        _bannerShell = OfficialModalHelper.CreateSolidContainer(
            _stageLayer,
            "WarStageBannerShell",
            bannerX,
            18f,
            bannerW,
            bannerH,
            OfficialSolidContainerStyle.DarkDialog,
            blockInput: false);

        _bannerLabel = OfficialModalHelper.CreateRichLabel(
            _bannerShell,
            "WarStageBannerText",
            10f,
            2f,
            bannerW - 20f,
            bannerH - 4f,
            string.Empty,
            fontSize: 16,
            alignMode: 1,
            singleLine: true,
            colorRgb: 0xFFD966,
            edgeLen: 1);
    }

    /// <summary>
    /// Does nothing once cleanup has freed the banner.
    /// </summary>
    private void UpdateBanner(string text)
    {
        if (_bannerLabel is not null && GodotObject.IsInstanceValid(_bannerLabel))
            _bannerLabel.SetContent(text ?? string.Empty);
    }

    /// <summary>
    /// 单位头顶气泡：只改已存在的气泡内容；不再每条 Chat 新建子节点
    /// （否则节点堆积、两次 show/hide 之间容易出现空黑条）。
    /// </summary>
    private static void ShowUnitSpeech(StageUnit unit, string text, double durationSec)
    {
        if (unit.Root is null || !GodotObject.IsInstanceValid(unit.Root)) return;

        // The card is 214 by 42, centred on the unit and 110 px above its origin. It is created
        // once per unit and then only refilled.
        const float W = 214f, H = 42f;
        if (unit.SpeechCard is null || !GodotObject.IsInstanceValid(unit.SpeechCard))
        {
            unit.SpeechCard = OfficialModalHelper.CreateSolidContainer(
                unit.Root,
                $"WarUnitTalkCard_{unit.UnitId}",
                -W * 0.5f, -110f, W, H,
                OfficialSolidContainerStyle.DarkDialog,
                blockInput: false);

            unit.SpeechText = OfficialModalHelper.CreateRichLabel(
                unit.SpeechCard,
                $"WarUnitTalkText_{unit.UnitId}",
                6f,
                2f,
                W - 12f,
                H - 4f,
                text,
                fontSize: 16,
                alignMode: 1,
                singleLine: false,
                colorRgb: 0xF5EED8,
                edgeLen: 1);
        }
        else
        {
            unit.SpeechCard.Visible = true;
            unit.SpeechText?.SetContent(text ?? string.Empty);
        }

        // With the 1.35 s passed by Chat this gives 1.35 s; a duration shorter than 0.4 s would be
        // raised to 0.4 s.
        unit.ChatRemainSec = Math.Max(ItemStepSec, durationSec);
    }

    private static void ShowUnitPopup(StageUnit unit, string text, int colorRgb)
    {
        if (unit.Root is null || !GodotObject.IsInstanceValid(unit.Root)) return;
        // One popup label per unit, created on first use and afterwards recoloured and reused.
        if (unit.DamagePopup is null || !GodotObject.IsInstanceValid(unit.DamagePopup))
        {
            unit.DamagePopup = OfficialModalHelper.CreateRichLabel(
                unit.Root,
                $"WarUnitDmg_{unit.UnitId}",
                -60f, -84f, 120f, 28f,
                text,
                fontSize: 20,
                alignMode: 1,
                singleLine: true,
                colorRgb: colorRgb,
                edgeLen: 2);
        }
        else
        {
            unit.DamagePopup.DefaultColorRgb = colorRgb;
            unit.DamagePopup.SetContent(text);
            unit.DamagePopup.Visible = true;
        }

        // Every popup resets the timer to 0.55 s, and callers may shorten it afterwards.
        unit.DamageFlashRemainSec = 0.55;
    }

    /// <summary>
    /// WarScript 特效：`PlayScreenCapEffect` 按 Path/Filename 从 wdf 加载。
    /// 只取方向 0 的帧作为特效（特效通常没有 8 方向）。
    /// </summary>
    private void TrySpawnWdfEffect(string path, string filename, int x, int y, bool once)
    {
        if (_stageLayer is null || !GodotObject.IsInstanceValid(_stageLayer) || string.IsNullOrWhiteSpace(filename)) return;

        // Backslashes become slashes before the three lookup keys are built. They are tried in
        // order: the bare name, then two folder-prefixed forms, the last of which also includes
        // Path.
        string normalized = filename.Trim().Replace('\\', '/');
        var keys = new[]
        {
            normalized,
            "wdf/补充资源/电影动画/" + normalized,
            "wdf/补充资源/电影UI/" + path + "/" + normalized,
        };

        byte[] was = null;
        foreach (var k in keys)
        {
            // Each key is looked up first in the registered effect pack, then in the classic pack;
            // the first non-empty result wins.
            was = ResourcePackRegistry.Get("技能特效", k) ?? OfficialUiTextureLoader.ReadClassicPackBytes(k);
            if (was is { Length: > 0 }) break;
        }
        // When nothing is found there is no effect and no error, and the command still returns its
        // beat.
        if (was is null) return;

        var reader = WasReader.FromBytes(was);
        if (!reader.IsValid || reader.FrameNum <= 0) return;

        var frames = new System.Collections.Generic.List<ImageTexture>(reader.FrameNum);
        // Only frames for direction 0 are kept, and frames without an image are skipped.
        for (int i = 0; i < reader.FrameNum; i++)
        {
            var f = reader.GetFrame(0, i);
            if (f.HasValue && f.Value.Img is not null)
                frames.Add(ImageTexture.CreateFromImage(f.Value.Img));
        }
        if (frames.Count == 0) return;

        // Player names use the number of tracked players, so they stay distinct until
        // ClearActiveFxPlayers empties the list.
        var player = OfficialSkinPresets.InstantiateKit<OfficialFramePlayer>(
            "res://client/scripts/ui/official_kit/OfficialFramePlayer.tscn",
            $"WarFx_{_activeFxPlayers.Count}");
        if (player is null) return;
        // A one-shot effect hides itself when done but stays in the tracked list until it is
        // cleared.
        player.Loop = !once;
        player.AutoHideOnFinish = once;
        // Effects play at a fixed 15 fps, independent of DefaultFrameIntervalSec.
        player.Fps = 15f;
        player.Position = OfficialSkinPresets.Vec(x, y);
        _stageLayer.AddChild(player);
        player.SetRuntimeFrames(frames.ToArray());

        if (once) player.PlayOnce();
        else player.PlayLoop();
        _activeFxPlayers.Add(player);
    }

    private void ClearStageUnitsOnly()
    {
        // Motions are dropped first, so none of their impact callbacks can fire for units being
        // freed.
        _motions.Clear();
        foreach (var unit in _units.Values)
        {
            if (unit.Root is not null && GodotObject.IsInstanceValid(unit.Root))
                unit.Root.QueueFree();
        }
        // Unlike RemoveUnitById, this records nothing in RemovedUnitIds.
        _units.Clear();
    }

    private void ClearActiveFxPlayers()
    {
        foreach (var p in _activeFxPlayers)
        {
            if (p is null || !GodotObject.IsInstanceValid(p)) continue;
            // Each player is stopped without hiding its visual, then freed at the end of the
            // frame.
            p.Stop(hideVisual: false);
            p.QueueFree();
        }
        _activeFxPlayers.Clear();
    }

    private void CompleteAndCleanup(string reason)
    {
        // A nested call made during cleanup returns here. _finishing is reset in finally, so a
        // later call runs in full again.
        if (_finishing) return;
        _finishing = true;
        try
        {
            // Playback state is cleared first, so the handlers invoked below see IsPlaying false
            // and can start another play.
            IsPlaying = false;
            SetProcess(false);
            LastFinishReason = reason;
            ClearStageUnitsOnly();
            ClearActiveFxPlayers();
            if (_stageLayer is not null && GodotObject.IsInstanceValid(_stageLayer))
                _stageLayer.QueueFree();
            _stageLayer = null;
            _stageRoot = null;
            _bannerShell = null;
            _bannerLabel = null;

            // The task source and callback are detached before they are invoked. Each is signalled
            // at most once, and a new play started from a handler keeps its own.
            var tcs = _playTcs;
            _playTcs = null;
            var cb = _onCompleted;
            _onCompleted = null;
            // The order is the task result, then the per-play callback, then the event.
            tcs?.TrySetResult(reason);
            cb?.Invoke(reason);
            PlaybackFinished?.Invoke(reason);
        }
        finally
        {
            _finishing = false;
        }
    }

    #endregion

    #region Formation

    /// <summary>
    /// 阵型槽位（<c>Place</c>）折叠为每侧 2 排 × 5 位：
    /// <c>place / 5</c> 选排（0 / 1），<c>place % 5</c> 选排内位置（0~4）。
    /// 排内按固定斜向步长排开，己方与敌方各自从一个起点出发。
    /// </summary>
    private static Vector2 ComputeFormationPosition(bool isAllied, int place)
    {
        // Place folds into two rows of five. Place 7 gives row 1, slot 2: allied (910+92-136,
        // 390+48+84) = (866, 522) and enemy (430-92-136, 230-48+84) = (202, 266). Place 12 clamps
        // to row 1 and lands on the same spot as 7, and negative places fall to row 0, slot 0.
        int colStack = Math.Clamp(place / 5, 0, 1);            // 0=第一排, 1=第二排
        int rowInCol = Math.Clamp(place % 5, 0, 4);            // 排内位置 0~4

        float cx, cy;
        if (isAllied)
        {
            // Within a row each slot steps 68 px left and 42 px down; the allied back row sits 92
            // px further right and 48 px lower.
            float colX = 910f + colStack * 92f - rowInCol * 68f;
            float colY = 390f + colStack * 48f + rowInCol * 42f;
            cx = colX;
            cy = colY;
        }
        else
        {
            // The enemy back row moves 92 px left and 48 px up, away from the allies.
            float colX = 430f - colStack * 92f - rowInCol * 68f;
            float colY = 230f - colStack * 48f + rowInCol * 42f;
            cx = colX;
            cy = colY;
        }

        return OfficialSkinPresets.Vec(cx, cy);
    }

    #endregion

    #region Types

    /// <summary>
    /// Per-unit stage state: script identity and flags, positions, animation counters and the Godot
    /// nodes it owns, all parented under Root.
    /// </summary>
    private sealed class StageUnit
    {
        public int UnitId;
        public int ShapeId;
        public bool IsAllied;
        public int Place;
        public int Owner;
        public int UnitType;
        public bool IsDefending;
        public int ProtectTargetId;
        public int LastDamageTaken;
        public bool HasRealModel;
        /// <summary>
        /// Direction index passed to the body stack and the weapon readers; it is set at spawn and
        /// not changed anywhere else here.
        /// </summary>
        public int FacingDir8;
        /// <summary>
        /// HomePos is the formation spot that motions start from and return to; ActivePos is where
        /// the current motion has put the unit.
        /// </summary>
        public Vector2 HomePos;
        public Vector2 ActivePos;
        /// <summary>
        /// Time since the last frame advance and the running frame count, both reset whenever an
        /// action loads.
        /// </summary>
        public double AnimElapsedSec;
        public int CurrentFrame;
        public double ChatRemainSec;
        public double DamageFlashRemainSec;
        public Node2D Root;
        public LayeredWasStack BodyStack;
        public Sprite2D WeaponSprite;
        public Sprite2D SecondaryWeaponSprite;
        public WasReader WeaponWas;
        public WasReader SecondaryWeaponWas;
        public OfficialRichText NameLabel;
        public OfficialNineSlice SpeechCard;
        public OfficialRichText SpeechText;
        public OfficialRichText DamagePopup;
        public string Name = string.Empty;
        public string Avatar = string.Empty;
        /// <summary>
        /// Cleared only on defeat, and a defeated unit leaves the dictionary at once, so snapshots
        /// of units on stage report it true.
        /// </summary>
        public bool IsAlive = true;
        public string CurrentAction = "stand";
        public string LastSpokenText = string.Empty;
        public string ResolvedModelKey = string.Empty;
        /// <summary>
        /// Case-insensitive set of status names, kept up to date by SetStatus.
        /// </summary>
        public readonly HashSet<string> ActiveStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One queued movement. ElapsedSec accumulates each frame, and ImpactApplied keeps the impact
    /// from firing twice.
    /// </summary>
    private sealed class ActiveMotion
    {
        public StageUnit Unit;
        public Vector2 FromPos;
        public Vector2 PeakPos;
        public double DurationSec;
        public double ElapsedSec;
        public bool ReturnHome;
        public bool EscapeOffStage;
        public bool ImpactApplied;
        public Action OnImpact;
    }

    #endregion
}
