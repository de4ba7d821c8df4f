/*
 * Bridges server battle events and authoritative snapshots into the scene's unit entities, keyed
 * by unit number in _unitEntityMap and mirrored in _numberToInstanceId. Reconnect and
 * missing-presentation paths call SyncAuthoritativeSnapshotSilent. It removes departed units,
 * builds missing ones through EnsureSummonedEntity, and reconciles values, statuses, death and
 * action bars without playing animations. Player-turn events wait while the event stream is still
 * playing and otherwise open the command panel. Auto battle hands the decision to the server
 * through RequestAutoResolve. Formation handling converts layout slots into screen positions
 * through ResolveFormationPos and the configured scale percent.
 */
using Godot;
using DORSAREN.Autoload;
using DORSAREN.Client.Battle.ATB;
using Lordemex.Client.Battle.Visual;
using DORSAREN.Client.Services;
using DORSAREN.Client.Services.Remote;
using DORSAREN.Network;
using Lordemex.SharedLogic.BattleProcess.Protocol;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class BattleScene : Node2D
{
    // ── 事件桥接 ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 断线重连：将快照中的 HP/MP/愤怒及几位主属性写回各单位节点，刷新血条与侧栏数字。
    /// 不播放攻击/受击/入场等表现，仅改逻辑数值并驱动 AnimationPlayer 到合适静态帧。
    /// 快照中已不存在的单位（号位 0~999）离场释放；状态按快照对账；死亡/复活按快照权威处理。</summary>
    private void SyncAuthoritativeSnapshotSilent(Lordemex.SharedLogic.Network.Dto.Game.BattleSessionSnapshotDto? snapshot)
    {
        if (snapshot == null) return;
        // The snapshot is stored before any entity work, so code that reads _resumeSnapshot sees
        // it even if a later step returns early; the round is clamped so a snapshot reporting
        // round 0 still shows round 1.
        _resumeSnapshot = snapshot; // 保权威快照
        _officialBattleRound = System.Math.Max(1, snapshot.CurrentRound);
        var snapNums = new System.Collections.Generic.HashSet<int>(snapshot.Units.Select(u => u.Number));

        // Keys are copied with ToArray because leaving units are removed from _unitEntityMap
        // inside this loop.
        foreach (var stale in _unitEntityMap.Keys.ToArray())
        {
            // Only numbers 0 to 999 are reconciled; negative keys and keys of 1000 or more are
            // never removed here, even when the snapshot lacks them.
            if (stale is < 0 or >= 1000) continue;
            if (!snapNums.Contains(stale))
            {
                _eventStreamReplayer?.ReleaseUnitOnLeaveField(stale);
                RemovePetEntityOnLeaveField(stale);
            }
        }

        foreach (var su in snapshot.Units)
        {
            // A key may hold null or a freed Godot node, so both are treated as missing.
            // EnsureSummonedEntity looks the unit up in the service's current snapshot, not in
            // this parameter.
            if (!_unitEntityMap.TryGetValue(su.Number, out var ent) || ent == null || !GodotObject.IsInstanceValid(ent))
            {
                // 快照里已上阵但场上无有效实体的单位（如召唤兽）先按快照建实体。
                EnsureSummonedEntity(su.Number);
                _unitEntityMap.TryGetValue(su.Number, out ent);
            }
            // Units that still cannot be built are skipped, so none of the later writes touch
            // them.
            if (ent == null || !GodotObject.IsInstanceValid(ent)) continue;
            ent.设置初始气血(su.Hp, su.MaxHp);
            ent.设置初始魔法(su.Mp, su.MaxMp);
            ent.设置初始愤怒(su.Rage, su.MaxRage);
            ent.SetHidden(su.IsHidden);
            // Hidden state goes to both the entity and the action-bar predictor, so a hidden unit
            // stays out of the predicted turn order.
            _actionBarPredictor?.SetHidden(su.Number, su.IsHidden);
            // A null ResumeStatuses leaves local statuses untouched. An empty list means every
            // local status is cancelled below.
            if (su.ResumeStatuses != null)
            {
                // Ordinal comparison makes the status match exact and case-sensitive.
                var snapNames = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (var rs in su.ResumeStatuses)
                {
                    snapNames.Add(rs.Name);
                    // 护体灵盾 canonical 状态名 = 「护盾」 → reconcile 须认 canonical
                    if (rs.Name == "护体灵盾") snapNames.Add("护盾");
                }
                // Any local status the snapshot lacks is removed from the replayer first and then
                // cancelled on the entity.
                foreach (var localName in ent.当前状态名列表)
                {
                    if (!snapNames.Contains(localName))
                    {
                        _eventStreamReplayer?.RemoveStatus(su.Number, localName);
                        ent.取消状态(localName);
                    }
                }
                // The replayer is told the full authoritative set, including the extra canonical
                // name, before each status's fields are written back.
                _eventStreamReplayer?.SyncAuthoritativeStatuses(su.Number, snapNames);
                foreach (var rs in su.ResumeStatuses)
                {
                    // Field values are flattened to strings. When Fields is null, null is passed
                    // instead of an empty dictionary.
                    var dict = rs.Fields?.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
                    ent.同步状态信息(rs.Name, rs.RemainingDuration, rs.ShieldValue, rs.Layer, rs.Permanent, dict, rs.SourceSkillId, rs.Cp);
                }
            }
            // Death is authoritative. With a replayer it handles the death; without one the entity
            // is simply posed as downed.
            if (!su.IsAlive)
            {
                if (_eventStreamReplayer != null)
                    _eventStreamReplayer.ApplyAuthoritativeDeath(su.Number);
                else
                    ent.RestoreDownPose();
            }
            else
            {
                // An alive unit needs revival only if its entity is down or the replayer reports
                // it as terminal; otherwise it stays as it is.
                var blockedByAi = _eventStreamReplayer?.IsUnitTerminal(su.Number) == true;
                if (!ent.IsDownDead && !blockedByAi)
                    continue;

                if (_eventStreamReplayer != null)
                    _eventStreamReplayer.ApplyAuthoritativeRevive(su.Number);
                else
                {
                    // Without a replayer, the revive restores visibility and clears any tint
                    // before resetting the entity.
                    ent.Visible = true;
                    ent.Modulate = Colors.White;
                    ent.复活重置();
                }
            }
        }

        if (snapshot.ResumeActionCounts != null)
        {
            // Snapshot counts overwrite entries for the same unit number; counts for numbers not
            // in the snapshot are kept.
            foreach (var (n, c) in snapshot.ResumeActionCounts)
                _unitActionCount[n] = c;
        }

        if (snapshot.ResumeActionBars != null && _actionBarPredictor != null)
        {
            // The client's current tick in milliseconds timestamps the snapshot, so the predictor
            // advances bars from this moment.
            _actionBarPredictor.OnSnapshot(
                new ActionBarSnapshot { AllUnitsProgress = snapshot.ResumeActionBars },
                (long)Time.GetTicksMsec());
            _RefreshActionBarUiFromPredictor();
        }

        // One forced UI sync runs after every unit is updated, not once per unit.
        _SyncOfficialBattleUi(forceLog: true);
    }

    /// <summary>逻辑按权威快照继续；演出缺失不制造失败态，只记录证据。</summary>
    public void ApplyPresentationMissingNonBlocking(BattleSessionSnapshotDto? snapshot, string skillName, string reason)
    {
        // The snapshot is applied before the chat check, so logic state is already updated even if
        // the throw below happens.
        SyncAuthoritativeSnapshotSilent(snapshot);
        // The visual snapshot is fetched only from a remote service; any other implementation
        // makes the cast yield null and passes null along.
        ApplyVisualSnapshot(((IBattleService?)_battleService as RemoteBattleService)?.GetVisualSnapshot());
        // The UIManager panel is preferred. Otherwise the scene tree is searched recursively by
        // node name, including nodes without an owner.
        var chatPanel = UIManager.Instance?.ChatPanel ?? GetTree()?.Root?.FindChild("A4ChatPanel", true, false) as A4ChatPanel;
        if (chatPanel == null || !GodotObject.IsInstanceValid(chatPanel))
        {
            var missingChat = $"[Presentation.CHAT_COMPONENT_MISSING] 缺视觉中心已录入聊天组件 A4ChatPanel，禁止自制替代 UI";
            GameLog.E(missingChat);
            // Missing chat is a hard error. The caller receives InvalidOperationException after
            // the snapshot has already been applied.
            throw new InvalidOperationException(missingChat);
        }
        // A blank skill name is shown as a placeholder, so the message always carries both fields.
        var safeSkill = string.IsNullOrWhiteSpace(skillName) ? "未知" : skillName;
        chatPanel.AppendMessage(ChatUiPanel.MessageType.System, ClassicColorRules.Rich(ClassicColorRules.VITAL_HP, $"[系统] [演出缺失] 技能={safeSkill} 原因={reason}"));
    }

    /// <summary>按当前快照为「仍在场却无实体」的单位（如召唤宠）补建实体并登记到 _unitEntityMap（只建不删·幂等）。
    /// 我方单位入场后刷新自动战斗面板的队友列表；召唤宠入场时广播当前出战宠。</summary>
    public bool EnsureSummonedEntity(int number)
    {
        // The method is idempotent on the key alone: an existing key returns true even if its
        // entity has since been freed.
        if (_unitEntityMap.ContainsKey(number))
        {
            ClientDiag.V($"[EnsureSummonedEntity] #{number} 已存实体 · 跳(幂等)");
            return true; // 已存则视作已保证存在(与"找到了"等价)
        }
        // The unit's data comes from the service's latest snapshot; when the unit is absent the
        // call logs and returns false without creating anything.
        var snap = _battleService?.GetSnapshot();
        var su = snap?.Units?.FirstOrDefault(u => u.Number == number);
        if (su is null)
        {
            GameLog.E($"[EnsureSummonedEntity·BUG] #{number} snapshot 无此单位 · 建不出(检查 server 行动响应 snapshot 是否含召唤宠)");
            return false;
        }
        // 召唤宠不参与敌我布局占用·布局用 BattleFormation.All[0]
        var dummyForm = BattleFormation.All[0];
        var ent = BuildEntityFromSnapshotUnit(su, dummyForm);
        if (ent is null)
        {
            ClientDiag.V($"[EnsureSummonedEntity] #{number} 建路返 null(Number0/已存)");
            // A null build result counts as success only if the number is already registered.
            return _unitEntityMap.ContainsKey(number); // 已存则 true·否则 false
        }
        _SyncOfficialBattleUi(forceLog: true);
        // Only our own units refresh the auto-battle ally list; enemy summons skip the panel and
        // the pet broadcast.
        if (!ent.IsEnemy)
        {
            var (names, inst) = BuildAutoBattleAllies();
            AutoBattleStatusPanel.Instance?.SetAllies(names, inst);
            // 召唤宠入场=广播当前出战宠（PetId 等取自快照单位 DTO）。
            if (ent.IsPet && ent.CharacterId > 0)
            {
                var petDto = new PetListItemDto
                {
                    Id = su.PetId, Name = su.Name, Model = su.ModelKey, Kind = su.Kind,
                    Level = su.Level, IsMutated = su.IsMutated, IsAdvanced = su.IsAdvanced,
                    AuthCode = su.AuthCode, VariantColorIndex = su.VariantColorIndex,
                    MengyingThemeId = su.MengyingThemeId, ChildJinyiShapeId = su.ChildJinyiShapeId,
                    HasAccessory = su.HasAccessory, AccessoryColorIndex = su.AccessoryColorIndex,
                    ActiveByCharacterId = su.CharacterId,
                };
                UIManager.Instance?.SetBattleActivePet(su.CharacterId, petDto);
            }
        }
        ClientDiag.V($"[EnsureSummonedEntity·共用开场建路] 召唤宠 #{number}({ent.UnitName}) 入场 · InstanceId='{ent.InstanceId}' 号位={ent.FormationSlot} pos={ent.Position} 主人charId={ent.CharacterId} · 与开场参战宠 0 区别");
        return true;
    }

    /// <summary>离场实体·释放点：server 快照已剔除的单位，先通知回放器释放，再 QueueFree 节点并移出映射。</summary>
    private void RemovePetEntityOnLeaveField(int petNum)
    {
        // The replayer releases the unit before the node is freed, so its references are gone
        // before the node goes away.
        _eventStreamReplayer?.ReleaseUnitOnLeaveField(petNum);
        if (_unitEntityMap.TryGetValue(petNum, out var ent))
        {
            // QueueFree defers destruction to the end of the frame. The map entry is removed at
            // once, so lookups stop finding it immediately.
            if (ent != null && GodotObject.IsInstanceValid(ent)) ent.QueueFree();
            _unitEntityMap.Remove(petNum);
        }
        // The instance-id mapping is dropped even when no entity was registered, which keeps both
        // lookups consistent.
        _numberToInstanceId.Remove(petNum);
        _SyncOfficialBattleUi(forceLog: true);
        ClientDiag.V($"[召唤召还·真删宠实体] #{petNum} QueueFree + _unitEntityMap 移除 + _numberToInstanceId 移除 · Q 查不再命中隐形残留(PM 2026-06-18) · 剩余 map.Count={_unitEntityMap.Count}");
    }

    /// <summary>按号位/模型/坐标建一个纯视觉实体并登记到 _unitEntityMap（幂等·number 为 0 时不建）。
    /// 挨打坐标默认为距 HOME 的小幅偏移。</summary>
    public bool BuildVisualEntity(int number, string modelKey, Vector2 pos, bool isEnemy)
    {
        // Number 0 is rejected outright and never registered.
        if (number == 0) return false;
        if (_unitEntityMap.ContainsKey(number))
        {
            ClientDiag.V($"[视觉实体·spawn] #{number} 已存 · 跳(幂等)");
            return true;
        }
        // Visual entities get synthetic names and instance ids built from the number, so they
        // never match a server InstanceId.
        var ent = new BattleUnitEntity
        {
            UnitName = $"视觉_{number}", UnitNumber = number,
            InstanceId = $"visual_{number}",
            IsEnemy = isEnemy,
            ModelKey = modelKey, DataModel = modelKey,
            Name = $"Visual_{number}",
            Position = pos,
        };
        ent.HomePosition = pos;
        // 挨打坐标 = 距本方 HOME 小幅偏移(默认值)
        ent.挨打坐标 = isEnemy ? pos + new Vector2(60f, 28f) : pos - new Vector2(60f, 28f);
        // The node joins the scene tree before it is registered, so any later map lookup finds a
        // node that is already in the tree.
        AddChild(ent);
        _unitEntityMap[number] = ent;
        ClientDiag.V($"[视觉实体·spawn] #{number} model='{modelKey}' pos=({pos.X:F0},{pos.Y:F0}) isEnemy={isEnemy} · 加 map(剩 {_unitEntityMap.Count})");
        return true;
    }

    /// <summary>铲除 BuildVisualEntity 加的那一粒实体。</summary>
    public void RemoveVisualEntity(int number)
    {
        // Same removal as the leave-field path, but with no replayer release and no battle UI
        // sync.
        if (_unitEntityMap.TryGetValue(number, out var ent))
        {
            if (ent != null && GodotObject.IsInstanceValid(ent)) ent.QueueFree();
            _unitEntityMap.Remove(number);
        }
        _numberToInstanceId.Remove(number);
        ClientDiag.V($"[视觉实体·despawn] #{number} QueueFree + map 移除 · 剩 {_unitEntityMap.Count}");
    }

    /// <summary>
    /// Void wrapper so the handler can be attached where a return value is not expected; the
    /// handler's bool result is discarded.
    /// </summary>
    private void OnPlayerActionRequiredEvent(string instanceId)
    {
        OnPlayerActionRequiredHandler(instanceId);
    }

    /// <summary>
    /// 服务端说轮到玩家方出招：找到对应单位；演出流未播完时暂存待命，否则进入命令阶段。
    /// </summary>
    private bool OnPlayerActionRequiredHandler(string instanceId)
    {
        try
        {
            ClientDiag.V($"[BattleScene·Phase6·OnPlayerActionRequiredHandler·ENTER] instanceId='{instanceId}' _unitEntityMap.Count={_unitEntityMap.Count} BattleCommandPanel.Instance={(BattleCommandPanel.Instance == null ? "NULL" : "OK")} _entitiesInstantiated={_entitiesInstantiatedFromSnapshot}");
            if (string.IsNullOrEmpty(instanceId))
            {
                GameLog.E("[BattleScene·OnPlayerActionRequiredHandler] instanceId 空 · 跳");
                return false;
            }

            // 1. 查找对应的 BattleUnitEntity
            BattleUnitEntity? ent = null;
            // Entities are found by a linear scan on InstanceId, because the map is keyed by unit
            // number.
            foreach (var kv in _unitEntityMap)
            {
                if (kv.Value != null && kv.Value.InstanceId == instanceId)
                {
                    ent = kv.Value;
                    break;
                }
            }

            if (ent == null)
            {
                ClientDiag.V($"[BattleScene·OnPlayerActionRequiredHandler] entity 未找(瞬态·map 未就绪)instanceId='{instanceId}' · _unitEntityMap inst 列表=[{string.Join(",", _unitEntityMap.Values.Where(v => v != null).Select(v => v.InstanceId))}]");
                // False here means the map is not ready yet; nothing is stored, so a later event
                // must retry.
                return false;
            }

            ClientDiag.V($"[BattleScene·OnPlayerActionRequiredHandler] 玩家方需决策 actor=#{ent.UnitNumber}({ent.UnitName})");

            // 本方法只等演出 stream 播完再摆命令面板 —— 杜绝"演出还在看就能选角色"的乱序。
            // 判据只认 _streamConsuming + _eventStreamReplayer.IsPlaying。
            var crossStreamBusy = _streamConsuming || (_eventStreamReplayer != null && _eventStreamReplayer.IsPlaying);
            ClientDiag.V($"[BattleScene·Phase6·OnPlayerActionRequired·check] streamBusy={crossStreamBusy} (_streamConsuming={_streamConsuming} replayer.IsPlaying={_eventStreamReplayer?.IsPlaying.ToString() ?? "null"})");
            // Only one deferred actor is kept. A second request while busy overwrites the first,
            // and the request still reports success.
            if (crossStreamBusy)
            {
                _pendingPlayerReadyEntity = ent;
                ClientDiag.V($"[FREEZE-DIAG·决策·DEFER] 玩家 #{ent.UnitNumber}({ent.UnitName}) streamBusy(_streamConsuming={_streamConsuming} IsPlaying={_eventStreamReplayer?.IsPlaying.ToString() ?? "null"})→ 存 _pendingPlayerReadyEntity 等队列空");
                return true;
            }

            System.ValueTuple<string[], string[]> allies = BuildAutoBattleAllies();
            var names = allies.Item1;
            var inst = allies.Item2;
            // 召唤等中途新入场的单位也要刷新自动战斗面板的队友列表。
            AutoBattleStatusPanel.Instance?.SetAllies(names, inst);
            // The status panel is activated here only when auto battle is enabled and the panel is
            // hidden.
            EnsureAutoStatusVisible(names, inst);

            // TryAutoDispatch always returns false, so control always continues to the manual
            // path.
            if (TryAutoDispatch(ent)) return true;

            // 手动：UI 作为状态机 I/O（命令选择/超时兜底 是 UI 原生能力）。
            _currentActor = ent;
            // Decision state is set before the panel opens, so OnAutoBattleActivated, called from
            // ToggleAutoBattle, can pick this actor up.
            _isAwaitingPlayerDecision = true;
            ClientDiag.V($"[FREEZE-DIAG·决策·立触] 玩家 #{ent.UnitNumber}({ent.UnitName}) 0 defer → BeginCommandPhase(命令面板应弹)");

            ClientDiag.V($"[BattleScene·OnPlayerActionRequiredHandler·立触] _currentActor=#{ent.UnitNumber} _isAwaitingPlayerDecision=true");
            _RefreshSkillBarForActor(ent);
            if (BattleCommandPanel.Instance != null)
            {
                BattleCommandPanel.Instance.BeginCommandPhase();
                ClientDiag.V($"[BattleScene·Phase6·OnPlayerActionRequired·BeginCommandPhase] 调完 · State={BattleCommandPanel.Instance.State}");
                // The queue is cleared and the cast-count badge shown only when the command panel
                // exists. The badge falls back to 1 when the service or count is missing.
                _lihunQueue.Clear();
                JiuLiActionCountDisplay.Show(this, _battleService?.NextActorMultiCastCount ?? 1, _battleService?.NextActorMultiCastCount ?? 1);
                GameLog.D($"[黎魂·出手次数badge·立触] N={_battleService?.NextActorMultiCastCount ?? 1}");
                _DumpActionBarStateForPM(ent);
            }
            else
            {
                GameLog.E("[BattleScene·OnPlayerActionRequiredHandler] BattleCommandPanel.Instance null · 5 UI 未就位 · 跳 BeginCommandPhase");
            }

            return true;
        }
        catch (System.Exception exOARE)
        {
            // Any exception is logged and turned into false, so callers never see it.
            GameLog.E($"[BattleScene·OnPlayerActionRequiredHandler] 异常守门 · {exOARE.GetType().Name} · {exOARE.Message}\n{exOARE.StackTrace}");
            return false;
        }
    }

    /// <summary>构造我方号位 1~10 的单位名与 InstanceId 列表（空位为 null）。</summary>
    private System.ValueTuple<string[], string[]> BuildAutoBattleAllies()
    {
        // Index i holds slot i+1: slot 1 goes to index 0 and slot 10 to index 9. Empty slots stay
        // null.
        var names = new string[10];
        var inst = new string[10];
        // 遍历 _unitEntityMap·按 FormationSlot 落位。
        foreach (var kv in _unitEntityMap)
        {
            var be = kv.Value;
            // Enemies, null entries and numbers listed in _removedUnitNumbers are skipped.
            if (be == null || be.IsEnemy || _removedUnitNumbers.Contains(kv.Key)) continue;
            int slot = be.FormationSlot;
            // Slots outside 1 to 10 are ignored. If two units share a slot, the one enumerated
            // later overwrites the other.
            if (slot < 1 || slot > 10) continue;
            names[slot - 1] = be.UnitName;
            inst[slot - 1] = be.InstanceId;
        }
        return (names, inst);
    }

    /// <summary>客户端不做自动出招裁决，恒返回 false（自动裁决由 BattleService.RequestAutoResolve 交给服务端）。</summary>
    private bool TryAutoDispatch(BattleUnitEntity entity)
    {
        return false;
    }

    private void EnsureAutoStatusVisible(string[] names, string[] inst)
    {
        var panel = AutoBattleStatusPanel.Instance;
        // The panel only ever opens here, never closes; an already visible panel is left alone.
        if (panel != null && AutoBattlePlanStore.AutoEnabled && !panel.Visible) panel.Activate(names, inst);
    }

    private void ToggleAutoBattle()
    {
        // 面板已激活时点击 = 关闭；否则激活并请求服务端自动解析。无面板时只翻转并保存开关。
        var (names, inst) = BuildAutoBattleAllies();
        var panel = AutoBattleStatusPanel.Instance;
        // With a panel, this only activates or deactivates it and never flips AutoEnabled
        // directly, so the logged value is whatever the panel leaves.
        if (panel != null)
        {
            panel.SetAllies(names, inst);
            if (panel.IsActive) panel.Deactivate();
            else { panel.Activate(names, inst); OnAutoBattleActivated(); }
        }
        else
        {
            AutoBattlePlanStore.AutoEnabled = !AutoBattlePlanStore.AutoEnabled;
            AutoBattlePlanStore.Save();
        }
        GameLog.D($"[自动战斗·Alt+Z切换] AutoEnabled={AutoBattlePlanStore.AutoEnabled}");
    }

    /// <summary>客户端唯一入口「我要 auto 当前玩家行动」 → 服务端权威执行。</summary>
    public async void OnAutoBattleActivated()
    {
        // An existing panel's IsActive decides. The stored AutoEnabled flag is used only when
        // there is no panel.
        if (!(AutoBattleStatusPanel.Instance?.IsActive ?? AutoBattlePlanStore.AutoEnabled))
            return;
        if (!_isAwaitingPlayerDecision || _currentActor == null)
            return;

        var cur = _currentActor;
        // 先推送自动战斗配置，再请求服务端解析。
        await AutoBattleNetClient.PushConfigAsync();
        // The await can cross frames, so the scene, the actor and the pending decision are checked
        // again. If the player acted or the scene was freed meanwhile, nothing is sent.
        if (!GodotObject.IsInstanceValid(this) || _currentActor != cur || !_isAwaitingPlayerDecision) return;

        // Decision state is cleared and the panel closed before the request, so the manual UI
        // cannot submit a second action for the same actor.
        _isAwaitingPlayerDecision = false;
        _lastPolledPlayerWindow = null;
        ClearActionPreviewHover();
        _waitingForStreamAfterSubmit = true;
        BattleCommandPanel.Instance?.EndCommandPhase();
        _battleService?.RequestAutoResolve(cur.InstanceId);
        GameLog.D($"[自动战斗·开启即生效·请求服务端解析] 等待单位 #{cur.UnitNumber}({cur.UnitName}) · 客户端0逻辑·服务端权威判定");
    }

    /// <summary>战斗结束响应：不立即退场，只记日志；等演出流的 battle_end 事件演完再退出战斗场景。</summary>
    private void OnBattleEndHandler(object? winner)
    {
        // Exit is left to OnReplayerBattleEndEvent, so the last round's animations finish before
        // the scene leaves.
        ClientDiag.V($"[方案D·BattleScene·OnBattleEndHandler] 收 resp.IsBattleEnded winner={winner ?? "?"} · 0 立退场 · 等 stream battle_end 终止 event 演到(全动画演完)才 ExitBattle");
    }

    /// <summary>终止 event 演到·全动画演完·ExitBattle。</summary>
    private void OnReplayerBattleEndEvent(string winner)
    {
        try
        {
            ClientDiag.V($"[方案D·BattleScene·OnReplayerBattleEndEvent] winner={winner} · 终止 event 演到 · 最后一回合全动画演完 · 真 SceneManager.ExitBattle");
            // Exceptions from ExitBattle are logged and swallowed, so the replayer's event
            // callback is not interrupted.
            SceneManager.Instance?.ExitBattle();
        }
        catch (System.Exception ex) { GameLog.E($"[方案D·BattleScene·OnReplayerBattleEndEvent] 异常守门 · {ex.GetType().Name} · {ex.Message}"); }
    }

    // ── 阵法信息 ─────────────────────────────────────────────────────────────

    /// <summary>查询阵法显示数据（经 BattleService.GetFormationDisplay()）并显示到行动详情底栏，随后按双方阵法重排单位。</summary>
    private void _ShowFormationInfoBar()
    {
        try
        {
            var data = _battleService?.GetFormationDisplay();
            // With no display data or no units, neither the bar nor the positions are touched.
            if (data is null || data.Units.Count == 0) return;
            _officialBattleActionBar?.SetFormationData(data, _OnFormationSideClicked);
            ClientDiag.V($"[BattleScene] 阵法信息已接入行动条详情底栏 · 敌={data.Side2} 我={data.Side1}");
            // Side 1 is our side and side 2 the enemy; an empty formation name leaves that side
            // where it is.
            if (!string.IsNullOrEmpty(data.Side1)) _RepositionUnitsForSide(side: 1, data.Side1);
            if (!string.IsNullOrEmpty(data.Side2)) _RepositionUnitsForSide(side: 2, data.Side2);
            ClientDiag.V($"[Task1诊断·开局真阵法占位] 我={data.Side1} 敌={data.Side2}(替初始硬编普通·进 log 验)");
        }
        catch (Exception ex)
        {
            GameLog.E($"[BattleScene._ShowFormationInfoBar] 异常守门 · {ex.GetType().Name} · {ex.Message}");
        }
    }

    /// <summary>阵法点击切换（仅管理员）。side=1 我方 · side=2 敌方 → 切换阵法 + 重布位 + 刷 UI。</summary>
    private void _OnFormationSideClicked(int side)
    {
        // A missing ClientStore counts as non-admin, because the comparison is against true.
        if (ClientStore.Instance?.IsAdmin != true)
        {
            ToastManager.Instance?.ShowToast("阵法切换", "仅管理员可切换(测试功能)");
            ClientDiag.V($"[BattleScene] 阵法切换被拦 · 非 admin · side={side}");
            return;
        }
        // After cycling, the display data is fetched again, so only the clicked side is
        // repositioned with its new formation name.
        _battleService?.CycleFormation(side);
        var data = _battleService?.GetFormationDisplay();
        if (data != null)
        {
            var formationName = side == 1 ? data.Side1 : data.Side2;
            _RepositionUnitsForSide(side, formationName);
            _officialBattleActionBar?.SetFormationData(data, _OnFormationSideClicked);
        }
        ClientDiag.V($"[BattleScene] 阵法切换完成 · side={side} · 敌={data?.Side2} 我={data?.Side1}");
    }

    /// <summary>按阵法坐标重设一方单位的位置（按 LayoutIndex 取阵位）。</summary>
    private void _RepositionUnitsForSide(int side, string formationName)
    {
        var formation = BattleFormation.GetByName(formationName);
        bool isEnemySide = side == 2;
        int moved = 0;
        foreach (var entity in _unitEntityMap.Values)
        {
            if (entity == null || !GodotObject.IsInstanceValid(entity)) continue;
            if (entity.IsEnemy != isEnemySide) continue;
            // Each unit's LayoutIndex selects its entry in its own side's array; units whose index
            // is outside that array keep their old position.
            var arr = isEnemySide ? formation.Enemy : formation.Ally;
            int idx = entity.LayoutIndex;
            if (idx < 0 || idx >= arr.Length) continue;

            var gamePos = ResolveFormationPos(arr[idx], isEnemySide);
            entity.Position = gamePos;
            // Home and hit positions move together with Position, using the same plus or minus
            // (60,28) offset as BuildVisualEntity.
            entity.HomePosition = gamePos;
            entity.挨打坐标 = isEnemySide
                ? gamePos + new Vector2(60, 28) : gamePos - new Vector2(60, 28);
            moved++;
            ClientDiag.V($"[Task1诊断·重排单位] {(isEnemySide ? "敌" : "我")} {entity.UnitName} LayoutIndex={idx}(号位={idx + 1}) → pos=({gamePos.X:F0},{gamePos.Y:F0})");
        }
        GameLog.I($"[战斗占位] side={side}({(isEnemySide ? "敌左上" : "我右下")}) 阵法={formationName} 移{moved}单位 GAME_W={UIManager.GAME_W} GAME_H={UIManager.GAME_H} 占位缩放={ClientConfig.GetBattleFormationScalePercent()}%");
    }

    /// <summary>按占位缩放百分比换算阵位坐标：敌方以左上角为锚缩放，我方以右下角为锚缩放。</summary>
    internal static Vector2 ResolveFormationPos(Vector2 slotPos, bool isEnemy)
    {
        // The percent is read on every call, so each reposition picks up the current setting.
        float scale = ClientConfig.GetBattleFormationScalePercent() / 100f;
        // Enemy positions scale from the origin. At 50%, slot (200,150) becomes (100,75).
        if (isEnemy) return slotPos * scale; // 敌点左上
        // Ally slots are measured from (1280,960) and placed from the game's bottom-right corner.
        // Slot (1280,960) always lands exactly on (GAME_W, GAME_H); at 50%, slot (1180,900)
        // becomes (GAME_W-50, GAME_H-30).
        return new Vector2(UIManager.GAME_W, UIManager.GAME_H) + (slotPos - new Vector2(1280, 960)) * scale;
    }

    /// <summary>占位缩放设置变更后立即按当前双方阵法重排单位，无需重进战斗。</summary>
    public void RepositionForFormationScale()
    {
        // Unlike _ShowFormationInfoBar, this only moves units and leaves the action bar's
        // formation data as it is.
        var data = _battleService?.GetFormationDisplay();
        if (data == null) return;
        if (!string.IsNullOrEmpty(data.Side1)) _RepositionUnitsForSide(1, data.Side1);
        if (!string.IsNullOrEmpty(data.Side2)) _RepositionUnitsForSide(2, data.Side2);
        GameLog.I($"[战斗占位] 占位缩放即时重排 → {ClientConfig.GetBattleFormationScalePercent()}%");
    }
}
