/*
 * Plays one melee strike, or a chain of strikes, as a frame-stepped timeline driven by Godot's
 * _Process. PlayAsync works out the frame boundaries (approach, attack, pre-hit, hit, return,
 * effect end) from the rules and action clips, stores them in instance fields, and awaits a
 * TaskCompletionSource that _Process resolves once every phase and the target's reaction are done.
 * PlaySequenceAsync calls PlayAsync once per strike, in order, with one shared home so only the
 * last strike walks back. LoadPhysicalSkill reads skill data from RuntimeDataStore and preloads
 * its sounds. Timeline state lives in fields, so a second PlayAsync started before the first
 * completes overwrites it.
 */
using Godot;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using DORSAREN.Net;

namespace Lordemex.Client.Battle.Visual;

/// <summary>
/// 官方近战动作图像轴状态机。攻击和归位各自消耗官方整数比的
/// <c>new_roleactmove</c> 目标数；起点命中帧另播官方命中 WAS。
/// </summary>
public partial class OfficialMeleePlayback : Node
{
	/// <summary>官服命中资源；文件路径是随正式数据包发布的身份，不允许本地替换。</summary>
	public sealed record PhysicalSkill(
		string Name,
		int OfficialId,
		string StartSound,
		WasAnimCache.Entry HitImages,
		Dictionary<int, ImpactSound[]> ImpactSounds);

	/// <summary>官服命中声音配置；键是 SCR_role_data 的 physical_attack_sound_id。</summary>
	public sealed record ImpactSound(string Key, float Volume);

	/// <summary>物理技能的起点动作；资源必须先随正式包发布，不能按文件名猜测播放。</summary>
	public static PhysicalSkill LoadPhysicalSkill(string skill)
	{
		// Returns null when the catalog is missing or does not list the skill; malformed JSON or a
		// missing property throws instead.
		if (!RuntimeDataStore.TryReadText("official_battle/physical/catalog.json", out string catalogText))
			return null;
		Dictionary<string, string> catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(catalogText);
		if (!catalog.TryGetValue(skill, out string relative))
			return null;
		using JsonDocument document = JsonDocument.Parse(RuntimeDataStore.ReadText($"official_battle/physical/{relative.TrimStart('/')}"));
		JsonElement root = document.RootElement;
		// Only a physical_sequence whose start_action is JSON null is accepted; anything else
		// throws rather than returning null.
		if (root.GetProperty("kind").GetString() != "physical_sequence"
			|| root.GetProperty("start_action").ValueKind != JsonValueKind.Null)
			throw new System.NotSupportedException("官服物理技能起手类型尚未接入：" + skill);
		string hit = root.GetProperty("hit_image").GetProperty("asset_path").GetString();
		WasAnimCache.Entry images = WasAnimCache.GetOrDecodeSkillFx(hit, 0, false);
		if (!images.IsValid)
			throw new System.IO.InvalidDataException("官服物理命中特效无法读取：" + hit);
		string start = root.GetProperty("start_sound").GetString();
		// start_sound may be JSON null, in which case GetString yields null and nothing is
		// preloaded.
		if (start != null)
			OfficialBattleSound.Preload(start);
		// Keys are shape numbers written as strings, so "3" holds the cues for actors whose Shape
		// is 3; a non-numeric key makes int.Parse throw.
		Dictionary<int, ImpactSound[]> sounds = root.GetProperty("impact_sounds_by_shape")
			.EnumerateObject()
			.ToDictionary(
				entry => int.Parse(entry.Name),
				entry => entry.Value.EnumerateArray()
					.Select(cue => new ImpactSound(
						cue.GetProperty("key").GetString(),
						cue.GetProperty("volume").GetSingle()))
					.ToArray());
		GameLog.I($"[OfficialPhysical.LOAD] skill={skill} official={root.GetProperty("official_id").GetInt32()} presentation={root.GetProperty("presentation_id").GetInt32()} hit={hit}");
		return new PhysicalSkill(
			root.GetProperty("name").GetString(),
			root.GetProperty("official_id").GetInt32(),
			start,
			images,
			sounds);
	}

	/// <summary>普攻命中会选中目标可能出现的全部物理命中声音，必须在造成掉血前入队。</summary>
	public static void PreloadPhysicalActor(PhysicalSkill skill, OfficialActorDefinition actor)
	{
		// Fails here, before any frame plays, because _Process later indexes ImpactSounds by the
		// actor's Shape directly at the hit frame.
		if (!skill.ImpactSounds.TryGetValue(actor.Shape, out ImpactSound[] cues))
			throw new System.NotSupportedException("官服物理技能尚未绑定该演员的命中声音：" + actor.Shape);
		foreach (ImpactSound cue in cues)
			OfficialBattleSound.Preload(cue.Key);
	}

	/// <summary>单次官服 melee 动作。命中帧回调与命中特效同帧发生。</summary>
	public async Task PlayAsync(
		OfficialMeleeDefinition rules,
		OfficialActorPlayback actor,
		OfficialActorPlayback target,
		System.Action<int> hit,
		System.Action<string, int> mark,
		bool evaded = false,
		IOfficialMeleeReaction reaction = null,
		Vector2? sequenceHome = null,
		bool returnHome = true,
		bool skipApproach = false,
		PhysicalSkill physicalSkill = null)
	{
		// Evade and reaction are exclusive because _Process picks exactly one target path:
		// reaction, then evade, then the plain hit.
		if (evaded && reaction != null)
			throw new System.ArgumentException("同一命中只能选择一种官服反应");
		_rules = rules;
		_actor = actor;
		_target = target;
		_hit = hit;
		_mark = mark;
		_reaction = reaction;
		_physicalSkill = physicalSkill;
		// Impact images come from the reaction first, then the physical skill, then the rules.
		_impactImages = reaction?.ImpactImages ?? physicalSkill?.HitImages ?? rules.HitImages;
		_evade = evaded ? new OfficialActorEvade(target) : null;
		// A sequence passes its original home so every strike measures directions and the return
		// from the same spot.
		_home = sequenceHome ?? actor.Unit.Position;
		_returnHome = returnHome;
		_completedNormally = false;
		_approachOrigin = actor.Unit.Position;
		OfficialActorDefinition.ActionClip attack = actor.Definition.Actions[rules.Attack];
		OfficialActorDefinition.ActionClip approach = actor.Definition.Actions[rules.Approach];
		OfficialActorDefinition.ActionClip backoff = actor.Definition.Actions[rules.Return];
		_destination = rules.Destination(_approachOrigin, target.Unit.Position, attack.AttackSpace);
		// Scaling truncates: 8 approach frames at 3/2 give 12, while 5 frames at 2/3 give 10/3 =
		// 3. With skipApproach the count is 0, so the attack starts at frame 0.
		_approachFrames = skipApproach ? 0 : approach.Frames.Length * rules.RushNumerator / rules.RushDenominator;
		int returnFrames = backoff.Frames.Length * rules.RushNumerator / rules.RushDenominator;
		_attackStart = _approachFrames;
		// Single needs exactly one key with bit 1 and one with bit 2, or it throws before playback
		// starts; both offsets count from the attack start.
		_hitStart = _attackStart + attack.Frames.Single(key => (key.Attributes & 1) != 0).At;
		_hitFrame = _attackStart + attack.Frames.Single(key => (key.Attributes & 2) != 0).At;
		// When returnHome is false, _returnEnd equals _returnStart, so there are no return frames
		// and the actor stays at the destination.
		_returnStart = _attackStart + attack.End;
		_returnEnd = _returnStart + (returnHome ? returnFrames : 0);
		// With 5 impact images and HitFrameWait 3, the effect ends at hit frame +15; an evade shows
		// no effect, so it ends at the hit frame.
		_effectEnd = evaded ? _hitFrame : _hitFrame + _impactImages.Frames.Length * rules.HitFrameWait;
		_forwardDirection = rules.ImageDirection(_destination - _approachOrigin, approach.Directions);
		_attackDirection = rules.ImageDirection(target.Unit.Position - _destination, attack.Directions);
		_backDirection = rules.ImageDirection(_home - _destination, backoff.Directions);
		// The target faces toward the attacker's home, not toward the destination.
		_targetDirection = rules.ImageDirection(_home - target.Unit.Position, target.Definition.Actions[target.Definition.Hit].Directions);
		// 随机偏移只产生一次，暂停帧内保持当前值，避免每帧重新掷随机数。
		_impactOffset = target.Definition.CenterOffset
			+ new Vector2(
				GD.RandRange(rules.RandomOffsetMin, rules.RandomOffsetMax),
				GD.RandRange(rules.RandomOffsetMin, rules.RandomOffsetMax));
		_elapsed = 0.0;
		_previous = -1;
		// RunContinuationsAsynchronously keeps the awaiting code from running inside _Process's
		// TrySetResult call.
		_completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		_impact = new Sprite2D { Centered = false, Visible = false, ZIndex = 1 };
		// As a child of the target, the impact sprite moves with it and its position is relative
		// to the target.
		target.Unit.AddChild(_impact);
		GameLog.I($"[OfficialMelee.START] actor={actor.Unit.UnitNumber} target={target.Unit.UnitNumber} home={_home} destination={_destination} attack_space={attack.AttackSpace} approach={_approachFrames} prehit={_hitStart} hit={_hitFrame} return={_returnStart} return_end={_returnEnd}");
		try
		{
			await _completion.Task;
		}
		finally
		{
			if (GodotObject.IsInstanceValid(actor))
			{
				// The finally runs on completion, cancellation or exception. The actor is snapped
				// home unless it finished normally with no return, as a mid-sequence strike does.
				if (!_completedNormally || _returnHome)
					actor.Unit.Position = _home;
				actor.Unit.ZIndex = (int)actor.Unit.Position.Y + actor.Unit.ZBoost;
				actor.CancelPresentation();
			}
			if (GodotObject.IsInstanceValid(target))
			{
				// Cancels whichever path was chosen, in the same order _Process uses.
				if (_reaction != null)
					_reaction.Cancel();
				else if (_evade != null)
					_evade.Cancel();
				else
					target.CancelPresentation();
			}
			if (GodotObject.IsInstanceValid(_impact))
				_impact.QueueFree();
			// Clearing _completion leaves _Process idle until the next PlayAsync.
			_impact = null;
			_completion = null;
			_evade = null;
			_reaction = null;
		}
	}

	/// <summary>官服 SCR_physical_attack.new_re_one_physical 的连续 rush 序列。
	/// 每个 rush 都按自身目标计算眼前落点；或完成后按客户端既有纪律回到
	/// 攻击前站位，下一帧立即衔接下一次 rush，不插入站立 idle。</summary>
	public async Task PlaySequenceAsync(
		OfficialMeleeDefinition rules,
		OfficialActorPlayback actor,
		IReadOnlyList<Strike> strikes,
		System.Action<string, int> mark,
		PhysicalSkill physicalSkill = null)
	{
		using JsonDocument document = JsonDocument.Parse(RuntimeDataStore.ReadText("official_battle/melee.json"));
		float tolerance = document.RootElement.GetProperty("sequence").GetProperty("skip_move_axis_distance").GetSingle();
		// Captured before the first strike, so the actor's later positions mid-sequence never
		// become home.
		Vector2 home = actor.Unit.Position;
		if (physicalSkill != null)
		{
			PreloadPhysicalActor(physicalSkill, actor.Definition);
			if (physicalSkill.StartSound != null)
				OfficialBattleSound.Play(this, physicalSkill.StartSound);
		}
		GameLog.I($"[OfficialSequence.START] actor={actor.Unit.UnitNumber} hits={strikes.Count} home={home}");
		try
		{
			for (int index = 0; index < strikes.Count; index++)
			{
				Strike strike = strikes[index];
				Vector2 destination = rules.Destination(actor.Unit.Position, strike.Target.Unit.Position, actor.Definition.Actions[rules.Attack].AttackSpace);
				// Both axes must be within tolerance: with tolerance 4, an actor at (100,50) and a
				// destination at (102,53) skips the approach.
				bool skipMove = Mathf.Abs(destination.X - actor.Unit.Position.X) < tolerance
					&& Mathf.Abs(destination.Y - actor.Unit.Position.Y) < tolerance;
				// Runs before PlayAsync, so before any frame of this strike.
				strike.BeforeHit?.Invoke();
				GameLog.I($"[OfficialSequence.STRIKE] index={index} target={strike.Target.Unit.UnitNumber} skip_move={skipMove}");
				// Only the last strike returns home; earlier strikes end at their destination, and
				// the next destination is computed from there.
				await PlayAsync(
					rules,
					actor,
					strike.Target,
					// rush 内部 term frame 与整段序列局部帧都从 0 开始；这里显式丢弃
					// 单段命中帧，避免误用作正式服务端顺序帧号。
					_ => strike.Hit(),
					(name, frame) => mark($"strike_{index}:{name}", frame),
					strike.Evaded,
					strike.Reaction,
					home,
					returnHome: index == strikes.Count - 1,
					skipApproach: skipMove,
					physicalSkill);
				// After is awaited before the next strike begins.
				if (strike.After != null)
					await strike.After();
			}
			GameLog.I($"[OfficialSequence.DONE] actor={actor.Unit.UnitNumber} hits={strikes.Count} home={home}");
		}
		finally
		{
			if (GodotObject.IsInstanceValid(actor))
			{
				// Forces home on every exit path, including a cancelled or failed strike.
				actor.Unit.Position = home;
				actor.Unit.ZIndex = (int)home.Y + actor.Unit.ZBoost;
				actor.CancelPresentation();
			}
		}
	}

	/// <summary>单段命中的表现与官服所持的远端结算回调。</summary>
	public sealed record Strike(
		OfficialActorPlayback Target,
		System.Action Hit,
		bool Evaded = false,
		IOfficialMeleeReaction Reaction = null,
		System.Action BeforeHit = null,
		System.Func<Task> After = null);
	/// <summary>
	/// Per-strike state: PlayAsync writes it and _Process reads it.
	/// </summary>
	private OfficialMeleeDefinition _rules;
	private PhysicalSkill _physicalSkill;
	private OfficialActorPlayback _actor;
	private OfficialActorPlayback _target;
	private TaskCompletionSource<bool> _completion;
	private System.Action<int> _hit;
	private System.Action<string, int> _mark;
	private Sprite2D _impact;
	private OfficialActorEvade _evade;
	private IOfficialMeleeReaction _reaction;
	private WasAnimCache.Entry _impactImages;
	private Vector2 _home, _destination, _impactOffset, _approachOrigin;
	private int _approachFrames, _attackStart, _hitStart, _hitFrame, _returnStart, _returnEnd, _effectEnd, _forwardDirection, _attackDirection, _backDirection, _targetDirection, _previous;
	private double _elapsed;
	private bool _returnHome, _completedNormally;

	public override void _Process(double delta)
	{
		if (_completion == null || _completion.Task.IsCompleted)
			return;
		try
		{
			// Time is scaled by BattleScene.全局速度倍率; with AxisFps 20 and 0.26 scaled seconds
			// elapsed, frame is 5.
			_elapsed += delta * BattleScene.全局速度倍率;
			int frame = (int)System.Math.Floor(_elapsed * _rules.AxisFps);
			// Every frame skipped since the last tick is processed in turn, so marks and the hit
			// callback still fire on slow ticks. _previous starts at -1, so frame 0 runs.
			for (int current = _previous + 1; current <= frame; current++)
			{
				if (current == 0)
					_mark("approach_start", current);
				if (current < _attackStart)
				{
					// Dividing by _approachFrames - 1 makes the last approach frame land exactly
					// on the destination: with 12 frames, frame 11 gives t = 1.
					_actor.Unit.Position = _approachOrigin.Lerp(_destination, (float)current / (_approachFrames - 1));
					_actor.SampleRush(_rules.Approach, current, _approachFrames, _forwardDirection);
				}
				else if (current < _returnStart)
				{
					if (current == _attackStart)
					{
						_actor.Unit.Position = _destination;
						_actor.BeginAction(_rules.Attack, _attackDirection);
						_mark("attack_start", current);
					}
					_actor.SampleAction(current - _attackStart);
				}
				else if (current < _returnEnd)
				{
					if (current == _returnStart)
						_mark("return_start", current);
					int local = current - _returnStart;
					int span = _returnEnd - _returnStart;
					// Uses the same span - 1 divisor, so the final return frame reaches home.
					_actor.Unit.Position = _destination.Lerp(_home, (float)local / (span - 1));
					_actor.SampleRush(_rules.Return, local, span, _backDirection);
				}
				else if (current == _returnEnd)
				{
					if (_returnHome)
						_actor.Unit.Position = _home;
					_actor.FinishAction();
					_mark(_returnHome ? "return_end" : "attack_end", current);
				}
				// The hit checks run apart from the actor's phase branches, so the target's
				// reaction overlaps the attack animation.
				if (current == _hitStart)
				{
					_target.Face(_targetDirection);
					if (_reaction != null)
						_reaction.Begin(_home);
					else if (_evade != null)
						_evade.Begin(_home, _targetDirection);
					else
						_target.BeginHit(_home, 0);
					_mark("pre_hit", current);
				}
				if (current >= _hitStart)
				{
					if (_reaction != null)
						_reaction.Sample(current - _hitStart);
					else if (_evade != null)
						_evade.Sample(current - _hitStart);
					else
						_target.SampleHit(current - _hitStart);
				}
				if (current == _hitFrame)
				{
					// An evade skips the damage callback and all sounds; it only gets a mark.
					if (_evade == null)
					{
						_hit(current);
						if (_reaction != null)
							_reaction.PlayImpactSound();
						else
						{
							_target.PlayHitSound();
							// For each frame-0 sound cue of the target's hit action, every impact
							// cue for the actor's shape is played once more.
							if (_physicalSkill != null)
								foreach (OfficialActorDefinition.Sound cue in _target.Definition.Actions[_target.Definition.Hit].Sounds
									.Where(cue => cue.ImageFrame == 0))
									foreach (ImpactSound sound in _physicalSkill.ImpactSounds[_actor.Definition.Shape])
										OfficialBattleSound.Play(this, sound.Key, sound.Volume);
						}
					}
					_mark(_reaction?.Marker ?? (_evade == null ? "hit" : "evade"), current);
				}
				DrawImpact(current);
				_actor.Unit.ZIndex = (int)_actor.Unit.Position.Y + _actor.Unit.ZBoost;
				_target.Unit.ZIndex = (int)_target.Unit.Position.Y + _target.Unit.ZBoost;
				// All three must hold: return done, effect done and reaction finished. Otherwise
				// later ticks keep sampling.
				if (current >= _returnEnd && current >= _effectEnd
					&& (_reaction?.Finished ?? _evade?.Finished ?? _target.HitFinished))
				{
					_mark("performance_end", current);
					GameLog.I($"[OfficialMelee.DONE] actor={_actor.Unit.UnitNumber} target={_target.Unit.UnitNumber} frame={current} home={_actor.Unit.Position}");
					_completedNormally = true;
					_completion.TrySetResult(true);
					// After break, _previous still jumps to frame, so no frame is replayed.
					break;
				}
			}
			_previous = frame;
		}
		catch (System.Exception error)
		{
			// The exception goes into the task, so PlayAsync's await rethrows it and its finally
			// cleans up.
			_completion.TrySetException(error);
		}
	}

	private void DrawImpact(int frame)
	{
		bool visible = frame >= _hitFrame && frame < _effectEnd;
		if (visible)
		{
			// With HitFrameWait 3, frame hit + 7 shows image 2. Under an evade, _effectEnd equals
			// _hitFrame, so the effect is never visible.
			int index = (frame - _hitFrame) / _rules.HitFrameWait;
			WasReader.FrameData data = _impactImages.Frames[index];
			_impact.Texture = _impactImages.Textures[index];
			_impact.Position = _impactOffset + new Vector2(-data.X, -data.Y);
		}
		_impact.Visible = visible;
	}

	public void CancelPresentation()
	{
		// Cancelling makes PlayAsync's await throw, which runs its finally and passes on through
		// PlaySequenceAsync.
		_completion?.TrySetCanceled();
	}

	public override void _ExitTree()
	{
		// Cancels when the node leaves the tree, so an awaiting PlayAsync is not left waiting on a
		// _Process that no longer runs.
		_completion?.TrySetCanceled();
		base._ExitTree();
	}
}
