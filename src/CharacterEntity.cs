/*
 * Manages wardrobe loading for a world-map character: it cancels stale loads, tracks swap retries,
 * decides whether a swap error is worth retrying, cleans client wardrobe JSON and stages the front
 * animation slice before a swap. Two token sources are kept apart: one for the wardrobe on screen
 * and one for a pending swap. Each reset cancels and disposes the source it replaces, so only the
 * newest request keeps a live token. Async staging captures `_pendingComponentVersion` and
 * abandons its work once that counter moves. `SetOfficialWardrobe` and `RefreshOfficialWardrobe`
 * are the public entry points and differ only in whether retry backoff is bypassed.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

// A moving character on the world map. Composites its WAS body with equipped-weapon
// layers, on-screen name, and drop shadow.
// 移动角色：身体 + 武器叠加层 + 名字 + 阴影。
public partial class CharacterEntity : CharacterBody2D
{
	private WasReader.ComponentPlayback _componentPlayback;
	private string _componentModel, _componentJson, _componentCanonical, _componentAction;
	private string _componentLoadedAction;
	private string _targetComponentModel, _targetComponentJson, _targetComponentCanonical;
	private Dictionary<string, string> _componentSelection;
	/// <summary>
	/// `_pendingComponentVersion` is bumped by `CancelPendingWardrobeLoad`, and
	/// `StageFrontSlicesAsync` compares its captured copy after every await, so a newer request
	/// silently invalidates older staging work.
	/// </summary>
	private int _componentVersion = 0, _pendingComponentVersion = 0;
	private bool _componentHasFlight, _preparingAllMapDirections;
	private bool _switchingWardrobe;
	private bool _lazyDirectionPrewarm;
	private int? _classicRideShapeId, _classicRideOrnamentId;
	private bool _classicHasXiangrui;
	/// <summary>
	/// `_wardrobeLoadCts` backs `_componentLoadToken` for the displayed wardrobe, while
	/// `_pendingWardrobeCts` belongs to an in-flight swap; neither is reused once replaced.
	/// </summary>
	private CancellationTokenSource _wardrobeLoadCts, _pendingWardrobeCts;
	private CancellationToken _componentLoadToken;
	private OfficialWardrobeLibrary.Frame _componentBodyFrame;
	private const long SliceRetryBackoffMs = 3000L;
	private const int MaxWardrobeSwapRetries = 4;
	/// <summary>
	/// Retry bookkeeping for a failed swap; a null `_retryPendingModel` means no retry is pending.
	/// </summary>
	private string _retryPendingModel, _retryPendingJson, _retryPendingCanonical;
	private int _retryPendingAttempt;
	private long _retryPendingAtTicks;
	private bool _invokingScheduledSwapRetry;
	private float _contentJumpHeight;
	private bool? _contentWalkAnime, _contentStepAnime;
	/// <summary>
	/// Direction codes step around the compass from down through left, up and right, so consecutive
	/// values are neighbouring facings.
	/// </summary>
	private const int DIR_DOWN = 0;
	private const int DIR_DOWN_LEFT = 1;
	private const int DIR_LEFT = 2;
	private const int DIR_UP_LEFT = 3;
	private const int DIR_UP = 4;
	private const int DIR_UP_RIGHT = 5;
	private const int DIR_RIGHT = 6;
	private const int DIR_DOWN_RIGHT = 7;
	private AStarGrid2D _astarGrid;
	private Rect2I _gridRegion;
	private int _currentPathIndex;
	private string _equippedBaseBody;
	private bool _bodyShowingWalk;
	private LayeredWasStack _body;
	private string _initialWardrobeModel, _initialWardrobeJson;
	private Sprite2D _wardrobeSprite;
	private Node2D _bodyRoot, _weaponRoot;
	private Sprite2D _shadow;
	private WasReader _wpnIdle, _wpnWalk;
	private Sprite2D _wpnSprite;
	private WasReader _wpn2Idle, _wpn2Walk;
	private Sprite2D _wpn2Sprite;
	private int _currentDir, _currentFrame;
	private float _frameTimer;
	private float? _cachedBubbleHeadLocalTopY;
	private string _cachedComponentBubbleKey;
	private float? _cachedComponentBubbleTopY;
	private bool _moving, _wasMoving;
	private float _stopDebounce;
	private const float STOP_DEBOUNCE = 0.05f;
	private int _pendingDir;
	private float _dirHoldTimer, _dirChangeLogTimer;
	private int _dirChangeCount;
	private const float OVERWORLD_PLAYER_TITLE_LINE_GAP = 20f;
	private const float DEFAULT_LABEL_BASE_Y = 10f;
	private const double TITLE_EFFECT_TICKS_PER_SEC = 30d;
	private RichTextDisplay _titleLabel, _nameLabel;
	private bool _isHuasheng;
	private Node2D _titleEffectRoot;
	private Sprite2D _liuguangSprite;
	private WasReader _liuguangReader;
	private OfficialTitleEffectCatalog.LiuguangVariantSpec _activeLiuguangSpec;
	private OfficialTitleEffectCatalog.TitleEffectSpec _activeTitleEffectSpec;
	private int _explicitTitleEffectId, _activeTitleEffectId;
	private double _titleEffectElapsed, _liuguangElapsed;
	internal const int SkyRenderOrder = 1024;
	private bool _flying;
	private float _flightBlend;
	private int _groundZ;
	private const int MapEffectStepsPerSecond = 30;
	private long _mapEffectTick, _mapAuraStart, _nextFootprintTick;
	private double _mapEffectRemainder;
	private AuraView _lowerAura, _upperAura;
	private OfficialMapEffectPlayback.Footprint _footprintPlan;
	private int _footprintInterval;
	private float? _mapAuraShadowAlpha;
	private Vector2 _mapAuraRoleOffset;

	/// <summary>
	/// Resets every retry field; -1 scopes and a zero attempt and time mark "nothing pending", and
	/// the null model makes `IsSameRetryTarget` false for any input afterwards.
	/// </summary>
	private void ClearPendingSwapRetry()
	{
		_retryPendingModel = null;
		_retryPendingJson = null;
		_retryPendingCanonical = null;
		_retryPendingGarmentScope = -1;
		_retryPendingMountScope = -1;
		_retryPendingAttempt = 0;
		_retryPendingAtTicks = 0L;
	}

	/// <summary>
	/// Matches only a recorded retry with the same model, canonical form and both scopes; the raw
	/// JSON is not compared, so two requests that differ only in JSON text but share a canonical
	/// form count as the same target.
	/// </summary>
	private bool IsSameRetryTarget(string model, string canonical, int garmentScope, int mountScope)
	{
		return _retryPendingModel != null
			&& _retryPendingModel == model
			&& _retryPendingCanonical == canonical
			&& _retryPendingGarmentScope == garmentScope
			&& _retryPendingMountScope == mountScope;
	}

	/// <summary>
	/// Checks the message of the exception and each inner exception, ignoring case; an
	/// `AggregateException` is flattened and each inner failure is checked recursively, so a token
	/// anywhere in the wrapped chain counts. A null error returns false.
	/// </summary>
	private static bool ContainsExceptionText(Exception error, string token)
	{
		if (error == null) return false;
		if (error is AggregateException aggregate)
			return aggregate.Flatten().InnerExceptions.Any(ex => ContainsExceptionText(ex, token));
		for (Exception node = error; node != null; node = node.InnerException)
			if (!string.IsNullOrEmpty(node.Message)
				&& node.Message.Contains(token, StringComparison.OrdinalIgnoreCase))
				return true;
		return false;
	}

	private static bool HasOfficialCdnTimeout(Exception error)
	{
		return ContainsExceptionText(error, "official_cdn_timeout");
	}

	/// <summary>
	/// Any of these four markers means the asset is absent for good, which overrides a timeout in
	/// `IsTransientWardrobeSwapError`.
	/// </summary>
	private static bool HasPermanentMissingOriginalMarker(Exception error)
	{
		return ContainsExceptionText(error, "官服及备份库均缺少原件")
			|| ContainsExceptionText(error, "这组外观缺少官服原件")
			|| ContainsExceptionText(error, "asset_missing:")
			|| ContainsExceptionText(error, "server_pack_missing:");
	}

	/// <summary>
	/// Errors that are not resource-download failures are treated as retryable. A download failure
	/// is retryable only if it carries the CDN timeout token and no permanent-missing marker, so a
	/// timeout wrapped together with "asset_missing:" returns false.
	/// </summary>
	private static bool IsTransientWardrobeSwapError(Exception error)
	{
		if (!OfficialComponentRuntime.IsResourceDownloadFailure(error)) return true;
		return HasOfficialCdnTimeout(error) && !HasPermanentMissingOriginalMarker(error);
	}

	public IEnumerable<Sprite2D> ComponentShadowSprites => _componentShadows.Values;

	/// <summary>
	/// Re-applies each shadow's stored state at the origin and then shifts it by the character's
	/// global position. Alpha comes from the map-aura value when ground effects are shown and that
	/// value is set, otherwise from the state, and is then scaled by this node's alpha. The
	/// `&amp;=` can only hide a shadow here, never show one.
	/// </summary>
	private void RefreshComponentShadows()
	{
		foreach (var (name, shadow) in _componentShadows)
		{
			var state = _componentShadowStates[name];
			OfficialComponentTextures.ApplyShadow(shadow, state, Vector2.Zero);
			shadow.GlobalPosition += GlobalPosition;
			shadow.Modulate = new Color(1, 1, 1,
				(ShowGroundMapEffects && _mapAuraShadowAlpha.HasValue ? _mapAuraShadowAlpha.Value : state.Alpha) * Modulate.A);
			shadow.Visible &= UseOwnShadow && _desiredVisible && IsVisibleInTree();
		}
	}

	private bool HasComponents => _componentSelection != null;
	/// <summary>
	/// Prefers the pending target, then the displayed wardrobe, then the initial one, and finally
	/// an empty object.
	/// </summary>
	public string CurrentWardrobeJson => _targetComponentJson ?? _componentJson ?? _initialWardrobeJson ?? "{}";

	/// <summary>
	/// Setting the same value does nothing. Turning lazy prewarm off while components are loaded
	/// and map actions exist immediately prepares every map direction with a copy of the selection
	/// and the current version and token. Turning it on defers that work.
	/// </summary>
	public bool LazyDirectionPrewarm
	{
		get => _lazyDirectionPrewarm;
		set
		{
			if (_lazyDirectionPrewarm == value) return;
			_lazyDirectionPrewarm = value;
			if (!value && HasComponents && _componentMapActions.Length > 0 && !string.IsNullOrEmpty(_componentModel))
				EnsureMapDirectionsPrepared(_componentModel,
					new Dictionary<string, string>(_componentSelection, StringComparer.Ordinal), _componentMapActions,
					_componentVersion, _componentLoadToken);
		}
	}

	/// <summary>
	/// The new source is installed before the old one is cancelled, so `_componentLoadToken` always
	/// belongs to the new source. Exceptions from `Cancel` are swallowed, and the old source is
	/// still disposed.
	/// </summary>
	private CancellationToken ResetWardrobeLoadToken()
	{
		var previous = _wardrobeLoadCts;
		_wardrobeLoadCts = new CancellationTokenSource();
		_componentLoadToken = _wardrobeLoadCts.Token;
		if (previous != null)
		{
			try { previous.Cancel(); }
			catch { }
			finally { previous.Dispose(); }
		}
		return _componentLoadToken;
	}

	/// <summary>
	/// Same pattern for the pending swap; the caller keeps `ownedCts` and hands it back to
	/// `ReleasePendingWardrobeToken` when finished.
	/// </summary>
	private CancellationToken ResetPendingWardrobeToken(out CancellationTokenSource ownedCts)
	{
		var previous = _pendingWardrobeCts;
		ownedCts = new CancellationTokenSource();
		_pendingWardrobeCts = ownedCts;
		if (previous != null)
		{
			try { previous.Cancel(); }
			catch { }
			finally { previous.Dispose(); }
		}
		return ownedCts.Token;
	}

	/// <summary>
	/// Disposes the source only if it is still the current pending one; if a later reset replaced
	/// it, that reset already cancelled and disposed it.
	/// </summary>
	private void ReleasePendingWardrobeToken(CancellationTokenSource ownedCts)
	{
		if (ownedCts == null)
			return;
		if (ReferenceEquals(_pendingWardrobeCts, ownedCts))
		{
			_pendingWardrobeCts = null;
			ownedCts.Dispose();
		}
	}

	/// <summary>
	/// Bumping the version first makes any staging still awaiting see a mismatch, even if it
	/// ignores the token.
	/// </summary>
	private void CancelPendingWardrobeLoad()
	{
		_pendingComponentVersion++;
		var pending = _pendingWardrobeCts;
		_pendingWardrobeCts = null;
		if (pending != null)
		{
			try { pending.Cancel(); }
			catch { }
			finally { pending.Dispose(); }
		}
	}

	/// <summary>
	/// Leaves `_componentLoadToken` as the default token, which can never be cancelled;
	/// `RefreshDegradedComponents` creates a fresh source when this one is null.
	/// </summary>
	private void CancelDisplayedWardrobeLoad()
	{
		var displayed = _wardrobeLoadCts;
		_wardrobeLoadCts = null;
		_componentLoadToken = default;
		if (displayed != null)
		{
			try { displayed.Cancel(); }
			catch { }
			finally { displayed.Dispose(); }
		}
	}

	private void CancelWardrobeLoad()
	{
		CancelPendingWardrobeLoad();
		CancelDisplayedWardrobeLoad();
		ClearPendingSwapRetry();
	}

	/// <summary>
	/// Snapshots the model and JSON before clearing the target fields, then re-applies them,
	/// dropping the pending canonical form and scopes; the target model field itself is left as is.
	/// </summary>
	private void RefreshComponentScope()
	{
		var model = _targetComponentModel ?? _componentModel;
		var json = _targetComponentJson ?? _componentJson;
		_targetComponentJson = null;
		_targetComponentCanonical = null;
		_targetGarmentScope = -1;
		_targetMountScope = -1;
		if (model != null)
			SetOfficialWardrobe(model, json);
	}

	/// <summary>
	/// Non-finite input becomes 1, and other values are clamped to 1–3; for example, 0.5 gives 1
	/// and 4 gives 3.
	/// </summary>
	public void SetMoveSpeedScale(float scale)
	{
		_remoteMoveSpeedScale = float.IsFinite(scale)
			? Mathf.Clamp(scale, 1f, 3f)
			: 1f;
	}

	/// <summary>
	/// The bubble-top cache is invalidated before any ride field changes. With the equipped flag
	/// set, the classic shape, ornament and dye are cleared whatever was passed; otherwise they are
	/// stored, and a blank dye becomes "{}".
	/// </summary>
	public void ApplyClassicRidePresence(int? classicShapeId, int? classicOrnamentId, string classicDyeJson, bool hasXiangruiEquipped)
	{
		InvalidateBubbleHeadTopCache();
		_classicHasXiangrui = hasXiangruiEquipped;
		if (hasXiangruiEquipped)
		{
			_classicRideShapeId = null;
			_classicRideOrnamentId = null;
			_classicRideDyeJson = "{}";
			return;
		}
		_classicRideShapeId = classicShapeId;
		_classicRideOrnamentId = classicOrnamentId;
		_classicRideDyeJson = string.IsNullOrWhiteSpace(classicDyeJson) ? "{}" : classicDyeJson;
	}

	/// <summary>
	/// Returns 1 while idle, and the remote scale when externally driven or when there is no party
	/// leader. Otherwise the value is leader speed divided by walk speed (with a floor of 1 on the
	/// divisor), clamped to 1–3; for example, 240 over 120 gives 2.
	/// </summary>
	private float ResolveMoveAnimScale()
	{
		if (!_moving && !_bodyShowingWalk) return 1f;
		if (ExternallyDriven) return _remoteMoveSpeedScale;
		var leader = PartyLeader.Instance;
		if (leader == null) return _remoteMoveSpeedScale;

		float scale = leader.CurrentSpeed / Mathf.Max(1f, NavTuning.WalkPxPerSec);
		return float.IsFinite(scale) ? Mathf.Clamp(scale, 1f, 3f) : 1f;
	}

	/// <summary>
	/// Blank input and non-object roots become "{}". Non-string values and "classic_move_speed" are
	/// dropped. When "mount" is set to something other than blank or "0", the four classic ride
	/// keys are removed too. For example, {"mount":"5","classic_ride_shape":"2","hat":"1"} becomes
	/// {"mount":"5","hat":"1"}.
	/// </summary>
	private static string NormalizeClientWardrobeJson(string rawJson)
	{
		string json = string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson;
		if (json == "{}") return "{}";
		try
		{
			using JsonDocument document = JsonDocument.Parse(json);
			if (document.RootElement.ValueKind != JsonValueKind.Object) return "{}";
			var filtered = new Dictionary<string, string>(StringComparer.Ordinal);
			bool changed = false;
			foreach (JsonProperty property in document.RootElement.EnumerateObject())
			{
				if (property.Value.ValueKind != JsonValueKind.String)
				{
					changed = true;
					continue;
				}
				if (property.Name == "classic_move_speed")
				{
					changed = true;
					continue;
				}
				filtered[property.Name] = property.Value.GetString();
			}
			if (filtered.TryGetValue("mount", out string mount)
				&& !string.IsNullOrWhiteSpace(mount)
				&& mount != "0")
			{
				foreach (string forbidden in new[]
				{
					"classic_ride_shape",
					"classic_ride_ornament",
					"classic_ride_dye",
					"classic_ride_war"
				})
					changed |= filtered.Remove(forbidden);
			}
			// If nothing was removed, the original text is returned untouched, keeping its
			// formatting; invalid JSON is also returned as-is by the catch below.
			if (!changed) return json;
			return filtered.Count == 0 ? "{}" : JsonSerializer.Serialize(filtered);
		}
		catch (JsonException)
		{
			return json;
		}
	}

	private static bool IsOverworldLocomotionAction(string action)
	{
		return action == "stand" || action == "walk" || action == "fly_stand" || action == "fly_walk";
	}

	/// <summary>
	/// Steps between two directions by their positions in `ClockwiseDirRing`, taking the shorter
	/// way round; in an eight-entry ring, positions 0 and 7 give min(7, 1) = 1. Directions missing
	/// from the ring count as 0 apart when equal and 4 otherwise.
	/// </summary>
	private static int DirectionRingDistance(int fromDir, int toDir)
	{
		int fromIndex = Array.IndexOf(ClockwiseDirRing, fromDir);
		int toIndex = Array.IndexOf(ClockwiseDirRing, toDir);
		if (fromIndex < 0 || toIndex < 0)
			return fromDir == toDir ? 0 : 4;
		int direct = Math.Abs(fromIndex - toIndex);
		return Math.Min(direct, ClockwiseDirRing.Length - direct);
	}

	/// <summary>
	/// Chooses the slice shown right now: "fly_" is prefixed only when flying and the model
	/// supports flight, and "walk" or "stand" follows the moving state. Falls back to the first
	/// action with any direction, and to that action's first direction when the current one is
	/// absent.
	/// </summary>
	private (string Action, int Dir, bool Preload)[] BuildRequiredFrontSlices(OfficialWardrobeLibrary.ActionChoice[] actions, bool hasFlight)
	{
		if (actions == null || actions.Length == 0) return Array.Empty<(string Action, int Dir, bool Preload)>();
		string activeAction = (_flying && hasFlight ? "fly_" : "") + (_moving ? "walk" : "stand");
		var action = actions.FirstOrDefault(action => action.Id == activeAction && action.Directions.Length > 0)
			?? actions.FirstOrDefault(action => action.Directions.Length > 0);
		if (action == null) return Array.Empty<(string Action, int Dir, bool Preload)>();
		int dir = action.Directions.Contains(_currentDir) ? _currentDir : action.Directions[0];
		return new[] { (action.Id, dir, true) };
	}

	/// <summary>
	/// Stages only the slices not yet in `stagedPrepared`: it describes them, prepares their
	/// sources by hash, then builds playbacks. After each await it returns false if the node was
	/// freed, the token was cancelled or the pending version moved, leaving partial results in the
	/// caller's collections.
	/// </summary>
	private async Task<bool> StageFrontSlicesAsync(string model, Dictionary<string, string> selectionSnapshot,
		(string Action, int Dir, bool Preload)[] frontSlices, Dictionary<(string Action, int Dir), WasReader.ComponentPlayback> stagedPrepared,
		HashSet<(string Action, int Dir)> stagedDegraded, int pendingVersion, CancellationToken ct)
	{
		var needed = frontSlices.Where(slice => !stagedPrepared.ContainsKey((slice.Action, slice.Dir))).ToArray();
		if (needed.Length == 0) return true;
		var descriptors = await OfficialComponentRuntime.DescribeBundleAsync(model, selectionSnapshot, "map", needed,
			CosmeticOwner, false, CosmeticOwner, ct);
		if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested || pendingVersion != _pendingComponentVersion) return false;

		var preparedBySha = await OfficialComponentRuntime.PrepareSourcesByShaAsync(descriptors.Values
			.SelectMany(d => d.GetProperty("Sources").EnumerateArray())
			.Select(s => s.GetProperty("Id").GetString()).Where(sha => !string.IsNullOrEmpty(sha))
			.Distinct(StringComparer.Ordinal).ToArray(), CosmeticOwner, ct);
		if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested || pendingVersion != _pendingComponentVersion) return false;

		foreach (var slice in needed)
		{
			// A slice with no descriptor is skipped without being staged or marked degraded.
			if (!descriptors.TryGetValue(slice, out var desc)) continue;
			if (OfficialComponentRuntime.HasTransientUnavailableParts(desc))
				stagedDegraded.Add((slice.Action, slice.Dir));
			else stagedDegraded.Remove((slice.Action, slice.Dir));
			var staged = new WasReader.ComponentPlayback(desc, OfficialComponentRuntime.Sources,
				previous: null,
				preparedBySha: desc.GetProperty("Sources").EnumerateArray()
					.Select(s => s.GetProperty("Id").GetString()).Where(sha => !string.IsNullOrEmpty(sha))
					.Distinct(StringComparer.Ordinal)
					.ToDictionary(sha => sha, sha => preparedBySha[sha], StringComparer.Ordinal));
			// Locomotion slices have all frames prewarmed on a worker thread and kept; other
			// actions keep only first-sample layers with a non-zero size.
			if (IsOverworldLocomotionAction(slice.Action))
			{
				var frames = await Task.Run(() => staged.PrewarmAllFrames(ct, 48), ct);
				if (!GodotObject.IsInstanceValid(this) || ct.IsCancellationRequested || pendingVersion != _pendingComponentVersion) return false;
				foreach (var frame in frames) OfficialComponentTextures.Keep(frame);
			}
			else foreach (var layer in staged.Sample(0)) if (layer.Frame.Width > 0 && layer.Frame.Height > 0) OfficialComponentTextures.Keep(layer.Frame);
			stagedPrepared[(slice.Action, slice.Dir)] = staged;
		}
		return true;
	}

	/// <summary>
	/// Clears the retry delay for every degraded slice, makes sure a displayed-load token exists,
	/// and reloads the current slice if it is degraded and not already loading. Unless lazy prewarm
	/// or a full preparation is active, it then re-runs preparation of all map directions.
	/// </summary>
	private void RefreshDegradedComponents()
	{
		if (_preparedDegradedSlices.Count == 0 || !HasComponents || string.IsNullOrEmpty(_componentModel)) return;
		foreach (var key in _preparedDegradedSlices) _sliceRetryAfterTicks.Remove(key);
		if (_wardrobeLoadCts == null) ResetWardrobeLoadToken();
		string action = ComponentAction();
		var preferred = (Action: action, Dir: _currentDir);
		if (_preparedDegradedSlices.Contains(preferred) && !_loadingSlices.Contains(preferred))
			LoadComponents(preferred.Action, preferred.Dir, _componentVersion, _componentLoadToken);
		if (!_lazyDirectionPrewarm && !_preparingAllMapDirections && _componentMapActions.Length > 0 && _componentSelection != null)
			EnsureMapDirectionsPrepared(_componentModel, new Dictionary<string, string>(_componentSelection, StringComparer.Ordinal), _componentMapActions, _componentVersion, _componentLoadToken);
	}

	public void SetOfficialWardrobe(string model, string json) => ApplyOfficialWardrobeAsync(model, json, bypassRetryBackoff: false);
	public void RefreshOfficialWardrobe(string model, string json) => ApplyOfficialWardrobeAsync(model, json, bypassRetryBackoff: true);
}
