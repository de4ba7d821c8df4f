/*
 * Turns timeline ops into scene changes on battle units. StartAnimation takes over a unit's figure
 * with a timeline actor sprite and an optional shadow. The status methods attach layered status
 * sprites, palette, alpha and jitter effects, and ShowCastNotice shows a timed text label. All of
 * these share per-unit dictionaries keyed by unit id or by (unit, status name), which the sampling
 * methods read later. Status paths that add timed work call SetProcess(true) so per-frame sampling
 * runs. Time is counted in 60-per-second ticks derived from Time.GetTicksUsec.
 */
using DORSAREN.UI.OfficialKit;
using Godot;
using Lordemex.SharedLogic.Network.Dto.Game;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Environment = System.Environment;

namespace Lordemex.Client.Battle.Timeline;

public partial class TimelinePlayer : Node
{
	private void StartAnimation(TimelineOp op, ulong started)
	{
		int id = I(op, "unit");
		BattleUnitEntity unit = Unit(id);
		if (op.Fields.TryGetValue("initialize", out JsonElement init) && init.GetBoolean() &&
			(_animations.ContainsKey(id) || _terminal.Contains(id)))
		{
			// Native unit handlers can restore an initialization spawn when a
			// later tick reloads. OpCode 6 only creates or replaces a drawable.
			return;
		}
		// Remove both tests and clears the terminal mark, so the mark is used up here whichever
		// branch follows. IsDownDead is only read when the id was not in the set.
		bool terminal = _terminal.Remove(id) || unit.IsDownDead;
		bool initialize = op.Fields.TryGetValue("initialize", out JsonElement value) && value.GetBoolean();
		// A terminal unit that gets a non-initialize "guard" action is reset, and its saved model
		// state is set to visible and processing so a later restore shows it. If an actor sprite
		// already exists, the native model is hidden and stopped again so only one figure draws.
		if (terminal && !initialize && S(op, "action") == "guard")
		{
			unit.复活重置();
			if (_modelStates.ContainsKey(id))
				_modelStates[id] = (unit, true, true);
			if (_animations.ContainsKey(id))
			{
				unit.Model.Visible = false;
				unit.Model.SetProcess(false);
			}
		}
		// The model's original visibility and processing state are saved only on first takeover.
		// Later calls would otherwise save the already-hidden state.
		if (!_modelStates.ContainsKey(id))
		{
			bool restoredVisible = GetRestoredBaseModelVisible(id, unit);
			_modelStates.Add(id, (unit, restoredVisible, unit.Model.IsProcessing()));
			// Native unit creation installs a live WAS Animation. The timeline
			// stream now owns the figure. Stop only native image advancement;
			// the unit keeps owning position and facing until the held last frame.
			_homes[id] = unit.Position;
			unit.Model.Visible = false;
			unit.Model.SetProcess(false);
		}
		// A sprite shadow is built at most once per unit, and never for hidden-shadow units or
		// component animations. The offset subtracts the frame origin so the texture's top-left
		// lands where the frame expects.
		if (!_hiddenShadows.Contains(id) && op.Fields.TryGetValue("shadow", out JsonElement shadow) &&
			!_shadows.ContainsKey(id) && !UseComponents(op) && shadow.ValueKind == JsonValueKind.Object &&
			shadow.TryGetProperty("asset_id", out JsonElement shadowAsset))
		{
			// A component animation declares its native shadow at source tick
			// zero. Sprite/SFF source-tick-zero shadow is earlier and must coexist.
			var nativeShadow = unit.GetNodeOrNull<Node2D>("Shadow");
			var shadowOffset = shadow.GetProperty("offset");
			var entry = Images(shadowAsset.GetString(), true);
			// The shadow asset must have at least one frame and one texture, because index 0 is
			// read without a check.
			var frame = entry.Frames[0];
			Sprite2D shadowSprite = new()
			{
				Name = "TimelineShadow",
				Centered = false,
				Texture = entry.Textures[0],
				ShowBehindParent = true,
				ZIndex = -10,
				Position = new Vector2(
					shadowOffset.GetProperty("x").GetSingle() - frame.X,
					shadowOffset.GetProperty("y").GetSingle() - frame.Y),
			};
			_shadows.Add(id, (
				unit,
				GetRestoredBaseShadowVisible(id, unit, nativeShadow),
				shadowSprite));
			_timelineShadowDesiredVisible[id] = true;
			if (nativeShadow != null) nativeShadow.Visible = false;
			unit.AddChild(shadowSprite);
			// Index 0 puts the shadow first among the unit's children, so it draws under every
			// other child.
			unit.MoveChild(shadowSprite, 0);
		}
		// Any QuickMove/Planar MoveTo remains native motion, even though the
		// unit figure is timeline-owned. Only Planar displacement is erased.
		if (!_activePlanarUnits.Contains(id))
			_suppressedPositionTailUnits.Remove(id);
		_animHiddenNativeShadowUnits.Remove(id);
		// The old drawing is removed from every collection that samples it before its sprite is
		// freed, so no sampler touches a freed node.
		if (_animations.Remove(id, out Drawing previous))
		{
			unit.RemoveChild(previous.Sprite);
			previous.Sprite.QueueFree();
			_drawings.Remove(previous);
			_frozenDrawings.Remove(previous);
		}
		// OP4 bit 1<<7 initialization marks a projection transition. The
		// source scale remains current while later system figures use scale 1.
		float createdScale = _spawnScales.GetValueOrDefault(id, 1f);
		Sprite2D sprite = new()
		{
			Name = "TimelineActor",
			Centered = false,
			Position = ComputeActorSpritePosition(id),
			Scale = new Vector2(createdScale, createdScale),
		};
		sprite.SetMeta("timeline_action", S(op, "action"));
		if (_spawnSilhouettes.TryGetValue(id, out Color spawnSilhouette))
			sprite.Modulate = spawnSilhouette;
		if (_palettes.TryGetValue(id, out var assemblyPalette))
			sprite.Material = assemblyPalette.Material;
		unit.AddChild(sprite);
		// The actor goes right after the timeline shadow when that shadow is parented to this unit
		// (shadow at 0 gives actor at 1). Otherwise it goes to index 0.
		int createdIndex = _shadows.TryGetValue(id, out var shadowPresentation) &&
			ReferenceEquals(shadowPresentation.Sprite.GetParent(), unit)
			? shadowPresentation.Sprite.GetIndex() + 1 : 0;
		unit.MoveChild(sprite, createdIndex);
		int direction;
		// On an initialize op, a unit at least 2 px from HomePosition keeps its stored facing. For
		// example, at (100,0) with home (0,0) and stored facing 3, direction is 3 whatever "dir"
		// says. Otherwise a missing "dir" falls back to the stored facing, then to unit.方向.
		if (op.Fields.TryGetValue("initialize", out JsonElement initializeField) && initializeField.GetBoolean() &&
			unit.Position.DistanceTo(unit.HomePosition) >= 2f && _facingDirections.TryGetValue(id, out int entered))
		{
			direction = entered;
		}
		else if (!op.Fields.TryGetValue("dir", out JsonElement directionField))
			direction = _facingDirections.TryGetValue(id, out int facing) ? facing : unit.方向;
		else
			direction = directionField.GetInt32();
		_facingDirections[id] = direction;
		bool component = UseComponents(op);
		// Component animations get an empty image entry because their frames come from the
		// ComponentDrawing set below.
		var drawing = new Drawing(sprite, component ? new WasAnimCache.Entry() : ActorImagesForUnit(id, op, direction), op, true)
		{
			Started = started,
			Direction = direction,
		};
		if (component)
		{
			drawing.Components = new ComponentDrawing(sprite, ActorComponentClip(id, op, direction), direction);
			// The component path adds an invisible placeholder shadow only to record the native
			// shadow's restore visibility and keep the native shadow hidden.
			var nativeShadow = unit.GetNodeOrNull<Node2D>("Shadow");
			if (nativeShadow != null && !_shadows.ContainsKey(id))
			{
				Sprite2D shadowSprite = new() { Name = "TimelineShadow", Visible = false };
				unit.AddChild(shadowSprite);
				_shadows[id] = (
					unit,
					GetRestoredBaseShadowVisible(id, unit, nativeShadow),
					shadowSprite);
				nativeShadow.Visible = false;
				_timelineShadowDesiredVisible[id] = false;
			}
		}
		_drawings.Add(drawing);
		_animations[id] = drawing;
		_animSpriteDesiredVisible[id] = true;
		// An explicit actor opacity wins. If there is none, effective opacity is recomputed only
		// when the track multiplier differs from 1 by more than 0.0001 or a base model alpha is
		// recorded.
		if (_actorOpacity.TryGetValue(id, out float opacity))
			ApplyOpacity(id, opacity);
		// 3ac0/4198 are owner packs. C0 is not created by the normal refresh.
		// 3aad's post-death state selector can create C2 after C0 despite
		// native-map order, so that envelope is instead owned by 3ae2.
		else if (Math.Abs(GetTrackOpacityMultiplier(id) - 1f) > 0.0001f ||
			_baseModelAlpha.ContainsKey(id))
		{
			ApplyEffectiveActorOpacity(id);
		}
		SyncEffectiveModelPosition(id, unit);
		// Sampling at op.T draws the first frame at once. Visibility is synced last, after the
		// sprite is registered.
		Sample(drawing, op.T);
		SyncTrackUnitVisibility(id, unit);
	}
	/// <summary>
	/// Elapsed ticks are measured from the tail start and scaled by SpeedMultiplier. Once elapsed
	/// reaches duration, the background node is freed and both fields are cleared. Before that, the
	/// last sample whose tick is at or before elapsed sets the alpha: with samples at 0, 10 and 20
	/// and elapsed 15, the sample at 10 is used. The first sample must be at tick 0 or earlier,
	/// because Last throws when nothing matches.
	/// </summary>
	private void SampleBackgroundTail(TimelineOp op)
	{
		int elapsed = ElapsedTicksSince(Time.GetTicksUsec(), _backgroundTailStarted, SpeedMultiplier);
		int duration = I(op, "duration");
		if (elapsed >= duration)
		{
			_background.QueueFree();
			_background = null;
			_backgroundTail = null;
			GameLog.I($"[Timeline.BG_CARRY_END] tick={op.T + duration}");
			return;
		}
		Color color = _background.Color;
		JsonElement samples = op.Fields["samples"];
		JsonElement sample = samples.EnumerateArray()
			.Last(sample => sample.GetProperty("tick").GetInt32() <= elapsed);
		sample = sample.GetProperty("value");
		color.A = sample.GetSingle();
		_background.Color = color;
	}
	/// <summary>
	/// A status is keyed by (unit, name). The first op frees the native effect node and builds one
	/// or more layer sprites. A repeated "add" only logs, and any other repeated operation does
	/// nothing here. The round count is synced in every case at the end.
	/// </summary>
	private void ApplyOfficialStatus(TimelineOp op, int id, string name)
	{
		BattleUnitEntity unit = Unit(id);
		var key = (id, name);
		if (!_statuses.ContainsKey(key))
		{
			// The timeline UI instance supersedes only the native UI. The live
			// BattleCore effect remains authoritative for stats/status lookup.
			BattleEffectPlayer nativeEffect = unit.取状态(name)?.动画;
			if (GodotObject.IsInstanceValid(nativeEffect)) nativeEffect.QueueFree();
			// Microseconds become 60 Hz ticks, multiplying before dividing: 2,500,000 µs gives 150
			// ticks.
			long now = (long)(Time.GetTicksUsec() * 60UL / 1000000UL);
			int pid = I(op, "official_pid");
			bool opNativeTween = op.Fields.TryGetValue("phase", out var phase) &&
				phase.GetString() == "global_native_tween";
			// When steady_images is present, every layer uses this fixed frame list stepped every
			// source_frame_ticks. Otherwise the value is null and layers use phase timing.
			var opSamples = op.Fields.TryGetValue("steady_images", out var steady)
				? ((int FrameTicks, JsonElement Images)?)(I(op, "source_frame_ticks"), steady)
				: null;
			JsonElement palette;
			var parentPalette = TryExtractStageAPalette(op, out palette) ? palette : (JsonElement?)null;
			StatusDrawing created;
			if (op.Fields.TryGetValue("layers", out var layersField) &&
				layersField.ValueKind == JsonValueKind.Array && layersField.GetArrayLength() > 0)
			{
				var layers = layersField.EnumerateArray().Select(layer => CreateStatusLayer(
					unit, name, pid,
					layer.GetProperty("layer").GetInt32(),
					layer.GetProperty("attachment").GetInt32(),
					layer.GetProperty("x").GetSingle(),
					layer.GetProperty("y").GetSingle(),
					layer.GetProperty("blend").GetString(),
					ResolveStageALayerImages(layer, parentPalette),
					layer.GetProperty("frames").GetInt32(),
					layer.GetProperty("frame_tick").GetInt32(),
					opNativeTween || (layer.TryGetProperty("phase", out var layerPhase) &&
						layerPhase.GetString() == "global_native_tween"),
					now, opSamples)).ToArray();
				// Native attaches the effect sprite to the unit, in the same
				// Tasks list as other unit tasks. No overlay, filter or global
				// effect Z range exists.
				created = layers[0] with { ExtraLayers = layers.Length > 1 ? layers[1..] : null };
			}
			else
			{
				created = CreateStatusLayer(
					unit, name, pid,
					I(op, "layer"), I(op, "attachment"),
					op.Fields["x"].GetSingle(), op.Fields["y"].GetSingle(),
					S(op, "blend"), ResolveStageAEffectImages(op, "asset_id"),
					I(op, "frames"), I(op, "frame_tick"), opNativeTween, now, opSamples);
			}
			_statuses.Add(key, created);
			ApplyStageAStatusEnhancements(op, unit, id, name, created, now);
			SampleStatus(created, now);
			SetProcess(true);
			string asset = op.Fields.TryGetValue("asset_id", out var assetField) ? assetField.GetString() : S(op, "status_id");
			GameLog.I($"[Timeline.STATUS] op=add unit={id} id={name} pid={pid} asset={asset} actor_z={DrawDepth(unit)} status_z={DrawDepth(created.Sprite)}");
		}
		else if (S(op, "operation") == "add")
		{
			// Official StateTimer's status branch is a no-op when the state is
			// already present; OpCode Add therefore continues the live effect.
			GameLog.I($"[Timeline.STATUS] op=refresh unit={id} id={name}");
		}
		unit.同步状态信息(name, I(op, "rounds"));
	}
	/// <summary>
	/// The starting phase is aligned to the global tick clock. For example, with frameTick 8,
	/// frames 4 and now 101: units 4, ticks 50, delayForLoop (50%4)*2 = 4, loopPhase (53/4)%4 = 1,
	/// delay 4+(4-1)*8-2 = 26. frameTick must be at least 2, otherwise units is 0 and the modulo
	/// throws.
	/// </summary>
	private static StatusDrawing CreateStatusLayer(
		BattleUnitEntity unit, string name, int pid, int zIndex, int attachment,
		float x, float y, string blend, WasAnimCache.Entry images, int frames,
		int frameTick, bool nativeTween, long now, (int FrameTicks, JsonElement Images)? samples)
	{
		Sprite2D sprite = new()
		{
			Name = "TimelineStatus",
			Centered = false,
			ZIndex = zIndex,
			ShowBehindParent = attachment == 3,
			Position = new Vector2(x, y),
			Material = new CanvasItemMaterial
			{
				BlendMode = blend == "add" ? CanvasItemMaterial.BlendModeEnum.Add : CanvasItemMaterial.BlendModeEnum.Mix,
			},
		};
		sprite.SetMeta("timeline_status_id", name);
		sprite.SetMeta("timeline_status_pid", pid);
		unit.AddChild(sprite);
		int units = frameTick / 2;
		long ticks = now / 2;
		int delayForLoop = (int)(ticks % units) * 2;
		// The tween branch keeps a fractional phase (1.25 in the example above, giving delay 24).
		// The other branch uses integer division.
		double loopPhase = nativeTween ? (double)(ticks + units - 1) / units % frames : (ticks + units - 1) / units % frames;
		int delay = delayForLoop + (int)((frames - loopPhase) * frameTick) - 2;
		// The last argument is the tick where steady looping begins. It is the initial wait alone
		// when the start frame is 0, otherwise delay for tweens and delay + 2 for the rest (28 in
		// the example).
		var phase = new StatusPhase(
			now, loopPhase, delayForLoop, delay,
			loopPhase == 0 ? delayForLoop : (nativeTween ? delay : delay + 2));
		var drawing = new StatusDrawing(sprite, images, frames, frameTick, phase);
		if (samples is (int sampleTicks, JsonElement sampleJson))
			drawing = drawing with { Samples = (now, sampleTicks, sampleJson) };
		return drawing;
	}
	/// <summary>
	/// The round count is synced first. A palette is built once per unit, keyed by unit only, so a
	/// second palette status on the same unit keeps the first one's timing. For example, sourceTick
	/// 100 and frameTicks 4 give frame 25. With period 10 and goldFrame 3, firstGold is 25+10-5+3 =
	/// 33.
	/// </summary>
	private void ApplyPaletteStatus(TimelineOp op, JsonElement program, int id, string name, long sourceTick)
	{
		BattleUnitEntity unit = Unit(id);
		// Native 4343 may be a Replace-status operation with the same identity;
		// keep the sampled source clock continuous while updating round count.
		unit.同步状态信息(name, I(op, "rounds"));
		if (!_palettes.TryGetValue(id, out var palette))
		{
			int frameTicks = program.GetProperty("source_frame_ticks").GetInt32();
			int period = program.GetProperty("period_frames").GetInt32();
			int goldFrame = program.GetProperty("gold_frame").GetInt32();
			int resetFrame = program.GetProperty("reset_frame").GetInt32();
			long frame = sourceTick / frameTicks;
			// The next period boundary is always strictly ahead: frame 20 with period 10 gives 30,
			// not 20.
			long firstGold = frame + period - frame % period + goldFrame;
			palette = new PaletteDrawing(
				name,
				unit.Model,
				OfficialAssemblyMaterial.BattlePalette(),
				new Vector2(
					program.GetProperty("rg_add").GetInt32(),
					program.GetProperty("rg_multiplier").GetInt32()),
				firstGold,
				frameTicks,
				period,
				period + resetFrame - goldFrame);
			_palettes.Add(id, palette);
			// An actor sprite that already exists gets the material here. A sprite created later
			// gets it in StartAnimation, so either order works.
			if (_animations.TryGetValue(id, out Drawing animation))
			{
				animation.Sprite.Material = palette.Material;
				OnActorBaseMaterialChanged(id, palette.Material);
			}
			GameLog.I($"[Timeline.PALETTE] op=add unit={id} id={name} pid={I(op, "official_pid")} frame={frame} first_gold={firstGold} period={period}");
		}
		else
			GameLog.I($"[Timeline.PALETTE] op=keep unit={id} id={name} first_gold={palette.FirstGold} status_op={S(op, "operation")} rounds={unit.取状态(name).回合}");
		SetProcess(true);
	}
	private void ApplyAlphaStatus(TimelineOp op, JsonElement program, int id, string name)
	{
		Unit(id).同步状态信息(name, I(op, "rounds"));
		float target = program.GetProperty("target_alpha").GetSingle();
		int fadeTicks = program.GetProperty("fade_ticks").GetInt32();
		bool replacePrevious = _statusAlphas.ContainsKey((id, name));
		_statusAlphas[(id, name)] = target;
		// The unit's alpha is the lowest target among all of its alpha statuses: 0.5 and 0.3 give
		// 0.3.
		float combined = _statusAlphas.Where(pair => pair.Key.unit == id).Select(pair => pair.Value).DefaultIfEmpty(1f).Min();
		bool initial = op.Fields.TryGetValue("initial", out var initialField) && initialField.GetBoolean();
		if (replacePrevious || initial)
		{
			// The native add path stores the new alpha but does not blend from
			// the old value; only enqueue status creates the initial fade.
			_actorFades.Remove(id);
			ApplyOpacity(id, combined);
			GameLog.I($"[Timeline.ALPHA_STATUS] op={(replacePrevious ? "keep" : "init")} unit={id} id={name} pid={I(op, "official_pid")} alpha={combined:F4}");
			return;
		}

		// A new status fades from the current opacity to the combined target over fadeTicks. The
		// fade starts at op.T, converted to microseconds after _started: T 120 gives 2,000,000 µs.
		float from = _actorOpacity.GetValueOrDefault(id, 1f);
		_actorFades[id] = new ActorFade(from, combined, _started + (ulong)op.T * 1_000_000UL / 60UL, fadeTicks);
		SetProcess(true);
		GameLog.I($"[Timeline.ALPHA_STATUS] op=add unit={id} id={name} pid={I(op, "official_pid")} from={from:F4} to={combined:F4} ticks={fadeTicks}");
	}
	private void ApplyJitterStatus(TimelineOp op, JsonElement program, int id, string name, long sourceTick)
	{
		BattleUnitEntity unit = Unit(id);
		unit.同步状态信息(name, I(op, "rounds"));
		// TryAdd keeps the first-seen model position, so jitter always offsets from the original
		// spot and not from a jittered one.
		_modelBasePositions.TryAdd(id, unit.Model.Position);
		_statusJitters[(id, name)] = (
			program.GetProperty("min_px").GetInt32(),
			program.GetProperty("max_px").GetInt32(),
			program.GetProperty("interval_ticks").GetInt32());
		SampleStatusJitters(sourceTick);
		SetProcess(true);
		GameLog.I($"[Timeline.JITTER_STATUS] op=add unit={id} id={name} pid={I(op, "official_pid")}");
	}
	/// <summary>
	/// Jitters are grouped per unit, and only the first entry's parameters in enumeration order are
	/// used. The offset is fixed within an interval: with IntervalTicks 10, sourceTick 37 is
	/// interval 3, and a new offset is computed at 40.
	/// </summary>
	private void SampleStatusJitters(long sourceTick)
	{
		if (_statusJitters.Count == 0) return;
		// 3ba4 applies the per-unit delta once. Parallel left/right jitters
		// accumulate just like native Visual.PosX. Preserve the last random
		// value between 10-tick boundaries instead of flickering every process.
		foreach (var group in _statusJitters.GroupBy(pair => pair.Key.unit))
		{
			int id = group.Key;
			var parameters = group.First().Value;
			long interval = sourceTick / parameters.IntervalTicks;
			Vector2 offset;
			if (_jitterState.TryGetValue(id, out var previous) && previous.Item1 == interval)
			{
				offset = previous.Item2;
			}
			else
			{
				// Max must be at least Min. With min -2 and max 2, range is 5, so x = -2 +
				// value%5. When Max is Min-1, range becomes 0 and the modulo throws.
				int range = parameters.Max - parameters.Min + 1;
				unchecked
				{
					// Native misc(1, max-min+1)-min. The engine float type is
					// a C# fixed-point object, so use an independent integer
					// hash per actor and interval instead of matching its rand.
					uint value = (uint)id * 73_856_093u ^ (uint)interval * 19_349_663u ^ 0x9E3779B9u;
					value ^= value >> 13;
					value *= 0x5BD1E995u;
					value ^= value >> 15;
					int x = parameters.Min + (int)(value % (uint)range);
					// y uses the quotient, so it is drawn from different bits than x. The same id
					// and interval always give the same offset.
					int y = parameters.Min + (int)((value / (uint)range) % (uint)range);
					offset = new Vector2(x, y);
				}
				_jitterState[id] = (interval, offset);
			}
			// Positions are refreshed on every call, even when the interval's offset is reused.
			if (_animations.TryGetValue(id, out var animation))
				animation.Sprite.Position = ComputeActorSpritePosition(id);
			// A null or freed unit from _resolve is skipped.
			if (_resolve(id) is { } resolved && GodotObject.IsInstanceValid(resolved))
				SyncEffectiveModelPosition(id, resolved);
		}
	}
	private static void SampleStatus(StatusDrawing status, long now)
	{
		foreach (var layer in status.AllLayers()) SampleStatusLayer(layer, now);
	}
	/// <summary>
	/// There are three modes. A fixed sample list indexed by elapsed steps: opened 100, now 130,
	/// sampleTicks 4 and 5 entries give 30/4=7, 7%5=2. A phase: frame 0 until the wait ends,
	/// interpolation toward the last frame, then looping over Frames*FrameTick. With no phase, the
	/// global clock is used. Elapsed time is rounded down to even ticks.
	/// </summary>
	private static void SampleStatusLayer(StatusDrawing status, long now)
	{
		int total = status.Frames * status.FrameTick;
		int frame;
		if (status.Samples is (long opened, int sampleTicks, JsonElement samples))
		{
			int index = (int)((now - opened) / sampleTicks % samples.GetArrayLength());
			frame = samples[index].GetInt32();
			status.Sprite.SetMeta("timeline_status_frame", frame);
		}
		else if (status.Phase is { } timing)
		{
			long elapsed = (now - timing.Opened) / 2L * 2L;
			frame = elapsed < timing.Delay
				? 0
				: elapsed < timing.LoopAt
					? (int)(timing.Initial + (elapsed - timing.Delay) * (status.Frames - 1 - timing.Initial) / (timing.Last - timing.Delay))
					: (int)((elapsed - timing.LoopAt) % total * (status.Frames - 1) / total);
			status.Sprite.SetMeta("timeline_status_frame", frame);
		}
		else
			frame = (int)(now / 2L * 2L % total * (status.Frames - 1) / total);
		// Empty image lists leave the texture unchanged. Otherwise the frame is clamped to the
		// images available, and the frame origin is negated into the offset.
		if (status.Images.Frames.Length == 0 || status.Images.Textures.Length == 0) return;
		int selected = Math.Clamp(frame, 0, Math.Min(status.Images.Frames.Length, status.Images.Textures.Length) - 1);
		var data = status.Images.Frames[selected];
		status.Sprite.Texture = status.Images.Textures[selected];
		status.Sprite.Offset = new Vector2(-data.X, -data.Y);
	}
	private static string OfficialNoticeFontPath()
	{
		// A font file in the system Fonts folder is preferred, with the bundled resource as
		// fallback.
		string system = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simsun.ttc");
		return File.Exists(system)
			? system
			: "res://client/assets/fonts/official_client0_hkyt_w5.ttf";
	}
	private static FontFile OfficialSongFont()
	{
		// The font is cached in a static field after the first load. It throws only when neither
		// path loads.
		if (_officialSong != null) return _officialSong;
		string path = OfficialNoticeFontPath();
		_officialSong = OfficialKitAssets.GetFont(path)
			?? OfficialKitAssets.GetFont("res://client/assets/fonts/official_client0_hkyt_w5.ttf");
		if (_officialSong == null)
			throw new InvalidOperationException("[Timeline.ASSET_MISSING] id=宋体16 path=" + path);
		return _officialSong;
	}
	private static FontFile OfficialNoticeFont(TimelineOp op)
	{
		string name = S(op, "font");
		// Only the "宋体16" font name is accepted. Any other name throws.
		if (name != "宋体16")
			throw new NotSupportedException("[Timeline.UNKNOWN_OP] cast_notice font=" + name);
		return OfficialSongFont();
	}
	private void ShowCastNotice(TimelineOp op)
	{
		// A bounce needs a non-blank name, taken from sp_name or else from text, and a valid unit.
		// If either is missing, the normal notice is shown.
		if (op.Fields.TryGetValue("sp_name_bounce", out var bounce) &&
			bounce.ValueKind == JsonValueKind.True)
		{
			string spName = TryReadOptionalString(op, "sp_name");
			if (string.IsNullOrWhiteSpace(spName))
				spName = TryReadOptionalString(op, "text");
			int unitId = TryReadOptionalUnit(op);
			// Unit id 0 means no unit.
			BattleUnitEntity actor = unitId != 0 ? _resolve(unitId) : null;
			if (!string.IsNullOrWhiteSpace(spName) &&
				actor is { } unit && GodotObject.IsInstanceValid(unit))
			{
				SpawnSpNameBounce(unit, spName, op);
				return;
			}
		}
		// Only one notice exists at a time, so the previous one is hidden and freed first.
		if (_castNotice != null)
		{
			_castNotice.Hide();
			_castNotice.QueueFree();
			_castNotice = null;
		}
		// OpCode 13 is a visible UI object, not a screen-darker fade. Never
		// fall back to Hide() when the native instance cannot be recovered.
		int color = I(op, "rgb");
		string text = S(op, "text") ?? string.Empty;
		FontFile writtenFont = op.Fields.ContainsKey("font")
			? OfficialNoticeFont(op) : OfficialSongFont();
		var notice = OfficialSkinPresets.InstantiateKit<OfficialRichText>(
			"res://client/scripts/ui/official_kit/OfficialRichText.tscn", "TimelineCastNotice");
		notice.TopLevel = true;
		notice.ZIndex = I(op, "canvas_z");
		notice.SingleLine = true;
		notice.AutoWidth = true;
		notice.FontSize = 16;
		notice.FontPath = OfficialNoticeFontPath();
		notice.DefaultColorRgb = color;
		notice.EdgeColorRgb = 0x1A120B;
		notice.EdgeLen = 0;
		notice.MouseFilter = Control.MouseFilterEnum.Ignore;
		// Native SetRichText uses the whole CString, i.e. the source record's
		// txtnum length. Never synthesize a terminator or parse [] as markup.
		notice.ContentText = text;
		GetParent().AddChild(notice);
		// When the kit has no Display, the text reaches the notice only through ContentText.
		if (notice.Display != null)
		{
			notice.Display.SetFont(writtenFont);
			notice.Display.SetOutline(OfficialKitAssets.Rgb(0x1A120B), 0);
			notice.Display.SetText(text);
		}
		_castNotice = notice;
		Vector2 baseline = Point(op.Fields["screen"]);
		// The anchor sits glyph_key_y pixels above the screen baseline. It must be set before
		// PlaceCastNotice.
		_castNoticeAnchor = baseline - new Vector2(0f, I(op, "glyph_key_y"));
		// The expiry is (op.T + life_ticks) ticks after _started: T 60 and life 90 give 150 ticks,
		// or 2,500,000 µs.
		_castNoticeUntil = _started + (ulong)(op.T + I(op, "life_ticks")) * 1_000_000UL / 60UL;
		PlaceCastNotice(notice);
		float width = notice.Display?.ContentWidth ?? notice.Size.X;
		GameLog.I($"[Timeline.CAST_NOTICE] tick={op.T} text={text} anchor={baseline} key_y={I(op, "glyph_key_y")} width={width} font=宋体16 life={I(op, "life_ticks")}");
	}
}
