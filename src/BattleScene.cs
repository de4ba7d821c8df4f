/*
 * Sets up and runs the client-side battle scene as a Godot `Node2D`, and keeps the per-hit state
 * that playback reads back. `_Ready` first subscribes to the battle service and applies any
 * snapshot or pending player turn that already exists. It then creates the playback router and
 * wires it to scene callbacks, adds the black background and UI layers, and restores state from a
 * resumable snapshot. It tells the service the battle is ready only once unit entities exist.
 * Playback pushes hit targets, pending damage and HP into shared maps that later steps read.
 * Splice, spell-effect and float-text registries report when the visuals have settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Client.Battle.ATB;
using DORSAREN.Client.Services;
using DORSAREN.Network;
using Godot;
using Lordemex.Client.Battle.Visual;
using Lordemex.Client.Battle.UI;
using Lordemex.SharedLogic.BattleProcess.Protocol;
using Lordemex.SharedLogic.BattleProcess.Scene;
using System.Collections.Concurrent;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.BattleProcess.Stream;  // BattleEventStream

public partial class BattleScene : Node2D
{
    /// <summary>
    /// Starts in the waiting state; `_Ready` assigns the same value again so a re-entered scene
    /// begins from it.
    /// </summary>
    private BattleSceneState _state = BattleSceneState.等待战斗开始;

    private BattleUnitEntity _pendingSettleEntity;
    private long _pendingSettleMaxFrames;

    private BattleUnitEntity _pendingArrowTarget;

    /// <summary>
    /// Only created when the battle service was obtained; stays null otherwise, so no event stream
    /// is replayed.
    /// </summary>
    private Lordemex.Client.Battle.Visual.BattlePlaybackRouter _eventStreamReplayer;
    private bool _consumeKickPending;
    /// <summary>
    /// Static and overwritten by whichever scene last subscribed to the event stream in `_Ready`.
    /// </summary>
    private static BattleScene _activeStreamScene;
    private long _currentCastStartMs;
    private long _battleEndCachedAtMs;
    private const long BATTLE_END_FLY_TIMEOUT_MS = 800L;
    private bool _pendingBattleEnd;
    private object _pendingBattleEndWinner;
    private ulong _pendingBattleEndAtMs;
    private bool _battleEndStallReported;
    private const ulong BATTLE_END_STALL_DIAG_MS = 5000UL;
    /// <summary>
    /// `_expectedSpliceCount` is set per hint by `SetExpectedSpliceCount`; `_spawnedSpliceCount` is
    /// raised by each `RegisterActiveSplice` and never lowered when a splice finishes.
    /// </summary>
    private int _expectedSpliceCount;
    private int _spawnedSpliceCount;
    private IBattleService _battleService;
    private ActionBarPredictor _actionBarPredictor;
    private CanvasLayer _battleUiLayer;
    private OfficialBattleActionBar _officialBattleActionBar;
    private long _lastOfficialStateFingerprint;
    private BattleUnitStatusPanel _battleUnitStatusPanel;
    private int _tickFrameCounter;
    private BattleUnitEntity _currentActor;
    private bool _isAwaitingPlayerDecision;
    private (string, long)? _lastPolledPlayerWindow;
    private string _lastPreviewHoverKey;
    private bool _waitingForStreamAfterSubmit;
    private BattleUnitEntity _directAttackHoverEntity;
    private float _actorPulseAccum;
    private bool _eKeyHeld;
    private BattleSessionSnapshotDto _pendingSandboxSnapshotAfterStreams;
    private BattleUnitEntity _currentCasterEntity;
    private BattleUnitEntity _pendingPlayerReadyEntity;
    private bool _entitiesInstantiatedFromSnapshot;
    private long _battleEnterStartMs;
    private BattleSessionSnapshotDto _resumeSnapshot;
    private bool _fieldForceShowEnemyHp;
    private CanvasLayer _blackBgLayer;
    private ColorRect _blackBgRect;
    private long _hoverPreviewVersion;

    /// <summary>战斗画面底下的纯黑层（画在世界画布之下），遮住进战前的场景。</summary>
    private void _InitBlackBackgroundLayer()
    {
        // Layer -1 draws beneath the default canvas layer 0 that this `Node2D` world renders on,
        // so the black fill sits behind every unit.
        _blackBgLayer = new CanvasLayer { Name = "BattleBlackBackground", Layer = -1 };
        // Covers the full game resolution; `MouseFilter` `Ignore` lets clicks pass through to
        // whatever is beneath.
        _blackBgRect = new ColorRect
        {
            Name = "BlackBg",
            Color = Colors.Black,
            Position = Vector2.Zero,
            Size = new Vector2(UIManager.GAME_W, UIManager.GAME_H),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _blackBgLayer.AddChild(_blackBgRect);
        AddChild(_blackBgLayer);
    }

    /// <summary>战斗 UI：行动条与五个战斗面板（命令 / 技能 / 道具 / 召唤 / 自动状态）放在战斗 UI 层，单位状态浮窗随战场。
    /// 层 11：高于战场遮罩（BattleLayer 8，拦鼠标）、战斗氛围层 9 与 HUD 10，低于自动战斗顶层 12。</summary>
    private void _InstantiateBattleUi()
    {
        _battleUiLayer = new CanvasLayer { Name = "BattleUiLayer", Layer = 11 };
        AddChild(_battleUiLayer);
        _officialBattleActionBar = new OfficialBattleActionBar { Name = "OfficialBattleActionBar" };
        _battleUiLayer.AddChild(_officialBattleActionBar);
        _battleUiLayer.AddChild(new BattleCommandPanel { Name = "BattleCommandPanel" });
        _battleUiLayer.AddChild(new BattleSkillBar { Name = "BattleSkillBar" });
        _battleUiLayer.AddChild(new BattleItemBar { Name = "BattleItemBar" });
        _battleUiLayer.AddChild(new BattleSummonBar { Name = "BattleSummonBar" });
        _battleUiLayer.AddChild(new AutoBattleStatusPanel { Name = "AutoBattleStatusPanel" });
        // The unit status panel is added to the scene itself rather than to the UI layer, so it
        // lives in the world canvas with the units.
        _battleUnitStatusPanel = new BattleUnitStatusPanel { Name = "BattleUnitStatusPanel" };
        AddChild(_battleUnitStatusPanel);
    }

    public bool AnyActiveSplice => _activeSplices.Count > 0;
    public bool AnyActiveSpellEffect => _activeSpellEffects.Count > 0;
    public bool AnyActiveFloatText => _activeFloatTexts.Count > 0;
    /// <summary>
    /// Settled when no splices are expected, or when all expected splices have spawned and none is
    /// still active. Example: expected 3, spawned 2, active 0 gives false; spawned 3, active 0
    /// gives true.
    /// </summary>
    public bool SpliceTrulySettled => _expectedSpliceCount == 0 || (_spawnedSpliceCount >= _expectedSpliceCount && _activeSplices.Count == 0);

    /// <summary>
    /// Resets the spawned count together with the expected count, so a new expectation is never
    /// satisfied by splices from an earlier one.
    /// </summary>
    public void SetExpectedSpliceCount(int count) { _expectedSpliceCount = count; _spawnedSpliceCount = 0; ClientDiag.V($"[BattleScene·T12·件1·v3·splice·expected·set] count={count} (沿 hint.Splices.Count · settle 等全 spawn+Finished)"); }
    public void ResetSpliceCounters() { _expectedSpliceCount = 0; _spawnedSpliceCount = 0; }

    /// <summary>
    /// True while any non-null entity is being knocked back or is returning home.
    /// </summary>
    public bool AnyEntityKnocking {
        get {
            foreach (var kv in _unitEntityMap) {
                if (kv.Value != null && (kv.Value.IsKnockedBack || kv.Value.IsReturning)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Null is ignored and not counted. The `Finished` handler only removes the splice from the
    /// active set, so the spawned count still records that it ran.
    /// </summary>
    public void RegisterActiveSplice(BattleEffectPlayer fx) { if (fx == null) return; _activeSplices.Add(fx); _spawnedSpliceCount++; fx.Finished += () => _activeSplices.Remove(fx); ClientDiag.V($"[BattleScene·T12·件1·v3·splice·register] spawned={_spawnedSpliceCount}/expected={_expectedSpliceCount} active={_activeSplices.Count}"); }
    public void RegisterActiveSpellEffect(BattleEffectPlayer fx) { if (fx == null) return; _activeSpellEffects.Add(fx); fx.Finished += () => _activeSpellEffects.Remove(fx); }
    /// <summary>
    /// Float texts leave the active set when their node exits the tree, not on a `Finished` event.
    /// </summary>
    public void RegisterActiveFloatText(Node fx) { if (fx == null) return; _activeFloatTexts.Add(fx); fx.TreeExited += () => _activeFloatTexts.Remove(fx); }

    public BattleUnitEntity CurrentActor => _currentActor;

    internal Dictionary<int, string> PresentationViewActorDefinitionErrorsForSmoke { get; set; }

    public PresentationViewContext CapturePresentationView()
    {
        // Each home is taken from the entity's `HomePosition`; a formation scale setting of 80
        // gives 0.8.
        var view = new PresentationViewContext
        {
            Width = UIManager.GAME_W,
            Height = UIManager.GAME_H,
            FormationScale = ClientConfig.GetBattleFormationScalePercent() / 100.0,
            Homes = _unitEntityMap.ToDictionary(
                pair => pair.Key,
                pair => new PresentationPoint(pair.Value.HomePosition.X, pair.Value.HomePosition.Y))
        };
        // An error is copied only for units present in the entity map, with non-blank text, and
        // only when `ActorDefinitions` has no entry for that unit.
        if (PresentationViewActorDefinitionErrorsForSmoke != null && PresentationViewActorDefinitionErrorsForSmoke.Count > 0)
        {
            foreach (var kv in PresentationViewActorDefinitionErrorsForSmoke)
            {
                if (_unitEntityMap.ContainsKey(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value) && !view.ActorDefinitions.ContainsKey(kv.Key))
                    view.ActorDefinitionErrors[kv.Key] = kv.Value;
            }
        }
        return view;
    }

    public static BattleScene Instance { get; private set; }

    /// <summary>
    /// Side is judged relative to the current actor, not absolutely. With a caster whose `IsEnemy`
    /// is false, the enemy side means units whose `IsEnemy` is true. The first match in map
    /// enumeration order is returned.
    /// </summary>
    public BattleUnitEntity ResolveFirstAliveTarget(string targetSide)
    {
        var caster = CurrentActor;
        if (caster == null)
        {
            GameLog.E($"[BattleScene·T21·ResolveFirstAlive] caster null · 返 null");
            return null;
        }
        var wantsEnemy = targetSide == "敌方";
        var wantsFriend = targetSide == "友方";
        if (!wantsEnemy && !wantsFriend)
        {
            GameLog.E($"[BattleScene·T21·ResolveFirstAlive] targetSide='{targetSide}' 非 敌方/友方 · 返 null");
            return null;
        }
        foreach (var kv in _unitEntityMap)
        {
            var u = kv.Value;
            // Skips null entries, freed nodes and units whose `气血` is zero or below.
            if (u == null || !GodotObject.IsInstanceValid(u) || u.气血 <= 0) continue;
            var isEnemyFaction = (u.IsEnemy != caster.IsEnemy);
            if (wantsEnemy && isEnemyFaction)
            {
                ClientDiag.V($"[BattleScene·T21·ResolveFirstAlive] 沿敌方阵营 · 首 alive={u.UnitName}#{u.UnitNumber}");
                return u;
            }
            if (wantsFriend && !isEnemyFaction)
            {
                ClientDiag.V($"[BattleScene·T21·ResolveFirstAlive] 沿友方阵营 · 首 alive={u.UnitName}#{u.UnitNumber}");
                return u;
            }
        }
        // Reached when no living unit is on the requested side.
        GameLog.E($"[BattleScene·T21·ResolveFirstAlive] targetSide='{targetSide}' 0 alive · 返 null");
        return null;
    }

    /// <summary>
    /// Clears the hit list and all pending damage and HP maps together, so stale values from a
    /// previous hit are never read.
    /// </summary>
    public void ResetHitTargets()
    {
        _currentHitTargetUnits.Clear();
        _pendingDamageMap.Clear();
        _pendingHpUpdates.Clear();
        _pendingHpUpdatesMax.Clear();
    }

    public void PushHitTarget(int unitNumber)
    {
        // Non-positive numbers are rejected; a repeated unit is kept once, in its first insertion
        // position.
        if (unitNumber <= 0) return;
        if (_currentHitTargetUnits.Contains(unitNumber)) return;
        _currentHitTargetUnits.Add(unitNumber);
    }

    public void PushPendingDamage(int unitNumber, int damage)
    {
        if (unitNumber <= 0) return;
        // A later value for the same unit replaces the earlier one; values are not summed.
        _pendingDamageMap[unitNumber] = damage;
    }

    public void PushPendingHpUpdate(int unitNumber, int currentHp, int maxHp)
    {
        if (unitNumber <= 0) return;
        _pendingHpUpdates[unitNumber] = currentHp;
        _pendingHpUpdatesMax[unitNumber] = maxHp;
    }

    public int GetPendingDamage(int unitNumber)
    {
        // Returns 0 when no damage was pushed, which is indistinguishable from a pushed 0.
        return _pendingDamageMap.TryGetValue(unitNumber, out var d) ? d : 0;
    }

    public bool TryGetPendingHpUpdate(int unitNumber, out int currentHp, out int maxHp)
    {
        currentHp = 0; maxHp = 0;
        // Presence is decided by the current-HP map alone; `maxHp` falls back to 0 if only the
        // current value exists.
        if (_pendingHpUpdates.TryGetValue(unitNumber, out var cur))
        {
            currentHp = cur;
            maxHp = _pendingHpUpdatesMax.TryGetValue(unitNumber, out var mx) ? mx : 0;
            return true;
        }
        return false;
    }

    public IEnumerable<BattleUnitEntity> GetAllUnitEntities()
    {
        foreach (var kv in _unitEntityMap)
            if (kv.Value != null) yield return kv.Value;
    }

    public List<BattleUnitEntity> ResolveAllHitTargets()
    {
        // Keeps push order and silently drops ids that have no entity or a null entity.
        return _currentHitTargetUnits
            .Where(id => _unitEntityMap.ContainsKey(id) && _unitEntityMap[id] != null)
            .Select(id => _unitEntityMap[id]!)
            .ToList();
    }

    public BattleUnitEntity ResolveCurrentCaster()
    {
        return _currentCasterEntity;
    }

    /// <summary>
    /// True only when there is a current actor on the player side and the command panel instance
    /// exists.
    /// </summary>
    private bool _IsPlayerCommandActive()
    {
        if (_currentActor == null) return false;
        if (_currentActor.IsEnemy) return false;
        if (BattleCommandPanel.Instance == null) return false;
        return true;
    }

    public override void _Ready()
    {
        // Times the whole of `_Ready` for the closing diagnostic box.
        var _readySw = System.Diagnostics.Stopwatch.StartNew();
        _battleEnterStartMs = (long)Godot.Time.GetTicksMsec();
        _state = BattleSceneState.等待战斗开始;

        // Draw order relies on `ZIndex` rather than Y sorting, as the log line records.
        YSortEnabled = false;
        ClientDiag.V($"[BattleScene·Q5] YSortEnabled=false · 沿 ZIndex 强制 caster>fx>target · 沿 PM Q5 拍 替 Y-sort");

        PrintClientVersionBannerOnce();

        // `Instance` is assigned before any service wiring, so handlers invoked synchronously
        // below can already reach the scene.
        Instance = this;

        _actionBarPredictor = new ActionBarPredictor();

        // Any exception while wiring the service leaves `_battleService` null, which also skips
        // creating the playback router.
        try
        {
            _battleService = ServiceLocator.Get<IBattleService>();

            if (_battleService != null)
            {
                // The handler is subscribed before reading the snapshot, so a later snapshot is
                // still delivered. A snapshot that already has units is applied at once.
                _battleService.OnBattleSnapshotReady += OnBattleSnapshotReadyHandler;
                var _preSnap = _battleService.GetSnapshot();
                if (_preSnap != null && _preSnap.Units.Count > 0)
                {
                    ClientDiag.V($"[BattleScene·Phase4·snapshot已就绪] units={_preSnap.Units.Count} · 立即实例化");
                    OnBattleSnapshotReadyHandler(_preSnap);
                }
            }


            if (_battleService != null)
            {
                _battleService.OnPlayerActionRequired += OnPlayerActionRequiredEvent;
                _battleService.OnActionRejected += OnActionRejectedHandler;


                _battleService.OnBattleEnd += OnBattleEndHandler;

                // Replays a player-turn request the service recorded before this scene subscribed;
                // an empty id means none is pending.
                var _diagInst = _battleService.GetPendingPlayerActorInstanceId();
                ClientDiag.V($"[BattleScene·Phase6·诊断·订阅完毕] pendingPlayerInst='{_diagInst ?? "NULL"}' _unitEntityMap.Count={_unitEntityMap.Count}");
                if (!string.IsNullOrEmpty(_diagInst))
                {
                    ClientDiag.V($"[BattleScene·Phase6·补触] 立调 OnPlayerActionRequiredHandler · inst={_diagInst}");
                    OnPlayerActionRequiredHandler(_diagInst);
                }
            }
        }
        catch (Exception e)
        {
            GameLog.E($"[BattleScene] ServiceLocator 拿 IBattleService 失败 · {e.Message}");
            _battleService = null;
        }

        if (_battleService != null)
        {
            _eventStreamReplayer = new Lordemex.Client.Battle.Visual.BattlePlaybackRouter();
            _eventStreamReplayer.Name = "BattlePlaybackRouter";
            AddChild(_eventStreamReplayer);

            // Each router callback maps to a scene method, so the router resolves units and spawns
            // or removes entities through this scene.
            _eventStreamReplayer.Init(
                unitResolver: ResolveEntityByUnitNumber,
                ackCallback: seq => ClientDiag.V($"[Phase3.3·BattleScene·EventStream AckCallback] seq={seq}"),
                unitRemovedCallback: num => { if (!_removedUnitNumbers.Add(num)) { ClientDiag.V($"[★Phase15-BUG4·unitRemovedCallback] unit=#{num} 已在黑名单 · 跳重复"); return; } ClientDiag.V($"[★Phase15-BUG4·unitRemovedCallback] unit=#{num} 加入 _removedUnitNumbers 黑名单 · 行动条同步删槽 · entity 沿泡泡铁律永留(Visible 自管)"); _SyncOfficialBattleUi(true); },
                petSpawnCallback: serverNum => EnsureSummonedEntity(serverNum),
                petRecalledCallback: petNum => OnPetRecalledClearHud(petNum),
                petLeaveFieldRemoveCallback: petNum => RemovePetEntityOnLeaveField(petNum),
                visualSpawnCallback: (num, modelKey, pos, isEnemy) => BuildVisualEntity(num, modelKey, pos, isEnemy),
                visualDespawnCallback: num => RemoveVisualEntity(num),
                unitPresenceCallback: ApplyUnitPresence,
                unitMessageCallback: ApplyUnitMessage,
                atbSnapshotDetailedCallback: (ratios, actionCounts, crossedBp, crossedUnit, completedActorId) => {
                    var firstKeys = string.Join(",", ratios.Keys);
                    ClientDiag.V($"[★Phase11·atbSnapshotCallback·ENTER] this.hash={GetHashCode()} · _actionBarPredictor.hash={_actionBarPredictor?.GetHashCode() ?? -1} · IsInsideTree={IsInsideTree()} · ratios={ratios.Count} · 全键=[{firstKeys}]");
                    // Without a predictor the snapshot is dropped, including its action counts.
                    if (_actionBarPredictor == null) {
                        ClientDiag.V($"[★Phase11·atbSnapshotCallback·NULL] _actionBarPredictor null · this.hash={GetHashCode()} · 跳 apply · 这是 dangling instance!");
                        return;
                    }
                    // Action counts are merged into the per-unit table before the ratios reach the
                    // predictor.
                    foreach (System.Collections.Generic.KeyValuePair<int, int> acEntry in actionCounts)
                        _unitActionCount[acEntry.Key] = acEntry.Value;
                    var snap = new ActionBarSnapshot { AllUnitsProgress = ratios };
                    long _predTick = (long)Godot.Time.GetTicksMsec();
                    _actionBarPredictor.OnSnapshot(snap, _predTick);
                    ClientDiag.V($"[ATB-Stream-D·BattleScene·atbSnapshotCallback] apply ratios={ratios.Count} crossedBp={crossedBp:F3} crossedUnit=#{crossedUnit} completed=#{completedActorId} · 沿 stream 序真值同步");
                    // The current actor is cleared only while no player decision is awaited. A
                    // completed actor id decides directly. Otherwise the window must not be
                    // "extra" and the actor's ratio must lie in [0, 0.001]; for example 0.0005
                    // clears it and 0.2 keeps it.
                    if (_currentActor != null && !_isAwaitingPlayerDecision) {
                        bool shouldClear = completedActorId.HasValue
                            ? completedActorId.Value == _currentActor.UnitNumber
                            : !string.Equals(_battleService?.NextActorWindowKind, "extra", System.StringComparison.Ordinal)
                              && ratios.TryGetValue(_currentActor.UnitNumber, out var _curRatio) && _curRatio >= 0f && _curRatio <= 0.001f;
                        if (shouldClear) {
                            ClientDiag.V($"[ATB-Stream-D·Phase9·清行动完Actor] _currentActor=#{_currentActor.UnitNumber}({_currentActor.UnitName}) completed={completedActorId} → null · 脱离焦点排序");
                            _currentActor = null;
                        }
                    }
                }
            );
            // Stream events reach the scene only through this subscription, made after the router
            // is initialised.
            _battleService.OnEventStreamReceived += OnEventStreamReceivedHandler;
            _activeStreamScene = this;
            // The battle-end event from the router is handled separately from the service's
            // `OnBattleEnd` subscription above.
            _eventStreamReplayer.OnBattleEndEvent += OnReplayerBattleEndEvent;

            ClientDiag.V("[Phase3.3·BattleScene] BattlePlaybackRouter 实例化 + 订阅 OnEventStreamReceived + OnBattleEndEvent(方案D)✅");
        }

        // The background and UI layers are built whether or not the service was obtained.
        _InitBlackBackgroundLayer();
        _InstantiateBattleUi();

        ClientDiag.V("[BattleScene] E6 R4 修 · 删立调 · 等 ATB 满条 ActionBarReady → _HandleActionBarReady 触发");

        // Without the event bus, command selections from the panels never reach this scene.
        if (UIEventBus.Instance != null)
        {
            UIEventBus.Instance.BattleCmdSelected += OnBattleCmdSelected;
        }
        else
        {
            GameLog.E($"[BattleScene] UIEventBus.Instance null · 0 法监听 BattleCmdSelected · 沿 Autoload 检查");
        }

        ClientDiag.V("[BattleScene] _Ready · 进程=" + _state + " · IBattleService=" + (_battleService != null ? "已拿到" : "null") + " · 5 Player 实例化 + UIEventBus 监听就位");
        ClientDiag.V($"════════════════════════════════════════════════════════════════════");
        ClientDiag.V($"[★Phase11·_Ready·DONE] BattleScene this.hash={GetHashCode()} · _actionBarPredictor.hash={_actionBarPredictor?.GetHashCode()} · _eventStreamReplayer.hash={_eventStreamReplayer?.GetHashCode()}");
        ClientDiag.V($"[★Phase11·_Ready·DONE] OnEventStreamReceived 订阅完毕 · 此 BattleScene 真活");
        var _snap = _battleService?.GetSnapshot();
        // Restores current battle state only when the snapshot carries resume action bars.
        if (_snap != null && _snap.ResumeActionBars != null) RestoreCurrentBattleState(_snap);

        // Readiness is signalled only after at least one unit entity exists, for example after the
        // pre-existing snapshot was applied above.
        if (_unitEntityMap.Count > 0) _battleService?.NotifyBattleReady();

        ClientDiag.V($"════════════════════════════════════════════════════════════════════");
        _readySw.Stop();
        ClientDiag.V($"╔══════════════════════════════════════════════════════════════╗");
        ClientDiag.V($"║ [IC-PERF-B2·_Ready·TIMING] BattleScene._Ready 总耗时={_readySw.ElapsedMilliseconds}ms");
        ClientDiag.V($"║   (含 dll banner + ServiceLocator + 5 UI new + AddChild + event 订)");
        ClientDiag.V($"║   预期: 第 1 次 100-300ms · 第 2 次(沿 banner 已 print)80-250ms");
        ClientDiag.V($"║   真池化收益 = 把这段去掉(BattleScene 复用)· 收益 = 当前值");
        ClientDiag.V($"╚══════════════════════════════════════════════════════════════╝");
    }
}
