/*
 * Turns a command-panel pick into a submitted battle action and drives the server-computed hover
 * preview of action order. OnBattleCmdSelected resolves the target and, for multi-cast casters,
 * queues picks in _lihunQueue until NextActorMultiCastCount entries exist. It then submits through
 * _battleService, records the action in the official action bar, and moves the scene from
 * _isAwaitingPlayerDecision to _waitingForStreamAfterSubmit. OnActionRejectedHandler reverses that
 * wait. Hover previews are deduplicated by a key and tagged with _hoverPreviewVersion so late
 * responses are dropped; ClearActionPreviewHover bumps that version. A one-time build banner and a
 * diagnostic snapshot round it out.
 */
using Godot;
using Lordemex.Client.Battle.UI;
using Lordemex.Contracts;
using Lordemex.SharedLogic.BattleProcess.Scene;
using Lordemex.SharedLogic.BattleProcess.Entities;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Client.Services;
using DORSAREN.Client.Services.Remote;


public partial class BattleScene : Node2D
{
	/// <summary>
	/// Clicks outside a decision window, or after a submit while the stream is awaited, are
	/// dropped, so a double click cannot submit twice. The target comes from the panel's pending
	/// entity and stays empty when none is picked.
	/// </summary>
	private void OnBattleCmdSelected(string cmdType, string param)
	{
		if (!_isAwaitingPlayerDecision || _waitingForStreamAfterSubmit)
		{
			ClientDiag.V($"[BattleScene] OnBattleCmdSelected · 忽略已提交或非决策期指令 cmd={cmdType} awaiting={_isAwaitingPlayerDecision} waitingStream={_waitingForStreamAfterSubmit}");
			return;
		}
		var targetInstanceId = string.Empty;
		var tgt = BattleCommandPanel.Instance?.PendingTargetEntity;
		if (tgt != null)
		{
			targetInstanceId = tgt.InstanceId;
		}

		// 金蝉脱壳 B2 ·
		// BattleCommandPanel 持有被召唤的 back 伙伴 AuthCode ·
		// 这里 fallback 沿用它做为 skill 被召唤目标 · 防 "目标: 无" 用户 silent 跳过
		if (cmdType == "skill" && string.IsNullOrEmpty(targetInstanceId)
			&& BattleCommandPanel.Instance != null
			&& !string.IsNullOrEmpty(BattleCommandPanel.Instance.PendingSummonTargetAuthCode))
		{
			// Only for "skill" with no picked target: the panel's pending summon AuthCode becomes
			// the target id, and it is nulled so it serves exactly one submit.
			targetInstanceId = BattleCommandPanel.Instance.PendingSummonTargetAuthCode;
			BattleCommandPanel.Instance.PendingSummonTargetAuthCode = null; // 消费 一次
			ClientDiag.V($"[BattleScene·金蝉脱壳] skill={param} target=后备宠 authCode={targetInstanceId}(召唤选中·override)");
		}

		// FIX-SELECT-FALLBACK · 用户体验守门: 玩家点技能面板但 target 为空
		// 场子技能 客户端发空 target · 服务端挑首存活目标
		// 不动 技能 类型 BattleAction Action 构建 逻辑 · 仅加客户端 debug log 做排查证据
		SkillSummaryData skillSummaryForFallback = null;
		// The summary lookup runs only for skill, fabao and lingbao with a non-empty param. A
		// skill is searched in the current actor's list by instance id first, then in
		// GetAvailableSkills(0); fabao and lingbao come from the actor's unit in the snapshot.
		if (cmdType == "skill" || cmdType == "fabao" || cmdType == "lingbao")
		{
			if (_battleService != null && !string.IsNullOrEmpty(param))
			{
				try
				{
					if (cmdType == "skill")
					{
						var actorSkills = _currentActor != null && !string.IsNullOrEmpty(_currentActor.InstanceId)
							? _battleService.GetAvailableSkillsByInstanceId(_currentActor.InstanceId)
							: null;
						var foundSkill = actorSkills?.FirstOrDefault(s => s.Id == param);
						if (foundSkill == null)
						{
							foundSkill = _battleService.GetAvailableSkills(0)?.FirstOrDefault(s => s.Id == param);
						}
						skillSummaryForFallback = foundSkill;
					}
					else
					{
						var actorSnapshot = _battleService.GetSnapshot();
						var actorUnit = _currentActor == null || string.IsNullOrEmpty(_currentActor.InstanceId)
							? null
							: actorSnapshot?.Units?.FirstOrDefault(u => u.InstanceId == _currentActor.InstanceId);
						var summaries = cmdType == "fabao" ? actorUnit?.FabaoSummaries : actorUnit?.LingBaoSummaries;
						skillSummaryForFallback = summaries?.FirstOrDefault(s => s.Id == param);
					}
					// This branch only logs; the target id stays empty and is sent as is. Since &&
					// binds tighter than ||, it reads kind == auto_submit_no_target OR (side 敌方/友方
					// AND TargetCount >= 10); a 友方 skill with TargetCount 3 therefore does not
					// match.
					if (string.IsNullOrEmpty(targetInstanceId) && skillSummaryForFallback != null)
					{
						if (skillSummaryForFallback.UiInteractionKind == "auto_submit_no_target"
							|| (skillSummaryForFallback.TargetSide == "敌方" || skillSummaryForFallback.TargetSide == "友方") && skillSummaryForFallback.TargetCount >= 10)
						{
							ClientDiag.V($"[BattleScene·T21·全体技能] cmd={cmdType} param={param} 0 显式 target · 发空 targetId · 服务端挑首存活(去客户端越界)");
						}
					}
				}
				catch (Exception ex)
				{
					// Lookup failures are logged and swallowed; skillSummaryForFallback may then
					// be null, which makes autoSubmitNoTarget false below.
					GameLog.E("[BattleScene·T21·全体技能·fallback·异常] " + ex.GetType().Name + " · " + ex.Message);
				}
			}
		}
		// === 黎魂魔仙 多重施法 · 技能点击目标 按次数排队 · 全部点击后 再释放 ===
		// 服务端下发 NextActorMultiCastCount · 默认 1 → 非多重施法者走老通路
		int multiCastCount = _battleService?.NextActorMultiCastCount ?? 1;
		List<OfficialBattleActionBar.UnitActionRecord> multiCastActionRecords = null;
		bool autoSubmitNoTarget = skillSummaryForFallback?.UiInteractionKind == "auto_submit_no_target";
		// Queueing needs a "skill" command, a count above 1, and either a target or an
		// auto_submit_no_target skill; anything else goes straight to the normal submit.
		if (cmdType == "skill" && multiCastCount > 1 && (!string.IsNullOrEmpty(targetInstanceId) || autoSubmitNoTarget))
		{
			// 收集当前 (skillId, targetInstanceId) 入队 · 不立即 submit
			try
			{
				_lihunQueue.Add(new MultiCastEntryDto { SkillId = param ?? string.Empty, TargetInstanceId = targetInstanceId });
				// Example with count 3: the first click queues 1 and reopens with remaining 2 then
				// returns; the second queues 2 and reopens with remaining 1; the third fills the
				// queue and falls through.
				if (_lihunQueue.Count < multiCastCount)
				{
					GameLog.D($"[黎魂·多重施法] 已排 {_lihunQueue.Count}/{multiCastCount} · 还需 {multiCastCount - _lihunQueue.Count} · 延迟重开面板(deferred·不在输入回调内改树)");
					// 重开面板选下一个目标 · 延迟到本帧 signal 栈之后再改 UI 树
					CallDeferred(nameof(_LihunReopenForNextPick), multiCastCount - _lihunQueue.Count, multiCastCount);
					return;
				}
				// 队列排满 · Set 客户端队列到 BattleService
				// 不阻塞 · 排满后 fall through 本次提交自身(最后一个)
				int casterUnitNumberForRequest = _currentActor?.UnitNumber ?? 0;
				// Action-bar records are built only when the caster has a nonzero UnitNumber. Each
				// queued pick, the last one included, gets its own kind, display name and resolved
				// target unit number.
				if (casterUnitNumberForRequest != 0 && _lihunQueue.Count > 0)
				{
					multiCastActionRecords = new List<OfficialBattleActionBar.UnitActionRecord>(_lihunQueue.Count);
					for (var i = 0; i < _lihunQueue.Count; i++)
					{
						var entry = _lihunQueue[i];
						var entrySkillId = entry.SkillId ?? string.Empty;
						var entryKind = _ClassifyOfficialActionKind(entrySkillId);
						var entryDisplayName = _ResolveOfficialActionDisplayName(entryKind, entrySkillId, string.Empty);
						var entryTargetUnitNumber = _ResolveStreamUnitNumber(entry.TargetInstanceId);
						multiCastActionRecords.Add(_BuildOfficialUnitActionRecord(
							casterUnitNumberForRequest,
							entryKind,
							entrySkillId,
							entryDisplayName,
							entryTargetUnitNumber));
					}
				}
				// A new list is handed over because _lihunQueue is cleared right after; the action
				// built below, from the last click, is still submitted.
				_battleService?.SetPendingMultiCast(new List<MultiCastEntryDto>(_lihunQueue));
				GameLog.D($"[黎魂·多重施法] 队列排满 {_lihunQueue.Count}/{multiCastCount} → SetPendingMultiCast + 提交");
				_lihunQueue.Clear();
				JiuLiActionCountDisplay.Hide();
			}
			catch (Exception ex)
			{
				// 队列发送异常降级 try/catch · 永不冻
				GameLog.E($"[黎魂·多重施法·异常] {ex.GetType().Name}·{ex.Message} → 降级单技能提交(永不冻)");
				// On any failure the multi-cast records are dropped and the queue is reset, so the
				// current pick is submitted as a single action.
				multiCastActionRecords = null;
				_lihunQueue.Clear();
				JiuLiActionCountDisplay.Hide();
			}
		}

		// action 构建委托 BattleUiActionBuilder
		var action = BattleUiActionBuilder.Build(cmdType ?? string.Empty, param ?? string.Empty, targetInstanceId);
		ClientDiag.V($"[BattleScene] OnBattleCmdSelected · cmd={cmdType} · param={param} · target={targetInstanceId} · BattleAction.Type={action.Type}");

		try
		{
			// The caster number is read before submitting, so it reflects the actor who made this
			// pick.
			int casterUnitNumber = _currentActor?.UnitNumber ?? 0;
			_battleService?.SubmitAction(null, action);
			// Nothing is recorded without a nonzero caster number or an action bar. Multi-cast
			// records replace the single record when there are any.
			if (casterUnitNumber != 0 && _officialBattleActionBar != null)
			{
				if (multiCastActionRecords != null && multiCastActionRecords.Count > 0)
				{
					_officialBattleActionBar.RecordUnitActions(casterUnitNumber, multiCastActionRecords);
				}
				else
				{
					int targetUnitNumber = _ResolveStreamUnitNumber(targetInstanceId);
					string commandType = cmdType ?? string.Empty;
					string commandParam = param ?? string.Empty;
					// For lingbao the param is parsed and its first part is used as the skill id;
					// other commands use param unchanged.
					string skillId = string.Equals(commandType, "lingbao", StringComparison.OrdinalIgnoreCase)
						? BattleUiActionBuilder.ParseLingBaoParam(commandParam).Item1
						: commandParam;
					// skill, fabao and lingbao are classified by their skill id when it is
					// non-empty; otherwise the command type itself is classified.
					string actionKind = _ClassifyOfficialActionKind(
						(string.Equals(commandType, "skill", StringComparison.OrdinalIgnoreCase)
							|| string.Equals(commandType, "fabao", StringComparison.OrdinalIgnoreCase)
							|| string.Equals(commandType, "lingbao", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrEmpty(skillId)
							? skillId
							: commandType);
					string displayName = _ResolveOfficialActionDisplayName(actionKind, skillId, string.Empty);
					_officialBattleActionBar.RecordUnitActions(casterUnitNumber, [_BuildOfficialUnitActionRecord(
						casterUnitNumber,
						actionKind,
						skillId,
						displayName,
						targetUnitNumber)]);
				}
			}
			// These flags flip only if SubmitAction did not throw; on an exception the decision
			// window stays open so the player can pick again.
			_isAwaitingPlayerDecision = false;
			_lastPolledPlayerWindow = null;
			ClearActionPreviewHover();
			_waitingForStreamAfterSubmit = true;
			BattleCommandPanel.Instance?.EndCommandPhase();
			ClientDiag.V("[ATB-Stream-D-UI·SubmitAction] _isAwaitingPlayerDecision=false · _lastPolledPlayerWindow clear · EndCommandPhase");
		}
		catch (Exception ex)
		{
			GameLog.E($"[BattleScene] SubmitAction 异常守门 · {ex.GetType().Name} · {ex.Message}");
		}
	}

	private void OnActionRejectedHandler(BattleSessionActionResponseDto resp)
	{
		// BattleScene 已 QueueFree 时 闭包旧 Deferred 直接拦截
		if (!GodotObject.IsInstanceValid(this))
		{
			return;
		}

		// Leaves the submit-wait state and drops any partly filled multi-cast queue, so the next
		// command phase starts queueing from zero.
		_waitingForStreamAfterSubmit = false;
		_lastPolledPlayerWindow = null;
		// 清掉残留的 黎魂 多重施法 队列 + 隐藏次数显示 · 下次 BeginCommandPhase 从头排队
		_lihunQueue.Clear();
		ClearActionPreviewHover();
		JiuLiActionCountDisplay.Hide();
		// The decision is reopened only if the response names a next actor needing input and the
		// scene is not already awaiting one.
		if (resp.NextActorRequiresPlayerInput
			&& !string.IsNullOrEmpty(resp.NextActorInstanceId)
			&& !_isAwaitingPlayerDecision)
		{
			OnPlayerActionRequiredHandler(resp.NextActorInstanceId);
		}
	}

	public void RequestActionPreviewHover(
		string actionType,
		string skillId = null,
		string targetInstanceId = null,
		string itemId = null,
		int hoveredTargetUnitNumber = 0)
	{
		// Previews are requested only during a decision window with a current actor and a service.
		if (!_isAwaitingPlayerDecision || _currentActor == null || _battleService == null)
		{
			return;
		}

		var actionWindowSeq = _battleService.CurrentActionWindowSeq;
		List<MultiCastEntryDto> multiCast = null;
		var multiCastKey = string.Empty;
		// Matches "Skill" case-insensitively. Queued picks are copied as fixed, and the hovered
		// skill and target form the last entry. Example: queue [A@u1], hovering B on u2 gives
		// [A@u1, B@u2] and a multiCastKey of "A@u1,".
		if (_lihunQueue.Count > 0
			&& string.Equals(actionType, "Skill", StringComparison.OrdinalIgnoreCase)
			&& !string.IsNullOrEmpty(skillId))
		{
			// 黎魂预估语义 · 前 N-1 条沿队列锁定 · 末尾条使用当前悬停目标
			multiCast = new List<MultiCastEntryDto>(_lihunQueue.Count + 1);
			var sb = new System.Text.StringBuilder();
			for (var i = 0; i < _lihunQueue.Count; i++)
			{
				var queued = _lihunQueue[i];
				multiCast.Add(new MultiCastEntryDto { SkillId = queued.SkillId, TargetInstanceId = queued.TargetInstanceId });
				sb.Append(queued.SkillId).Append('@').Append(queued.TargetInstanceId ?? string.Empty).Append(',');
			}
			multiCast.Add(new MultiCastEntryDto { SkillId = skillId, TargetInstanceId = targetInstanceId });
			multiCastKey = sb.ToString();
		}
		// The key includes the action window sequence, so the same hover in a new window requests
		// again; an identical key means the preview on screen is already current.
		var key = $"{actionWindowSeq}|{actionType}|{skillId ?? string.Empty}|{targetInstanceId ?? string.Empty}|{itemId ?? string.Empty}|{hoveredTargetUnitNumber}|{multiCastKey}";
		if (string.Equals(_lastPreviewHoverKey, key, StringComparison.Ordinal))
		{
			return;
		}

		_lastPreviewHoverKey = key;
		_officialBattleActionBar?.ClearOrderPreview();
		// Each request takes a fresh version; only the response whose version is still the latest
		// may touch the bar.
		var version = ++_hoverPreviewVersion;
		var request = new BattleActionBarPreviewRequestDto
		{
			ActorInstanceId = _currentActor.InstanceId,
			ActionWindowSeq = actionWindowSeq,
			ActionType = actionType,
			SkillId = skillId,
			TargetInstanceId = targetInstanceId,
			ItemId = itemId,
			MultiCast = multiCast,
		};

		// Fire-and-forget; the result is applied inside the async method.
		_ = RequestActionPreviewHoverAsync(request, version, hoveredTargetUnitNumber);
	}

	private async Task RequestActionPreviewHoverAsync(
		BattleActionBarPreviewRequestDto req,
		long version,
		int hoveredTargetUnitNumber)
	{
		if (_battleService == null)
		{
			return;
		}
		var response = await _battleService.RequestActionBarPreviewAsync(req);
		// After the await the scene may be gone, or a newer hover or ClearActionPreviewHover may
		// have bumped the version; either way the response is discarded.
		if (!GodotObject.IsInstanceValid(this) || version != _hoverPreviewVersion)
		{
			return;
		}
		// A response for another actor or an older action window clears the bar instead of showing
		// stale order.
		if (!_isAwaitingPlayerDecision
			|| _currentActor == null
			|| !string.Equals(_currentActor.InstanceId, req.ActorInstanceId, StringComparison.Ordinal)
			|| _battleService.CurrentActionWindowSeq != req.ActionWindowSeq)
		{
			_officialBattleActionBar?.ClearOrderPreview();
			return;
		}

		// A null or unsuccessful response clears the preview rather than leaving the previous one.
		if (response != null && response.Success)
		{
			_officialBattleActionBar?.SetOrderPreview(response, hoveredTargetUnitNumber);
		}
		else
		{
			_officialBattleActionBar?.ClearOrderPreview();
		}
	}

	public void ClearActionPreviewHover()
	{
		// Bumping the version invalidates in-flight preview responses, and nulling the key makes
		// the next hover send a request even if it matches the last one.
		_hoverPreviewVersion++;
		_lastPreviewHoverKey = null;
		_lastHoverPreviewStateKey = "NONE|0";
		_officialBattleActionBar?.ClearOrderPreview();
	}

	// 黎魂多重施法 第 2..N 次 重开命令面板 deferred 化 (本帧 signal 栈完成后才改 UI 树)
	private void _LihunReopenForNextPick(int remaining, int total)
	{
		// The panel is ended and begun again to reset it for the next pick; the counter shows
		// remaining out of total. Errors are only logged.
		try
		{
			BattleCommandPanel.Instance?.EndCommandPhase();
			BattleCommandPanel.Instance?.BeginCommandPhase();
			JiuLiActionCountDisplay.Show(this, remaining, total);
			ClientDiag.V($"[黎魂·reopen·deferred] 重开命令面板·剩 {remaining}/{total}");
		}
		catch (Exception ex)
		{
			GameLog.E("[黎魂·reopen·异常] " + ex.GetType().Name + "·" + ex.Message);
		}
	}

	private void NotifyFlowCompleted()
	{
		// The scene returns to Idle before the service is told the flow finished.
		_state = BattleSceneState.Idle;
		if (_battleService is not null)
		{
			_battleService.NotifyFlowCompleted();
		}
	}

	/// <summary>
	/// 启动期 1 次 打印客户端 dll 版本:
	///   ① 直接反射 typeof() 拿 executing assembly Location + LastWriteTime
	///   ② 含 SharedLogic dll Location + LastWriteTime
	/// </summary>
	private static void PrintClientVersionBannerOnce()
	{
		// The flag is set under the lock before printing, so only the first caller prints and a
		// failed print is not retried.
		lock (_clientBannerLock)
		{
			if (_clientBannerPrinted) return;
			_clientBannerPrinted = true;
		}

		try
		{
			var execAssembly = typeof(BattleScene).Assembly;
			var sharedAssembly = typeof(global::Lordemex.SharedLogic.BattleProcess.Stream.BattleEvent).Assembly;
			var execLoc = execAssembly.Location;
			var sharedLoc = sharedAssembly.Location;
			// An empty or missing assembly path yields DateTime.MinValue as its build time.
			var execTime = !string.IsNullOrEmpty(execLoc) && System.IO.File.Exists(execLoc)
				? System.IO.File.GetLastWriteTime(execLoc) : DateTime.MinValue;
			var sharedTime = !string.IsNullOrEmpty(sharedLoc) && System.IO.File.Exists(sharedLoc)
				? System.IO.File.GetLastWriteTime(sharedLoc) : DateTime.MinValue;
			ClientDiag.V("╔════════════════════════════════════════════════════════════════╗");
			ClientDiag.V("║ [VERSION] IC-RENDER-ARCH-T11 v9 · 沿 IC-PERF-A3 启动期 1 次");
			ClientDiag.V($"║ DORSAREN.dll      build={execTime:yyyy-MM-dd HH:mm:ss} path={execLoc}");
			ClientDiag.V($"║ SharedLogic.dll  build={sharedTime:yyyy-MM-dd HH:mm:ss} path={sharedLoc}");
			ClientDiag.V("╚════════════════════════════════════════════════════════════════╝");
		}
		catch (Exception ex)
		{
			GameLog.E("[VERSION] dll 版本打印异常 · " + ex.Message);
		}
	}

	public BattleDiagnosticSummary GetCurrentDiagnosticSummary()
	{
		// Returns null for a scene that is freed, outside the tree, or queued for deletion.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || IsQueuedForDeletion())
		{
			return null;
		}

		var service = _battleService;
		var snapshot = service?.GetSnapshot();
		// Also null when there is no battle, no unit entities and no snapshot.
		if (service?.IsInBattle != true && _unitEntityMap.Count == 0 && snapshot == null)
		{
			return null;
		}

		// The battle id comes from the remote session id, or else from the head of the stream
		// queue; errors while peeking are ignored.
		var battleId = ((service as RemoteBattleService)?.CurrentBattleSessionId) ?? string.Empty;
		if (string.IsNullOrEmpty(battleId) && _streamQueue.Count > 0)
		{
			try
			{
				battleId = _streamQueue.Peek()?.BattleId ?? string.Empty;
			}
			catch
			{
			}
		}

		// Takes the larger of the scene's official round and the snapshot round.
		var roundNumber = Math.Max(_officialBattleRound, snapshot?.CurrentRound ?? 0);
		// Labels are checked in order: pending battle end, player decision, submit wait, stream
		// playback, settling flag, then the raw _state.
		var sceneState = _pendingBattleEnd
			? "PendingBattleEnd"
			: _isAwaitingPlayerDecision
				? "WaitingPlayerDecision"
				: _waitingForStreamAfterSubmit
					? "WaitingSubmitStream"
					: _streamConsuming
						? "PlayingStream"
						: !string.IsNullOrEmpty(_pendingSettleFlag)
							? "Settling:" + _pendingSettleFlag
							: _state.ToString();
		var aliveAllyCount = 0;
		var aliveEnemyCount = 0;
		var aliveTotalCount = 0;
		// Every valid entity counts toward the total, dead ones included; ally and enemy counts
		// skip IsDownDead or 气血 <= 0. Example: three valid units with one enemy at 0 gives total 3
		// and living split 2.
		foreach (var kvp in _unitEntityMap)
		{
			var entity = kvp.Value;
			if (entity == null || !GodotObject.IsInstanceValid(entity))
			{
				continue;
			}

			aliveTotalCount++;
			if (entity.IsDownDead || entity.气血 <= 0)
			{
				continue;
			}

			if (entity.IsEnemy)
			{
				aliveEnemyCount++;
			}
			else
			{
				aliveAllyCount++;
			}
		}
		// The active unit is, in order, the current actor, then the current caster, then the
		// service's pending actor id; it is empty if none applies.
		var activeUnitSummary = string.Empty;
		if (_currentActor != null && GodotObject.IsInstanceValid(_currentActor))
		{
			activeUnitSummary = $"#{_currentActor.UnitNumber} {_currentActor.UnitName}({(_currentActor.IsEnemy ? "敌" : "我")})";
		}
		else if (_currentCasterEntity != null && GodotObject.IsInstanceValid(_currentCasterEntity))
		{
			activeUnitSummary = $"#{_currentCasterEntity.UnitNumber} {_currentCasterEntity.UnitName}";
		}
		else
		{
			var pendingActorInstanceId = service?.GetPendingPlayerActorInstanceId();
			if (!string.IsNullOrEmpty(pendingActorInstanceId))
			{
				activeUnitSummary = "pending:" + pendingActorInstanceId;
			}
		}

		// The lastSkill prefix is added first, then the snapshot fields are put in front of it, so
		// battleType and formation lead the string.
		var extraSummary = $"state={_state}, queue={_streamQueue.Count}, consuming={_streamConsuming}, removed={_removedUnitNumbers.Count}";
		if (!string.IsNullOrEmpty(_currentCastSkillId))
		{
			extraSummary = "lastSkill=" + _currentCastSkillId + ", " + extraSummary;
		}

		if (snapshot != null)
		{
			extraSummary = $"battleType={snapshot.BattleType}, formation={snapshot.FormationSide1}v{snapshot.FormationSide2}, " + extraSummary;
		}

		return new BattleDiagnosticSummary(
			battleId,
			Math.Max(roundNumber, 0),
			sceneState,
			Math.Max(aliveTotalCount, 0),
			Math.Max(aliveAllyCount, 0),
			Math.Max(aliveEnemyCount, 0),
			activeUnitSummary,
			extraSummary);
	}
}
