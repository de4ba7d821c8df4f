using Godot;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Lordemex.SharedLogic;
using Lordemex.SharedLogic.BattleProcess.Stream;     // ⭐ 紫食方：喂假 BattleEventStream（BattleEventStream/Meta）+ 4 handler（Target/Buff/SkillPerform/DamageAll）
using Lordemex.SharedLogic.Network.Dto.Game;         // BattleSessionSnapshotDto — SignalR 真事件 Sync 入口
using System.Threading;   // 驱动循环 Thread / CancellationTokenSource（不阻塞 Godot 主线程）
using System.Text;        // StringBuilder（批次 evts O(n²) 修）


public partial class BattleScene : Node2D
{
	/// <summary>
	/// ClientBattleService 决策门放行后消费 stream 队列：
	/// 顺序 + 下一 await 是严格顺序保——stream 0 await 播完才 stream 1，
	/// 多过场 / 多伤害 / buff 各占各的时间，不与下一过场抢跑。
	/// 播完再刷脸上 HP / Mana / Buff（same-frame 设值对头部 ProgressBar 有效）。
	/// </summary>
	private bool _streamConsuming;

	/// <summary>
	/// Plays queued streams strictly one after another, awaiting each before the next. A reentrant
	/// call returns at once while a pass is running, so only one loop ever drains the queue.
	/// </summary>
	private async Task ConsumeStreamQueueAsync()
	{
		if (_streamConsuming) return;
		_streamConsuming = true;
		// Stays true once AdvanceStep has been sent for the current non-ATB stream. It is reset on
		// each new non-ATB stream, and it also stops the after-loop call from asking a second
		// time.
		bool moreActionsPendingStarted = false; // 无缝衔接标志（防重复发单）
		try
		{
		while (_streamQueue.Count > 0)
		{
			var nextStream = _streamQueue.Dequeue();

			// ⭐ ORIGINAL-REPLAY 专属路径：BattleStart 开场是并行演出，必须把同批
			// BattleStart stream 一次性交给 replayer 做整体调度。绝不能在这里逐条
			// await PlayAsync，否则每个单位仍会等上一段开场动画结束。
			if (IsBattleStartInitialStream(nextStream) && _eventStreamReplayer != null)
			{
				// Collects every BattleStart stream that directly follows, so the opening plays as
				// a single batch and not stream by stream.
				var openingBatch = new List<BattleEventStream> { nextStream };
				while (_streamQueue.Count > 0 && IsBattleStartInitialStream(_streamQueue.Peek()))
				{
					openingBatch.Add(_streamQueue.Dequeue());
				}

				var openingCastBatch = new List<BattleEventStream>();
				foreach (var openingStream in openingBatch)
				{
					// Opening cast streams are held back and played together later. Every other
					// opening stream is still awaited in turn.
					if (IsOpeningCastStream(openingStream))
					{
						openingCastBatch.Add(openingStream);
						continue;
					}

					try
					{
						await _eventStreamReplayer.PlayAsync(openingStream);
					}
					catch (Exception replayEx)
					{
						GameLog.E($"[BattleScene·ConsumeStreamQueue·NONBLOCK] initial stream#{openingStream.TurnActorId} 播映异常，降级继续锁步: {replayEx.Message}");
						// A replay failure is logged and the flow falls back to a non-blocking
						// path, so one broken stream cannot stall the opening.
						ApplyPresentationMissingNonBlocking(
							_battleService?.GetSnapshot(),
							$"initial#{openingStream.TurnActorId}",
							replayEx.Message);
					}
				}

				if (openingCastBatch.Count > 0)
				{
					ClientDiag.V($"[BattleStart·并行开场施法] count={openingCastBatch.Count} speed=2.0x · 所有人同时吟唱施法");
					try
					{
						// All opening casts play in one call at 2x speed, so every unit casts at
						// the same time.
						await _eventStreamReplayer.PlayOpeningCastBatchAsync(openingCastBatch, 2.0f);
					}
					catch (Exception replayEx)
					{
						GameLog.E($"[BattleScene·ConsumeStreamQueue·NONBLOCK] opening cast batch 播映异常，降级继续锁步: {replayEx.Message}");
						ApplyPresentationMissingNonBlocking(
							_battleService?.GetSnapshot(),
							"开场施法",
							replayEx.Message);
					}
				}

				// The opening batch has been used up, so the per-action handling below is skipped
				// for it.
				continue;
			}

			// stream.TurnActorId 沿 stream 序切 _currentActor
			// 底栏之所以看起来"同 actor 半截"，是因为之前 RefreshActionBar
			// 完全依赖 OnBattleStateChanged → TryDequeueNextReadyActor 状态字段，stream 推完了
			// 状态字段未及时更新。这里直接读 nextStream.TurnActorId 切焦点，让 actionbar share
			// stream 节奏（每条 stream 一个焦点 = 与动画同步）。
			// ATB-Only 通知流的 TurnActorId 是 "36"(Player 自己,引擎用作
			// runtime owner ID),而非真 caster。若直接 TurnActorId == _currentActor.UnitNumber
			// 会把 panel 标签从 culaisu 改成"36·Player",误导玩家以为现在轮到自己出手。
			// 排除 SnapshotOnly 流 = ATB 通知流（emit/unregister/只为推 UI 头部头像）。
			bool isAtbOnlyStream = nextStream.StreamMeta?.Note != null
				&& nextStream.StreamMeta.Note.StartsWith("atb_snapshot_only");

			// Sandbox streams still set the caster, but they leave the focused actor as it is and
			// are kept out of action history.
			bool isSandboxStream = nextStream.StreamMeta?.Note != null
				&& nextStream.StreamMeta.Note.StartsWith("battle_sandbox", StringComparison.Ordinal);

			// A real action stream allows one new AdvanceStep request. ATB-only notice streams
			// keep the flag as it was.
			if (!isAtbOnlyStream)
			{
				moreActionsPendingStarted = false;
			}

			// A TurnActorId that does not parse as an int leaves both caster and actor unchanged.
			if (!isAtbOnlyStream && int.TryParse(nextStream.TurnActorId, out int casterUnitId))
			{
				_currentCasterEntity = ResolveEntityByUnitNumber(casterUnitId);
				if (!isSandboxStream)
				{
					_currentActor = _currentCasterEntity;
					ClientDiag.V($"[ATB-Stream-D-UI·SetCurrentActor] 沿 stream 序切 _currentActor=#{casterUnitId}({_currentCasterEntity?.UnitName}) · 头像放大终点+闪烁触发");
				}
				else
				{
					ClientDiag.V($"[BattleSandbox·Stream] 沙盒强放流 caster=#{casterUnitId}({_currentCasterEntity?.UnitName}) · 保持 _currentActor 不变");
				}
			}
			else if (isAtbOnlyStream)
			{
				ClientDiag.V($"[ATB-Stream-D-UI·ATB-Only-Stream] note='{nextStream.StreamMeta?.Note}' · 不切 _currentActor(纯 ATB 通知)");
			}

			// The round only ever moves forward. A stream with an older round number never lowers
			// it.
			if (nextStream.Round > _officialBattleRound)
			{
				_officialBattleRound = nextStream.Round;
			}

			if (!isAtbOnlyStream && !isSandboxStream)
			{
				_TryRecordStreamActionHistory(nextStream);
			}

			_SyncOfficialBattleUi(animateCards: false);

			ClientDiag.V($"[Phase3.3·ConsumeStreamQueue·play] stream caster=#{nextStream.TurnActorId} isAtbOnly={isAtbOnlyStream} events={nextStream.Events.Count} · 剩队列={_streamQueue.Count}");

			if (_eventStreamReplayer != null)
			{
				// ResultBubble 锁步重得: await 播映，确保每个 stream 播完才出气泡。
				//   单 await 只影响本 stream · 并发重入由 _streamConsuming 标志挡住。
				// 级联 await 双守: 单 stream 播放异常不能卡死整个队列。
				//   卡死形成单向锁=战场失去演出输入，留 GameLog 后续排查触发点。
				try
				{
					await _eventStreamReplayer.PlayAsync(nextStream);
				}
				catch (Exception replayEx)
				{
					GameLog.E($"[BattleScene·ConsumeStreamQueue·NONBLOCK] stream caster=#{nextStream.TurnActorId} 播映异常，降级继续锁步: {replayEx.Message}");
					ApplyPresentationMissingNonBlocking(
						_battleService?.GetSnapshot(),
						$"action#{nextStream.TurnActorId}",
						replayEx.Message);
				}
			}

			// 锁步并行：Replayer 播完后立即推进 MoreActionsPending，
			// 让下一单位的施法预热提前启动，与本 stream 之后的 UI 刷新重叠。
			// · 条件：本 stream 非 ATB-only(那种只推 UI 头像、源于 AdvanceStep 自身)
			// · 条件：queue 已空或下一个还是 ATB-only
			// · 防重复发单：moreActionsPendingStarted 标志 + null 门禁
			bool queueNextIsAtbOnly = _streamQueue.Count == 0
				|| (_streamQueue.Count == 1 && _streamQueue.Peek()?.StreamMeta?.Note?.StartsWith("atb_snapshot_only") == true);
			// AdvanceStep is sent early only when nothing else is waiting to play, meaning the
			// queue is empty or holds a single ATB-only stream. It is also held back while a
			// player unit is pending or a player decision is open.
			if (!isAtbOnlyStream
				&& !isSandboxStream
				&& !moreActionsPendingStarted
				&& queueNextIsAtbOnly
				&& _battleService != null
				&& _battleService.MoreActionsPending
				&& _pendingPlayerReadyEntity == null
				&& !_isAwaitingPlayerDecision)
			{
				moreActionsPendingStarted = true;
				ClientDiag.V($"[Lockstep·A·无缝衔接] 播完即发 AdvanceStep 与 UI 刷新并行 (remQueue={_streamQueue.Count})");
				JiuLiComboDisplay.HideNow();
				_battleService.AdvanceStep();
			}

			_SyncOfficialBattleUi(animateCards: true);
		}
		}
		finally
		{
			// The flag is cleared even when the loop throws, so later calls can consume the queue
			// again.
			_streamConsuming = false;
		}

		// ⭐ Sandbox·静默补帧 + 活战中行动条对齐
		if (_pendingSandboxSnapshotAfterStreams != null && _streamQueue.Count == 0)
		{
			// The field is cleared before syncing so the same snapshot is never applied twice.
			var _pendSnap = _pendingSandboxSnapshotAfterStreams;
			_pendingSandboxSnapshotAfterStreams = null;
			SyncAuthoritativeSnapshotSilent(_pendSnap);
		}

		// 无缝补推
		// 循环内未发过 AdvanceStep 时，队列空后补推：先播帧 -> 后推进下一单位。
		if (!moreActionsPendingStarted
			&& _battleService != null
			&& _battleService.MoreActionsPending
			&& _pendingPlayerReadyEntity == null
			&& !_isAwaitingPlayerDecision)
		{
			// This is the fallback when the loop sent no request. It runs only after the whole
			// queue has played.
			ClientDiag.V("[Lockstep·A·队列空→拉下一单位] MoreActionsPending=true · AdvanceStep(播完一个动画才请求下一单位)");
			JiuLiComboDisplay.HideNow();
			_battleService.AdvanceStep();
		}

		// 最后一个 stream 播完若有 PlayerReady pending → 仍需要打开面板
		// 途径：_officialBattleRound==0+AdvanceStep 时 OnBattleStateChanged 同步设置了
		// _pendingPlayerReadyEntity 然后 RefreshActionBar 触发 stream，stream 播完时
		// TryDequeueNextReadyActor 没机会再被直接调（状态机用 await 推进）。这里在 stream
		// 队列播空时检查一遍 → 「能放技能」普攻由 actionbar 驱动。
		if (_pendingPlayerReadyEntity != null)
		{
			// The pending entity is taken and cleared first, so it is dispatched only once.
			var pr = _pendingPlayerReadyEntity;
			_pendingPlayerReadyEntity = null;
			// ⭐ 自动战斗门 · deferred 路径 · 队列全空时 PlayerReady 自动派发
			var (alliesName, alliesIcon) = BuildAutoBattleAllies();
			AutoBattleStatusPanel.Instance?.SetAllies(alliesName, alliesIcon);
			EnsureAutoStatusVisible(alliesName, alliesIcon);
			// When auto battle handles the unit, the command panel is skipped completely.
			if (TryAutoDispatch(pr))
			{
				GameLog.D($"[自动战斗·deferred派发] #{pr.UnitNumber}({pr.UnitName}) 队列全空 → 自动提交(跳命令面板)");
			}
			else
			{
				// Focus and the decision flag are set before the panel opens. Later passes then
				// see _isAwaitingPlayerDecision and keep this focus.
				_currentActor = pr;
				_isAwaitingPlayerDecision = true;
				ClientDiag.V($"[ATB-Stream-D-UI·PlayerReady·deferred] _currentActor=#{pr.UnitNumber}({pr.UnitName}) · _isAwaitingPlayerDecision=true → BeginCommandPhase");
				_RefreshSkillBarForActor(pr);
				BattleCommandPanel.Instance?.BeginCommandPhase();
				_lihunQueue.Clear();
				// When the service is missing, both action counts default to 1.
				JiuLiActionCountDisplay.Show(this, _battleService?.NextActorMultiCastCount ?? 1, _battleService?.NextActorMultiCastCount ?? 1);
				_DumpActionBarStateForPM(pr);
			}
		}
		else if (_currentActor != null && !_isAwaitingPlayerDecision)
		{
			// 队列空 + 无 pending → 释放 focus = null
			// - 不让底栏一直高亮最后一个播完的 stream caster（视觉证据：底栏合为一个长条）
			// - focus = null 让其它同批 stream actor 的头像都按 IsReady 显示为深色
			ClientDiag.V($"[ATB-Stream-D-UI·队列空·无 pending] _currentActor=#{_currentActor.UnitNumber}({_currentActor.UnitName}) → null 失焦(等下个 stream)");
			// Focus is dropped once nothing is pending, so the bar does not keep the last caster
			// highlighted.
			_currentActor = null;
		}
		else if (_currentActor != null && _isAwaitingPlayerDecision)
		{
			// 玩家刚好在 AdvanceStep(0) 时 actionbar 焦点已是 PlayerReady caster
			// 这种情况下队列播空 → 保持当前 focus(玩家正在出招) · _isAwaitingPlayerDecision 保留 true
			ClientDiag.V($"[ATB-Stream-D-UI·队列空·决策期保持 focus] _currentActor=#{_currentActor.UnitNumber}({_currentActor.UnitName}) · _isAwaitingPlayerDecision=true · 0 清(等玩家出指令)");
		}
	}

}
