/*
 * Runs the battle scene's per-frame work and its mouse and keyboard input. Each _Process frame
 * advances the battle service, polls for a new player action window, sets unit draw order,
 * refreshes bars and HUD, and waits for a pending presentation step to settle before calling
 * NotifyFlowCompleted. It then pulses the current actor's mask and hit-tests the mouse against
 * every unit to drive hover borders, action previews and the cursor. The last of these caches
 * _directAttackHoverEntity, which _Input reads, so a WaitingCmd left click attacks whatever the
 * previous frame found under the pointer. Click legality goes through _IsTargetClickLegal, which
 * shares _IsItemTargetLegal and SkillTargetFilter with the hover pass.
 */
using System;
using DORSAREN.Client.Battle;
using Godot;
using Lordemex.SharedLogic.Character.Data;

/// <summary>
/// BattleScene · 每帧刷新（行动窗口轮询 · 单位分层 · 表演收敛 · hover 预览）与输入处理.
/// </summary>
public partial class BattleScene
{
    public override void _Process(double delta)
    {
        // Truncates seconds to whole milliseconds. A frame under 1 ms (delta 0.0004 → 0) returns
        // here, skipping every step below, including the settle check and hover, for that frame.
        var deltaMs = (long)(delta * 1000);
        if (deltaMs <= 0) return;

        try
        {
            // Ticking first means the pending window read below reflects this frame's progress.
            _battleService?.Tick(deltaMs);

            // 轮询服务端待决玩家行动窗口 · 窗口变化时触发 OnPlayerActionRequiredHandler
            if (_battleService != null && !_isAwaitingPlayerDecision && !_waitingForStreamAfterSubmit)
            {
                // Polling is skipped while a decision is already open or a submit is waiting for
                // the event stream, so the handler is not re-entered mid-decision.
                var pendingInst = _battleService.GetPendingPlayerActorInstanceId();
                var seq = _battleService.CurrentActionWindowSeq;
                if (!string.IsNullOrEmpty(pendingInst))
                {
                    var lastPolled = _lastPolledPlayerWindow;
                    var expectedPending = pendingInst;
                    var expectedSeq = seq;
                    // A window is identified by the (instance id, seq) pair. Actor "A" at seq 5
                    // followed by "A" at seq 6 counts as new, and the first poll (no stored value)
                    // always does.
                    var needRefresh = !lastPolled.HasValue
                        || lastPolled.Value.Item1 != expectedPending
                        || lastPolled.Value.Item2 != expectedSeq;
                    if (needRefresh)
                    {
                        ClientDiag.V($"[BattleScene·Phase8·polling] pendingInst={pendingInst} seq={seq} 真值变化 · 触 OnPlayerActionRequiredHandler");
                        if (OnPlayerActionRequiredHandler(pendingInst))
                        {
                            // Stored only when the handler reports success, so a window it
                            // declined is offered again next frame.
                            _lastPolledPlayerWindow = (pendingInst, seq);
                        }
                    }
                }
            }

            _RefreshActionBarUiFromPredictor();

            // 表演流接管 Z 序时让路 · 否则施法者置顶，其余单位按 y 分层
            if (_eventStreamReplayer?.ControlsUnitZOrder != true)
            {
                // When the replayer does not own Z order, the current caster gets 1000 + ZBoost
                // and every other valid unit is layered by screen y.
                foreach (var kvp in _unitEntityMap)
                {
                    var e = kvp.Value;
                    if (e != null && GodotObject.IsInstanceValid(e))
                    {
                        var desired = e.ZBoost;
                        if (_currentCasterEntity != null && GodotObject.IsInstanceValid(_currentCasterEntity) && e == _currentCasterEntity)
                        {
                            e.ZIndex = 1000 + desired;
                        }
                        else
                        {
                            // Divides y by 4 and clamps to 0..380, so lower units draw over higher
                            // ones. y = 600 gives 150 and ZIndex 250 + ZBoost; y = -20 clamps to 0
                            // and gives 100 + ZBoost.
                            var yFloor = Mathf.Clamp((int)(e.Position.Y / 4), 0, 380);
                            e.ZIndex = 100 + yFloor + desired;
                        }
                    }
                }
            }

            // 血条渲染刷新
            _RefreshAllBloodBars();

            // 同步玩家 HUD 血蓝
            _SyncPlayerHudFrames();

            // 等待表演收敛(前进 / 击退 / 归位 / 保护 / 攻击关键帧 / 弓弩飞行)
            if (_pendingSettleEntity != null)
            {
                // Counts the frames spent waiting on this entity. The count is reported in the
                // settle log and reset on settle.
                _pendingSettleMaxFrames++;
                bool settled = false;
                // Each flag settles once the matching entity state clears. Unknown flags,
                // including an empty one, settle at once through default.
                switch (_pendingSettleFlag)
                {
                    case "move":
                        settled = !_pendingSettleEntity.IsMovingForward;
                        break;
                    case "knock":
                        settled = !_pendingSettleEntity.IsKnockedBack;
                        break;
                    case "return":
                        settled = !_pendingSettleEntity.IsReturning;
                        break;
                    case "protect_move":
                        settled = !_pendingSettleEntity.IsProtecting;
                        break;
                    case "attack_keyframe":
                        // 攻击帧到达后：远程攻击转入弓弩飞行，其余直接收敛
                        BattleUnitModel attackerModel = _pendingSettleEntity.Model;
                        // Waits until the model is ready and 取间隔() reaches 取中间() + 攻击帧. With 取中间()
                        // = 3 and 攻击帧 = 2, this fires when 取间隔() ≥ 5.
                        if (attackerModel?.IsPlaybackReady == true
                            && attackerModel.取间隔() >= attackerModel.取中间() + _pendingSettleEntity.攻击帧)
                        {
                            // With 攻击方式 1 and an arrow target whose 弓弩开关 is off, it launches via
                            // 设置弓弩 from the caster's position and switches the flag without
                            // settling. The wait then continues in the ranged_arrow_fly case on
                            // later frames. Otherwise the step settles here.
                            if (_pendingSettleEntity.攻击方式 == 1 && _pendingArrowTarget != null && !_pendingArrowTarget.弓弩开关)
                            {
                                _pendingArrowTarget.设置弓弩(_pendingSettleEntity.GlobalPosition, _pendingSettleEntity);
                                _pendingSettleFlag = "ranged_arrow_fly";
                                ClientDiag.V($"[BattleScene·#RangedProj·分叉远程] caster=#{_pendingSettleEntity.UnitNumber}({_pendingSettleEntity.UnitName}) target=#{_pendingArrowTarget.UnitNumber}({_pendingArrowTarget.UnitName}) · 沿千界 战斗类.lua:724-732 流程 3.2");
                            }
                            else
                            {
                                settled = true;
                            }
                        }
                        break;
                    case "ranged_arrow_fly":
                        // Keeps waiting while the target's 弓弩开关 stays on; settles as soon as it
                        // turns off or the target is null.
                        if (_pendingArrowTarget != null && _pendingArrowTarget.弓弩开关)
                        {
                            break;
                        }

                        settled = true;
                        ClientDiag.V($"[BattleScene·#RangedProj·弓弩到位] target=#{_pendingArrowTarget?.UnitNumber.ToString() ?? "null"} 弓弩开关=false · settled · 沿千界 战斗类.lua:811-812");
                        break;
                    default:
                        settled = true;
                        break;
                }

                // All four pending fields are cleared before NotifyFlowCompleted. If that call
                // sets up a new settle, its values are not wiped afterwards.
                if (settled)
                {
                    ClientDiag.V($"[BattleScene·#12·settle 完] entity={_pendingSettleEntity.UnitNumber} flag={_pendingSettleFlag} frames={_pendingSettleMaxFrames}");
                    // 击退收敛时关闭物理抖动
                    if (_pendingSettleFlag == "knock" && _pendingSettleEntity.物理抖动开关)
                    {
                        // Only a knock settle turns off 物理抖动, and only if 物理抖动开关 is on.
                        _pendingSettleEntity.关物理抖动();
                        ClientDiag.V($"[BattleScene·P0-5·关物理抖动] entity={_pendingSettleEntity.UnitNumber} knock settle 完 · 沿千界 L1814-1828");
                    }
                    _pendingSettleEntity = null;
                    _pendingSettleFlag = string.Empty;
                    _pendingSettleMaxFrames = 0;
                    _pendingArrowTarget = null;
                    NotifyFlowCompleted();
                }

            }

            // 当前行动单位脉冲遮罩
            _actorPulseAccum += (float)delta;
            // Maps sin into 0..1 with a period of about 1.57 s (2π / 4). At t = 0 the pulse is
            // 0.5, giving mask alpha 0.3; the peak alpha is 0.6.
            var pulse = (Mathf.Sin(_actorPulseAccum * 4f) + 1f) * 0.5f;
            foreach (var kvp in _unitEntityMap)
            {
                var unit = kvp.Value;
                if (unit?.Model != null && !unit.IsHidden)
                {
                    // Every visible unit's SelfModulate is reset to white and redrawn each frame,
                    // so the mask is the only per-actor highlight that persists.
                    unit.Model.SelfModulate = ClassicColorRules.WHITE;
                    if (unit == _currentActor && _isAwaitingPlayerDecision)
                    {
                        unit.Model.ActorMaskAlpha = pulse * 0.6f;
                    }
                    else
                    {
                        unit.Model.ActorMaskAlpha = 0f;
                    }
                    unit.Model.QueueRedraw();
                }
            }

            // hover 检测：选目标态按合法候选发光，待命令态 hover 敌方(或 Ctrl + 非本人友方)可直接攻击
            var isWaitingTarget = BattleCommandPanel.Instance != null && BattleCommandPanel.Instance.State == BattleCommandPanel.CmdState.WaitingTarget;
            var isWaitingCmd = BattleCommandPanel.Instance != null && BattleCommandPanel.Instance.State == BattleCommandPanel.CmdState.WaitingCmd;
            var ctrlHeld = Input.IsKeyPressed(Key.Ctrl);
            var mouseGlobal = GetGlobalMousePosition();
            BattleUnitEntity? directAttackCandidate = null;
            // The pending skill id only applies while choosing a target; in every other state it
            // stays null.
            var hoverSkillParam = isWaitingTarget ? BattleCommandPanel.Instance?.PendingParam : null;
            var hoverSkillIdx = -1;
            if (!string.IsNullOrEmpty(hoverSkillParam) && BattleSkillBar.Instance != null)
            {
                // Scans skill bar slots 0–19 for the slot holding the pending id. If none matches,
                // hoverSkillIdx stays -1 and no skill filter is applied below.
                for (int i = 0; i < 20; i++)
                {
                    if (BattleSkillBar.Instance.GetMvpSkillIdAt(i) == hoverSkillParam)
                    {
                        hoverSkillIdx = i;
                        break;
                    }
                }
            }
            var hoverCaster = _currentActor;
            // Read once per frame. While the pointer is over UI, no unit counts as hovered, so no
            // border or candidate appears.
            var pointerOverUi = UiInputGuard.IsPointerOverUI();
            BattleUnitEntity? hoverCandidate = null;
            foreach (var kvp in _unitEntityMap)
            {
                var unit = kvp.Value;
                if (unit == null || !GodotObject.IsInstanceValid(unit))
                {
                    continue;
                }

                if (unit.Model == null || unit.IsHidden)
                {
                    unit.SetHovered(false);
                    continue;
                }

                bool showBorder = false;
                var localPos = mouseGlobal - unit.Model.GlobalPosition;
                bool hovered = !pointerOverUi && unit.IsPointInPresentationModel(localPos);
                unit.SetHovered(hovered);
                // Legality defaults to true. Protect rejects the caster itself, item uses the item
                // rule, and a skill is checked only when its slot was found. So a plain attack
                // with no slot accepts any hovered unit.
                bool legal = true;
                if (isWaitingTarget && hovered && hoverCaster != null)
                {
                    var pendingCmd = BattleCommandPanel.Instance?.PendingCmd;
                    if (pendingCmd == "protect")
                    {
                        legal = unit.UnitNumber != hoverCaster.UnitNumber;
                    }
                    else if (pendingCmd == "item")
                    {
                        legal = _IsItemTargetLegal(hoverSkillParam, hoverCaster, unit);
                    }
                    else if (hoverSkillIdx >= 0)
                    {
                        legal = SkillTargetFilter.IsValidTargetForSkill(hoverSkillIdx, hoverCaster, unit);
                    }
                }
                if (isWaitingTarget && hovered && legal)
                {
                    showBorder = true;
                    // Overlapping units keep overwriting the candidate, so the last hovered unit
                    // in map order wins.
                    hoverCandidate = unit;
                }
                if (isWaitingCmd && hovered)
                {
                    // In WaitingCmd, enemies are always direct-attack candidates. Holding Ctrl
                    // widens this to any unit other than the current actor, allies included.
                    bool isSelf = _currentActor != null && unit.UnitNumber == _currentActor.UnitNumber;
                    if (unit.IsEnemy || (ctrlHeld && !isSelf))
                    {
                        showBorder = true;
                        directAttackCandidate = unit;
                    }
                }
                var hadBorder = unit.Model.ShowHoverBorder;
                unit.Model.ShowHoverBorder = showBorder;
                // Redraws only when the border actually flips, to avoid a redraw per unit per
                // frame.
                if (showBorder != hadBorder)
                {
                    unit.Model.QueueRedraw();
                }
            }

            // hover 目标变化时请求 / 清除行动预览
            if (_isAwaitingPlayerDecision && (isWaitingTarget || isWaitingCmd))
            {
                var hoverTargetEntity = isWaitingTarget ? hoverCandidate : directAttackCandidate;
                var hoverTargetId = hoverTargetEntity?.UnitNumber ?? 0;
                var hoverPendingCmd = BattleCommandPanel.Instance?.PendingCmd ?? string.Empty;
                // Key formats: "NONE|0" when nothing qualifies, "T:cmd:param|id" while targeting,
                // and "A|id" for direct attack. For example, attack on unit 3 while targeting
                // gives "T:attack:|3", and hovering enemy 5 in WaitingCmd gives "A|5".
                var nextHoverPreviewKey = hoverTargetEntity == null
                    ? "NONE|0"
                    : $"{(isWaitingTarget ? "T:" + hoverPendingCmd + ":" + (hoverSkillParam ?? string.Empty) : "A")}|{hoverTargetId}";

                // A request goes out only when the key changes, so holding the pointer on one unit
                // sends a single preview request.
                if (!string.Equals(nextHoverPreviewKey, _lastHoverPreviewStateKey, StringComparison.Ordinal))
                {
                    // Clearing is only needed when the previous key showed something.
                    bool hadHover = !string.Equals(_lastHoverPreviewStateKey, "NONE|0", StringComparison.Ordinal);
                    _lastHoverPreviewStateKey = nextHoverPreviewKey;
                    if (hoverTargetEntity != null)
                    {
                        if (isWaitingTarget)
                        {
                            // Maps the pending command to a preview type; any command other than
                            // protect, item or attack is sent as Skill. For item, the param is
                            // passed in both the skill and item slots.
                            var previewType = hoverPendingCmd == "protect" ? "Protect"
                                : hoverPendingCmd == "item" ? "Item"
                                : hoverPendingCmd == "attack" ? "Attack"
                                : "Skill";
                            RequestActionPreviewHover(previewType, hoverSkillParam, hoverTargetEntity.InstanceId, hoverPendingCmd == "item" ? hoverSkillParam : null, hoverTargetEntity.UnitNumber);
                        }
                        else
                        {
                            RequestActionPreviewHover("Attack", null, hoverTargetEntity.InstanceId, null, hoverTargetEntity.UnitNumber);
                        }
                    }
                    else if (hadHover)
                    {
                        ClearActionPreviewHover();
                    }
                }
            }
            else if (!string.Equals(_lastHoverPreviewStateKey, "NONE|0", StringComparison.Ordinal))
            {
                // Outside decision states the key is reset without ClearActionPreviewHover.
                // Re-entering a hover state therefore re-requests even for the same unit.
                _lastHoverPreviewStateKey = "NONE|0";
            }
            if (isWaitingCmd)
            {
                if (directAttackCandidate != null)
                {
                    // Swaps the cursor only on a real change and only in WaitingCmd; other states
                    // leave the cursor alone here.
                    if (BattleCursorManager.Instance?.Current != BattleCursorManager.CursorType.Attack)
                    {
                        BattleCursorManager.Instance?.Apply(BattleCursorManager.CursorType.Attack);
                    }
                }
                else
                {
                    if (BattleCursorManager.Instance?.Current == BattleCursorManager.CursorType.Attack)
                    {
                        BattleCursorManager.Instance?.Apply(BattleCursorManager.CursorType.Normal);
                    }
                }
            }
            // Cached for _Input. It is null whenever the state is not WaitingCmd or no qualifying
            // unit is hovered.
            _directAttackHoverEntity = directAttackCandidate;
        }
        catch (Exception ex)
        {
            // Any exception ends this frame's remaining steps; it is logged with deltaMs, and the
            // next frame runs normally.
            GameLog.E($"[BattleScene._Process] Tick 异常守门 · deltaMs={deltaMs} · {ex.GetType().Name} · {ex.Message}");
        }
    }

    /// <summary>
    /// 选目标鼠标门：按当前指令(保护 / 捕捉 / 暗器 / 技能)判定候选目标是否合法。
    /// </summary>
    private bool _IsTargetClickLegal(BattleUnitEntity candidate)
    {
        // A null candidate is rejected, while a missing command panel allows everything.
        if (candidate == null)
        {
            return false;
        }

        var cmdPanel = BattleCommandPanel.Instance;
        // Checks run in order: protect on self, capture within the same camp, the item rule (which
        // returns its result directly), then the skill filter.
        if (cmdPanel == null) return true;

        // 保护本人被拦
        if (cmdPanel.PendingCmd == "protect" && _currentActor != null && candidate.UnitNumber == _currentActor.UnitNumber)
        {
            ClientDiag.V($"[BattleScene·选目标门·保护本人] 拒 · caster={_currentActor.UnitName}(#{_currentActor.UnitNumber}) 点自己 · 0 反馈留 WaitingTarget · PM 2026-06-01");
            return false;
        }

        // 捕捉阵营锁：同阵营不可选
        if (cmdPanel.PendingCmd == "capture" && _currentActor != null && candidate.IsEnemy == _currentActor.IsEnemy)
        {
            ClientDiag.V($"[BattleScene·选目标门·捕捉友方] 拒 · caster={_currentActor.UnitName}(IsEnemy={_currentActor.IsEnemy}) candidate={candidate.UnitName}(IsEnemy={candidate.IsEnemy}) 同阵营 · 捕捉只能选敌方 · 0 反馈留 WaitingTarget · PM 2026-06-01");
            return false;
        }

        // 暗器:只允许敌方目标。
        if (cmdPanel.PendingCmd == "item")
        {
            var legalTargetItem = _IsItemTargetLegal(cmdPanel.PendingParam, _currentActor, candidate);
            if (!legalTargetItem)
            {
                ClientDiag.V($"[BattleScene·选目标门·暗器敌方] 拒 · param='{cmdPanel.PendingParam}' caster={_currentActor?.UnitName}(IsEnemy={_currentActor?.IsEnemy}) candidate={candidate.UnitName}(IsEnemy={candidate.IsEnemy}) · 仅可选敌方");
            }
            return legalTargetItem;
        }

        // With no pending param or no skill bar there is nothing left to check, so the click is
        // allowed.
        var skillIdText = cmdPanel.PendingParam;
        if (string.IsNullOrEmpty(skillIdText) || BattleSkillBar.Instance == null)
        {
            return true;
        }

        // 反查 skillIdText 在主技能槽上的 idx
        int skillIdx = -1;
        // Searches slots 0–29 here. If the id is not found, the target is allowed.
        for (int i = 0; i < 30; i++)
        {
            if (BattleSkillBar.Instance.GetMvpSkillIdAt(i) == skillIdText)
            {
                skillIdx = i;
                break;
            }
        }
        if (skillIdx < 0)
        {
            return true; // 未知 skillId - 放行
        }
        // Without a current actor there is no caster to filter against, so the click is allowed.
        var caster = _currentActor;
        if (caster == null)
        {
            return true;
        }

        var legal = DORSAREN.Client.Battle.SkillTargetFilter.IsValidTargetForSkill(skillIdx, caster, candidate);
        if (!legal)
        {
            ClientDiag.V($"[BattleScene·选目标门] 非法目标拦截 · skillIdx={skillIdx} pendingSkillId='{skillIdText}' caster={caster.UnitName}(IsEnemy={caster.IsEnemy}) candidate={candidate.UnitName}(IsEnemy={candidate.IsEnemy}) · PM 2026-05-24 双层修");
        }
        return legal;
    }

    /// <summary>
    /// Permissive by design: a missing param, caster, candidate, GameData or unknown item all
    /// return true.
    /// </summary>
    private static bool _IsItemTargetLegal(string? pendingItemParam, BattleUnitEntity? caster, BattleUnitEntity? candidate)
    {
        if (string.IsNullOrEmpty(pendingItemParam) ||
            caster == null ||
            candidate == null)
        {
            return true;
        }

        var gameData = GameData.Instance;
        if (gameData == null)
        {
            return true;
        }

        // Strips a case-insensitive "item:" prefix and trims. "ITEM: 42" becomes "42" and looks up
        // id 42. A non-numeric ref, or "0", falls through to TryGetItem by text.
        var itemRef = pendingItemParam.StartsWith("item:", StringComparison.OrdinalIgnoreCase)
            ? pendingItemParam[5..].Trim()
            : pendingItemParam;
        ItemData item;
        if (!(int.TryParse(itemRef, out var itemId) && itemId > 0 ? gameData.TryGetItemById(itemId, out item) : gameData.TryGetItem(itemRef, out item)))
        {
            return true;
        }

        var firstUseEffect = item.FirstUseEffectType();
        var targetType = item.UseTargetType();
        // Only items whose first use effect is "暗器", or whose target type is "敌方", are restricted
        // to IsValidTarget("敌方", …); every other item accepts any target.
        return string.Equals(firstUseEffect, "暗器", StringComparison.Ordinal) ||
            string.Equals(targetType, "敌方", StringComparison.Ordinal)
            ? SkillTargetFilter.IsValidTarget("敌方", caster.IsEnemy, candidate.IsEnemy, candidate.UnitNumber == caster.UnitNumber)
            : true;
    }

    /// <summary>
    /// 鼠标点击目标处理 · 右键取消选目标 · 左键命中合法目标提交
    /// </summary>
    private bool _TryHandleTargetClick(InputEvent @event)
    {
        // Returns true when the click is consumed. Only presses count, and only in WaitingTarget
        // with the pointer off UI.
        if (@event is not InputEventMouseButton mb || !mb.Pressed)
        {
            return false;
        }

        if (UiInputGuard.IsPointerOverUI())
        {
            return false;
        }

        ClientDiag.V($"[BattleScene._TryHandleTargetClick] button={mb.ButtonIndex} · state={BattleCommandPanel.Instance?.State}");

        if (BattleCommandPanel.Instance == null || BattleCommandPanel.Instance.State != BattleCommandPanel.CmdState.WaitingTarget)
        {
            return false;
        }

        // 右键取消 WaitingTarget 回 WaitingCmd
        if (mb.ButtonIndex == MouseButton.Right)
        {
            // A right click cancels targeting back to WaitingCmd and resets the cursor.
            BattleCommandPanel.Instance.CancelTarget();
            BattleCursorManager.Instance?.Reset();
            ClientDiag.V("[BattleScene._UnhandledInput] 右键取消 WaitingTarget · 回 WaitingCmd · 沿 PM BUG 4");
            GetViewport().SetInputAsHandled();
            return true;
        }

        // 左键目标点击
        if (mb.ButtonIndex != MouseButton.Left)
        {
            return false;
        }

        var mousePos = GetGlobalMousePosition();

        // The first unit in map order whose model contains the point wins.
        foreach (var kv in _unitEntityMap)
        {
            var e = kv.Value;
            if (e?.Model == null || e.IsHidden)
            {
                continue;
            }

            var local = mousePos - e.Model.GlobalPosition;
            if (e.IsPointInPresentationModel(local))
            {
                // An illegal hit is still marked handled, so the click ends here and targeting
                // stays open for another pick.
                if (!_IsTargetClickLegal(e))
                {
                    ClientDiag.V($"[BattleScene._UnhandledInput] 命中 entity={e.UnitName}({e.UnitNumber}) 但非法目标 · 拦截 · 留 WaitingTarget 等重选");
                    GetViewport().SetInputAsHandled();
                    return true;
                }
                ClientDiag.V($"[BattleScene._UnhandledInput] 像素 hit-test 命中 entity={e.UnitName}({e.UnitNumber}) · OnTargetClicked 调");
                BattleCommandPanel.Instance.OnTargetClicked(e);
                GetViewport().SetInputAsHandled();
                return true;
            }
        }

        return false;
    }

    public override void _Input(InputEvent @event)
    {
        // Direct attack goes first. It needs an active player command, WaitingCmd, and the hover
        // entity cached by the previous _Process.
        if (@event is InputEventMouseButton mbAtk
            && mbAtk.Pressed
            && mbAtk.ButtonIndex == MouseButton.Left
            && !UiInputGuard.IsPointerOverUI()
            && _IsPlayerCommandActive()
            && BattleCommandPanel.Instance != null
            && BattleCommandPanel.Instance.State == BattleCommandPanel.CmdState.WaitingCmd
            && _directAttackHoverEntity != null)
        {
            // WaitingCmd 左击 hover entity 直接攻击
            var directAttackLog = $"[BattleScene._Input] E8 PM 需求 1 · WaitingCmd 左击 hover entity={_directAttackHoverEntity.UnitName}({_directAttackHoverEntity.UnitNumber}) IsEnemy={_directAttackHoverEntity.IsEnemy} · OnDirectAttack 调";
            ClientDiag.V(directAttackLog);
            BattleCommandPanel.Instance.OnDirectAttack(_directAttackHoverEntity);
            GetViewport().SetInputAsHandled();
            return;
        }

        // WaitingTarget 态点击目标 · 调 CommandPanel.OnTargetClicked
        if (@event is InputEventMouseButton mb && mb.Pressed && !UiInputGuard.IsPointerOverUI()
            && BattleCommandPanel.Instance != null && BattleCommandPanel.Instance.State == BattleCommandPanel.CmdState.WaitingTarget)
        {
            // 右键取消 WaitingTarget 回 WaitingCmd
            if (mb.ButtonIndex == MouseButton.Right)
            {
                // Same right-click cancel as the WaitingTarget path in _TryHandleTargetClick.
                BattleCommandPanel.Instance.CancelTarget();
                BattleCursorManager.Instance?.Reset();
                ClientDiag.V("[BattleScene._Input] 右键取消 WaitingTarget · 回 WaitingCmd · 沿 PM BUG 4");
                GetViewport().SetInputAsHandled();
                return;
            }

            // A left click hit-tests units in map order; the first hit is checked for legality and
            // then either rejected (event consumed) or sent to OnTargetClicked.
            if (mb.ButtonIndex == MouseButton.Left)
            {
                var mousePos = GetGlobalMousePosition();
                foreach (var kv in _unitEntityMap)
                {
                    var e = kv.Value;
                    if (e?.Model == null || e.IsHidden)
                    {
                        continue;
                    }
                    var local = mousePos - e.Model.GlobalPosition;
                    if (e.IsPointInPresentationModel(local))
                    {
                        if (!_IsTargetClickLegal(e))
                        {
                            ClientDiag.V($"[BattleScene._Input] 左键命中 entity={e.UnitName}({e.UnitNumber}) 但非法目标 · 拦截 · 留 WaitingTarget 等重选");
                            GetViewport().SetInputAsHandled();
                            return;
                        }
                        ClientDiag.V($"[BattleScene._Input] 左键像素 hit-test 命中 entity={e.UnitName}({e.UnitNumber}) · OnTargetClicked 调");
                        BattleCommandPanel.Instance.OnTargetClicked(e);
                        GetViewport().SetInputAsHandled();
                        return;
                    }
                }
            }
        }

        // Key repeats are ignored, so holding Tab or E acts only on the real press and release.
        if (@event is not InputEventKey key || key.Echo)
        {
            return;
        }

        // Handles only the release of E while _eKeyHeld is set, clearing the flag and the action
        // bar's held state.
        if (_eKeyHeld && key.Keycode == Key.E && !key.Pressed)
        {
            _eKeyHeld = false;
            _officialBattleActionBar?.SetProgressTableEKeyHeld(false);
            GetViewport().SetInputAsHandled();
            return;
        }

        // Tab with neither Alt nor Ctrl shows enemy info on every unit while held and hides it on
        // release.
        if (key.Keycode == Key.Tab
            && !key.AltPressed
            && !key.CtrlPressed)
        {
            var pressed = key.Pressed;
            foreach (var kv in _unitEntityMap)
            {
                kv.Value?.SetShowEnemyInfo(pressed);
            }
            GetViewport().SetInputAsHandled();
            ClientDiag.V($"[BattleScene._Input] Tab {(pressed ? "按下" : "松开")} · 仅切敌方模型 BloodBar({pressed}) · 行动条永显(沿 PM 分类拍)");
        }
    }
}
