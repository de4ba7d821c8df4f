/*
 * Plays battle voices audibly for a queue whose ordering, priority and timing rules live in
 * BattleVoiceQueueState. Each public call forwards to the state and then acts on the returned
 * result: it stops the current player and starts whichever entry the state reports as begun.
 * Players live under a child node created lazily under the host. A voice ends when its Godot
 * player raises Finished or TreeExiting, or when Tick moves the state's clock past the entry's
 * duration, which is replaced by the real stream length once that is known. _activeSequence ties
 * each player's callbacks to the entry that started it.
 */
using System;
using System.Globalization;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Visual
{
	/// <summary>
	/// 战斗语音队列：同一时刻只播放一条语音，播完后再播放下一条；
	/// 另有入场语音暂存槽。场上有语音时，行动音效可被静音。
	/// </summary>
	public sealed class BattleVoiceQueueManager
	{
		private readonly Node _host;
		/// <summary>
		/// All queue ordering and timing lives in this state object; this class keeps only
		/// playback-side fields.
		/// </summary>
		private readonly BattleVoiceQueueState _state = new(32);
		/// <summary>
		/// Optional. When null, every summon shape lookup yields 0, so a summon voice without an
		/// explicit id is never queued or played.
		/// </summary>
		private readonly Func<int, BattleUnitEntity> _resolveUnit;
		private readonly System.Random _rng = new();
		/// <summary>
		/// Created on first playback by EnsureVoiceAudioHost and freed by ClearAll. Every voice
		/// player lives under it, which lets StopActivePlayback sweep them all.
		/// </summary>
		private Node _voiceAudioHost;
		private OfficialBattleSound _activeSoundPlayer;
		/// <summary>
		/// Sequence of the entry now sounding, or 0 when none; OnPlayerFinished compares callbacks
		/// against it.
		/// </summary>
		private long _activeSequence;
		/// <summary>
		/// Set once the state's duration has been replaced by the real stream length, so Tick does
		/// not repeat it; reset whenever playback stops.
		/// </summary>
		private bool _activeStreamDurationSynced;

		/// <summary>
		/// 召唤触发语音的 <c>voice_id</c> 前缀，格式为 <c>summon_trigger:触发类型[:造型]</c>。
		/// </summary>
		public const string SummonTriggerPrefix = "summon_trigger:";
		public BattleVoiceQueueState State => _state;
		public bool HasActiveOrPending => _state.HasActiveOrPending;
		public BattleVoiceEntry ActiveVoice => _state.ActiveVoice;
		public int PendingCount => _state.PendingCount;

		public bool ShouldMuteActionSfx(int unitId = 0) => _state.ShouldMuteActionSfx(unitId);

		public BattleVoiceQueueManager(Node host, Func<int, BattleUnitEntity> resolveUnit = null)
		{
			_host = host ?? throw new ArgumentNullException(nameof(host));
			_resolveUnit = resolveUnit;
		}

		public BattleVoiceEnqueueResult Enqueue(BattleVoiceOpPayload payload)
		{
			var result = _state.Enqueue(payload);
			// A clear and a preemption both silence the current player and differ only in the
			// reason passed along; afterwards the entry the state promoted, if any, is started.
			if (result.Cleared)
				StopActivePlayback("voice_clear");
			else if (result.StoppedVoice != null)
				StopActivePlayback("voice_preempted");
			if (result.StartedVoice != null)
				BeginPlayback(result.StartedVoice);
			return result;
		}

		public bool StageEntranceVoice(BattleVoiceOpPayload payload, bool isSummon)
		{
			return _state.StageEntranceVoice(payload, isSummon);
		}

		public BattleVoiceEnqueueResult FlushEntranceVoices(bool? preferSummonOverride = null)
		{
			// Without an override, a fair coin from _rng decides the preference passed to the
			// state when it picks among staged entrance voices.
			var preferSummon = preferSummonOverride ?? _rng.Next(2) == 1;
			var result = _state.FlushEntranceVoices(preferSummon);
			if (result.StoppedVoice != null)
				StopActivePlayback("entrance_preempted");
			if (result.StartedVoice != null)
				BeginPlayback(result.StartedVoice);
			return result;
		}

		/// <summary>
		/// 召唤单位出场语音入队：有显式 voice_id 时直接入队；否则经 <see cref="ResolveUnitSummonShape"/>
		/// 解析造型，且该造型有出场语音时以召唤触发前缀入队。
		/// </summary>
		public BattleVoiceEnqueueResult TryEnqueueSummonSpawnVoice(int unitId, string explicitVoiceId = null,
			string priorityTier = null, int durationMs = 0, float volume = 1f, bool preemptLower = true)
		{
			// A blank tier defaults to "role".
			var tier = string.IsNullOrWhiteSpace(priorityTier) ? "role" : priorityTier.Trim();

			if (!string.IsNullOrWhiteSpace(explicitVoiceId))
			{
				return Enqueue(new BattleVoiceOpPayload
				{
					Unit = unitId,
					VoiceId = explicitVoiceId.Trim(),
					PriorityTier = tier,
					Scene = "summon",
					Volume = volume,
					DurationMs = durationMs,
					PreemptLower = preemptLower,
				});
			}

			// Without an explicit id, the unit's shape must resolve and must have at least one
			// appear line; otherwise a default result is returned and nothing is queued.
			var shape = ResolveUnitSummonShape(unitId);
			if (shape <= 0)
				return default;
			var lines = OfficialSummonVoices.GetVoices(shape, SummonVoiceTrigger.Appear);
			if (lines.Length == 0)
				return default;

			// The id encodes trigger and shape, e.g. shape 12 becomes "summon_trigger:appear:12",
			// which TryPlaySummonTriggerEntry parses back at play time.
			return Enqueue(new BattleVoiceOpPayload
			{
				Unit = unitId,
				VoiceId = $"{SummonTriggerPrefix}appear:{shape}",
				PriorityTier = tier,
				Scene = "summon",
				Volume = volume,
				DurationMs = durationMs,
				PreemptLower = preemptLower,
			});
		}

		public void Tick(double deltaSeconds)
		{
			// Nothing advances while the queue is idle.
			if (!_state.HasActiveOrPending) return;

			// This covers a stream whose length was unknown when playback began. Once the stream
			// reports a positive length, the state's duration for the active sequence is replaced
			// with it.
			if (!_activeStreamDurationSynced && _activeSequence > 0 && _activeSoundPlayer != null &&
				GodotObject.IsInstanceValid(_activeSoundPlayer) && !_activeSoundPlayer.IsQueuedForDeletion() &&
				_activeSoundPlayer.Stream != null)
			{
				var streamLenMs = _activeSoundPlayer.Stream.GetLength() * 1000.0;
				if (streamLenMs > 0)
				{
					_state.UpdateActiveDurationMs(_activeSequence, streamLenMs, 60d);
					_activeStreamDurationSynced = true;
				}
			}

			// A negative frame delta is clamped to zero so the clock never runs backward; seconds
			// become milliseconds, e.g. 0.016 s gives 16 ms.
			var deltaMs = Math.Max(0, deltaSeconds) * 1000d;
			var result = _state.Advance(deltaMs);
			if (!result.Changed) return;

			// The state ended the entry by elapsed time. This also moves the queue on when a
			// player never raised Finished or failed to start.
			if (result.CompletedVoice != null)
				StopActivePlayback("voice_duration_elapsed");
			if (result.StartedVoice != null)
				BeginPlayback(result.StartedVoice);
		}

		public void ClearUnit(int unitId)
		{
			// Audio is stopped and the next entry started only when the cleared unit owned the
			// sounding voice; removing pending entries needs no playback change.
			var result = _state.ClearUnit(unitId);
			if (result.StoppedVoice != null)
			{
				StopActivePlayback("voice_unit_cleared");
				if (result.NextStartedVoice != null)
					BeginPlayback(result.NextStartedVoice);
			}
		}

		public void ClearAll()
		{
			_state.ClearAll();
			StopActivePlayback("voice_battle_exit");
			// Unlike StopActivePlayback, this frees and forgets the audio host itself, so the next
			// playback creates a new one.
			if (_voiceAudioHost != null && GodotObject.IsInstanceValid(_voiceAudioHost) && !_voiceAudioHost.IsQueuedForDeletion())
			{
				OfficialSummonVoices.StopHostAudio(_voiceAudioHost);
				_voiceAudioHost.QueueFree();
			}
			_voiceAudioHost = null;
		}

		private Node EnsureVoiceAudioHost()
		{
			if (_voiceAudioHost != null && GodotObject.IsInstanceValid(_voiceAudioHost) && !_voiceAudioHost.IsQueuedForDeletion())
				return _voiceAudioHost;
			// Returns null when the host has been freed or is outside the scene tree, and
			// BeginPlayback then runs without audio and only logs.
			if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree())
				return null;
			var host = new Node { Name = "Pan08VoiceAudioHost" };
			_host.AddChild(host);
			_voiceAudioHost = host;
			return host;
		}

		private void BeginPlayback(BattleVoiceEntry entry)
		{
			// Stopping first keeps a single voice sounding. It also zeroes _activeSequence, which
			// is set to the new entry before any of its callbacks are attached.
			StopActivePlayback("voice_switch");
			_activeSequence = entry.Sequence;
			var host = EnsureVoiceAudioHost();
			if (host == null)
			{
				GameLog.D($"[Pan08.VOICE] headless_or_detached seq={entry.Sequence} tier={entry.Tier} unit={entry.Unit} voice='{entry.VoiceId}' duration_ms={entry.DurationMs}");
				return;
			}

			// The prefix match ignores case.
			if (entry.VoiceId.StartsWith(SummonTriggerPrefix, StringComparison.OrdinalIgnoreCase))
			{
				TryPlaySummonTriggerEntry(host, entry);
				return;
			}

			try
			{
				// 非召唤触发语音经 OfficialBattleSound 播放；单位 ID 大于 0 时随播放一并传入。
				int? playerUnitId = entry.Unit > 0 ? entry.Unit : null;
				var player = OfficialBattleSound.Play(host, entry.VoiceId, entry.Volume, playerUnitId);
				_activeSoundPlayer = player;
				// Captured per call so the closures report this entry's sequence rather than
				// whatever is active when the event fires.
				var seq = entry.Sequence;
				if (player.Stream != null)
				{
					var streamLenMs = player.Stream.GetLength() * 1000.0;
					if (streamLenMs > 0)
					{
						_state.UpdateActiveDurationMs(seq, streamLenMs, 60d);
						_activeStreamDurationSynced = true;
					}
				}
				// Both Finished and leaving the tree count as completion. If both fire, the second
				// call finds _activeSequence already changed and does nothing.
				player.Finished += () => OnPlayerFinished(seq);
				player.TreeExiting += () => OnPlayerFinished(seq);
				GameLog.I($"[Pan08.VOICE_PLAY] seq={seq} prio={entry.Priority}({entry.Tier}) scene='{entry.Scene}' unit={entry.Unit} voice='{entry.VoiceId}' mute_actions={entry.MuteActions} pending={_state.PendingCount}");
			}
			catch (Exception ex)
			{
				// 播放失败不能阻断后续语音，由时长兜底推进。
				GameLog.W($"[Pan08.VOICE_FALLBACK] seq={entry.Sequence} voice='{entry.VoiceId}' 播放异常，改由物理时长兜底推进: {ex.Message}");
			}
		}

		/// <summary>
		/// 播放召唤触发语音：解析触发类型与造型（缺省时按单位解析），播放场景台词并以台词时长更新当前语音时长。
		/// </summary>
		private void TryPlaySummonTriggerEntry(Node voiceHost, BattleVoiceEntry entry)
		{
			var raw = entry.VoiceId;
			var ordinal = SummonTriggerPrefix.Length;
			var rest = raw[ordinal..];
			// Empty segments are dropped. "summon_trigger:" alone gives trigger appear with a
			// shape resolved from the unit, and "summon_trigger:dead:7" gives Dead with shape 7; a
			// non-numeric shape segment also falls back to the unit.
			var parts = rest.Split(':', StringSplitOptions.RemoveEmptyEntries);
			var trig = parts.Length > 0 ? parts[0] : "appear";
			var shape = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer,
				CultureInfo.InvariantCulture, out var sx) ? sx : ResolveUnitSummonShape(entry.Unit);
			if (shape <= 0) return;

			trig = trig.ToLowerInvariant();
			// Any unrecognized trigger text plays as Appear.
			SummonVoiceTrigger trigger = trig switch
			{
				"dead" or "death" => SummonVoiceTrigger.Dead,
				"escape" => SummonVoiceTrigger.Escape,
				"host_low_hp" => SummonVoiceTrigger.HostLowHp,
				"host_dead" => SummonVoiceTrigger.HostDead,
				_ => SummonVoiceTrigger.Appear,
			};
			
			try
			{
				// Unit ids of 0 or below are raised to 1 before becoming the owner key.
				var ownerKey = (ulong)Math.Max(1, entry.Unit); // 单位 ID 作为 owner
				if (!OfficialSummonVoices.PlayScenarioVoice(voiceHost, shape, trigger, out var line, ownerKey))
					return;
				
				// 监听播放完成
				var seq = entry.Sequence;
				// No player is returned from the library call, so the newest live
				// AudioStreamPlayer under the host is taken as the one just started.
				// _activeSoundPlayer and the sync flag are not set on this path, so Tick's length
				// sync skips these voices.
				var player = FindLatestChildAudioPlayer(voiceHost);
				if (player != null)
				{
					if (player.Stream != null)
					{
						var streamLenMs = player.Stream.GetLength() * 1000.0;
						if (streamLenMs > 0)
							_state.UpdateActiveDurationMs(seq, streamLenMs, 60d);
					}
					player.Finished += () => OnPlayerFinished(seq);
					player.TreeExiting += () => OnPlayerFinished(seq);
				}
				
				GameLog.I($"[Pan08.SUMMON_VOICE_PLAY] seq={entry.Sequence} shape={shape} trigger={trigger} unit={entry.Unit} cue='{line?.CueId ?? ""}' pending={_state.PendingCount}");
			}
			catch (Exception ex)
			{
				GameLog.W($"[Pan08.SUMMON_VOICE_FALLBACK] seq={entry.Sequence} shape={shape} 播放异常: {ex.Message}");
			}
		}

		private void OnPlayerFinished(long completedSeq)
		{
			// Ignores callbacks for any sequence other than the one sounding, such as a player
			// released by preemption that raises TreeExiting later.
			if (_activeSequence != completedSeq) return;
			_activeSequence = 0;
			_activeSoundPlayer = null;
			// The state is told first, and any entry it promotes is played at once.
			var result = _state.NotifyCurrentFinished(completedSeq);
			if (result.StartedVoice != null)
				BeginPlayback(result.StartedVoice);
		}

		private void StopActivePlayback(string reason)
		{
			// Zeroing the sequence first turns any Finished or TreeExiting raised during release
			// into a no-op in OnPlayerFinished.
			_activeSequence = 0;
			_activeStreamDurationSynced = false;
			var activePlayer = _activeSoundPlayer;
			_activeSoundPlayer = null;
			if (activePlayer != null && GodotObject.IsInstanceValid(activePlayer) && !activePlayer.IsQueuedForDeletion())
				activePlayer.Release(reason);
			// 兜底：回收本系统创建的宿主下所有子 AudioStreamPlayer
			if (_voiceAudioHost != null && GodotObject.IsInstanceValid(_voiceAudioHost) && !_voiceAudioHost.IsQueuedForDeletion())
			{
				OfficialSummonVoices.StopHostAudio(_voiceAudioHost);
				foreach (var child in _voiceAudioHost.GetChildren())
				{
					if (!GodotObject.IsInstanceValid(child) || child.IsQueuedForDeletion())
						continue;
					// Battle sounds are released through their own method with the reason; any
					// other player is stopped and freed.
					if (child is OfficialBattleSound officialSound)
						officialSound.Release(reason);
					else if (child is AudioStreamPlayer asp)
					{
						asp.Stop();
						asp.QueueFree();
					}
				}
			}
		}

		/// <summary>获取容器下最后添加的 AudioStreamPlayer（语音播放器）</summary>
		private static AudioStreamPlayer FindLatestChildAudioPlayer(Node parent)
		{
			// Scans from the last child backward and skips nodes that are freed or queued for
			// deletion.
			for (int i = parent.GetChildCount() - 1; i >= 0; i--)
			{
				if (parent.GetChild(i) is AudioStreamPlayer asp && GodotObject.IsInstanceValid(asp) && !asp.IsQueuedForDeletion())
					return asp;
			}
			return null;
		}

		/// <summary>
		/// 经单位实体的 DataModel / 模型名解析召唤造型，解析不到返回 0。
		/// </summary>
		private int ResolveUnitSummonShape(int unitId)
		{
			if (unitId <= 0 || _resolveUnit == null)
				return 0;
			var entity = _resolveUnit(unitId);
			if (entity == null || !GodotObject.IsInstanceValid(entity))
				return 0;
			// DataModel is tried before ModelKey.
			foreach (var raw in new[] { entity.DataModel, entity.ModelKey })
			{
				if (string.IsNullOrWhiteSpace(raw)) continue;
				var t = raw.Trim();
				// A value with the two-character prefix checked here is first looked up by its
				// stem with the advanced flag and then whole without it; e.g. prefix+X tries (X,
				// true), then (prefix+X, false).
				var advanced = t.StartsWith("进阶", StringComparison.Ordinal);
				var stem = advanced ? t[2..] : t;
				if (OfficialSummonVoices.TryResolveShape(stem, advanced, out var shape) && shape > 0)
					return shape;
				if (OfficialSummonVoices.TryResolveShape(t, false, out shape) && shape > 0)
					return shape;
			}
			return 0;
		}

	}
}
