/*
 * Routes keyboard input during a battle and relays incoming battle event streams to playback.
 * Holding E shows the action bar's progress table, and plain Q opens an admin inspector for the
 * unit under the mouse. Alt combinations toggle auto-battle or issue quick commands, and most of
 * them only work during the player's command phase with the command panel in WaitingCmd. Unit
 * reports from the server are compared with the last report for the same unit, which is kept in
 * _lastDumpByUnit. Streams are queued only on the scene held in _activeStreamScene, and one
 * deferred kick per frame starts the single consumer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using DORSAREN.Net;
using Lordemex.Client.Battle.UI;
using Lordemex.SharedLogic.BattleProcess.Scene;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.Network.Dto.Game;
using Godot;

public partial class BattleScene
{
    // ---------------------------------------------------------------------
    // Battle input
    // ---------------------------------------------------------------------

    public override void _UnhandledInput(Godot.InputEvent @event)
    {
        // 战斗目标选择必须先于其它 UI 处理。
        if (_TryHandleTargetClick(@event))
            return;

        // Only non-repeat key events go past this point; the target-click check above sees every
        // event kind, mouse events included.
        if (@event is not Godot.InputEventKey key || key.Echo) return;

        // 长按 E:按下显示技能表
        if (key.Keycode == Godot.Key.E && key.Pressed && !key.AltPressed && !key.CtrlPressed)
        {
            // Only the first press sets the flag and notifies the action bar, so repeated presses
            // while held do nothing extra; _Notification and _ExitTree reset it.
            if (!_eKeyHeld)
            {
                _eKeyHeld = true;
                _officialBattleActionBar?.SetProgressTableEKeyHeld(true);
            }
            // Alt and Ctrl combinations skip this branch, so Alt+E still reaches the item-bar
            // handler further down.
            GetViewport().SetInputAsHandled();
            return;
        }
        // 单按 Q:查看悬停单位属性(管理员)
        if (key.Keycode == Godot.Key.Q && key.Pressed && !key.AltPressed && !key.CtrlPressed)
        {
            // Plain Q is consumed here even for non-admins, because the admin check happens inside
            // OnAdminDumpHoveredUnit.
            OnAdminDumpHoveredUnit();
            GetViewport().SetInputAsHandled();
            return;
        }

        // Past this point a key press with Alt held is required; releases and other unmodified
        // keys are left unhandled.
        if (!key.Pressed) return;
        if (!key.AltPressed) return;

        if (key.Keycode == Godot.Key.Z)
        {
            // Alt+Z and Alt+X come before the panel and command-phase checks, so they work at any
            // point in the battle.
            ToggleAutoBattle();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (key.Keycode == Godot.Key.X)
        {
            BattleCommandPanel.OnAutoCtrlClicked();
            GetViewport().SetInputAsHandled();
            return;
        }

        // With no command panel instance, the remaining Alt keys are not marked handled and can
        // reach other handlers.
        if (BattleCommandPanel.Instance == null) return;

        // Outside the player's command phase, every remaining Alt key is swallowed and only
        // logged.
        if (!_IsPlayerCommandActive())
        {
            ClientDiag.V($"[BattleScene] Alt+{key.Keycode} · 0 我方命令期 · 跳(沿 PM 2026-05-15 BUG 修 _IsPlayerCommandActive 守门)");
            GetViewport().SetInputAsHandled();
            return;
        }

        if (key.Keycode == Godot.Key.A)
        {
            // 随机选一个敌方单位普攻
            if (BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingCmd)
            {
                ClientDiag.V("[BattleScene] Alt+A · 0 WaitingCmd 态 · 跳过(沿 PM 需求 2)");
                GetViewport().SetInputAsHandled();
                return;
            }
            // Only null entries and the enemy flag are checked here, so every enemy-flagged entity
            // in the map is a candidate.
            List<BattleUnitEntity> enemyUnits = new();
            foreach (var kv in _unitEntityMap)
            {
                var u = kv.Value;
                if (u != null && u.IsEnemy)
                    enemyUnits.Add(u);
            }
            if (enemyUnits.Count == 0)
            {
                ClientDiag.V("[BattleScene] Alt+A · 0 存活敌方 · 跳过");
                GetViewport().SetInputAsHandled();
                return;
            }
            // The index is uniform over the candidates; with 3 enemies, Next(3) returns 0, 1 or 2.
            var rng = new Random();
            BattleUnitEntity target = enemyUnits[rng.Next(enemyUnits.Count)];
            ClientDiag.V($"[BattleScene] Alt+A · 沿 PM 需求 2 · 随机敌方={target.UnitName}({target.UnitNumber}) · OnDirectAttack 调");
            BattleCommandPanel.Instance.OnDirectAttack(target);
            GetViewport().SetInputAsHandled();
        }
        else if (key.Keycode == Godot.Key.Q)
        {
            // 沿用上指令;资源不够时回退为随机敌方普攻
            if (BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingCmd)
            {
                ClientDiag.V("[BattleScene] Alt+Q · 0 WaitingCmd 态 · 跳过(沿 PM 需求 3)");
                GetViewport().SetInputAsHandled();
                return;
            }
            // _CanRepeatLastCmd decides whether the previous command can run again, and its reason
            // text is logged in both branches.
            if (_CanRepeatLastCmd(out string lastCmdReason))
            {
                ClientDiag.V($"[BattleScene] Alt+Q · 沿 PM 需求 3 · 资源够 · 复用 RepeatLastCmd · {lastCmdReason}");
                // The repeat is requested with an empty array of units.
                BattleCommandPanel.Instance.RepeatLastCmd(System.Array.Empty<BattleUnitEntity>());
            }
            else
            {
                // The fallback uses the same random enemy pick as Alt+A; with no enemies nothing
                // is sent, but the key is still consumed.
                List<BattleUnitEntity> enemyUnits = new();
                foreach (var kv in _unitEntityMap)
                {
                    var u = kv.Value;
                    if (u != null && u.IsEnemy)
                        enemyUnits.Add(u);
                }
                if (enemyUnits.Count > 0)
                {
                    var rng = new Random();
                    BattleUnitEntity target = enemyUnits[rng.Next(enemyUnits.Count)];
                    ClientDiag.V($"[BattleScene] Alt+Q · 沿 PM 需求 3 · {lastCmdReason} · 回退随机敌方={target.UnitName}({target.UnitNumber}) 普攻");
                    BattleCommandPanel.Instance.OnDirectAttack(target);
                }
                else
                {
                    ClientDiag.V("[BattleScene] Alt+Q · 0 存活敌方 · 跳过");
                }
            }
            GetViewport().SetInputAsHandled();
        }
        else if (key.Keycode == Godot.Key.W)
        {
            // 打开法术栏
            if (BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingCmd || !BattleCommandPanel.Instance.Visible)
            {
                ClientDiag.V("[BattleScene] Alt+W · 0 WaitingCmd 态 OR 0 Visible · 跳(item3 下指令后禁呼法术栏)");
                GetViewport().SetInputAsHandled();
                return;
            }
            // W, E, D, T and G also require the command panel to be visible, on top of the
            // WaitingCmd state.
            BattleCommandPanel.Instance.OpenSubPanel("skill");
            GetViewport().SetInputAsHandled();
            ClientDiag.V("[BattleScene] Alt+W · 沿千界 战斗命令类.lua:593 · OpenSubPanel toggle(沿 v1.4 规律 1+2+6)");
        }
        else if (key.Keycode == Godot.Key.E)
        {
            // 打开道具栏
            if (BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingCmd || !BattleCommandPanel.Instance.Visible)
            {
                ClientDiag.V("[BattleScene] Alt+E · 0 WaitingCmd 态 OR 0 Visible · 跳(item3 下指令后禁呼道具栏)");
                GetViewport().SetInputAsHandled();
                return;
            }
            BattleCommandPanel.Instance.OpenSubPanel("item");
            GetViewport().SetInputAsHandled();
            ClientDiag.V("[BattleScene] Alt+E · 沿千界 战斗命令类.lua:601 · OpenSubPanel toggle(沿 v1.4 规律 1+2+6)");
        }
        else if (key.Keycode == Godot.Key.D)
        {
            // 防御
            if (BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingCmd || !BattleCommandPanel.Instance.Visible)
            {
                ClientDiag.V("[BattleScene] Alt+D · 0 WaitingCmd 态 OR 0 Visible · 跳(Q7 守门)");
                GetViewport().SetInputAsHandled();
                return;
            }
            // Defend is emitted as a BattleCmdSelected signal with an empty second argument
            // instead of a panel call; with no bus, nothing is emitted but the key is still
            // consumed.
            UIEventBus.Instance?.EmitSignal(UIEventBus.SignalName.BattleCmdSelected, 
                "defend", "");
            GetViewport().SetInputAsHandled();
            ClientDiag.V("[BattleScene] Alt+D · 沿千界 战斗命令类.lua:603 · 防御");
        }
        else if (key.Keycode == Godot.Key.T)
        {
            // 保护(选目标)
            if (BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingCmd || !BattleCommandPanel.Instance.Visible)
            {
                ClientDiag.V("[BattleScene] Alt+T · 0 WaitingCmd 态 OR 0 Visible · 跳(Q7 守门)");
                GetViewport().SetInputAsHandled();
                return;
            }
            // Protect and capture put the panel into its target-waiting mode with the command name
            // and an empty second argument.
            BattleCommandPanel.Instance.EnterWaitTarget("protect", "");
            GetViewport().SetInputAsHandled();
            ClientDiag.V("[BattleScene] Alt+T · 沿千界 战斗命令类.lua:589 · 保护(选目标)");
        }
        else if (key.Keycode == Godot.Key.G)
        {
            // 捕捉(选目标)
            if (BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingCmd || !BattleCommandPanel.Instance.Visible)
            {
                ClientDiag.V("[BattleScene] Alt+G · 0 WaitingCmd 态 OR 0 Visible · 跳(Q7 守门)");
                GetViewport().SetInputAsHandled();
                return;
            }
            BattleCommandPanel.Instance.EnterWaitTarget("capture", "");
            GetViewport().SetInputAsHandled();
            ClientDiag.V("[BattleScene] Alt+G · 沿吊游 战斗命令类:360-365 · 捕捉(选目标)");
        }
    }

    /// <summary>战斗中按 Q：管理员查看鼠标下单位的属性。</summary>
    private void OnAdminDumpHoveredUnit()
    {
        // A null store counts as not admin, because only an explicit true passes.
        if (ClientStore.Instance?.IsAdmin != true)
        {
            ClientDiag.V("[BattleScene] 单Q查属性 · 非管理员 · 忽略");
            return;
        }

        // The hovered unit is picked before any window is opened and may be null.
        BattleUnitEntity? unit = PickHoveredUnitAtMouse();
        WindowManager? wm = UIManager.Instance?.GetWindowManager();
        BattleSandboxPanel? sandbox = wm?.GetOrCreatePanel<BattleSandboxPanel>((int)WindowID.BattleSandboxPanel);
        // When the sandbox panel exists, it is shown and focused on the unit number, or 0 with
        // nothing hovered. Chat output then depends on AlsoPrintSystemDumpOnQ.
        if (wm != null && sandbox != null)
        {
            wm.ShowWindow((int)WindowID.BattleSandboxPanel);
            sandbox.FocusUnit(unit?.UnitNumber ?? 0);
            if (BattleSandboxPanel.AlsoPrintSystemDumpOnQ)
            {
                // The returned Task is not awaited, so the request completes later and writes to
                // chat on its own.
                if (unit != null) DumpHoveredUnitAsync(unit);
                else NetworkAutoload.Instance?.PushSystemChat("#W按 Q 查属性:请先把鼠标悬停在某个战斗单位上#W");
            }
            return;
        }

        // This path is used only when the window manager or sandbox panel is unavailable, and the
        // report goes straight to system chat.
        if (unit == null)
        {
            NetworkAutoload.Instance?.PushSystemChat("#W按 Q 查属性:请先把鼠标悬停在某个战斗单位上#W");
            return;
        }
        DumpHoveredUnitAsync(unit);
    }

    public void RequestUnitDumpReport(int unitNumber)
    {
        // Non-positive numbers are ignored, and the entity must still be a live Godot instance
        // before a report is requested.
        if (unitNumber <= 0) return;
        if (_unitEntityMap.TryGetValue(unitNumber, out BattleUnitEntity? unit)
            && unit != null && GodotObject.IsInstanceValid(unit))
            DumpHoveredUnitAsync(unit);
    }

    /// <summary>鼠标下第一个命中的非隐藏战斗单位。</summary>
    private BattleUnitEntity? PickHoveredUnitAtMouse()
    {
        // With the pointer over UI, nothing is picked, so a click on a panel never selects a unit
        // behind it.
        if (UiInputGuard.IsPointerOverUI()) return null;
        Godot.Vector2 mouseGlobal = GetGlobalMousePosition();
        foreach (var kv in _unitEntityMap)
        {
            BattleUnitEntity? u = kv.Value;
            if (u?.Model == null || u.IsHidden) continue;
            // The hit test uses the offset from the model's position; a mouse at (500,300) over a
            // model at (480,320) tests (20,-20). With overlapping models, the first match in
            // enumeration order wins.
            Godot.Vector2 local = mouseGlobal - u.Model.GlobalPosition;
            if (u.IsPointInPresentationModel(local))
                return u;
        }
        return null;
    }

    /// <summary>向服务端请求单位属性报告并推送到系统聊天。</summary>
    private async Task DumpHoveredUnitAsync(BattleUnitEntity unit)
    {
        int number = unit.UnitNumber;
        // A null response is reported as the network not being ready, while Success false shows
        // the server's Reason text.
        Lordemex.SharedLogic.Network.Dto.Game.BattleUnitDumpResponseDto? dto = await BattleUnitDumpClient.RequestAsync(number);
        if (dto == null)
        {
            NetworkAutoload.Instance?.PushSystemChat("#R查属性失败:网络未就绪#W");
            return;
        }
        if (!dto.Success)
        {
            NetworkAutoload.Instance?.PushSystemChat("#R查属性失败:" + dto.Reason + "#W");
            return;
        }

        // 取上次同一单位的基线(没有基线=首次查看,不显示差值)
        _lastDumpByUnit.TryGetValue(number, out var prev);

        // Every field goes into the new baseline, including hidden zero fields, so the next
        // comparison sees all of them.
        var nextBaseline = new System.Collections.Generic.Dictionary<string, double>(dto.Fields.Count);
        var body = new System.Text.StringBuilder();
        int shown = 0;
        int hiddenZero = 0;
        foreach (var f in dto.Fields)
        {
            nextBaseline[f.Label] = f.Value;
            // A field is hidden when its value is 0 and there is either no baseline or a zero
            // baseline. A field that fell from 5 to 0 is still shown in red with (-5).
            double baseVal = 0;
            bool hasBase = prev != null && prev.TryGetValue(f.Label, out baseVal);
            // 值为 0 且无变化的字段不显示
            if (f.Value == 0 && (!hasBase || baseVal == 0))
            {
                hiddenZero++;
                continue;
            }
            // 变化色·白(无变化/首次)·绿(增)·红(减)
            string col = "#W";
            string delta = "";
            if (hasBase)
            {
                // Increases show in green with an explicit plus and decreases in red, where FmtNum
                // supplies the minus sign. A value of 120 against a baseline of 100 gives "#G120
                // (+20)".
                if (f.Value > baseVal) { col = "#G"; delta = " (+" + FmtNum(f.Value - baseVal) + ")"; }
                else if (f.Value < baseVal) { col = "#R"; delta = " (" + FmtNum(f.Value - baseVal) + ")"; }
            }
            body.Append($"\n{f.Label}: {col}{FmtNum(f.Value)}{delta}#W");
            shown++;
        }

        var sb = new System.Text.StringBuilder();
        // The header shows the count of displayed fields over the total, for example 12 of 40 when
        // 28 zero fields were hidden.
        sb.Append($"#W【{dto.UnitName} #{number} 属性 · 对比上次按Q · 显示{shown}/共{dto.Fields.Count}】");
        sb.Append(body);
        if (hiddenZero > 0) sb.Append($"\n#W(已隐藏 {hiddenZero} 个为0字段)#W");
        NetworkAutoload.Instance?.PushSystemChat(sb.ToString());

        // 回写本次快照为下次基线
        _lastDumpByUnit[number] = nextBaseline;
        // The baseline is replaced only after a successful response, so failed requests keep the
        // previous baseline for the next comparison.
        ClientDiag.V($"[BattleScene] 单Q查属性 · #{number}'{dto.UnitName}' 显示{shown}/共{dto.Fields.Count}字段 · 隐藏{hiddenZero} · 有基线={prev != null}");
    }

    private static string FmtNum(double v)
    {
        // Whole finite values print as integers through a long cast, so 42.0 gives "42". Other
        // values keep up to two decimals, so 3.456 gives "3.46".
        if (v == System.Math.Floor(v) && !double.IsInfinity(v))
            return ((long)v).ToString();
        return v.ToString("0.##");
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Losing application focus can swallow the E release, so the held state and the progress
        // table are reset here.
        if (what == NotificationApplicationFocusOut && _eKeyHeld)
        {
            _eKeyHeld = false;
            _officialBattleActionBar?.SetProgressTableEKeyHeld(false);
        }
    }

    public override void _ExitTree()
    {
        // The static Instance is cleared only if it still points at this scene, so a newer scene's
        // registration is kept.
        if (ReferenceEquals(Instance, this))
            Instance = null;
        _eKeyHeld = false;
        _lastDumpByUnit.Clear();
        _pendingSandboxSnapshotAfterStreams = null;
        _fieldForceShowEnemyHp = false;
        // The field environment overlay is cleared on whichever battle layer is currently active.
        BattleLayer.ActiveInstance?.BackgroundHost?.ClearFieldEnvOverlay();
        OfficialAvatarLoader.PrintAvatarCacheStats("BattleScene._ExitTree");
        ClientDiag.V("════════════════════════════════════════════════════════════════════");
        ClientDiag.V($"[★Phase11·_ExitTree·ENTER] BattleScene this.hash={GetHashCode()} · _actionBarPredictor.hash={(_actionBarPredictor?.GetHashCode() ?? -1)} · _battleService={(_battleService != null ? "OK" : "null")}");
        ClientDiag.V("════════════════════════════════════════════════════════════════════");
        // 取消订阅战斗服务事件
        if (_battleService != null)
        {
            // These handlers are removed so later service events no longer reach this scene once
            // it leaves the tree.
            _battleService.OnBattleSnapshotReady -= OnBattleSnapshotReadyHandler;
            _battleService.OnPlayerActionRequired -= OnPlayerActionRequiredEvent;
            _battleService.OnActionRejected -= OnActionRejectedHandler;
            _battleService.OnBattleEnd -= OnBattleEndHandler;
            _battleService.OnEventStreamReceived -= OnEventStreamReceivedHandler;
            if (_eventStreamReplayer != null)
            {
                // The replayer's battle-end handler is removed only inside this block, that is,
                // only when a battle service was present.
                _eventStreamReplayer.OnBattleEndEvent -= OnReplayerBattleEndEvent;
            }
            ClientDiag.V($"[★Phase11·_ExitTree·取消订阅完毕] this.hash={GetHashCode()} · 4 event 全取消 + 方案D OnBattleEndEvent 取消");
        }
        if (UIEventBus.Instance != null)
            UIEventBus.Instance.BattleCmdSelected -= OnBattleCmdSelected;
        // 退战清理:映射表、行动条、UI 状态
        _unitEntityMap.Clear();
        _numberToInstanceId.Clear();
        // The predictor is reset and then dropped, so later code sees null until a new battle
        // creates one.
        _actionBarPredictor?.Reset(); _actionBarPredictor = null;
        _battleUiLayer = null;
        _battleUnitStatusPanel = null;
        _officialBattleActionBar?.ClearForExit();
        _officialBattleActionBar = null;
        // Round 1 and a zero fingerprint match the neutral state published just below through
        // PublishBattleState(1, false, empty).
        _officialBattleRound = 1;
        _lastOfficialStateFingerprint = 0;
        _officialBarEntries.Clear();
        _officialStatusUnits.Clear();
        _unitActionCount.Clear();
        _lihunQueue.Clear();
        OfficialBattleAssetResolver.PublishBattleState(1, false, Array.Empty<BattleUnitEntity>());
        // Clearing the active stream scene makes IsInActiveBattle false and makes
        // TryFindSpeakerUnit return null.
        if (ReferenceEquals(_activeStreamScene, this)) _activeStreamScene = null;
        _state = BattleSceneState.NotInBattle;
        ClientDiag.V("[BattleScene] _ExitTree · 5 Player Reset + ActionBarPredictor Reset + PlaybackLog Clear + map clear · 释放完毕");
    }

    /// <summary>
    /// True only while the active stream scene is a valid instance inside the tree and no battle
    /// end is pending.
    /// </summary>
    public static bool IsInActiveBattle =>
        _activeStreamScene != null
        && GodotObject.IsInstanceValid(_activeStreamScene)
        && _activeStreamScene.IsInsideTree()
        && !_activeStreamScene._pendingBattleEnd;

    /// <summary>
    /// Returns null when no battle is active. Otherwise it first matches the character id across
    /// visible, non-removed, non-pet units on either side.
    /// </summary>
    public static BattleUnitEntity? TryFindSpeakerUnit(long senderCharacterId, long senderAccountId)
    {
        BattleScene? scene = _activeStreamScene;
        if (scene == null
            || !GodotObject.IsInstanceValid(scene)
            || !scene.IsInsideTree()
            || scene._pendingBattleEnd)
            return null;

        if (senderCharacterId > 0)
        {
            foreach (var kv in scene._unitEntityMap)
            {
                if (scene._removedUnitNumbers.Contains(kv.Key))
                    continue;
                BattleUnitEntity? unit = kv.Value;
                if (unit == null
                    || !GodotObject.IsInstanceValid(unit)
                    || unit.IsHidden
                    || unit.IsPet)
                    continue;
                if (unit.CharacterId == senderCharacterId)
                    return unit; // 按角色 id 命中
            }
        }

        // The second pass runs only when the sender is the local account. It returns the first
        // visible friendly non-pet unit whose CharacterId belongs to one of this account's
        // characters.
        if (senderAccountId > 0
            && ClientStore.Instance?.AccountId == senderAccountId)
        {
            List<CharacterDto>? mine = ClientStore.Instance.Characters;
            if (mine != null)
            {
                foreach (var kv in scene._unitEntityMap)
                {
                    if (scene._removedUnitNumbers.Contains(kv.Key))
                        continue;
                    BattleUnitEntity? unit = kv.Value;
                    if (unit == null
                        || !GodotObject.IsInstanceValid(unit)
                        || unit.IsHidden
                        || unit.IsPet
                        || unit.IsEnemy)
                        continue;
                    if (mine.Any(c => c.Id == unit.CharacterId))
                        return unit; // 本账号的我方角色
                }
            }
        }
        return null;
    }

    private void OnEventStreamReceivedHandler(BattleEventStream stream)
    {
        // Any arriving stream ends the wait that followed a command submit.
        if (_waitingForStreamAfterSubmit)
        {
            _waitingForStreamAfterSubmit = false;
            ClientDiag.V("[★Phase15-fix4·OnEventStreamReceived·解锁 polling] stream 真到 client · _waitingForStreamAfterSubmit=false · polling 沿 streamBusy 守门继续");
        }

        if (_eventStreamReplayer == null)
        {
            GameLog.E($"[Phase3.3·OnEventStreamReceivedHandler] _eventStreamReplayer null · 跳 · this.hash={GetHashCode()}");
            return;
        }
        // 非当前活动场景的处理器不入队,防止重复回放
        if (_activeStreamScene != null && !ReferenceEquals(_activeStreamScene, this))
        {
            // When no active scene is registered, any handler enqueues; otherwise only the
            // registered scene does, so a stale handler cannot enqueue the same stream twice.
            GameLog.D($"[STREAM-DEDUP·stale handler skip] this.hash={GetHashCode()} active.hash={_activeStreamScene.GetHashCode()} caster=#{stream.TurnActorId} · 跳重复入队(防累积N倍伤害)");
            return;
        }
        _streamQueue.Enqueue(stream);
        // At most one deferred kick is pending, and none is scheduled while a consumer runs. Three
        // streams arriving in one frame therefore share a single consumer start.
        if (!_streamConsuming && !_consumeKickPending)
        {
            _consumeKickPending = true;
            // 延迟到本帧末启动消费者,使同帧到达的各段先全部入队
            Callable.From(KickConsumeStreamQueueDeferred).CallDeferred();
        }
    }

    private void KickConsumeStreamQueueDeferred()
    {
        _consumeKickPending = false;
        ClientDiag.V($"[Alt+Z竞态A·延迟启动消费] 本帧同步入队完成·队列段数={_streamQueue.Count}·启动单消费者(认全收齐全播完·防瞬间段提前抽空致提前推进)");
        // The consumer state is checked again because a consumer may have started between
        // scheduling and this deferred call.
        if (!_streamConsuming)
        {
            // The consumer Task is not awaited; _streamConsuming tracks whether it is still
            // running.
            ConsumeStreamQueueAsync();
        }
    }

    private static bool IsBattleStartInitialStream(BattleEventStream? stream)
    {
        if (stream == null) return false;
        // The stream is recognised by a marker in its metadata note; a null meta or note gives
        // false.
        return stream.StreamMeta?.Note?.Contains("battle_start_initial") == true;
    }

    /// <summary>流中是否含非初始化的施法动画(magic/magica)。</summary>
    internal static bool IsOpeningCastStream(BattleEventStream stream)
    {
        foreach (var ev in stream.Events)
        {
            // Only server_timeline events that carry a non-null timeline field are inspected.
            if (ev.Type != "server_timeline" || !ev.Fields.TryGetValue("timeline", out object? tlObj) || tlObj == null)
                continue;
            // The timeline may already be typed, may be a JsonElement that is parsed from raw
            // text, or may be any other object sent through a JSON serialize and deserialize round
            // trip.
            ActionTimeline? timeline = tlObj as ActionTimeline
                ?? JsonSerializer.Deserialize<ActionTimeline>(tlObj is JsonElement je ? je.GetRawText() : JsonSerializer.Serialize(tlObj));
            if (timeline?.Ops == null) continue;
            foreach (TimelineOp op in timeline.Ops)
            {
                if (op.Op != "anim") continue;
                // Anim ops flagged initialize true are skipped. The action must be a JSON string
                // equal to magic or magica.
                if (op.Fields.TryGetValue("initialize", out JsonElement init) && init.ValueKind == JsonValueKind.True)
                    continue;
                if (!op.Fields.TryGetValue("action", out JsonElement action) || action.ValueKind != JsonValueKind.String)
                    continue;
                string? actionName = action.GetString();
                if (actionName == "magic" || actionName == "magica")
                    return true;
            }
        }

        return false;
    }

    private BattleUnitEntity? ResolveEntityByUnitNumber(int number)
    {
        // Unknown numbers give null instead of throwing.
        return _unitEntityMap.TryGetValue(number, out BattleUnitEntity? unit) ? unit : null;
    }

    private void _DumpActionBarStateForPM(BattleUnitEntity currentActor)
    {
        // Logging is skipped when no predictor exists.
        if (_actionBarPredictor == null || _unitEntityMap == null) return;
        try
        {
            ClientDiag.V("╔════════════════════════════════════════════════════════════════╗");
            ClientDiag.V($"║ [★Phase13·ActionBar 真值 dump] 命令面板出 actor=#{currentActor.UnitNumber}({currentActor.UnitName})");
            ClientDiag.V($"║ _currentActor=#{(_currentActor != null ? _currentActor.UnitNumber.ToString() : "null")}({_currentActor?.UnitName ?? "null"}) _isAwaitingPlayerDecision={_isAwaitingPlayerDecision}");
            ClientDiag.V("╠════════════════════════════════════════════════════════════════╣");
            var rows = new List<(int Number, string Name, float Progress, bool IsCurrent, bool IsEnemy)>();
            foreach (var kv in _unitEntityMap)
            {
                BattleUnitEntity? u = kv.Value;
                if (u == null) continue;
                // Progress comes from the predictor for each map key, whether or not the unit is
                // hidden.
                float progress = _actionBarPredictor.GetProgress(kv.Key);
                bool isCurrent = _currentActor != null && _currentActor.UnitNumber == kv.Key;
                rows.Add((kv.Key, u.UnitName, progress, isCurrent, u.IsEnemy));
            }
            // The current actor sorts first, then progress descending; a unit at 0.9 still comes
            // after a current actor at 0.2.
            var sorted = rows
                .OrderByDescending(r => r.IsCurrent)
                .ThenByDescending(r => r.Progress)
                .ToList();
            ClientDiag.V("║ 沿 BattleActionBar 排序真值(IsCurrentActor 首 + progress 降):");
            for (int i = 0; i < sorted.Count; i++)
            {
                var row = sorted[i];
                string side = row.IsEnemy ? "敌" : "友";
                string mark = row.IsCurrent ? "★当前" : "";
                // Progress is printed with three decimals plus a percentage, so 0.734 shows as
                // "0.734(=73.4%)".
                ClientDiag.V($"║   [{i + 1:D2}] #{row.Number}({row.Name}) {side} progress={row.Progress:F3}(={row.Progress * 100f:F1}%) {mark}");
            }
            ClientDiag.V("╚════════════════════════════════════════════════════════════════╝");
        }
        catch (Exception ex)
        {
            // Failures while logging are recorded and swallowed, so they never interrupt opening
            // the command panel.
            GameLog.E("[★Phase13·DumpActionBar·异常] " + ex.GetType().Name + " · " + ex.Message);
        }
    }

    private void ApplyUnitMessage(int number, string text, string logText)
    {
        // Callers must pass a known number, since the indexer throws for missing keys and both
        // singletons below throw when absent.
        BattleUnitEntity unit = _unitEntityMap[number];
        BubbleManager bubbles = BubbleManager.Instance ?? throw new InvalidOperationException("单位台词缺少BubbleManager");
        NetworkAutoload network = NetworkAutoload.Instance ?? throw new InvalidOperationException("单位台词缺少NetworkAutoload");
        // The bubble is shown on the unit at a -90 offset, and the separate log text goes to
        // system chat.
        bubbles.Show(unit, text, -90f, true, false);
        network.PushSystemChat(logText);
        GameLog.I($"[BattleUnit.MESSAGE] unit={number} hidden={unit.IsHidden} instance={unit.GetInstanceId()} text={text} log={logText}");
    }

    private void ApplyUnitPresence(int number, bool hidden)
    {
        // Unknown numbers or null entries are silently ignored, unlike in ApplyUnitMessage.
        if (!_unitEntityMap.TryGetValue(number, out BattleUnitEntity? unit) || unit == null) return;
        unit.SetHidden(hidden);
        // The hidden state is mirrored into the predictor, then the action bar and the official UI
        // are refreshed from it.
        _actionBarPredictor.SetHidden(number, hidden);
        _RefreshActionBarUiFromPredictor();
        _SyncOfficialBattleUi(true);
    }
}
