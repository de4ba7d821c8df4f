/*
 * Per-character state for a Godot 2D character: exported movement and appearance settings, caches
 * for wardrobe component slices, shadows and footprints, and the drawing of map aura layers.
 * UpdateAuraPhase sets each AuraView's PhaseY once per playback phase. ShowAuraLayer then reads
 * that value, the shared map-effect tick and the current direction to place the aura sprites every
 * frame.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;

public partial class CharacterEntity : CharacterBody2D
{
	public bool CosmeticOwner { get; set; } = true;

	/// <summary>
	/// Holds the spec, reader, sprite, base anchor and resize size for one title effect layer.
	/// </summary>
	private sealed class TitleEffectLayerNode
	{
		public OfficialTitleEffectCatalog.EffectLayerSpec Spec;
		public WasReader Reader;
		public Sprite2D Sprite;
		public Vector2 BaseAnchor;
		public float ResizeW;
		public float ResizeH;
	}

	/// <summary>
	/// Pairs an aura playback plan with its main sprite and per-part sprites, and caches the
	/// vertical offset for the current phase.
	/// </summary>
	private sealed class AuraView
	{
		public readonly OfficialMapEffectPlayback.Layer Plan;
		public readonly Sprite2D Sprite;
		public readonly Sprite2D[] Parts;
		public long Phase;
		public int? PhaseY;

		public AuraView(OfficialMapEffectPlayback.Layer plan, Sprite2D sprite, Sprite2D[] parts)
		{
			Plan = plan;
			Sprite = sprite;
			Parts = parts;
			// -1 means no phase has been seen yet, so the first UpdateAuraPhase call computes
			// PhaseY.
			Phase = -1L;
		}
	}

	// === 角色属性 ===
	[Export] public float Speed = 140.7125f;
	[Export] public string ModelKey = "";
	[Export] public string WdfPath = "";   // 表现层解析路径：WDF 或旧 .was
	[Export] public string WasKey = "";
	[Export] public float FrameInterval = 0.1f;
	public int CharacterId { get; set; } = -1;  // 服务端角色ID（-1=无）

	public bool UseOwnShadow { get; set; } = true;
	public bool AllowPlaceholder { get; set; } = true;

	// === 网格寻路 ===
	private List<Vector2> _currentPath = new();

	// === 走路动画状态 ===
	private List<WasReader> _idleLayers = new();
	private List<WasReader> _walkLayers = new();
	private bool _desiredVisible = true;

	// === 站立/行走模式 ===
	private Vector2 _smoothedDir = Vector2.Down;
	[Export] public float DirSmooth = 0.05f;
	[Export] public float DirHoldTime = 0.02f;

	// === 名字/称号标签 ===
	private string _rawTitle = string.Empty;
	private string _displayTitlePlain = string.Empty;
	private readonly List<TitleEffectLayerNode> _titleEffectLayers = new();

	// === 官方 0x00F2 内建地图环境特效 ===
	private int _mapEffectsVersion = -1;
	private readonly List<(Sprite2D Sprite, long Start, int Dir, Vector2 Anchor, long? FadeStart)> _footprintMarks = new();
	private OfficialWardrobeLibrary.ActionChoice[] _componentMapActions = Array.Empty<OfficialWardrobeLibrary.ActionChoice>();
	private int _componentDirection = -1;
	private readonly Dictionary<string, (Sprite2D Sprite, OfficialWardrobeLibrary.Frame Frame, bool ItemRoot)> _componentViews = new();
	private int _componentLoadedDirection = -1;
	private readonly Dictionary<string, Sprite2D> _componentShadows = new();
	private readonly Dictionary<string, WasReader.ComponentPlayback.Shadow> _componentShadowStates = new();
	/// <summary>
	/// Keyed by frame object identity, so two equal-looking frames keep separate foot entries.
	/// </summary>
	private readonly Dictionary<OfficialWardrobeLibrary.Frame, (int X, int Y)?> _componentFeet = new(ReferenceEqualityComparer.Instance);
	private readonly Dictionary<(string Action, int Direction), WasReader.ComponentPlayback> _preparedComponents = new();
	private readonly HashSet<(string Action, int Direction)> _preparedDegradedSlices = new();
	private readonly HashSet<(string Action, int Direction)> _loadingSlices = new();
	private readonly Dictionary<(string Action, int Direction), long> _sliceRetryAfterTicks = new();
	private int _retryPendingGarmentScope = -1;
	private int _retryPendingMountScope = -1;
	private string _classicRideDyeJson = "{}";
	/// <summary>
	/// Attaches a wardrobe frame to a sprite frame without keeping the sprite frame alive.
	/// </summary>
	private static readonly ConditionalWeakTable<WasReader.SpriteFrame, OfficialWardrobeLibrary.Frame> mapEffectFrames = new();

	private static readonly int[] WardrobeSwapRetryDelaysMs = [1_500, 3_000, 6_000, 10_000];
	/// <summary>
	/// Holds each of the eight direction indices 0–7 exactly once.
	/// </summary>
	private static readonly int[] ClockwiseDirRing = [4, 0, 5, 1, 6, 2, 7, 3];

	private float _remoteMoveSpeedScale = 1f;
	private int _componentGarmentScope = -1;
	private int _componentMountScope = -1;
	private int _targetGarmentScope = -1;
	private int _targetMountScope = -1;

	private void ShowAuraLayer(AuraView layer, bool scripted, bool show, JsonElement offsets, int standY)
	{
		if (layer == null)
			return;
		long elapsed = _mapEffectTick - _mapAuraStart;
		// Scripted layers follow the character's own visibility. Plain layers also need a computed
		// PhaseY, so they stay hidden until UpdateAuraPhase has run with a playback.
		bool visible = scripted ? _desiredVisible && IsVisibleInTree() : show && layer.PhaseY.HasValue;
		var selected = visible ? layer.Plan.Select(elapsed, _currentDir) : null;
		if (selected is not { } current)
		{
			layer.Sprite.Visible = false;
			return;
		}
		var (phase, frame) = current;
		Vector2 anchor;
		if (scripted)
		{
			var camera = FollowCamera.Instance;
			bool flightView = camera?.IsFlightView ?? (CosmeticOwner && _flying);
			int divisor = layer.Plan.AnchorDivisor(elapsed);
			var rows = offsets.GetProperty(flightView && _flying ? "Sky" : "Ground");
			// AnchorDivisor picks the offset row: 0 uses row 0, 1 uses row 2, and any other value
			// uses row 1.
			var row = rows[divisor switch { 1 => 2, 0 => 0, _ => 1 }];
			// Each row is an [x, y] pair of numbers, added to the flight position and the role
			// offset.
			anchor = FlightPosition(Vector2.Zero) + new Vector2(row[0].GetSingle(), row[1].GetSingle()) + _mapAuraRoleOffset;
		}
		else
		{
			anchor = new Vector2(0f, standY + layer.PhaseY.Value) + _mapAuraRoleOffset;
		}
		// A phase without pivots draws only part 0's frame on the main sprite and hides the extra
		// part sprites.
		if (phase.Pivots == null)
		{
			foreach (var part in layer.Parts)
				part.Visible = false;
			ShowMapEffect(layer.Sprite, phase.Parts[0].Frames[frame], anchor);
			return;
		}
		var pivot = phase.Pivots[frame];
		// With pivots, the main sprite carries no texture and only positions the parts. Part
		// sprites that have no matching phase part get a null frame.
		layer.Sprite.Texture = null;
		layer.Sprite.Position = anchor - new Vector2(pivot.Item1, pivot.Item2);
		layer.Sprite.Visible = true;
		for (int i = 0; i < layer.Parts.Length; i++)
			ShowMapEffect(layer.Parts[i], i < phase.Parts.Length ? phase.Parts[i].Frames[frame] : null, Vector2.Zero);
	}

	private static void UpdateAuraPhase(AuraView layer, long tick, WasReader.ComponentPlayback playback)
	{
		if (layer == null)
			return;
		long phaseStart = layer.Plan.PhaseStart(tick);
		// PhaseY is recomputed only when a new phase starts, or when an earlier call produced no
		// value.
		if (layer.Phase == phaseStart && layer.PhaseY.HasValue)
			return;
		int divisor = layer.Plan.AnchorDivisor(tick);
		layer.Phase = phaseStart;
		// For example, a kernel Y of 40 with divisor 2 gives PhaseY -20. A null playback leaves
		// PhaseY null, so the next call tries again.
		layer.PhaseY = divisor != 0 ? -(playback?.MapAuraKernelY / divisor) : 0;
	}
}
