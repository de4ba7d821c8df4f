/*
 * Holds the timeline player's state: drawings, per-actor tracks, fades, removals, attachments,
 * pending snapshot work and skin or mount visuals, most of it in collections keyed by unit id or
 * string id. It also contains ComponentDrawing, which builds one unit frame from child sprites.
 * ComponentDrawing wraps a playback sampler over a JSON definition. Draw turns the tick change
 * into seconds at 60 ticks per second, sets the root texture from the actor sample, and creates or
 * updates one child sprite per layer id and per shadow kind. Turn swaps the definition and hides
 * the existing children, so the next Draw starts playback over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using System.Text.Json;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Presentation;

namespace Lordemex.Client.Battle.Timeline;

/// <summary>Plays battle timeline opcodes.</summary>
public partial class TimelinePlayer : Node
{
	private readonly HashSet<TimelineOp> _unreadyComponentOps = new();
	private readonly List<Drawing> _drawings = new();
	private readonly Dictionary<int, PositionTrack> _positionTracks = new();
	private readonly Dictionary<int, (int actorId, int until)> _drawAbove = new();
	private readonly Dictionary<string, Drawing> _effects = new();
	private readonly Dictionary<string, OfficialBattleSound> _sounds = new();
	private readonly HashSet<Drawing> _frozenDrawings = new();
	private readonly HashSet<int> _visualActors = new();
	private readonly Dictionary<int, (ulong At, bool DeathFade)> _visualRemovalAt = new();
	private readonly Dictionary<int, ActorFade> _actorFades = new();
	private readonly Dictionary<int, ActorAlphaTrack> _actorAlphaTracks = new();
	private readonly Dictionary<int, (ulong At, float Height)> _actorHeightAt = new();

	public float SpeedMultiplier { get; set; } = 1f;

	/// <summary>
	/// Because &amp;&amp; binds tighter than ||, a drawing is kept if Loops or Carries accepts it,
	/// or if it is an animation whose op's "unit" value is in _terminal.
	/// </summary>
	private bool Keep(Drawing drawing) => Loops(drawing) || Carries(drawing)
	    || drawing.Animation && _terminal.Contains(I(drawing.Op, "unit"));

	/// <summary>One independently composed full-unit frame.</summary>
	private sealed class ComponentDrawing
	{
		private readonly Sprite2D root; private JsonElement definition; private WasReader.ComponentPlayback playback;
		public int SourceTick { get; private set; }
		private readonly Dictionary<string, Sprite2D> layers = new(); private readonly Dictionary<string, Sprite2D> shadows = new();

		public ComponentDrawing(Sprite2D root, JsonElement definition, int initialDirection)
		{
			this.root = root;
			this.definition = definition;
			playback = new WasReader.ComponentPlayback(definition, OfficialComponentRuntime.Sources);
			// int.MinValue marks a definition that has never been drawn, so the first Draw always
			// restarts playback.
			SourceTick = int.MinValue;
			root.Material = OfficialAssemblyMaterial.Premultiplied();
		}
		public void Turn(JsonElement next)
		{
			// Children are kept and reused by id rather than freed. Hiding them here stops layers
			// from the old definition showing until a new sample makes them visible again.
			foreach (var layer in layers.Values) layer.Visible = false;
			foreach (var shadow in shadows.Values) shadow.Visible = false;
			definition = next;
			playback = new WasReader.ComponentPlayback(next, OfficialComponentRuntime.Sources);
			SourceTick = int.MinValue;
		}
		public void Draw(int sourceTick)
		{
			// Negative ticks are clamped to 0, so playback never samples before its start.
			sourceTick = Math.Max(sourceTick, 0);
			// Playback restarts when the tick goes backwards. For example, if SourceTick is 30,
			// Draw(90) passes (90 - 30) / 60 = 1.0 seconds to the existing playback. A following
			// Draw(20) rebuilds the playback and passes 20 / 60 ≈ 0.333 seconds.
			var restart = sourceTick < SourceTick || SourceTick == int.MinValue;
			if (restart) playback = new WasReader.ComponentPlayback(definition, OfficialComponentRuntime.Sources);
			var seconds = restart ? sourceTick / 60.0 : (sourceTick - SourceTick) / 60.0;
			var samples = playback.Sample(seconds);
			SourceTick = sourceTick;
			foreach (var sample in samples)
			{
				var frame = sample.Frame;
				if (sample.Actor)
				{
					// A frame with zero width or height clears the root texture instead of looking
					// one up.
					root.Texture = frame.Width > 0 && frame.Height > 0 ? OfficialComponentTextures.Get(frame) : null;
					root.Offset = new Vector2(frame.X, frame.Y);
					continue;
				}
				// Layer sprites are created on first sight of a sample id. Centered is false, so
				// Position places the frame's top-left corner at its X and Y.
				if (!layers.TryGetValue(sample.Id, out var node))
				{
					node = new Sprite2D { Centered = false, Material = OfficialAssemblyMaterial.Premultiplied() };
					root.AddChild(node);
					layers.Add(sample.Id, node);
				}
				node.Visible = frame.Width > 0 && frame.Height > 0;
				node.Texture = node.Visible ? OfficialComponentTextures.Get(frame) : null;
				node.Position = new Vector2(frame.X, frame.Y);
				// The sample's Z value orders the layers among their siblings under the root.
				node.ZIndex = sample.Z;
			}
			foreach (var shadow in playback.Shadows())
			{
				if (!shadows.TryGetValue(shadow.Kind, out var node))
				{
					// Shadow sprites are created once per kind and drawn behind the parent at
					// ZIndex -10, below every layer.
					node = new Sprite2D { Centered = false, ShowBehindParent = true, ZIndex = -10 };
					root.AddChild(node);
					shadows.Add(shadow.Kind, node);
				}
				OfficialComponentTextures.ApplyShadow(node, shadow, Vector2.Zero);
			}
			// JsonElement.GetProperty throws if the definition has no "Direction" property, so
			// every definition passed in must carry one.
			var direction = definition.GetProperty("Direction").GetInt32();
			// These meta values record the clamped tick, the direction and the number of sources
			// on the root node after each Draw.
			root.SetMeta("timeline_component_tick", sourceTick);
			root.SetMeta("timeline_component_direction", direction);
			root.SetMeta("timeline_component_sources", playback.SourceIds.Count());
			root.SetMeta("timeline_draw_dir", direction);
			root.SetMeta("timeline_hit_image", sourceTick);
		}
	}

	/// <summary>
	/// Property names match regardless of case, and NaN or Infinity written as named literals parse
	/// as floats.
	/// </summary>
	private static readonly JsonSerializerOptions TimelineJsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
	};

	private sealed partial record Drawing(Sprite2D Sprite, WasAnimCache.Entry Images, TimelineOp Op, bool Animation)
	{
		/// <summary>
		/// Images is declared again with a setter so a drawing's image entry can be replaced after
		/// construction.
		/// </summary>
		public WasAnimCache.Entry Images { get; set; } = Images;
		public int Image { get; set; }
		public ulong Started { get; set; }
		public int NextTailPosition { get; set; }
		public ComponentDrawing? Components { get; set; }
		public int Direction { get; set; }
		public int LoggedDirection { get; set; } = -1;
		public int LoggedImage { get; set; } = -1;
	}
	/// <summary>
	/// Using a ConditionalWeakTable means a progress entry does not keep its Drawing alive. The
	/// entry goes away once the drawing is collected.
	/// </summary>
	private readonly ConditionalWeakTable<Drawing, Wave9ASampleProgress> _wave9ASampleProgress = new();
	private readonly HashSet<int> _wave9ASpeedupSyncedUnits = new();
	private string _lastPlaybackError = string.Empty;

	/// <summary>Attach tracker; the host mutations stay here.</summary>
	private readonly Lordemex.SharedLogic.Network.Dto.Game.BattleUnitAttachTracker _attachTracker = new();
	private readonly BattleRoleBadgeTracker _roleBadgeTracker = new();
	/// <summary>
	/// String keys are compared ordinally, so ids match exactly and culture settings do not affect
	/// them.
	/// </summary>
	private readonly Dictionary<string, AttachVisual> _attachVisuals = new(StringComparer.Ordinal);
	private readonly Dictionary<(int Unit, string Role), RoleBadgeVisual> _roleBadges = new();
	private readonly Dictionary<int, Vector2> _attachedChildOriginalPos = new();





	private readonly SnapshotReconciler _reconciler = new();
	private readonly Dictionary<int, PendingMaterialExpectation> _pendingMaterialExpectations = new();
	private readonly Dictionary<(int Unit, string BadgeKey), PendingRoleBadge> _pendingRoleBadges = new();
	/// <summary>
	/// Pending attaches and links also use ordinal string keys, like the live attach visuals.
	/// </summary>
	private readonly Dictionary<string, PendingAttach> _pendingAttaches = new(StringComparer.Ordinal);
	private readonly Dictionary<string, PendingLink> _pendingLinks = new(StringComparer.Ordinal);
	private readonly Dictionary<(int Unit, string Kind), BattleBuffBadgeSnapshotDto> _pendingBuffBadges = new();
	private readonly Dictionary<int, (string, string)> _pendingBubbles = new();
	private readonly HashSet<int> _pendingHudIndicatorUnits = new();
	private readonly HashSet<int> _pendingBossUnits = new();
	private readonly HashSet<int> _pendingSchoolQteUnits = new();
	private readonly HashSet<int> _pendingSkinMountUnits = new();


	private readonly SchoolQteSpeedupState _schoolQteState = new();
	private readonly Dictionary<SchoolGaugeKey, DORSAREN.UI.OfficialKit.OfficialBattleIntentPin> _genericGauges = new();
	private readonly Dictionary<int, HuanMoFxVisual> _huanMoFxVisuals = new();
	private string _lastQteCaption = string.Empty;

	private readonly SkillSkinAndMountState _skinMountState = new SkillSkinAndMountState(null);
	private readonly Dictionary<int, RideVisual> _rideVisuals = new();
	private readonly Dictionary<(int Unit, string EffectId), AvatarEffectVisual> _avatarVisuals = new();
	private readonly Dictionary<int, string> _syncedWardrobeJson = new();
	private readonly Dictionary<int, string> _snapshotDefaultSetIds = new();

	private readonly Dictionary<string, WasAnimCache.Entry> _stageAPalettedFxCache = new(StringComparer.Ordinal);

	/// <summary>Enter-anchored FX entries that orbit their host.</summary>
	private readonly List<StageAOrbitEntry> _stageAOrbits = new();

	/// <summary>Enter-bound FX transitions per unit and set id.</summary>
	private readonly Dictionary<(int Unit, string SetId), StageALifecycleTransition> _stageAEnterTransitions = new();

	/// <summary>Exit transitions played when a set rolls back.</summary>
	private readonly List<StageALifecycleTransition> _stageAExitTransitions = new();

	private static readonly string[] MountActionSlots = ["站立", "待机", "待战"];

	/// <summary>Packed skill-skin catalog locations, tried in order.</summary>
	private static readonly (string Package, string VirtualRelativePath)[]
	    PackedSkinCatalogCandidates =
	[
		("技能特效", "presentation/skill_skins.json"),
		("技能特效", "skill_skins.json"),
		("模型_补充基础杂项", "_runtime_index/skill_skins.json")
	];

	/// <summary>
	/// Because the field is static, this one object is shared by every TimelinePlayer instance.
	/// </summary>
	private static readonly object SharedSkinIndexGate = new();
}
