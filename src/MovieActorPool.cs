/*
 * Keeps the in-memory cast of a running movie script. Every actor node the script creates is
 * stored by id. Alias and quick-create slot tables let custom ids resolve to the party slot ids,
 * and group records hold only member ids that point back into the actor table. Each spawn path
 * (hero clone, NPC, party lineup, group) parents a new node under the bound Y-sort layer,
 * registers it and wires grid-block hooks. Those hooks write each blocking actor's cell into the
 * shared AStarGrid2D with reference counts and restore the cell's original solidity when the last
 * occupant leaves. BindLayers must run first, because every spawn path throws without a valid
 * Y-sort layer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using DORSAREN.Autoload;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Network.Dto.Save;

using Godot;

using DORSAREN;
using Lordemex.Client.MovieScript;

/// <summary>
/// 剧本演员池 —— 剧本运行时内存演员集合。
///   - `_actors`：剧本 CREATE 的 NPC / 主角克隆 / 队伍槽位克隆，按 actorId 登记。
///   - `_groups`：剧本 GROUP_NPC 的群体，只持有成员 actorId 列表；
///     群体成员同时作为可独立管理的 <see cref="MovieActorNode"/> 登记在 `_actors`，
///     两者关系为“群体 actorId 列表 ⇒ 可独立管理的 NPC 节点集合”，而非一方包含另一方。
///   - 队伍槽位统一使用 Script_Hero / Script_Party_N 规范 ID；快速建号的自定义 ID 以别名映射到对应槽位。
///   - 演员占用的寻路格以引用计数写入共享 <see cref="AStarGrid2D"/>，释放时还原原始阻挡状态。
///   - GROUP_NPC 在矩形区域内按 3 格网格取点并随机抖动生成成员；
///     群体 MOVE 在目标点周围的可行走格中确定性乱序分配落点。
/// </summary>
public sealed class MovieActorPool {
	/// <summary>GROUP_NPC 单次 CREATE 生成人数的安全上限，超出部分截断。</summary>
	public const int MaxGroupNpcCount = 64;
	/// <summary>
	/// Five lineup slots numbered 0 to 4: slot 0 maps to the hero id and 1 to 4 map to the party
	/// ids. Every slot index that callers pass is clamped into this range.
	/// </summary>
	public const int MaxPartyLineupSlots = 5;
	public const int OfficialGroupGridStepTiles = 3;
	public const int OfficialGroupJitterPx = 15;
	public const int OfficialGroupMoveDefaultAreaTiles = 10;
	/// <summary>
	/// Bubble lifetime returned whenever automatic lifetime is off, whatever the text is.
	/// </summary>
	public const float OfficialDefaultChatLifeSec = 8.333333f;

	/// <summary>
	/// Registered actors keyed by canonical id with ordinal comparison, so ids that differ only in
	/// case are different actors. Group members and party-slot clones live here too, and every
	/// alias lookup ends in this table.
	/// </summary>
	private readonly Dictionary<string, MovieActorNode> _actors = new(StringComparer.Ordinal);
	/// <summary>
	/// Group records keyed by trimmed group id. A record never owns nodes; removing a group removes
	/// its members through RemoveActor.
	/// </summary>
	private readonly Dictionary<string, GroupNpcEntry> _groups = new(StringComparer.Ordinal);
	/// <summary>快速角色建号槽位索引器。允许别名 ID 与官服 Script_Party_N ID 并行映射，支持直接通过这些别名 ID 引用快速角色建号生成的临时槽位克隆体。</summary>
	private readonly Dictionary<string, int> _quickCharIndexByActorId = new(StringComparer.Ordinal);
	/// <summary>快速角色建号剧本自定义 ID 指向官服规范槽位 ID 的映射别名表，用于正片队伍引用、LINEUP 和排队。</summary>
	private readonly Dictionary<string, string> _actorAliases = new(StringComparer.Ordinal);
	/// <summary>
	/// One entry per grid instance and cell that at least one actor currently blocks. The entry
	/// counts the occupants and remembers whether the cell was solid before the first one arrived.
	/// </summary>
	private readonly Dictionary<GridBlockKey, GridBlockEntry> _activeGridBlocks = new();
	/// <summary>
	/// Reverse index from an actor to the single cell it blocks. It is used to move or drop that
	/// actor's share of an _activeGridBlocks entry, and an actor appears here at most once.
	/// </summary>
	private readonly Dictionary<MovieActorNode, GridBlockKey> _actorOccupiedBlock = new();
	/// <summary>
	/// Parent for every spawned actor node. It is null until BindLayers, and every spawn path
	/// throws while it is missing or freed.
	/// </summary>
	private Node2D _ySortLayer;
	private Node2D _shadowLayer;
	/// <summary>
	/// Shared pathfinding grid that block writes go into. BindLayers and UpdateNavigationGrid
	/// replace it, and both release blocks first because entries are keyed by grid instance.
	/// </summary>
	private AStarGrid2D _astarGrid;
	/// <summary>
	/// Cell range of the grid. A zero-sized region turns off blocking, pixel clamping and the
	/// walkability checks in group sampling.
	/// </summary>
	private Rect2I _gridRegion;
	/// <summary>
	/// Map height in pixels, used when a call passes no positive height of its own; it stays 0
	/// until bound.
	/// </summary>
	private float _mapHeightPx;

	/// <summary>官服只读剧本气泡生命：未显式 #LIFE 时非纯表情气泡为 8.333333 秒；纯 #NN 表情气泡为 2 秒。</summary>
	private static readonly Regex PureEmoteChatRegex = new(@"^\s*#(\d{1,3})\s*$", RegexOptions.Compiled);

	/// <summary>
	/// With autoLife off the fixed default is returned. With autoLife on, text that is only a pure
	/// emote code lives 2 seconds; the regex takes one to three digits after '#' with surrounding
	/// whitespace, so ' #12 ' counts. Any other text, including null, empty, '#1234' or '#12 hi',
	/// lives 5 seconds.
	/// </summary>
	public static float ResolveOfficialChatLifeSec(string content, bool autoLife) {
		if (!autoLife) return OfficialDefaultChatLifeSec;
		if (!string.IsNullOrEmpty(content) && PureEmoteChatRegex.IsMatch(content)) return 2f;
		return 5f;
	}

	/// <summary>GROUP_NPC 生成时可行走格不足或区域全阻时累加的降级计数。</summary>
	public int GroupNpcShortfallCount { get; private set; }

	/// <summary>
	/// Counts registered group records, including groups whose members were all removed one by one,
	/// since RemoveActor strips members but keeps the record.
	/// </summary>
	public int ActiveGroupCount {
		get {
			return _groups.Count;
		}
	}

	/// <summary>
	/// Counts distinct blocked grid cells, not actors: two actors on one cell count once.
	/// </summary>
	public int ActiveBlockedCellCount {
		get {
			return _activeGridBlocks.Count;
		}
	}

	/// <summary>
	/// Reads the occupant count for a cell on the given grid. It is 0 for a null grid or for a cell
	/// no actor blocks, and cells that were solid before any actor arrived still report their
	/// occupants.
	/// </summary>
	public int GetCellBlockRefCount(AStarGrid2D grid, Vector2I cell) {
		if (grid is null) {
			return 0;
		}

		if (_activeGridBlocks.TryGetValue(new GridBlockKey(grid, cell), out GridBlockEntry entry)) {
			return entry.RefCount;
		}

		return 0;
	}

	/// <summary>
	/// Resolves aliases through GetActor, then reports the cell the actor currently blocks. It
	/// returns false when the actor is unknown, freed, non-blocking or has no recorded cell.
	/// </summary>
	public bool TryGetActorBlockedCell(string actorId, out Vector2I cell) {
		cell = default;
		MovieActorNode actor = GetActor(actorId);
		if (actor is null || !_actorOccupiedBlock.TryGetValue(actor, out GridBlockKey key)) {
			return false;
		}

		cell = key.Cell;
		return true;
	}

	// ------------------------------------------------------------------ layer binding

	public void BindLayers(Node2D ySortLayer, Node2D shadowLayer, AStarGrid2D astarGrid, Rect2I gridRegion, float mapHeightPx = 0f) {
		// Block entries are keyed by grid instance, so switching to a different grid first
		// restores every cell on the old one. Rebinding the same grid keeps existing blocks
		// intact.
		if (!ReferenceEquals(_astarGrid, astarGrid)) {
			ReleaseAllActiveBlocks();
		}
		_ySortLayer = ySortLayer;
		_shadowLayer = shadowLayer;
		_astarGrid = astarGrid;
		_gridRegion = gridRegion;
		_mapHeightPx = mapHeightPx;
	}

	/// <summary>地图切换后刷新共享寻路网格与底层环境切片区域；<paramref name="astarGrid"/> 可为剧本 Grid on 时的同一实例。</summary>
	public void UpdateNavigationGrid(AStarGrid2D astarGrid, Rect2I gridRegion, float mapHeightPx = 0f) {
		// All blocks are released first so the old grid gets its original solidity back before the
		// new grid is adopted. Each live actor is then pointed at the new grid and re-blocks its
		// current cell there, and a non-positive mapHeightPx keeps the previously bound height.
		ReleaseAllActiveBlocks();
		_astarGrid = astarGrid;
		_gridRegion = gridRegion;
		if (mapHeightPx > 0f) {
			_mapHeightPx = mapHeightPx;
		}
		foreach (MovieActorNode actor in _actors.Values) {
			if (GodotObject.IsInstanceValid(actor)) {
				actor.UpdateNavigationGrid(astarGrid, gridRegion, _mapHeightPx);
				SyncActorBlock(actor);
			}
		}
	}

	/// <summary>
	/// Routes the actor's callbacks into the pool's block bookkeeping, so cell changes, release,
	/// self-unmasked pathfinding and blocked-cell checks all use the shared reference counts. The
	/// closing sync claims the actor's starting cell right away.
	/// </summary>
	private void WireActorBlockHooks(MovieActorNode actor) {
		actor.OnBlockCellChanged = SyncActorBlock;
		actor.OnBlockReleased = ReleaseActorBlock;
		actor.RunPathfindWithSelfBlockUnmasked = RunActorPathfindWithSelfUnmasked;
		actor.IsCellBlockedForActor = CheckCellBlockedForActor;
		SyncActorBlock(actor);
	}

	/// <summary>
	/// Answers whether a cell stops this actor. Cells outside the region count as open, as do
	/// walkable cells and any cell when no live grid is bound.
	/// </summary>
	private bool CheckCellBlockedForActor(MovieActorNode actor, Vector2I cell) {
		if (_astarGrid is null || !GodotObject.IsInstanceValid(_astarGrid) || !_gridRegion.HasPoint(cell)) {
			return false;
		}

		if (!_astarGrid.IsPointSolid(cell)) {
			return false;
		}

		// dst(目标格) 验证豁免机制！
		// 如果是演员自己占据的格子，且没有其他的演员叠加在此格，则真实官服允许其原地/邻接停稳！
		if (_actorOccupiedBlock.TryGetValue(actor, out GridBlockKey key)) {
			// Example: actor A alone on cell (5,7), which was walkable before A arrived, has
			// RefCount 1 and OriginalSolid false, so (5,7) is open for A. If actor B also stands
			// there (RefCount 2), or the map itself made the cell solid, the cell stays blocked
			// for A.
			if (ReferenceEquals(key.Grid, _astarGrid) && key.Cell == cell) {
				if (_activeGridBlocks.TryGetValue(key, out GridBlockEntry entry)) {
					if (entry.RefCount == 1 && !entry.OriginalSolid) {
						return false;
					}
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Moves the actor's block to the cell it now stands on. The desired key is empty when the
	/// actor is freed, its BlockType is 0 or less, no grid is bound, the region is empty or the
	/// actor reports no cell. An empty key only releases any old block.
	/// </summary>
	public void SyncActorBlock(MovieActorNode actor) {
		if (actor is null) return;

		GridBlockKey? desiredKey = null;
		if (GodotObject.IsInstanceValid(actor) && actor.BlockType > 0) {
			if (_astarGrid is not null && GodotObject.IsInstanceValid(_astarGrid) && _gridRegion.Size.X > 0 && _gridRegion.Size.Y > 0) {
				if (actor.TryGetUnclampedGridCell() is Vector2I cell) {
					desiredKey = new GridBlockKey(_astarGrid, cell);
				}
			}
		}

		if (_actorOccupiedBlock.TryGetValue(actor, out GridBlockKey currentKey)) {
			// Staying on the same cell returns early, so one actor never adds to a cell's count
			// twice.
			if (desiredKey.HasValue && currentKey.Equals(desiredKey.Value)) {
				return;
			}
			ReleaseActorBlock(actor);
		}

		if (!desiredKey.HasValue) {
			return;
		}

		GridBlockKey newKey = desiredKey.Value;
		// Joining an occupied cell only raises the count. The entry is a class, so incrementing
		// through the TryGetValue result updates the stored entry.
		if (_activeGridBlocks.TryGetValue(newKey, out GridBlockEntry entry)) {
			entry.RefCount++;
		} else {
			// The first occupant records the cell's prior solidity, and only a cell that was
			// walkable is made solid, so map walls are never rewritten. Example: walkable (5,7)
			// gets entry {1, false} and turns solid; an already-solid cell gets {1, true} and is
			// left as it is.
			bool original = newKey.Grid.IsPointSolid(newKey.Cell);
			_activeGridBlocks[newKey] = new GridBlockEntry {
				RefCount = 1,
				OriginalSolid = original,
			};
			if (!original) {
				newKey.Grid.SetPointSolid(newKey.Cell, true);
			}
		}
		_actorOccupiedBlock[actor] = newKey;
	}

	/// <summary>
	/// Drops this actor's share of its cell. When the count reaches 0 the entry is removed and the
	/// cell returns to its recorded solidity, so with two actors on one walkable cell the first
	/// release leaves it solid and the second reopens it. An actor with no block is ignored.
	/// </summary>
	public void ReleaseActorBlock(MovieActorNode actor) {
		if (actor is null || !_actorOccupiedBlock.Remove(actor, out GridBlockKey key)) {
			return;
		}

		if (_activeGridBlocks.TryGetValue(key, out GridBlockEntry entry)) {
			entry.RefCount--;
			if (entry.RefCount <= 0) {
				_activeGridBlocks.Remove(key);
				// The grid may already be freed with its map, and the bookkeeping is still cleared
				// in that case.
				if (GodotObject.IsInstanceValid(key.Grid)) {
					key.Grid.SetPointSolid(key.Cell, entry.OriginalSolid);
				}
			}
		}
	}

	/// <summary>
	/// Releases each actor's block through the normal path, then restores any leftover entries and
	/// empties both tables. Keys are copied to arrays first because each release removes from the
	/// dictionaries being walked.
	/// </summary>
	public void ReleaseAllActiveBlocks() {
		if (_actorOccupiedBlock.Count > 0) {
			foreach (MovieActorNode actor in _actorOccupiedBlock.Keys.ToArray()) {
				ReleaseActorBlock(actor);
			}
		}

		if (_activeGridBlocks.Count > 0) {
			// Any entry still present here has lost its occupant records; restoring the stored
			// original solidity puts the grid back as it was.
			foreach (KeyValuePair<GridBlockKey, GridBlockEntry> kvp in _activeGridBlocks.ToArray()) {
				if (GodotObject.IsInstanceValid(kvp.Key.Grid)) {
					kvp.Key.Grid.SetPointSolid(kvp.Key.Cell, kvp.Value.OriginalSolid);
				}
			}
			_activeGridBlocks.Clear();
		}
		_actorOccupiedBlock.Clear();
	}

	/// <summary>
	/// Runs the supplied pathfinder with the actor's own cell made walkable for the duration, since
	/// a solid start cell would keep A* from leaving it. Unmasking only happens when the actor
	/// alone blocks a cell that was walkable before; shared or originally solid cells are searched
	/// as they are.
	/// </summary>
	private Vector2[] RunActorPathfindWithSelfUnmasked(MovieActorNode actor, Func<Vector2[]> pathfinder) {
		if (actor is null || pathfinder is null) {
			return null;
		}

		if (_actorOccupiedBlock.TryGetValue(actor, out GridBlockKey key) &&
			_activeGridBlocks.TryGetValue(key, out GridBlockEntry entry) &&
			entry.RefCount == 1 &&
			!entry.OriginalSolid &&
			GodotObject.IsInstanceValid(key.Grid)) {
			key.Grid.SetPointSolid(key.Cell, false);
			try {
				return pathfinder();
			} finally {
				// The cell is made solid again only if its entry still exists. If the pathfinder
				// released the block meanwhile, ReleaseActorBlock has already restored the cell
				// and must not be overridden. The finally block also runs when the pathfinder
				// throws.
				if (GodotObject.IsInstanceValid(key.Grid) && _activeGridBlocks.TryGetValue(key, out GridBlockEntry cur) && cur.RefCount > 0) {
					key.Grid.SetPointSolid(key.Cell, true);
				}
			}
		}

		return pathfinder();
	}

	// ------------------------------------------------------------------ HERO / CREATE

	/// <summary>角色克隆 CREATE / HERO LINEUP 单人：按 <see cref="MovieHeroCloneSpec"/> 生成主角替身；
	/// 未指定的名字、外观、位置与朝向回退到当前队长。</summary>
	public MovieActorNode SpawnHeroClone(string actorId, MovieHeroCloneSpec spec = null, bool ignoreIfExists = false) {
		// A blank id becomes the fixed fallback id, so repeated anonymous hero creates replace one
		// another.
		string id = string.IsNullOrWhiteSpace(actorId) ? "hero_clone" : actorId.Trim();
		if (ignoreIfExists && _actors.TryGetValue(id, out MovieActorNode exists) && GodotObject.IsInstanceValid(exists)) {
			GameLog.I($"[MovieActorPool] 忽略重复 PLAYER/HERO CREATE actorId='{id}'（保留现有主角替身 '{exists.DisplayName}' pos={exists.GlobalPosition}）");
			return exists;
		}
		// Replaces any actor under this id. RemoveActor also resolves aliases, so an id registered
		// as an alias removes the slot actor it points at.
		RemoveActor(id);

		if (_ySortLayer is null || !GodotObject.IsInstanceValid(_ySortLayer)) {
			throw new InvalidOperationException("MovieActorPool 未绑定有效 MovieYSortLayer，无法生成主角替身。");
		}

		// Stored party data supplies name, title, model and shape. The live leader entity, when
		// present, wins for wardrobe, model key, entity key and position.
		CharacterDto leader = ResolveLeaderCharacter();
		CharacterEntity liveLeader = PartyManager.Instance?.Leader ?? Player.Instance;

		string name = !string.IsNullOrWhiteSpace(spec?.Name) ? spec.Name
			: (!string.IsNullOrWhiteSpace(leader?.Name) ? leader.Name : "少侠");
		string title = spec?.Title ?? (leader is not null ? DORSAREN.Net.TitleNetClient.ResolveDisplayTitle(leader) : string.Empty);
		string wardrobeJson = string.IsNullOrWhiteSpace(spec?.WardrobeJson)
			? (liveLeader?.CurrentWardrobeJson ?? leader?.OfficialWardrobeJson ?? "{}")
			: spec.WardrobeJson;
		// Each appearance field falls back from the spec to the live leader or stored leader, then
		// to a built-in default. Example: with no spec model and no live model key, a stored model
		// M yields M plus the normal suffix; with nothing at all the built-in default key is used.
		string heroModelKey = !string.IsNullOrWhiteSpace(spec?.ModelKey)
			? spec.ModelKey
			: (!string.IsNullOrEmpty(liveLeader?.ModelKey)
				? liveLeader.ModelKey
				: (!string.IsNullOrEmpty(leader?.Model) ? leader.Model + "_普通" : "逍遥生_普通"));
		string heroEntityKey = !string.IsNullOrWhiteSpace(spec?.EntityKey)
			? spec.EntityKey
			: (liveLeader?.EntityKey ?? (leader is not null ? leader.ModelView?.EntityKey ?? $"char:{leader.Id}" : null));
		// Shape id comes from the spec, then the stored leader's model view, then parsing the
		// model key. Math.Max keeps it at 1 or more when parsing finds nothing and returns 0.
		int heroShapeId = spec?.ShapeId is > 0
			? spec.ShapeId.Value
			: (leader?.ModelView?.ShapeId is > 0 ? leader.ModelView.ShapeId : Math.Max(1, TryResolveHeroShapeIdFromModelKey(heroModelKey)));
		float mapHeight = spec is not null && spec.MapHeightPx > 0f ? spec.MapHeightPx : _mapHeightPx;
		Vector2 worldPos;
		// Position priority is an explicit world position, then client pixels (both needed), then
		// the tile (both non-negative), then the party leader node, then the live leader, then the
		// origin.
		if (spec?.WorldPosition is { } worldPosition) {
			worldPos = worldPosition;
		} else if (spec is { ClientX: not null, ClientY: not null }) {
			worldPos = new Vector2(spec.ClientX.Value, spec.ClientY.Value);
		} else if (spec is not null && spec.TileX >= 0 && spec.TileY >= 0) {
			(int px, int py) = MovieScriptConstants.OfficialTileToWorldPixel(spec.TileX, spec.TileY, mapHeight);
			worldPos = new Vector2(px, py);
		} else if (PartyLeader.Instance is not null && GodotObject.IsInstanceValid(PartyLeader.Instance)) {
			worldPos = PartyLeader.Instance.GlobalPosition;
		} else if (liveLeader is not null && GodotObject.IsInstanceValid(liveLeader)) {
			worldPos = liveLeader.GlobalPosition;
		} else {
			worldPos = Vector2.Zero;
		}

		int directionVersion = spec?.DirectionVersion ?? 1;
		int dir8;
		// Facing priority is an explicit dir8, then the script direction converted with the spec's
		// direction version (1 without a spec), then the party leader's facing, then 0.
		if (spec?.Dir8 is >= 0) {
			dir8 = spec.Dir8;
		} else if (spec?.OfficialDir is >= 0) {
			dir8 = MovieScriptConstants.ResolveWasDirection8(spec.OfficialDir, isPlayerOrChar: true, version: directionVersion);
		} else if (PartyLeader.Instance is not null && GodotObject.IsInstanceValid(PartyLeader.Instance)) {
			dir8 = PartyLeader.Instance.FacingDir;
		} else {
			dir8 = 0;
		}

		string[] candidates = BuildHeroCandidateKeys(heroEntityKey, leader, heroModelKey, heroShapeId);
		// Explicit dye bands win. Otherwise ColorStr is parsed, and the bands are kept only when
		// at least one is non-zero.
		float[] dyeBands = spec?.DyeBands ?? TryParseNonZeroColorBands(spec?.ColorStr);

		MovieActorNode actor = new MovieActorNode { Name = "MovieHero_" + id };
		// The node enters the Y-sort layer before Initialize runs. Registration and block wiring
		// follow Initialize, so the first SyncActorBlock reads the position Initialize set.
		_ySortLayer.AddChild(actor);
		// Hero/Party 克隆体强制传入 isPlayerOrChar=true 及 requestedShapeId，彻底去污染兽类回退；状态同步 required=true 拦截。
		actor.Initialize(id, true, name, title, candidates, _shadowLayer, _astarGrid, _gridRegion, worldPos, dir8, wardrobeJson, dyeBands, isHeroClone: spec?.IsHuasheng ?? false, allowPlaceholder: true, mapHeightPx: mapHeight, directionVersion: directionVersion, rideShape: spec?.RideShape ?? 0, colorStr: spec?.ColorStr, bubbleBox: spec?.BubbleBox, isPlayerOrChar: true, requestedShapeId: heroShapeId, colorDyeGrey: spec?.Grey ?? 0, avt5: spec?.Avt5, avatarSpec: spec?.Avatar, npcDesc: spec?.Desc, rideDesc: spec?.RideDesc, xuanKa: spec?.XuanKa, version: spec?.Version ?? 0, blockType: spec?.BlockType ?? 0, nsColor: spec?.NSColor, isOptional: spec?.Optional ?? false);

		_actors[id] = actor;
		WireActorBlockHooks(actor);
		return actor;
	}

	/// <summary>按当前队长刷新池内主角克隆体外观（候选模型、名字、坐骑、朝向、Avt5 覆盖）。</summary>
	public bool RestoreHeroAppearance(string actorId, int? rideShape = null, int? officialDir = null, string avt5Override = null) {
		// Looks the actor up with alias resolution and re-derives candidates, name and shape from
		// the current leader, then hands them to the node with the optional ride, direction and
		// avatar overrides. Candidates are null when no entity key, model key or shape is found, a
		// shape of 0 is passed as null, and false means only that the actor is missing.
		MovieActorNode actor = GetActor(actorId);
		if (actor is null) return false;

		CharacterDto leader = ResolveLeaderCharacter();
		CharacterEntity liveLeader = PartyManager.Instance?.Leader ?? Player.Instance;
		string liveModelKey = !string.IsNullOrEmpty(liveLeader?.ModelKey)
			? liveLeader.ModelKey
			: (!string.IsNullOrEmpty(leader?.Model) ? leader.Model + "_普通" : null);
		string liveEntityKey = liveLeader?.EntityKey ?? (leader is not null ? leader.ModelView?.EntityKey ?? $"char:{leader.Id}" : null);
		int resolvedShapeId = leader?.ModelView?.ShapeId is > 0 ? leader.ModelView.ShapeId : TryResolveHeroShapeIdFromModelKey(liveModelKey);

		string cleanName = !string.IsNullOrWhiteSpace(leader?.Name) ? leader.Name.Trim() : null;
		string[] candidateKeys = !string.IsNullOrWhiteSpace(liveEntityKey) || !string.IsNullOrWhiteSpace(liveModelKey) || resolvedShapeId > 0 ? BuildHeroCandidateKeys(liveEntityKey, leader, liveModelKey, resolvedShapeId) : null;

		actor.RestoreHeroAppearance(candidateKeys, cleanName, liveColorStr: null, liveDyeBands: null, rideShape, officialDir, avt5Override, resolvedShapeId > 0 ? resolvedShapeId : null);
		return true;
	}

	/// <summary>QUICK_CREATE 真新建路径——最小 dto 画布完成可发现 NPC/玩家克隆体 spawn。</summary>
	public MovieActorNode SpawnQuickCharSlot(int index, string actorId, MovieHeroCloneSpec spec = null, IReadOnlyList<MoviePartyMemberSnapshot> partySnapshots = null, bool ignoreIfExists = true) {
		// This check runs before any lookup, so even reusing an existing actor needs a bound
		// layer.
		if (_ySortLayer is null || !GodotObject.IsInstanceValid(_ySortLayer)) {
			throw new InvalidOperationException("MovieActorPool 未绑定有效 MovieYSortLayer，无法执行 QUICK_CREATE。");
		}

		// Negative and too-large indices collapse into 0..4: -3 becomes 0 and 9 becomes 4. The
		// canonical id follows the clamped slot.
		int slot = Math.Clamp(index < 0 ? 0 : index, 0, MaxPartyLineupSlots - 1);
		string officialSlotActorId = GetPartySlotActorId(slot);
		string id = string.IsNullOrWhiteSpace(actorId) ? officialSlotActorId : actorId.Trim();
		spec ??= new MovieHeroCloneSpec();

		// 池内已存在同名演员时直接复用。
		if (ignoreIfExists && _actors.TryGetValue(id, out MovieActorNode exists) && GodotObject.IsInstanceValid(exists)) {
			return exists;
		}
		// 自定义 ID 与槽位 ID 不同且已登记时先移除，为槽位克隆体让路。
		if (!string.Equals(id, officialSlotActorId, StringComparison.Ordinal) && _actors.ContainsKey(id)) {
			// A custom id registered directly as its own actor is removed so that the id can
			// become an alias of the slot clone.
			RemoveActor(id);
		}

		// A positive spec height wins over the bound map height for tile conversion.
		float mapHeight = spec.MapHeightPx > 0f ? spec.MapHeightPx : _mapHeightPx;
		// An existing slot clone is not rebuilt. Only the fields the spec sets are applied:
		// position by the same priority as spawning, facing, mount, bubble style and colour. The
		// custom id is then aliased to the clone.
		MovieActorNode existingSlotActor = GetActor(officialSlotActorId);
		if (existingSlotActor is not null) {
			if (spec.WorldPosition is { } worldPosition) {
				existingSlotActor.TeleportToWorld(worldPosition);
			} else if (spec is { ClientX: not null, ClientY: not null }) {
				existingSlotActor.TeleportToWorld(new Vector2(spec.ClientX.Value, spec.ClientY.Value));
			} else if (spec.TileX >= 0 && spec.TileY >= 0) {
				existingSlotActor.TeleportToTile(spec.TileX, spec.TileY, mapHeight);
			}

			if (spec.Dir8 >= 0) {
				existingSlotActor.SetFacingDir8(spec.Dir8);
			} else if (spec.OfficialDir >= 0) {
				existingSlotActor.SetDirectionOfficial(spec.OfficialDir, isPlayerOrChar: true, spec.DirectionVersion);
			}
			if (spec.RideShape > 0) {
				existingSlotActor.SetMountShape(spec.RideShape);
			}
			if (!string.IsNullOrWhiteSpace(spec.BubbleBox)) {
				existingSlotActor.SetDefaultBubbleStyle(spec.BubbleBox);
			}
			if (!string.IsNullOrWhiteSpace(spec.ColorStr)) {
				existingSlotActor.SetColorStr(spec.ColorStr);
			}
			RegisterQuickCharAlias(id, officialSlotActorId, slot);
			return existingSlotActor;
		}

		// The supplied snapshots are used when any are non-null; otherwise the party is built from
		// the client store.
		List<MoviePartyMemberSnapshot> partyMembers = ResolvePartySnapshotsForLineup(partySnapshots, null);
		MoviePartyMemberSnapshot member = partyMembers.FirstOrDefault(m => m.SlotIndex == slot);
		// A missing member in slot 0 falls through to a plain hero clone built from the caller's
		// spec. A missing member in a later slot is skipped when Optional and otherwise filled
		// with a guest clone.
		if (member is null && slot > 0) {
			if (spec.Optional) {
				GameLog.D($"[MovieActorPool·QuickCreate] 跳过 Optional 缺位槽 slot={slot} id={id} partyCount={partyMembers.Count}");
				return null;
			}

			// Guest defaults are a numbered placeholder name from the slot and shape 2. Shape 2
			// also gets a built-in model key when the spec has none, and Optional is forced false
			// on the copy.
			string guestName = !string.IsNullOrWhiteSpace(spec.Name) ? spec.Name : $"酱油玩家{slot:D2}";
			int guestShapeId = spec.ShapeId is > 0 ? spec.ShapeId.Value : 2;
			MovieHeroCloneSpec guestSpec = new() {
				Name = guestName, Title = spec.Title,
				ModelKey = !string.IsNullOrWhiteSpace(spec.ModelKey) ? spec.ModelKey : (guestShapeId == 2 ? "剑侠客_普通" : null),
				EntityKey = spec.EntityKey, ShapeId = guestShapeId,
				TileX = spec.TileX, TileY = spec.TileY, ClientX = spec.ClientX, ClientY = spec.ClientY, WorldPosition = spec.WorldPosition,
				Dir8 = spec.Dir8, OfficialDir = spec.OfficialDir, DirectionVersion = spec.DirectionVersion,
				RideShape = spec.RideShape, ColorStr = spec.ColorStr, BubbleBox = spec.BubbleBox, WardrobeJson = spec.WardrobeJson,
				DyeBands = spec.DyeBands, IsHuasheng = spec.IsHuasheng, MapHeightPx = mapHeight, Grey = spec.Grey,
				Avatar = spec.Avatar, Avt5 = spec.Avt5, Desc = spec.Desc, RideDesc = spec.RideDesc,
				XuanKa = spec.XuanKa, Version = spec.Version, BlockType = spec.BlockType, NSColor = spec.NSColor, Optional = false
			};
			// 退而求其次以主角克隆体实装
			MovieActorNode fallbackHero = SpawnHeroClone(officialSlotActorId, guestSpec);
			RegisterQuickCharAlias(id, officialSlotActorId, slot);
			return fallbackHero;
		}

		// 调用方未指定模型、实体与 ShapeId 时，以队伍快照承载的本角色字段构建克隆规格。
		MovieHeroCloneSpec memberSpec = spec;
		// Member data replaces the spec only when the caller gave no model key, entity key or
		// shape id. The entity key falls back from the view key to char:RoleId to npc:ShapeId, and
		// a missing shape becomes 1. Ride, wardrobe and dye come from the member only where the
		// spec leaves them unset.
		if (member is not null && string.IsNullOrWhiteSpace(spec.ModelKey) && string.IsNullOrWhiteSpace(spec.EntityKey) && !spec.ShapeId.HasValue) {
			memberSpec = new MovieHeroCloneSpec {
				Name = !string.IsNullOrWhiteSpace(spec.Name) ? spec.Name : member.DisplayName,
				Title = spec.Title,
				ModelKey = member.ModelKey,
				EntityKey = !string.IsNullOrWhiteSpace(member.ActorViewKey) ? member.ActorViewKey
					: (!string.IsNullOrWhiteSpace(member.RoleId) ? "char:" + member.RoleId
					: (member.ShapeId > 0 ? $"npc:{member.ShapeId}" : null)),
				ShapeId = member.ShapeId > 0 ? member.ShapeId : 1,
				TileX = spec.TileX, TileY = spec.TileY,
				ClientX = spec.ClientX, ClientY = spec.ClientY, WorldPosition = spec.WorldPosition,
				Dir8 = spec.Dir8, OfficialDir = spec.OfficialDir, DirectionVersion = spec.DirectionVersion,
				RideShape = spec.RideShape > 0 ? spec.RideShape : member.RideShape,
				ColorStr = spec.ColorStr, BubbleBox = spec.BubbleBox,
				WardrobeJson = !string.IsNullOrWhiteSpace(spec.WardrobeJson) ? spec.WardrobeJson : member.WardrobeJson,
				DyeBands = spec.DyeBands ?? member.DyeBands ?? TryParseNonZeroColorBands(member.ClothDye),
				IsHuasheng = spec.IsHuasheng, MapHeightPx = mapHeight,
				Grey = spec.Grey, Avatar = spec.Avatar, Avt5 = spec.Avt5, Desc = spec.Desc, RideDesc = spec.RideDesc,
				XuanKa = spec.XuanKa, Version = spec.Version, BlockType = spec.BlockType, NSColor = spec.NSColor,
				Optional = spec.Optional
			};
		}
		// Every spawning branch uses the canonical slot id and aliases the caller's id to it, so
		// later commands may use either id.
		MovieActorNode spawnedMember = SpawnHeroClone(officialSlotActorId, memberSpec);
		RegisterQuickCharAlias(id, officialSlotActorId, slot);
		return spawnedMember;
	}

	/// <summary>QUICK_CREATE 的 Try 形式：生成（或复用）槽位克隆体，Optional 缺位时返回 false。</summary>
	public bool TrySpawnQuickCharSlot(int index, string actorId, MovieHeroCloneSpec spec, IReadOnlyList<MoviePartyMemberSnapshot> partySnapshots, out MovieActorNode spawned) {
		// Always reuses an existing actor. False means Optional skipped an empty slot.
		spawned = SpawnQuickCharSlot(index, actorId, spec, partySnapshots, ignoreIfExists: true);
		return spawned is not null;
	}

	private void RegisterQuickCharAlias(string aliasId, string canonicalId, int slot) {
		// A slot mapping is stored for every alias, including the canonical id itself, but only
		// ids that differ from the canonical one enter the alias table. Example: alias 'friend' on
		// slot 2 maps 'friend' to 2 and to Script_Party_2.
		if (string.IsNullOrWhiteSpace(aliasId)) return;
		_quickCharIndexByActorId[aliasId] = slot;
		if (!string.Equals(aliasId, canonicalId, StringComparison.Ordinal)) {
			_actorAliases[aliasId] = canonicalId;
		}
	}

	// ------------------------------------------------------------------ NPC / CREATE

	/// <summary>NPC CREATE：按 <see cref="MovieNpcSpawnSpec"/> 生成剧本 NPC。</summary>
	public MovieActorNode SpawnNpc(string actorId, MovieNpcSpawnSpec spec, bool ignoreIfExists = false) {
		// A blank id becomes a fresh GUID-based id, so anonymous NPCs never replace one another.
		if (spec is null) throw new ArgumentNullException(nameof(spec));

		string id = string.IsNullOrWhiteSpace(actorId) ? ("npc_" + Guid.NewGuid().ToString("N")) : actorId.Trim();
		if (ignoreIfExists && _actors.TryGetValue(id, out MovieActorNode exists) && GodotObject.IsInstanceValid(exists)) {
			GameLog.I($"[MovieActorPool] 忽略重复 CREATE actorId='{id}'（保留现有演员 '{exists.DisplayName}' pos={exists.GlobalPosition}，忽略新名='{spec.Name}'）");
			return exists;
		}
		RemoveActor(id);

		if (_ySortLayer is null || !GodotObject.IsInstanceValid(_ySortLayer)) {
			throw new InvalidOperationException("MovieActorPool 未绑定有效 MovieYSortLayer，无法生成剧本 NPC。");
		}

		// 世界坐标优先级：WorldPosition > ClientX/ClientY > TILE。
		Vector2 worldPos;
		// Unlike hero clones, an NPC with no world or client position always uses its tile, even a
		// negative one.
		float mapHeight = spec.MapHeightPx > 0f ? spec.MapHeightPx : _mapHeightPx;
		if (spec.WorldPosition is { } worldPosition) {
			worldPos = worldPosition;
		} else if (spec.ClientX is not null && spec.ClientY is not null) {
			worldPos = new Vector2(spec.ClientX.Value, spec.ClientY.Value);
		} else {
			(int px, int py) = MovieScriptConstants.OfficialTileToWorldPixel(spec.TileX, spec.TileY, mapHeight);
			worldPos = new Vector2(px, py);
		}

		// 官服 DIR 采用 1..8 方向序号；规范化为左手系整数 dir8
		int dir8;
		// An explicit dir8 wins; otherwise the script direction is converted using the spec's
		// player flag and direction version, and 0 is the last fallback.
		if (spec.Dir8 >= 0) {
			dir8 = spec.Dir8;
		} else if (spec.OfficialDir >= 0) {
			dir8 = MovieScriptConstants.ResolveWasDirection8(spec.OfficialDir, spec.IsPlayerOrChar, spec.DirectionVersion);
		} else {
			dir8 = 0;
		}

		// A shape of 0 or less with no model and no entity key becomes 1 only for player or
		// character types. Other NPCs keep the non-positive shape and rely on their candidates or
		// a placeholder.
		int npcShapeId = spec.Shape;
		if (npcShapeId <= 0 && spec.IsPlayerOrChar && string.IsNullOrWhiteSpace(spec.ModelKey) && string.IsNullOrWhiteSpace(spec.EntityKey)) {
			npcShapeId = 1; // 玩家/角色型 CREATE 未给出外观时缺省为 1
		}
		string[] candidates = BuildNpcCandidateKeys(spec.EntityKey, spec.ModelKey, npcShapeId, spec.SceneId);
		float[] dyeBands = spec.DyeBands ?? TryParseNonZeroColorBands(spec.ColorStr);

		MovieActorNode actor = new MovieActorNode { Name = "MovieNpc_" + id };
		_ySortLayer.AddChild(actor);
		// NPCs start with an empty wardrobe object and no avatar override. AllowPlaceholder comes
		// from the spec rather than being forced on.
		actor.Initialize(id, false, spec.Name ?? string.Empty, spec.Title ?? string.Empty, candidates, _shadowLayer, _astarGrid, _gridRegion, worldPos, dir8, wardrobeJson: "{}", dyeBands,
			isHeroClone: false, allowPlaceholder: spec.AllowPlaceholder, mapHeightPx: mapHeight, directionVersion: spec.DirectionVersion, rideShape: spec.RideShape, colorStr: spec.ColorStr,
			bubbleBox: spec.BubbleBox, isPlayerOrChar: spec.IsPlayerOrChar, requestedShapeId: npcShapeId,
			colorDyeGrey: spec.Grey, avt5: null, avatarSpec: spec.Avatar, npcDesc: spec.Desc, rideDesc: spec.RideDesc,
			xuanKa: spec.XuanKa, version: spec.Version, blockType: spec.BlockType, nsColor: spec.NSColor, isOptional: spec.Optional);

		_actors[id] = actor;
		WireActorBlockHooks(actor);
		return actor;
	}

	/// <summary>按 actorId 取池内演员；不存在返回 null。
	/// 解析 actorId 时也命中别名与 _quickCharIndexByActorId，使 PLAYER DELETE 命中同槽位 Party ID。</summary>
	public MovieActorNode GetActor(string actorId) {
		// Direct registration wins. A freed node under the direct id falls through to alias
		// resolution instead of being returned.
		if (string.IsNullOrWhiteSpace(actorId)) return null;
		string key = actorId.Trim();
		if (_actors.TryGetValue(key, out MovieActorNode node) && GodotObject.IsInstanceValid(node)) {
			return node;
		}

		// The alias table is tried first, then the quick-create slot index, which maps an id bound
		// to slot 3 onto Script_Party_3.
		string canonicalKey = ResolveCanonicalActorKey(key);
		if (!string.Equals(canonicalKey, key, StringComparison.Ordinal)
			&& _actors.TryGetValue(canonicalKey, out MovieActorNode canonicalNode)) {
			return GodotObject.IsInstanceValid(canonicalNode) ? canonicalNode : null;
		}
		return null;
	}

	public bool RemoveActor(string actorId) {
		if (string.IsNullOrWhiteSpace(actorId)) return false;
		string key = actorId.Trim();
		// Alias resolution runs only when the id is not registered directly, so a direct id is
		// never redirected.
		string canonicalKey = _actors.ContainsKey(key) ? key : ResolveCanonicalActorKey(key);
		if (!_actors.TryGetValue(canonicalKey, out MovieActorNode node)) {
			// Unknown ids still lose any alias or slot entry under that name, which clears
			// dangling aliases.
			_actorAliases.Remove(key);
			_quickCharIndexByActorId.Remove(key);
			return false;
		}
		_actors.Remove(canonicalKey);
		// Every alias and slot mapping that resolves to the removed id is dropped with it.
		RemoveAliasesForCanonical(canonicalKey, key);
		// 同时从群体关系表里把该成员剥离
		foreach (GroupNpcEntry entry in _groups.Values) entry.MemberActorIds.Remove(canonicalKey);
		// The block is released before Destroy so the cell is restored through the pool's own
		// counts, and the strip from every group list just above keeps groups from listing dead
		// ids.
		ReleaseActorBlock(node);
		if (GodotObject.IsInstanceValid(node)) node.Destroy();
		return true;
	}

	private string ResolveCanonicalActorKey(string key) {
		// Blank alias targets are ignored. A key that is neither an alias nor a quick-create id
		// resolves to itself.
		if (_actorAliases.TryGetValue(key, out string canonical) && !string.IsNullOrWhiteSpace(canonical)) {
			return canonical;
		}
		if (_quickCharIndexByActorId.TryGetValue(key, out int index)) {
			return GetPartySlotActorId(index);
		}
		return key;
	}

	private void RemoveAliasesForCanonical(string canonicalKey, string directKey) {
		// Four kinds of entry are removed: the direct key's alias and slot, the canonical id's own
		// slot, every alias that targets the canonical id, and every quick-create id whose slot
		// maps to it. ToArray copies the matches before the dictionaries are changed.
		_actorAliases.Remove(directKey);
		_quickCharIndexByActorId.Remove(directKey);
		_quickCharIndexByActorId.Remove(canonicalKey);
		foreach (string alias in _actorAliases.Where(a => string.Equals(a.Value, canonicalKey, StringComparison.Ordinal)).Select(a => a.Key).ToArray()) {
			_actorAliases.Remove(alias);
			_quickCharIndexByActorId.Remove(alias);
		}
		foreach (string alias in _quickCharIndexByActorId.Where(a => string.Equals(GetPartySlotActorId(a.Value), canonicalKey, StringComparison.Ordinal)).Select(a => a.Key).ToArray()) {
			_quickCharIndexByActorId.Remove(alias);
		}
	}

	/// <summary>销毁池内全部演员与群体登记（剧本终止 / 测试 reset 时调用），并清空别名表与占用格。</summary>
	public void ClearAll() {
		// Blocks are released before any node is destroyed, while every actor is still in the
		// occupancy index.
		ReleaseAllActiveBlocks();
		_groups.Clear();
		_quickCharIndexByActorId.Clear();
		_actorAliases.Clear();
		if (_actors.Count == 0) return;
		// The actor table is copied and emptied before Destroy, so the pool holds no reference to
		// a node that is being torn down.
		MovieActorNode[] nodes = _actors.Values.ToArray();
		_actors.Clear();
		foreach (MovieActorNode n in nodes) {
			if (GodotObject.IsInstanceValid(n)) n.Destroy();
		}
		// A second pass after destruction leaves both block tables empty even if anything was
		// registered during teardown.
		ReleaseAllActiveBlocks();
	}

	/// <summary>把单个演员移动到队形槽位；演员不存在时按队伍快照生成该槽位克隆体。</summary>
	public MovieActorNode MoveActorToLineupSlot(string actorId, int slotIndex, int anchorTileX, int anchorTileY, int officialDir = 0, int lineupType = 0, float moveSpeedPxPerSec = 180f, float? mapHeightPx = null, bool useAStar = true, IReadOnlyList<MoviePartyMemberSnapshot> partySnapshots = null, string heroNameOverride = null) {
		if (_ySortLayer is null || !GodotObject.IsInstanceValid(_ySortLayer)) {
			throw new InvalidOperationException("MovieActorPool 未绑定有效 MovieYSortLayer，无法执行 LINEUP。");
		}

		// Slot and map height are normalised the same way as in SpawnPartyLineup, so both paths
		// target the same pixel.
		int normalizedSlot = Math.Clamp(slotIndex < 0 ? 0 : slotIndex, 0, MaxPartyLineupSlots - 1);
		float mapHeight = mapHeightPx.HasValue && mapHeightPx.Value > 0f ? mapHeightPx.Value : _mapHeightPx;

		(int ax, int ay) = MovieScriptConstants.OfficialTileToWorldPixel(anchorTileX, anchorTileY, mapHeight);
		Vector2 anchorWorld = new Vector2(ax, ay);
		// The target is the anchor tile's pixel plus the formation offset, clamped to the grid's
		// pixel bounds. Example: anchor pixel (400,300) with slot offset (20,-15) gives (420,285)
		// before clamping.
		Vector2 slotOffset = GetLineupSlotOffsetPx(lineupType, normalizedSlot);
		Vector2 targetWorld = ClampWorldToGridBounds(anchorWorld + slotOffset);

		// 优先按 actorId（含别名）匹配；未匹配时回退官服队伍槽位 ID
		MovieActorNode actor = !string.IsNullOrWhiteSpace(actorId) ? GetActor(actorId) : null;
		// When the given id resolves to nothing, the canonical slot id is tried.
		if (actor is null) {
			string officialSlotId = GetPartySlotActorId(normalizedSlot);
			actor = GetActor(officialSlotId);
		}
		// Speeds of 1 px/s or less are replaced by 180.
		float speed = moveSpeedPxPerSec > 1f ? moveSpeedPxPerSec : 180f;
		if (actor is not null) {
			actor.MoveToWorld(targetWorld, speed, useAStar);
			// The end-of-move facing is queued. When the move did not start, because the actor
			// already stands there or no path was found, the facing is applied at once.
			actor.SetMoveEndOfficialDir(officialDir, isPlayerOrChar: true, directionVersion: 1);
			if (!actor.IsMoving) {
				actor.SetDirectionOfficial(officialDir, isPlayerOrChar: true, directionVersion: 1);
			}
			return actor;
		}

		// Only the requested slot is spawned, and singleActorId is left out: passing it would
		// route SpawnPartyLineup straight back into this method.
		IReadOnlyList<MovieActorNode> spawned = SpawnPartyLineup(
			partySnapshots,
			anchorTileX,
			anchorTileY,
			officialDir,
			lineupType,
			moveSpeedPxPerSec: speed,
			moveToSlot: true,
			mapHeightPx: mapHeight,
			heroNameOverride,
			onlySlotIndex: normalizedSlot);
		if (spawned.Count > 0) {
			MovieActorNode result = spawned[0];
			// A caller id that differs from the spawned slot id becomes an alias, so the script
			// can keep using its own name.
			if (!string.IsNullOrWhiteSpace(actorId) && !string.Equals(actorId.Trim(), result.ActorId, StringComparison.Ordinal)) {
				RegisterQuickCharAlias(actorId.Trim(), result.ActorId, normalizedSlot);
			}
			return result;
		}
		return null;
	}

	/// <summary>PLAYER LINEUP：按队伍快照为每个槽位生成（或复用）Script_Hero / Script_Party_N 克隆体，
	/// 摆到以锚点 tile 为基准的队形位置；<paramref name="moveToSlot"/> 时已存在的成员走到槽位。
	/// 同时给出 <paramref name="singleActorId"/> 与 <paramref name="onlySlotIndex"/> 时只处理该演员。</summary>
	public IReadOnlyList<MovieActorNode> SpawnPartyLineup(
		IReadOnlyList<MoviePartyMemberSnapshot> partySnapshots,
		int anchorTileX,
		int anchorTileY,
		int officialDir = 0,
		int lineupType = 0,
		float moveSpeedPxPerSec = 0f,
		bool moveToSlot = false,
		float? mapHeightPx = null,
		string heroNameOverride = null,
		int? onlySlotIndex = null,
		string singleActorId = null) {
		// Throws before any work, even for calls that would only move existing actors.
		if (_ySortLayer is null || !GodotObject.IsInstanceValid(_ySortLayer)) {
			throw new InvalidOperationException("MovieActorPool 未绑定有效 MovieYSortLayer，无法执行 PLAYER LINEUP。");
		}
		// With both an actor id and a slot, the call becomes a single-actor move or spawn through
		// MoveActorToLineupSlot and returns at most one node.
		if (!string.IsNullOrWhiteSpace(singleActorId) && onlySlotIndex.HasValue) {
			MovieActorNode single = MoveActorToLineupSlot(singleActorId, onlySlotIndex.Value, anchorTileX, anchorTileY, officialDir, lineupType, moveSpeedPxPerSec > 1f ? moveSpeedPxPerSec : 180f, mapHeightPx, true, partySnapshots, heroNameOverride);
			if (single is null) {
				return Array.Empty<MovieActorNode>();
			}
			return new[] { single };
		}
		float mapHeight = mapHeightPx.HasValue && mapHeightPx.Value > 0f ? mapHeightPx.Value : _mapHeightPx;

		(int ax, int ay) = MovieScriptConstants.OfficialTileToWorldPixel(anchorTileX, anchorTileY, mapHeight);
		Vector2 anchorWorld = new Vector2(ax, ay);
		// Every newly spawned or teleported member faces the anchor direction, converted once with
		// direction version 1.
		int anchorWasDir8 = MovieScriptConstants.ResolveWasDirection8(officialDir, isPlayerOrChar: true, version: 1);

		// Provided snapshots are de-duplicated per clamped slot; without them the party comes from
		// the client store.
		List<MoviePartyMemberSnapshot> partyMembers = ResolvePartySnapshotsForLineup(partySnapshots, heroNameOverride);
		List<MovieActorNode> spawned = new(partyMembers.Count);
		foreach (MoviePartyMemberSnapshot member in partyMembers) {
			int normalizedSlot = Math.Clamp(member.SlotIndex, 0, MaxPartyLineupSlots - 1);

			// With onlySlotIndex set, every other slot is skipped. Both sides are clamped, so a
			// requested 7 matches slot 4.
			if (onlySlotIndex.HasValue && normalizedSlot != Math.Clamp(onlySlotIndex.Value, 0, MaxPartyLineupSlots - 1)) {
				continue;
			}

			string actorId = GetPartySlotActorId(normalizedSlot);
			Vector2 slotOffset = GetLineupSlotOffsetPx(lineupType, normalizedSlot);
			Vector2 targetWorld = ClampWorldToGridBounds(anchorWorld + slotOffset);

			MovieActorNode existing = GetActor(actorId);
			if (existing is not null) {
				// A mount is only added, never replaced: an actor that already has one keeps it.
				if (member.RideShape > 0 && existing.MountShapeId == 0) {
					existing.SetMountShape(member.RideShape);
				}
				// Walking needs moveToSlot, a speed above 1 and more than 1 px to cover. Otherwise
				// the member snaps to the slot and turns to the anchor facing, while a walking
				// member keeps its current facing here.
				if (moveToSlot && moveSpeedPxPerSec > 1f && existing.GlobalPosition.DistanceTo(targetWorld) > 1f) {
					existing.MoveToWorld(targetWorld, moveSpeedPxPerSec, useAStar: true);
				} else {
					existing.TeleportToWorld(targetWorld);
					existing.SetFacingDir8(anchorWasDir8);
				}
				spawned.Add(existing);
				continue;
			}

			// The snapshot name wins. Slot 0 then uses the override or the leader's name, and
			// other slots get a numbered teammate label using slot+1.
			string name = !string.IsNullOrWhiteSpace(member.DisplayName)
				? member.DisplayName.Trim()
				: (normalizedSlot == 0 ? (!string.IsNullOrWhiteSpace(heroNameOverride) ? heroNameOverride.Trim() : ResolveHeroDisplayName()) : $"队友{normalizedSlot + 1}");
			// Snapshot dye bands come first, then the parsed cloth dye. All-zero bands are kept
			// here, unlike in the ColorStr path.
			float[] dyeBands = member.DyeBands ?? TryParseClothDyeBands(member.ClothDye);
			MovieHeroCloneSpec cloneSpec = new() {
				Name = name,
				Title = string.Empty,
				ModelKey = member.ModelKey,
				EntityKey = !string.IsNullOrWhiteSpace(member.ActorViewKey) ? member.ActorViewKey
					: (!string.IsNullOrWhiteSpace(member.RoleId) ? $"char:{member.RoleId}" : null),
				ShapeId = member.ShapeId > 0 ? member.ShapeId : null,
				WorldPosition = targetWorld,
				Dir8 = anchorWasDir8,
				RideShape = member.RideShape,
				WardrobeJson = member.WardrobeJson,
				DyeBands = dyeBands,
				MapHeightPx = mapHeight
			};
			// Slot 0 with no appearance data becomes a plain hero clone; any other member is built
			// from party-derived candidate keys.
			MovieActorNode node = SpawnPartyMemberNode(actorId, normalizedSlot, member, cloneSpec);
			spawned.Add(node);
		}
		return spawned;
	}

	/// <summary>队伍槽位规范 ID：槽位 0 为 `Script_Hero`，其余为 `Script_Party_N`（N=1..4）。</summary>
	public static string GetPartySlotActorId(int slotIndex) {
		// Example: 0 and -2 give Script_Hero, 3 gives Script_Party_3, and 9 is clamped to
		// Script_Party_4.
		if (slotIndex <= 0) return "Script_Hero";
		return $"Script_Party_{Math.Clamp(slotIndex, 1, MaxPartyLineupSlots - 1)}";
	}

	/// <summary>队形槽位相对队首的像素偏移：取 <see cref="BattleFormation"/> 我方站位相对 0 号位的差值并缩小 1.6 倍。</summary>
	public static Vector2 GetLineupSlotOffsetPx(int lineupType, int slotIndex) {
		// An out-of-range lineup type falls back to formation 0, a formation with fewer than five
		// ally positions gives no offset, and slot 0 is always (0,0). Example: ally positions
		// (100,50) for slot 0 and (132,82) for slot 2 give (32,32)/1.6 = (20,20).
		int normalizedSlot = Math.Clamp(slotIndex, 0, MaxPartyLineupSlots - 1);
		int normalizedType = lineupType >= 0 && lineupType < BattleFormation.All.Length ? lineupType : 0;
		Vector2[] coords = BattleFormation.All[normalizedType].Ally;
		if (coords is null || coords.Length < MaxPartyLineupSlots) {
			return Vector2.Zero;
		}
		return (coords[normalizedSlot] - coords[0]) / 1.6f;
	}

	// ------------------------------------------------------------------ GROUP_NPC

	/// <summary>GROUP_NPC 取点：在像素矩形内按 3 格（60px）网格收集可行走点，
	/// 网格一个都没命中时退到 1 格网格；再按人数等距挑点并施加 ±15px 随机抖动。</summary>
	public List<(int tileX, int tileY, Vector2 worldPos)> CollectOfficialGroupPositions(
		int topLeftTileX,
		int topLeftTileY,
		int widthTiles,
		int heightTiles,
		float mapHeightPx,
		int count = 0,
		int? seed = null,
		bool applyJitter = true) {
		// Width and height below 1 become 1. The tile size is 20 px, so the grid step is 60 px.
		int normalizedWidthTiles = Math.Max(1, widthTiles);
		int normalizedHeightTiles = Math.Max(1, heightTiles);
		int tileWorldPx = 20;
		int gridStepPx = OfficialGroupGridStepTiles * tileWorldPx;

		(int topLeftPx, int topLeftPy) = MovieScriptConstants.OfficialTileToWorldPixel(topLeftTileX, topLeftTileY, mapHeightPx);
		int bottomRightPx, bottomRightPy;
		// With a map height, the far corner is taken at topLeftTileY minus the height, matching
		// the bottom-up tile Y used when results are converted back. Without one, tile Y grows
		// with the height.
		if (mapHeightPx <= 0f) {
			(bottomRightPx, bottomRightPy) = MovieScriptConstants.OfficialTileToWorldPixel(topLeftTileX + normalizedWidthTiles, topLeftTileY + normalizedHeightTiles, mapHeightPx);
		} else {
			(bottomRightPx, bottomRightPy) = MovieScriptConstants.OfficialTileToWorldPixel(topLeftTileX + normalizedWidthTiles, topLeftTileY - normalizedHeightTiles, mapHeightPx);
		}

		// The corners are sorted into min and max pixels, so either corner order works.
		int minPx = Math.Min(topLeftPx, bottomRightPx);
		int maxPx = Math.Max(topLeftPx, bottomRightPx);
		int minPy = Math.Min(topLeftPy, bottomRightPy);
		int maxPy = Math.Max(topLeftPy, bottomRightPy);

		// 限制生成点位在可寻路网格范围内
		bool hasNavGrid = _astarGrid is not null && _gridRegion.Size.X > 0 && _gridRegion.Size.Y > 0;
		// With a grid, the rectangle is intersected with the pixel span of the region's cell
		// origins, and an empty intersection returns no points. Without a grid only negative
		// coordinates are cut.
		if (hasNavGrid) {
			int gridMinPx = _gridRegion.Position.X * tileWorldPx;
			int gridMaxPx = (_gridRegion.Position.X + Math.Max(0, _gridRegion.Size.X - 1)) * tileWorldPx;
			int gridMinPy = _gridRegion.Position.Y * tileWorldPx;
			int gridMaxPy = (_gridRegion.Position.Y + Math.Max(0, _gridRegion.Size.Y - 1)) * tileWorldPx;
			minPx = Math.Max(minPx, gridMinPx);
			maxPx = Math.Min(maxPx, gridMaxPx);
			minPy = Math.Max(minPy, gridMinPy);
			maxPy = Math.Min(maxPy, gridMaxPy);
			if (minPx > maxPx || minPy > maxPy) {
				return [];
			}
		} else {
			minPx = Math.Max(0, minPx);
			minPy = Math.Max(0, minPy);
			if (minPx > maxPx || minPy > maxPy) {
				return [];
			}
		}

		// Each axis is capped at 255 steps past the minimum, 256 points per axis, which bounds the
		// scan on very large rectangles.
		int safeMaxX = (int)Math.Min(maxPx, minPx + 255L * gridStepPx);
		int safeMaxY = (int)Math.Min(maxPy, minPy + 255L * gridStepPx);
		List<(int x, int y)> rectPoints = new();
		for (int y = minPy; y <= safeMaxY; y += gridStepPx) {
			for (int x = minPx; x <= safeMaxX; x += gridStepPx) {
				// A grid point is kept only when the cell under it, the floor of px/20, lies
				// inside the region and is walkable.
				if (hasNavGrid) {
					Vector2I cell = new(Mathf.FloorToInt(x / (float)tileWorldPx), Mathf.FloorToInt(y / (float)tileWorldPx));
					if (!_gridRegion.HasPoint(cell) || _astarGrid.IsPointSolid(cell)) {
						continue;
					}
				} else if (x < 0 || y < 0) {
					continue;
				}
				rectPoints.Add((x, y));
			}
		}

		// 3 格网格一个都没命中时，退到 1 格网格兜底，避免整批失败。
		if (rectPoints.Count == 0) {
			// The 1-tile fallback scan applies the same checks with a 20 px step and its own cap
			// of 255 steps per axis.
			int fallbackSafeMaxX = (int)Math.Min(maxPx, minPx + 255L * tileWorldPx);
			int fallbackSafeMaxY = (int)Math.Min(maxPy, minPy + 255L * tileWorldPx);
			for (int y = minPy; y <= fallbackSafeMaxY; y += tileWorldPx) {
				for (int x = minPx; x <= fallbackSafeMaxX; x += tileWorldPx) {
					if (hasNavGrid) {
						Vector2I cell = new(Mathf.FloorToInt(x / (float)tileWorldPx), Mathf.FloorToInt(y / (float)tileWorldPx));
						if (!_gridRegion.HasPoint(cell) || _astarGrid.IsPointSolid(cell)) {
							continue;
						}
					} else if (x < 0 || y < 0) {
						continue;
					}
					rectPoints.Add((x, y));
				}
			}
		}

		if (rectPoints.Count == 0) {
			return new List<(int tileX, int tileY, Vector2 worldPos)>();
		}

		// A count of 0 or less takes every point; otherwise at most as many points as exist are
		// taken.
		int pickCount = count > 0 ? Math.Min(count, rectPoints.Count) : rectPoints.Count;
		// A given seed, or a hash of the rectangle, makes the same rectangle produce the same
		// picks and jitter on every run.
		int rng = unchecked(seed ?? ComputeDeterministicSeed("official_group_pos", topLeftTileX, topLeftTileY, normalizedWidthTiles, normalizedHeightTiles));
		Random random = new Random(rng);
		List<(int tileX, int tileY, Vector2 worldPos)> result = new(pickCount);
		for (int i = 0; i < pickCount; i++) {
			// Picks are spread evenly. With 10 points and 3 picks the stride is 10/3 = 3, so
			// indices 0, 3 and 6 are used; when every point is taken the index is simply i.
			int srcIndex = pickCount < rectPoints.Count ? Math.Min(rectPoints.Count - 1, Math.Max(1, rectPoints.Count / pickCount) * i) : i % rectPoints.Count;
			(int baseX, int baseY) = rectPoints[srcIndex];
			// Jitter is uniform in -15..15 px inclusive on each axis, and the jittered point is
			// clamped to the grid bounds.
			int jitterX = applyJitter ? random.Next(-OfficialGroupJitterPx, OfficialGroupJitterPx + 1) : 0;
			int jitterY = applyJitter ? random.Next(-OfficialGroupJitterPx, OfficialGroupJitterPx + 1) : 0;
			Vector2 worldPos = ClampWorldToGridBounds(new Vector2(baseX + jitterX, baseY + jitterY));

			// 如果 jitter 后的点落入阻挡格，回退到无 jitter 的网格点。
			if (hasNavGrid && applyJitter) {
				// Both the floored and the rounded cell of the jittered point must be walkable.
				// Otherwise the unjittered grid point, already checked during the scan, is used.
				Vector2I cell = new(Mathf.FloorToInt(worldPos.X / tileWorldPx), Mathf.FloorToInt(worldPos.Y / tileWorldPx));
				Vector2I nearest = new(Mathf.RoundToInt(worldPos.X / tileWorldPx), Mathf.RoundToInt(worldPos.Y / tileWorldPx));
				if (!_gridRegion.HasPoint(cell) || _astarGrid.IsPointSolid(cell) || !_gridRegion.HasPoint(nearest) || _astarGrid.IsPointSolid(nearest)) {
					worldPos = new Vector2(baseX, baseY);
				}
			}

			// Tile indices round the final pixel divided by 20. With a map height, tile Y counts
			// up from the bottom: y 280 on a 600 px map gives (600-280)/20 = 16.
			int tileX = Mathf.RoundToInt(worldPos.X / tileWorldPx);
			int tileY = mapHeightPx > 0f ? Mathf.RoundToInt((mapHeightPx - worldPos.Y) / tileWorldPx) : Mathf.RoundToInt(worldPos.Y / tileWorldPx);
			result.Add((tileX, tileY, worldPos));
		}
		return result;
	}

	/// <summary>GROUP_NPC CREATE：在矩形区域内生成群体成员。成员实际落地为可独立管理的 <see cref="MovieActorNode"/>
	/// （登记在 `_actors`），GroupNpcEntry 只保存成员 actorId 列表。</summary>
	public IReadOnlyList<MovieActorNode> SpawnGroupNpc(
		string groupId,
		string shapeListCsv,
		int count,
		int centerTileX,
		int centerTileY,
		int wTiles,
		int hTiles,
		int dir = 0,
		string dirListCsv = null,
		string name = null,
		int sceneId = 0,
		float? mapHeightPx = null,
		int? seed = null,
		bool allowPlaceholder = true,
		int directionVersion = 1,
		int rideShape = 0,
		string colorStr = null) {
		// Throws before the old group is touched, so a failed call keeps the previous members.
		if (_ySortLayer is null || !GodotObject.IsInstanceValid(_ySortLayer)) {
			throw new InvalidOperationException("MovieActorPool 未绑定有效 MovieYSortLayer，无法生成 GROUP_NPC。");
		}

		// A blank group id becomes group_0. Any previous group with this id is removed with all
		// its members before the new ones spawn.
		string id = string.IsNullOrWhiteSpace(groupId) ? ("group_0") : groupId.Trim();
		RemoveGroupNpc(id); // 同一 groupId 先移除旧群体，再加新群体

		// Negative counts become 0, and counts above 64 are cut to 64 with a warning. A count of 0
		// returns an empty list after the old group is already gone, without touching the
		// shortfall counter.
		int requestedCount = Math.Max(0, count);
		int generatedCount = Math.Min(requestedCount, MaxGroupNpcCount);
		if (requestedCount > MaxGroupNpcCount) {
			GameLog.W($"[MovieActorPool·GroupNpc] group={id} 请求人数 {requestedCount} 超出安全上限 {MaxGroupNpcCount}，已截断。");
		}
		if (generatedCount <= 0) {
			return Array.Empty<MovieActorNode>();
		}

		int wTilesSafe = Math.Max(1, wTiles);
		int hTilesSafe = Math.Max(1, hTiles);
		float mapHeight = mapHeightPx.HasValue && mapHeightPx.Value > 0f ? mapHeightPx.Value : _mapHeightPx;

		// The seed is the given value or a hash of the group id and rectangle, so the same call
		// places members identically.
		int computedSeed = unchecked(seed ?? ComputeDeterministicSeed(id, centerTileX, centerTileY, wTilesSafe, hTilesSafe));
		// The center coordinates are passed on as the sampling rectangle's top-left corner.
		List<(int tileX, int tileY, Vector2 worldPos)> positions = CollectOfficialGroupPositions(
			centerTileX,
			centerTileY,
			wTilesSafe,
			hTilesSafe,
			mapHeight,
			count: generatedCount,
			seed: computedSeed,
			applyJitter: true);
		// No usable point counts as one shortfall, and no group is registered.
		if (positions.Count == 0) {
			GroupNpcShortfallCount++;
			GameLog.W($"[MovieActorPool·GroupNpc] group={id} 矩形区域 ({centerTileX},{centerTileY} {wTilesSafe}x{hTilesSafe}) 全阻或越界，无可用可行走格，已安全收口(0人)。");
			return Array.Empty<MovieActorNode>();
		}
		// Fewer points than members also counts as one shortfall, and only as many members as
		// there are points are spawned.
		int availableCount = Math.Min(generatedCount, positions.Count);
		if (availableCount < generatedCount) {
			GroupNpcShortfallCount++;
			GameLog.W($"[MovieActorPool·GroupNpc] group={id} 可行走格不足 requested={generatedCount} available={positions.Count}，已按官服 3 格网格生成 {availableCount} 人。");
		}

		// Shapes and directions cycle by member index: shapes '3,5' give members 0, 1 and 2 the
		// shapes 3, 5 and 3. An empty shape list acts as '0', and an empty or unparsable direction
		// list falls back to dir.
		List<string> shapes = ParseCsvTokens(shapeListCsv);
		List<int> dirs = ParseCsvInts(dirListCsv, dir);

		GroupNpcEntry entry = new GroupNpcEntry {
			GroupId = id,
			CenterTileX = centerTileX,
			CenterTileY = centerTileY,
			WidthTiles = wTilesSafe,
			HeightTiles = hTilesSafe
		};

		List<MovieActorNode> spawned = new List<MovieActorNode>(availableCount);
		for (int i = 0; i < availableCount; i++) {
			(int tileX, int tileY, Vector2 worldPos) pos = positions[i];

			// 纯数字 token → shape id；非数字 token → 作为模型名候选。
			string shapeToken = shapes.Count > 0 ? shapes[i % shapes.Count] : "0";
			int shapeId = 0;
			string modelKey = null;
			// Numeric tokens become shape ids, and any other non-blank token is used as a model
			// key.
			if (int.TryParse(shapeToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) {
				shapeId = parsed;
			} else if (!string.IsNullOrWhiteSpace(shapeToken)) {
				modelKey = shapeToken;
			}

			int perDir = dirs[i % dirs.Count];
			// Member ids follow group_<groupId>_<index>. SpawnNpc replaces any existing actor with
			// that id, even one outside this group.
			string actorId = $"group_{id}_{i}";

			MovieActorNode actor = SpawnNpc(actorId, new MovieNpcSpawnSpec {
				Name = name ?? string.Empty,
				Shape = shapeId,
				ModelKey = modelKey,
				SceneId = sceneId,
				TileX = pos.tileX,
				TileY = pos.tileY,
				WorldPosition = pos.worldPos, // 使用采样世界坐标，避免被 SpawnNpc 再经 tile→中心像素覆盖
				OfficialDir = perDir,
				DirectionVersion = directionVersion,
				RideShape = rideShape,
				ColorStr = colorStr,
				AllowPlaceholder = allowPlaceholder,
				MapHeightPx = mapHeight
			});

			entry.MemberActorIds.Add(actorId);
			spawned.Add(actor);
		}

		// The group is registered only after every member exists, so its member list matches the
		// spawned nodes at this point.
		_groups[id] = entry;
		return spawned;
	}

	/// <summary>GROUP_NPC MOVE：在目标点周围边长 2*<paramref name="areaRadiusTiles"/>+1 的方形区域内收集可行走格，
	/// 确定性乱序后分配给各成员；区域为 0 或无可行走格时全部走向目标 tile。返回实际开始移动的成员。</summary>
	public IReadOnlyList<MovieActorNode> MoveGroupNpc(string groupId, int targetTileX, int targetTileY, int areaRadiusTiles = 10, float speedPxPerSec = 140f, bool useAStar = true, float? mapHeightPx = null, int? seed = null) {
		// Only members that still resolve to live nodes take part.
		IReadOnlyList<MovieActorNode> members = GetGroupMembers(groupId);
		if (members.Count == 0) {
			return Array.Empty<MovieActorNode>();
		}

		float mapHeight = mapHeightPx.HasValue && mapHeightPx.Value > 0f ? mapHeightPx.Value : _mapHeightPx;
		// The side length is 2r+1, so radius 10 gives a 21x21 square around the target. A radius
		// of 0 or less skips sampling.
		int side = Math.Max(0, areaRadiusTiles) * 2 + 1; // 方形边长

		List<(int tileX, int tileY, Vector2 worldPos)> tilePool = areaRadiusTiles <= 0
			? new List<(int tileX, int tileY, Vector2 worldPos)>()
			: CollectWalkableRectTiles(targetTileX, targetTileY, side, side, mapHeight);

		// Shuffling needs at least two tiles. The seed comes from the group id and the target, so
		// the same move repeats the same layout.
		if (tilePool.Count > 1) {
			int rng = unchecked(seed ?? ComputeDeterministicSeed(groupId + ":move", targetTileX, targetTileY, side, side));
			DeterministicShuffle(tilePool, rng);
		}

		List<MovieActorNode> moving = new List<MovieActorNode>(members.Count);
		for (int i = 0; i < members.Count; i++) {
			MovieActorNode actor = members[i];
			// Members take shuffled tiles in turn and wrap around when they outnumber the tiles.
			// With no tiles, every member heads for the target tile itself.
			if (tilePool.Count > 0) {
				(int tileX, int tileY, Vector2 worldPos) destination = tilePool[i % tilePool.Count];
				actor.MoveToWorld(destination.worldPos, speedPxPerSec, useAStar);
			} else {
				actor.MoveToTile(targetTileX, targetTileY, speedPxPerSec, useAStar, mapHeightPx: mapHeight);
			}
			// Members whose move did not start, for example because no path was found, are left
			// out of the returned list.
			if (actor.IsMoving) {
				moving.Add(actor);
			}
		}
		return moving;
	}

	/// <summary>GROUP_NPC EMOTE：群体成员全部播放相同表情/动作，可选统一朝向。返回处理的成员数。</summary>
	public int EmoteGroupNpc(
		string groupId,
		MovieEmoteType emote,
		int attr = 0,
		int? officialDir = null,
		string customEmoteId = null,
		string overrideText = null,
		int directionVersion = 0) {
		// The direction is set before the emote, so the emote plays with the new facing; every
		// live member is counted.
		IReadOnlyList<MovieActorNode> members = GetGroupMembers(groupId);
		int applied = 0;
		foreach (MovieActorNode actor in members) {
			if (officialDir is not null) {
				actor.SetDirectionOfficial(officialDir.Value, isPlayerOrChar: true, directionVersion);
			}
			actor.PlayEmote(emote, attr, customEmoteId, overrideText, MovieEmoteActorKind.GroupNpc);
			applied++;
		}
		return applied;
	}

	/// <summary>GROUP_NPC SET_GREY/SETGREY：将池中同群体 ID 所有成员同时渐变至目标灰度
	/// （见 <see cref="MovieActorNode.SetGreyTo"/>）。</summary>
	public int SetGroupNpcGreyTo(string groupId, float targetGrey01, int durationMs = 0) {
		// Returns the number of live members, each of which was given the same target and
		// duration.
		IReadOnlyList<MovieActorNode> members = GetGroupMembers(groupId);
		foreach (MovieActorNode actor in members) {
			actor.SetGreyTo(targetGrey01, durationMs);
		}
		return members.Count;
	}

	/// <summary>GROUP_NPC SET_ALPHA：将同一群体 ID 下所有成员的不透明度瞬间或平滑渐变至目标值。
	/// 按 AS3 原始 0-100 alpha 尺度传入，由成员内部换算至 Godot 0-1。</summary>
	public int SetGroupNpcAlpha(string groupId, int rawOfficialAlpha, float durationSec = 0f) {
		// Takes the 0..100 alpha scale. An int argument binds to this overload rather than the
		// float one.
		IReadOnlyList<MovieActorNode> members = GetGroupMembers(groupId);
		foreach (MovieActorNode actor in members) {
			actor.SetAlpha(rawOfficialAlpha, durationSec);
		}
		return members.Count;
	}

	/// <summary>
	/// Float form, where isRawOfficialScale tells each member whether alpha01 is on the 0..100
	/// scale instead of 0..1.
	/// </summary>
	public int SetGroupNpcAlpha(string groupId, float alpha01, float durationSec = 0f, bool isRawOfficialScale = false) {
		IReadOnlyList<MovieActorNode> members = GetGroupMembers(groupId);
		foreach (MovieActorNode actor in members) {
			actor.SetAlpha(alpha01, durationSec, isRawOfficialScale);
		}
		return members.Count;
	}

	/// <summary>GROUP_NPC SET_FLY：为池内同群体 ID 所有成员批量设置飞行抬升。</summary>
	public int SetGroupNpcFlying(string groupId, bool flying, float heightPx = 38f) {
		// Applies the same flag and lift height to every live member and returns how many there
		// were.
		IReadOnlyList<MovieActorNode> members = GetGroupMembers(groupId);
		foreach (MovieActorNode actor in members) {
			actor.SetFlying(flying, heightPx);
		}
		return members.Count;
	}

	/// <summary>GROUP_NPC SPEAK_BUBBLE：群体成员全部显示相同气泡；未给时长时按官服气泡生命计算。</summary>
	public int SpeakGroupNpcBubble(string groupId, string text, float? durationSec = null, bool autoLife = false, string bubbleBox = null, bool movieMode = true) {
		// A given duration wins. Otherwise the lifetime is computed once from the text and shared
		// by all members.
		IReadOnlyList<MovieActorNode> members = GetGroupMembers(groupId);
		float life = durationSec ?? ResolveOfficialChatLifeSec(text, autoLife);
		foreach (MovieActorNode actor in members) {
			actor.SpeakBubble(text, life, "normal", bubbleBox, movieMode: movieMode);
		}
		return members.Count;
	}

	/// <summary>
	/// The group record is removed first, then each member actor through RemoveActor, which also
	/// strips aliases and blocks. The member list is copied because RemoveActor edits every group's
	/// list while it runs.
	/// </summary>
	public bool RemoveGroupNpc(string groupId) {
		if (string.IsNullOrWhiteSpace(groupId)) return false;
		string key = groupId.Trim();
		if (!_groups.TryGetValue(key, out GroupNpcEntry entry)) return false;
		_groups.Remove(key);
		foreach (string memberId in entry.MemberActorIds.ToArray()) {
			RemoveActor(memberId);
		}
		return true;
	}

	/// <summary>按群体 id 取成员节点列表（成员 actorId 反解回节点，已失效的成员跳过）。</summary>
	public IReadOnlyList<MovieActorNode> GetGroupMembers(string groupId) {
		// Ids that no longer resolve to a live node are skipped, so the result can be shorter than
		// the stored list. A new list is built on each call.
		if (string.IsNullOrWhiteSpace(groupId)) return Array.Empty<MovieActorNode>();
		if (!_groups.TryGetValue(groupId.Trim(), out GroupNpcEntry entry) || entry.MemberActorIds.Count == 0) return Array.Empty<MovieActorNode>();
		List<MovieActorNode> resolved = new(entry.MemberActorIds.Count);
		foreach (string memberId in entry.MemberActorIds) {
			MovieActorNode n = GetActor(memberId);
			if (n is not null) resolved.Add(n);
		}
		return resolved;
	}

	/// <summary>只读快照：全池演员。</summary>
	public IReadOnlyCollection<MovieActorNode> Actors {
		// Returns the dictionary's live value collection. It reflects later spawns and removals,
		// and it must not be enumerated while the pool is being changed.
		get {
			return _actors.Values;
		}
	}

	/// <summary>
	/// Actors and groups are exported in ordinal id order, so the same pool always yields the same
	/// snapshot order, and freed nodes are left out.
	/// </summary>
	public (IReadOnlyList<MovieActorStateSnapshot> actors, IReadOnlyList<MovieGroupStateSnapshot> groups) ExportPoolState() {
		List<MovieActorStateSnapshot> actorSnapshots = new(_actors.Count);
		foreach (KeyValuePair<string, MovieActorNode> kv in _actors.OrderBy(k => k.Key, StringComparer.Ordinal)) {
			if (kv.Value is null || !GodotObject.IsInstanceValid(kv.Value)) continue;
			MovieActorStateSnapshot state = kv.Value.ExportActorState();
			// An actor's aliases are the entries whose target is its id, sorted for stable output.
			string[] aliasIds = _actorAliases
				.Where(a => string.Equals(a.Value, kv.Key, StringComparison.Ordinal))
				.Select(a => a.Key)
				.OrderBy(id => id, StringComparer.Ordinal)
				.ToArray();
			int? slotIndex = null;
			// The slot index comes from the first quick-create entry whose slot id equals this
			// actor's id, in dictionary enumeration order.
			foreach (KeyValuePair<string, int> quick in _quickCharIndexByActorId) {
				if (!string.Equals(GetPartySlotActorId(quick.Value), kv.Key, StringComparison.Ordinal)) continue;
				slotIndex = quick.Value;
				break;
			}
			// The with-expression replaces the state only when alias or slot data exists.
			if (aliasIds.Length > 0 || slotIndex.HasValue) {
				state = state with { AliasIds = aliasIds.Length > 0 ? aliasIds : null, QuickCharSlotIndex = slotIndex };
			}
			actorSnapshots.Add(state);
		}

		List<MovieGroupStateSnapshot> groupSnapshots = new(_groups.Count);
		foreach (KeyValuePair<string, GroupNpcEntry> kv in _groups.OrderBy(k => k.Key, StringComparer.Ordinal)) {
			// Group member ids are filtered to live actors at export time.
			string[] memberIds = kv.Value.MemberActorIds.Where(id => GetActor(id) is not null).ToArray();
			groupSnapshots.Add(new MovieGroupStateSnapshot(
				kv.Value.GroupId,
				memberIds,
				kv.Value.CenterTileX,
				kv.Value.CenterTileY,
				kv.Value.WidthTiles,
				kv.Value.HeightTiles));
		}

		return (actorSnapshots, groupSnapshots);
	}

	public void RestorePoolState(IReadOnlyList<MovieActorStateSnapshot> actors, IReadOnlyList<MovieGroupStateSnapshot> groups) {
		// Everything is cleared first, so a restore without a bound layer leaves the pool empty.
		ClearAll();
		if (_ySortLayer is null || !GodotObject.IsInstanceValid(_ySortLayer)) {
			return;
		}

		if (actors is not null) {
			foreach (MovieActorStateSnapshot snapshot in actors) {
				if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.ActorId)) continue;
				string id = snapshot.ActorId.Trim();
				MovieActorNode actor = new MovieActorNode { Name = snapshot.IsHero ? "MovieHero_" + id : "MovieNpc_" + id };
				_ySortLayer.AddChild(actor);
				// Fields that snapshots do not carry are reset: grey 0, no descriptions, version
				// 0, not optional.
				actor.Initialize(
					id,
					snapshot.IsHero,
					snapshot.DisplayName,
					snapshot.DisplayTitle,
					snapshot.CandidateKeys ?? [],
					_shadowLayer,
					_astarGrid,
					_gridRegion,
					snapshot.WorldPosition,
					snapshot.Dir8,
					snapshot.WardrobeJson,
					snapshot.DyeBands,
					snapshot.IsHuasheng,
					snapshot.AllowPlaceholder,
					mapHeightPx: snapshot.MapHeightPx > 0f ? snapshot.MapHeightPx : _mapHeightPx,
					directionVersion: snapshot.DirectionVersion,
					rideShape: snapshot.RideShape,
					colorStr: snapshot.ColorStr,
					bubbleBox: snapshot.BubbleBox,
					isPlayerOrChar: snapshot.IsPlayerOrChar,
					requestedShapeId: snapshot.PrimaryShapeId,
					colorDyeGrey: 0,
					avt5: snapshot.Avt5,
					avatarSpec: snapshot.AvatarSpec,
					npcDesc: null,
					rideDesc: null,
					xuanKa: snapshot.XuanKa,
					version: 0,
					blockType: snapshot.BlockType,
					nsColor: snapshot.NSColor,
					isOptional: false);
				// State is restored before block wiring, so the first block sync claims the
				// restored cell.
				actor.RestoreActorState(snapshot);
				_actors[id] = actor;
				WireActorBlockHooks(actor);

				// 恢复剧本别名标识与快速建号槽位映射
				if (snapshot.AliasIds is { Length: > 0 }) {
					// Each alias other than the id itself maps back to the actor, and each alias
					// also gets the saved slot index. With no aliases, the slot index is stored
					// under the actor's own id.
					foreach (string aliasId in snapshot.AliasIds) {
						if (string.IsNullOrWhiteSpace(aliasId)) continue;
						string normalized = aliasId.Trim();
						if (!string.Equals(normalized, id, StringComparison.Ordinal)) {
							_actorAliases[normalized] = id;
						}
						if (snapshot.QuickCharSlotIndex.HasValue) {
							_quickCharIndexByActorId[normalized] = snapshot.QuickCharSlotIndex.Value;
						}
					}
				} else if (snapshot.QuickCharSlotIndex.HasValue) {
					_quickCharIndexByActorId[id] = snapshot.QuickCharSlotIndex.Value;
				}
			}
		}

		// Groups are restored after actors, so their member lists can be filtered to the actors
		// that were actually recreated.
		if (groups is not null) {
			foreach (MovieGroupStateSnapshot snapshot in groups) {
				if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.GroupId)) continue;
				GroupNpcEntry entry = new GroupNpcEntry {
					GroupId = snapshot.GroupId.Trim(),
					MemberActorIds = (snapshot.MemberActorIds ?? []).Where(id => GetActor(id) is not null).ToList(),
					CenterTileX = snapshot.CenterTileX,
					CenterTileY = snapshot.CenterTileY,
					WidthTiles = snapshot.WidthTiles,
					HeightTiles = snapshot.HeightTiles
				};
				_groups[entry.GroupId] = entry;
			}
		}
	}

	// ------------------------------------------------------------------ internal helpers

	private sealed class GroupNpcEntry {
		/// <summary>
		/// Mutable group record. Moves, emotes and removal use only the member id list; the
		/// rectangle fields are kept for export.
		/// </summary>
		public string GroupId = string.Empty;
		public List<string> MemberActorIds = new List<string>();
		public int CenterTileX;
		public int CenterTileY;
		public int WidthTiles;
		public int HeightTiles;
	}

	/// <summary>
	/// Value key with structural equality, so the same cell on two grid instances gives two
	/// distinct keys.
	/// </summary>
	private readonly record struct GridBlockKey(AStarGrid2D Grid, Vector2I Cell);

	/// <summary>
	/// Kept as a class so counts can change through the reference that TryGetValue returns, without
	/// writing the entry back.
	/// </summary>
	private sealed class GridBlockEntry {
		/// <summary>
		/// Number of actors currently blocking the cell; the entry is removed when it drops to 0.
		/// </summary>
		public int RefCount;
		/// <summary>
		/// Solidity of the cell before the first actor blocked it, restored on the last release.
		/// </summary>
		public bool OriginalSolid;
	}

	/// <summary>
	/// Slot 0 with no view key, shape or model is built as a plain hero clone from the leader.
	/// Every other member is initialised directly with party-derived candidates, after any actor
	/// under the slot id is removed.
	/// </summary>
	private MovieActorNode SpawnPartyMemberNode(string actorId, int slotIndex, MoviePartyMemberSnapshot member, MovieHeroCloneSpec spec) {
		if (slotIndex == 0 && string.IsNullOrWhiteSpace(member.ActorViewKey) &&
			member.ShapeId <= 0 && string.IsNullOrWhiteSpace(member.ModelKey)) {
			return SpawnHeroClone(actorId, spec);
		}

		RemoveActor(actorId);

		// Only slot 0 passes the leader, so only the hero clone gets the leader's char: candidate.
		CharacterDto leader = slotIndex == 0 ? ResolveLeaderCharacter() : null;
		string[] candidates = BuildPartyMemberCandidateKeys(member, leader);

		// Party 槽位克隆体强制传入 isPlayerOrChar=true，禁止 Party 克隆体兽类化。
		MovieActorNode actor = new MovieActorNode { Name = slotIndex == 0 ? "MovieHero_" + actorId : $"MovieParty_{slotIndex}" };
		_ySortLayer.AddChild(actor);
		actor.Initialize(
			actorId,
			true,
			spec.Name ?? string.Empty,
			spec.Title ?? string.Empty,
			candidates,
			_shadowLayer,
			_astarGrid,
			_gridRegion,
			spec.WorldPosition ?? Vector2.Zero,
			spec.Dir8 >= 0 ? spec.Dir8 : 0,
			spec.WardrobeJson,
			spec.DyeBands ?? TryParseNonZeroColorBands(spec.ColorStr),
			isHeroClone: spec.IsHuasheng,
			allowPlaceholder: true,
			mapHeightPx: spec.MapHeightPx > 0f ? spec.MapHeightPx : _mapHeightPx,
			directionVersion: spec.DirectionVersion,
			rideShape: spec.RideShape,
			colorStr: spec.ColorStr,
			bubbleBox: spec.BubbleBox,
			isPlayerOrChar: true,
			requestedShapeId: member.ShapeId > 0 ? member.ShapeId : (spec.ShapeId ?? 0),
			colorDyeGrey: 0,
			avt5: spec.Avt5,
			avatarSpec: spec.Avatar,
			npcDesc: spec.Desc,
			rideDesc: spec.RideDesc,
			xuanKa: spec.XuanKa,
			version: spec.Version,
			blockType: spec.BlockType,
			nsColor: spec.NSColor,
			isOptional: spec.Optional);

		_actors[actorId] = actor;
		WireActorBlockHooks(actor);
		return actor;
	}

	/// <summary>
	/// Order sets lookup preference: view key, char:RoleId, the hero key set, then NPC-style shape
	/// keys, with duplicates dropped by ordinal match. Example: shape 7 adds npc:7, npc:0007 and
	/// shape:7 at the end.
	/// </summary>
	private static string[] BuildPartyMemberCandidateKeys(MoviePartyMemberSnapshot member, CharacterDto leaderDto) {
		List<string> list = new(12);
		void Add(string k) {
			if (string.IsNullOrWhiteSpace(k)) return;
			string trimmed = k.Trim();
			if (!list.Contains(trimmed, StringComparer.Ordinal)) {
				list.Add(trimmed);
			}
		}

		Add(member.ActorViewKey);
		if (!string.IsNullOrWhiteSpace(member.RoleId)) {
			Add("char:" + member.RoleId.Trim());
		}
		foreach (string k in BuildHeroCandidateKeys(member.ActorViewKey, leaderDto, member.ModelKey, member.ShapeId)) {
			Add(k);
		}
		if (member.ShapeId > 0) {
			Add($"npc:{member.ShapeId}");
			Add($"npc:{member.ShapeId:D4}");
			Add($"shape:{member.ShapeId}");
		}

		return list.ToArray();
	}

	private static List<MoviePartyMemberSnapshot> ResolvePartySnapshotsForLineup(IReadOnlyList<MoviePartyMemberSnapshot> provided, string heroNameOverride) {
		// Example: provided slots 0, 6 and 4 clamp to 0, 4 and 4. The first snapshot for slot 4 in
		// input order wins, the result is sorted by slot, and kept snapshots are copied with the
		// clamped slot.
		if (provided is { Count: > 0 }) {
			SortedDictionary<int, MoviePartyMemberSnapshot> bySlot = new();
			foreach (MoviePartyMemberSnapshot m in provided) {
				if (m is null) continue;
				int slot = Math.Clamp(m.SlotIndex, 0, MaxPartyLineupSlots - 1);
				if (!bySlot.ContainsKey(slot)) {
					bySlot[slot] = m with { SlotIndex = slot };
				}
			}
			if (bySlot.Count > 0) {
				return bySlot.Values.ToList();
			}
		}

		List<MoviePartyMemberSnapshot> list = new(MaxPartyLineupSlots);
		// Without usable snapshots the party is built from the client store. The leader comes
		// first, then layout positions 1 to 5 up to the active party count clamped to 1..5,
		// skipping missing and duplicate ids.
		ClientStore store = ClientStore.Instance;
		if (store is not null && store.Characters is { Count: > 0 }) {
			CharacterDto leader = ResolveLeaderCharacter();
			List<CharacterDto> ordered = new(MaxPartyLineupSlots);
			if (leader is not null) {
				ordered.Add(leader);
			}
			if (store.PartyLayout is not null) {
				long?[] slotIds = {
					store.PartyLayout.Position1CharacterId,
					store.PartyLayout.Position2CharacterId,
					store.PartyLayout.Position3CharacterId,
					store.PartyLayout.Position4CharacterId,
					store.PartyLayout.Position5CharacterId,
				};
				int active = Math.Clamp(store.ActivePartyCount, 1, MaxPartyLineupSlots);
				foreach (long? chId in slotIds) {
					if (!chId.HasValue || chId.Value <= 0L) continue;
					if (ordered.Any(c => c.Id == chId.Value)) continue;
					CharacterDto ch = store.Characters.FirstOrDefault(c => c.Id == chId.Value);
					if (ch is not null && ordered.Count < active) {
						ordered.Add(ch);
					}
				}
			}
			// If the party is still short of min(ActivePartyCount, 5), the remaining stored
			// characters fill in, in store order.
			if (ordered.Count < Math.Min(store.ActivePartyCount, MaxPartyLineupSlots)) {
				int target = Math.Min(store.ActivePartyCount, MaxPartyLineupSlots);
				foreach (CharacterDto ch in store.Characters) {
					if (ordered.Count >= target) break;
					if (!ordered.Any(c => c.Id == ch.Id)) {
						ordered.Add(ch);
					}
				}
			}
			// Slot indices follow the order built above, and only slot 0 takes the name override.
			for (int i = 0; i < ordered.Count && i < MaxPartyLineupSlots; i++) {
				CharacterDto ch = ordered[i];
				list.Add(new MoviePartyMemberSnapshot {
					SlotIndex = i,
					RoleId = ch.Id.ToString(CultureInfo.InvariantCulture),
					DisplayName = i == 0 && !string.IsNullOrWhiteSpace(heroNameOverride) ? heroNameOverride.Trim() : ch.Name,
					ShapeId = ch.ModelView?.ShapeId ?? 0,
					ActorViewKey = ch.ModelView?.EntityKey ?? $"char:{ch.Id}",
					ModelKey = !string.IsNullOrWhiteSpace(ch.Model) ? ch.Model + "_普通" : null,
					WardrobeJson = ch.OfficialWardrobeJson
				});
			}
		}
		// With no store data a single slot-0 hero snapshot is returned, so the result is never
		// empty.
		if (list.Count == 0) {
			list.Add(new MoviePartyMemberSnapshot {
				SlotIndex = 0,
				RoleId = "hero",
				DisplayName = !string.IsNullOrWhiteSpace(heroNameOverride) ? heroNameOverride.Trim() : ResolveHeroDisplayName(),
				ShapeId = ResolveHeroShapeId(),
				ModelKey = ResolveHeroModelKey()
			});
		}
		return list;
	}

	/// <summary>在以中心 tile 为基准的矩形区域里收集地图网格中的可行走格（同一网格格只取一次）：
	/// 返回官服风格 tile 索引 + Godot 世界坐标对。</summary>
	private List<(int tileX, int tileY, Vector2 worldPos)> CollectWalkableRectTiles(int centerTileX, int centerTileY, int widthTiles, int heightTiles, float mapHeightPx) {
		// Example: center (50,40) and side 21 give a half of 10, so x runs 40..60 and y runs
		// 30..50.
		int halfW = widthTiles / 2;
		int halfH = heightTiles / 2;
		int startX = centerTileX - halfW;
		int endX = startX + widthTiles - 1;
		int startY = centerTileY - halfH;
		int endY = startY + heightTiles - 1;

		// Without a grid, every tile with non-negative indices is accepted.
		bool hasNavGrid = _astarGrid is not null && _gridRegion.Size.X > 0 && _gridRegion.Size.Y > 0;
		HashSet<Vector2I> seenCells = new HashSet<Vector2I>();
		List<(int tileX, int tileY, Vector2 worldPos)> result = new List<(int tileX, int tileY, Vector2 worldPos)>(Math.Min(4096, widthTiles * heightTiles));
		for (int y = startY; y <= endY; y++) {
			for (int x = startX; x <= endX; x++) {
				if (!hasNavGrid && (x < 0 || y < 0)) {
					continue;
				}

				(int pxX, int pxY) = MovieScriptConstants.OfficialTileToWorldPixel(x, y, mapHeightPx);
				// Cells come from rounding px/20, and each grid cell is kept only once, so two
				// tiles that map to the same cell yield one entry.
				Vector2I cell = new Vector2I(Mathf.RoundToInt(pxX / 20f), Mathf.RoundToInt(pxY / 20f));
				if (!hasNavGrid || (_gridRegion.HasPoint(cell) && !_astarGrid.IsPointSolid(cell))) {
					if (seenCells.Add(cell)) {
						result.Add((x, y, new Vector2(pxX, pxY)));
					}
				}
			}
		}
		return result;
	}

	/// <summary>把世界坐标钳制到寻路网格的世界范围内，防止目标越出网格。</summary>
	private Vector2 ClampWorldToGridBounds(Vector2 worldPos) {
		// An empty region means no clamping. The bounds are the pixel origins of the first and
		// last cells: region position (0,0) with size (50,40) gives x 0..980 and y 0..780.
		if (_gridRegion.Size.X <= 0 || _gridRegion.Size.Y <= 0) {
			return worldPos;
		}
		float tileW = 20f;
		float minX = _gridRegion.Position.X * tileW;
		float maxX = (_gridRegion.Position.X + Math.Max(0, _gridRegion.Size.X - 1)) * tileW;
		float minY = _gridRegion.Position.Y * tileW;
		float maxY = (_gridRegion.Position.Y + Math.Max(0, _gridRegion.Size.Y - 1)) * tileW;
		return new Vector2(Mathf.Clamp(worldPos.X, minX, maxX), Mathf.Clamp(worldPos.Y, minY, maxY));
	}

	/// <summary>
	/// A 17/31 rolling hash with unchecked overflow. Unlike string.GetHashCode, which .NET
	/// randomises per process, it gives the same seed for the same tag and numbers on every run.
	/// </summary>
	private static int ComputeDeterministicSeed(string tag, int x, int y, int w, int h) {
		unchecked {
			int hash = 17;
			if (!string.IsNullOrEmpty(tag)) {
				foreach (char c in tag) {
					hash = hash * 31 + c;
				}
			}
			hash = hash * 31 + x;
			hash = hash * 31 + y;
			hash = hash * 31 + w;
			hash = hash * 31 + h;
			return hash;
		}
	}

	/// <summary>
	/// Fisher-Yates shuffle from the last index down. The same seed gives the same order with the
	/// same Random implementation.
	/// </summary>
	private static void DeterministicShuffle<T>(List<T> items, int seed) {
		Random random = new Random(seed);
		for (int i = items.Count - 1; i > 0; i--) {
			int j = random.Next(i + 1);
			(items[i], items[j]) = (items[j], items[i]);
		}
	}

	/// <summary>
	/// Splits on commas and drops blank tokens, so ' 3, ,abc' gives ["3", "abc"].
	/// </summary>
	private static List<string> ParseCsvTokens(string csv) {
		List<string> list = new List<string>();
		if (string.IsNullOrWhiteSpace(csv)) {
			return list;
		}
		foreach (string part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
			string trimmed = part.Trim();
			if (trimmed.Length > 0) {
				list.Add(trimmed);
			}
		}
		return list;
	}

	/// <summary>
	/// Unparsable parts are dropped, and an empty result becomes the single fallback: '1,x,3' gives
	/// [1,3] and 'x' gives [fallback].
	/// </summary>
	private static List<int> ParseCsvInts(string csv, int fallback) {
		List<int> list = new List<int>();
		if (!string.IsNullOrWhiteSpace(csv)) {
			foreach (string part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
				if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) {
					list.Add(value);
				}
			}
		}
		if (list.Count == 0) {
			list.Add(fallback);
		}
		return list;
	}

	/// <summary>
	/// Colour strings starting with # or 0x are not read as bands. A band counts as non-zero above
	/// 0.0001 in magnitude, so '0,0,0' gives null and '0,1.5' gives [0, 1.5].
	/// </summary>
	private static float[] TryParseNonZeroColorBands(string colorStr) {
		if (string.IsNullOrWhiteSpace(colorStr)) return null;
		string text = colorStr.Trim();
		if (text.StartsWith('#') || text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return null;
		float[] bands = TryParseClothDyeBands(text);
		if (bands is null || bands.Length == 0) return null;
		bool hasNonZero = false;
		for (int i = 0; i < bands.Length; i++) {
			if (MathF.Abs(bands[i]) > 0.0001f) {
				hasNonZero = true;
				break;
			}
		}
		return hasNonZero ? bands : null;
	}

	/// <summary>
	/// Splits on comma, semicolon or bar and parses with the invariant culture, skipping bad parts.
	/// It returns null when no band parses.
	/// </summary>
	private static float[] TryParseClothDyeBands(string clothDye) {
		if (string.IsNullOrWhiteSpace(clothDye)) return null;
		string[] parts = clothDye.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0) return null;
		List<float> bands = new(parts.Length);
		foreach (string p in parts) {
			if (float.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) {
				bands.Add(v);
			}
		}
		return bands.Count > 0 ? bands.ToArray() : null;
	}

	// ------------------------------------------------------------------ team / hero appearance resolution

	// 经典 12 门派人物名（shape 1..12），用于 13..72 号人物 shape 的 `(shapeId-1)%12+1` 回退。
	private static readonly string[] ClassicHeroNames12 = new[] {
		"逍遥生", "剑侠客", "飞燕女", "英女侠", "巨魔王", "虎头怪",
		"狐美人", "骨精灵", "神天兵", "龙太子", "舞天姬", "玄彩娥",
	};

	/// <summary>
	/// Name-to-shape table for hero models. Lookup is exact and ordinal, so a name must match after
	/// prefix and suffix stripping.
	/// </summary>
	private static readonly Dictionary<string, int> OfficialHeroNameToShapeId = new(StringComparer.Ordinal) {
		["逍遥生"] = 1, ["剑侠客"] = 2, ["飞燕女"] = 3, ["英女侠"] = 4,
		["巨魔王"] = 5, ["虎头怪"] = 6, ["狐美人"] = 7, ["骨精灵"] = 8,
		["神天兵"] = 9, ["龙太子"] = 10, ["舞天姬"] = 11, ["玄彩娥"] = 12,
		["偃无师"] = 201, ["巫蛮儿"] = 203, ["杀破狼"] = 205, ["鬼潇潇"] = 207,
		["影精灵"] = 208, ["羽灵神"] = 209, ["桃夭夭"] = 211, ["孙小圣"] = 212,
	};

	/// <summary>
	/// Matches the party layout's leader id, then falls back to the first stored character. It
	/// returns null when there is no store or no character.
	/// </summary>
	internal static CharacterDto ResolveLeaderCharacter() {
		ClientStore store = ClientStore.Instance;
		if (store is null || store.Characters is null || store.Characters.Count == 0) {
			return null;
		}

		PartyLayoutDto layout = store.PartyLayout;
		if (layout is not null && layout.LeaderCharacterId > 0L) {
			foreach (CharacterDto ch in store.Characters) {
				if (ch.Id == layout.LeaderCharacterId) {
					return ch;
				}
			}
		}

		return store.Characters[0];
	}

	/// <summary>
	/// Trimmed leader name, or the built-in default name when none is stored.
	/// </summary>
	internal static string ResolveHeroDisplayName() {
		CharacterDto leader = ResolveLeaderCharacter();
		if (!string.IsNullOrWhiteSpace(leader?.Name)) {
			return leader.Name.Trim();
		}
		return "少侠";
	}

	/// <summary>
	/// Prefers the leader's model view shape. Otherwise it parses the model key without the
	/// built-in default, so the result can be 0.
	/// </summary>
	internal static int ResolveHeroShapeId() {
		CharacterDto leader = ResolveLeaderCharacter();
		if (leader?.ModelView is not null && leader.ModelView.ShapeId > 0) {
			return leader.ModelView.ShapeId;
		}

		string modelKey = ResolveHeroModelKey(fallbackToDefault: false);
		return TryResolveHeroShapeIdFromModelKey(modelKey);
	}

	/// <summary>
	/// Strips a hero: or npc: prefix, the normal suffix, and everything from the first dash or
	/// underscore on. It then tries the name table, a positive number, and finally the avatar
	/// loader on the untouched key. Example: 'npc:0007-x' becomes '0007' and returns 7; a key that
	/// cannot be resolved returns 0.
	/// </summary>
	internal static int TryResolveHeroShapeIdFromModelKey(string modelKey) {
		if (string.IsNullOrWhiteSpace(modelKey)) {
			return 0;
		}

		string trimmed = modelKey.Trim();
		if (trimmed.StartsWith("hero:", StringComparison.OrdinalIgnoreCase)) {
			trimmed = trimmed["hero:".Length..].Trim();
		} else if (trimmed.StartsWith("npc:", StringComparison.OrdinalIgnoreCase)) {
			trimmed = trimmed["npc:".Length..].Trim();
		}

		if (trimmed.EndsWith("_普通", StringComparison.Ordinal)) {
			// The suffix is three characters long, hence the [..^3] cut.
			trimmed = trimmed[..^3].Trim();
		}
		int dash = trimmed.IndexOf('-');
		if (dash > 0) {
			trimmed = trimmed[..dash].Trim();
		}
		int underscore = trimmed.IndexOf('_');
		if (underscore > 0) {
			trimmed = trimmed[..underscore].Trim();
		}

		if (OfficialHeroNameToShapeId.TryGetValue(trimmed, out int byOfficialName)) {
			return byOfficialName;
		}
		if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int byNumericShape) && byNumericShape > 0) {
			return byNumericShape;
		}

		if (OfficialAvatarLoader.TryResolveShape(modelKey, advanced: false, out int resolved) && resolved > 0) {
			return resolved;
		}

		return 0;
	}

	internal static string ResolveHeroModelKey() {
		return ResolveHeroModelKey(fallbackToDefault: true);
	}

	/// <summary>
	/// The live leader entity comes first, then the stored model name. A stored model is returned
	/// without the normal suffix that other paths append.
	/// </summary>
	internal static string ResolveHeroModelKey(bool fallbackToDefault) {
		CharacterEntity liveLeader = PartyManager.Instance?.Leader ?? Player.Instance;
		if (liveLeader is not null && GodotObject.IsInstanceValid(liveLeader) && !string.IsNullOrWhiteSpace(liveLeader.ModelKey)) {
			return liveLeader.ModelKey;
		}
		CharacterDto leader = ResolveLeaderCharacter();
		if (!string.IsNullOrWhiteSpace(leader?.Model)) {
			return leader.Model;
		}
		return fallbackToDefault ? "逍遥生" : null;
	}

	/// <summary>构建主角/队员克隆体的外观候选 key 列表（实体 key、角色 id、模型名变体、shape id）。</summary>
	public static string[] BuildHeroCandidateKeys(string entityKey, CharacterDto leaderDto, string modelKey, int shapeId) {
		// Ordinal de-duplication keeps first occurrences. Example: model M plus the normal suffix
		// with shape 2 gives [M+suffix, M, hero:M, 2, hero:2]; the re-added suffixed form is a
		// duplicate and is dropped.
		List<string> list = new(OfficialGroupMoveDefaultAreaTiles);
		void Add(string k) {
			if (string.IsNullOrWhiteSpace(k)) return;
			string trimmed = k.Trim();
			if (!list.Contains(trimmed, StringComparer.Ordinal)) list.Add(trimmed);
		}
		Add(entityKey);
		if (leaderDto is not null && leaderDto.Id > 0L) {
			Add($"char:{leaderDto.Id}");
		}
		if (!string.IsNullOrWhiteSpace(modelKey)) {
			string canonical = modelKey.Trim();
			string template = canonical.EndsWith("_普通", StringComparison.Ordinal) ? canonical[..^3] : canonical;
			Add(canonical);
			Add(template);
			Add(template + "_普通");
			Add("hero:" + template);
		}
		if (shapeId > 0) {
			Add(shapeId.ToString());
			Add($"hero:{shapeId}");
		}
		return list.ToArray();
	}

	/// <summary>
	/// Keys go from most to least specific: the entity key; the model with and without the npc: and
	/// scene prefixes; the form with or without the NPC name prefix; the suffixed form; then shape
	/// keys in padded and plain forms.
	/// </summary>
	public static string[] BuildNpcCandidateKeys(string entityKey, string modelKey, int shapeId, int sceneId) {
		List<string> list = new(16);
		void Add(string k) {
			if (string.IsNullOrWhiteSpace(k)) return;
			string trimmed = k.Trim();
			if (!list.Contains(trimmed, StringComparer.Ordinal)) list.Add(trimmed);
		}

		Add(entityKey);

		if (!string.IsNullOrWhiteSpace(modelKey)) {
			string canonical = modelKey.Trim();
			string template = canonical.EndsWith("_普通", StringComparison.Ordinal) ? canonical[..^3] : canonical;
			Add(canonical);
			Add("npc:" + canonical);
			Add(template);
			Add("npc:" + template);
			if (sceneId > 0) {
				Add($"npc:scene:{sceneId}:{canonical}");
				Add($"npc:scene:{sceneId}:{template}");
			}
			if (canonical.StartsWith("官服NPC_", StringComparison.Ordinal)) {
				string shortForm = canonical["官服NPC_".Length..];
				Add(shortForm);
				Add("npc:" + shortForm);
			} else {
				Add("官服NPC_" + template);
				Add("npc:官服NPC_" + template);
			}
			if (!canonical.EndsWith("_普通", StringComparison.Ordinal)) {
				Add(template + "_普通");
			}
		}
		if (shapeId > 0) {
			Add($"npc:{shapeId:D4}");
			Add($"npc:{shapeId}");
			Add($"{shapeId:D4}");
			Add(shapeId.ToString());
			Add($"shape:{shapeId}");
			// Shapes 13..72 also fall back to one of the 12 classic heroes through (shape-1)%12+1,
			// so 25 gives 1 and 38 gives 2. Shapes 213..272 take their extra keys from the
			// substitute resolver instead.
			if (shapeId is >= 13 and <= 72) {
				int headSeqIndex = ((shapeId - 1) % 12) + 1;
				string heroName = ClassicHeroNames12[headSeqIndex - 1];
				Add($"npc:{headSeqIndex:D4}");
				Add($"npc:{headSeqIndex}");
				Add($"{headSeqIndex:D4}");
				Add(headSeqIndex.ToString());
				Add($"shape:{headSeqIndex}");
				Add(heroName);
				Add(heroName + "_普通");
				Add("npc:" + heroName);
				Add("hero:" + heroName);
			} else if (shapeId is >= 213 and <= 272) {
				foreach (string key in MovieActorFallbackModelResolver.BuildOfficialSubstituteKeys(
					MovieActorFallbackModelResolver.ResolveSubstituteShapeId(shapeId)))
				{
					Add(key);
				}
			}
		}

		return list.ToArray();
	}
}
