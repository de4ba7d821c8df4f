/*
 * Sets up and reconfigures one scripted actor on a 2D map, covering identity, appearance, mount,
 * facing, grid occupancy and simple movement. Initialize stores the inputs and snapshots the
 * starting values so they can be restored later. It then builds visuals in a fixed order:
 * containers, base body, avatar layers, mount, XuanKa body swap, one component refresh, shadow,
 * head labels and grey. Each appearance setter changes the stored spec, reloads the affected
 * layers and then calls RefreshComponentAppearanceAsync, except where an active XuanKa has cleared
 * the components. Occupancy changes reach listeners through OnBlockCellChanged, with
 * _hasReportedBlock and _lastReportedBlockCell shared between the grid, teleport and exit paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Godot;
using Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 表演剧本执行期的单个角色节点。
/// </summary>
public partial class MovieActorNode : Node2D
{
    /// <summary>头顶称号组件；非空表示 <c>head_title</c> 已存在。</summary>
    public RichTextDisplay? HeadTitleLabel => _titleLabel;
    /// <summary>头顶名字组件；非空表示 <c>head_name</c> 已存在。</summary>
    public RichTextDisplay? HeadNameLabel => _nameLabel;
    /// <summary>累计移动耗时（秒）；重新设置目标时重置。</summary>
    public double TotalMoveElapsedSeconds { get; private set; }
    /// <summary>当前是否处于飞行状态。</summary>
    public bool IsFlying => _flying;
    /// <summary>当前 modulate 透明度（Alpha 通道，0=透明 1=不透明）</summary>
    public float CurrentAlpha => Modulate.A;
    /// <summary>当前灰度（0..1）。</summary>
    public float CurrentGrey01 { get; private set; }
    /// <summary>当前染色 9 波段。</summary>
    public float[]? DyeBands => _dyeBands;
    /// <summary>当前候选模型 key。</summary>
    public string[] CandidateKeys => _candidateKeys;

    // ─── 初始化 ──────────────────────────────────────────
    public void Initialize(
        string actorId,
        bool isHero,
        string displayName,
        string displayTitle,
        string[] candidateKeys,
        Node2D shadowLayer,
        AStarGrid2D astarGrid,
        Rect2I gridRegion,
        Vector2 initialWorldPos,
        int initialDir8,
        string? wardrobeJson = null,
        float[]? dyeBands = null,
        bool isHeroClone = false,
        bool allowPlaceholder = true,
        float mapHeightPx = 0f,
        int directionVersion = 1,
        int rideShape = 0,
        string? colorStr = null,
        string? bubbleBox = null,
        bool isPlayerOrChar = false,
        int requestedShapeId = 0,
        int colorDyeGrey = 0,
        string? avt5 = null,
        string? avatarSpec = null,
        string? npcDesc = null,
        string? rideDesc = null,
        string? xuanKa = null,
        int version = 0,
        int blockType = 0,
        string? nsColor = null,
        bool isOptional = false)
    {
        ActorId = actorId;
        IsHero = isHero;
        // A hero always counts as a player or char actor, whatever flag is passed.
        IsPlayerOrChar = isPlayerOrChar || isHero;
        DisplayName = displayName ?? string.Empty;
        DisplayTitle = displayTitle ?? string.Empty;
        // Blank wardrobe text becomes an empty JSON object, so the wardrobe sync always starts
        // from an object.
        WardrobeJson = string.IsNullOrWhiteSpace(wardrobeJson) ? "{}" : wardrobeJson;
        // The caller's array is cloned. _baseCandidateKeys stays fixed so it can restore
        // _candidateKeys after XuanKa replaces them.
        _baseCandidateKeys = candidateKeys != null ? (string[])candidateKeys.Clone() : Array.Empty<string>();
        // An explicit shape id above zero wins; otherwise the id is extracted from the candidate
        // keys.
        _basePrimaryShapeId = requestedShapeId > 0
            ? requestedShapeId
            : MovieActorFallbackModelResolver.ExtractShapeIdFromCandidateKeys(_baseCandidateKeys);
        _candidateKeys = (string[])_baseCandidateKeys.Clone();
        PrimaryShapeId = _basePrimaryShapeId;
        _shadowLayer = shadowLayer;
        _astarGrid = astarGrid;
        _gridRegion = gridRegion;
        _mapHeightPx = mapHeightPx;
        _dyeBands = dyeBands;
        _isHuasheng = isHeroClone;
        _allowPlaceholder = allowPlaceholder;
        DirectionVersion = directionVersion;
        ColorStr = NormalizeOptionalText(colorStr);
        AvatarSpec = NormalizeOptionalText(avatarSpec);
        AvatarSlots = ParseAvatarSlots(AvatarSpec);
        HasAvatarWardrobe = HasAnyPositiveSlot(AvatarSlots);
        // An explicit avt5 wins; otherwise slot 5 is taken from the avatar spec.
        Avt5 = NormalizeOptionalText(avt5) ?? ExtractAvatarSlot5(AvatarSpec);
        DescSpec = NormalizeOptionalText(npcDesc);
        RideDescSpec = NormalizeOptionalText(rideDesc);
        // The parse result is ignored. Only the out value is kept, and the ride choice below uses
        // it only when it is greater than zero.
        TryParsePositiveInt(RideDescSpec, out var parsedRideDesc);
        ParsedRideDesc = parsedRideDesc;
        XuanKaSpec = NormalizeOptionalText(xuanKa);
        TryParsePositiveInt(XuanKaSpec, out var parsedXuanKa);
        ParsedXuanKaId = parsedXuanKa;
        SpecVersion = version;
        // Negative block types clamp to 0, which NotifyBlockCellIfChanged treats as non-blocking.
        BlockType = Math.Max(0, blockType);
        NSColor = NormalizeOptionalText(nsColor);
        HasNSColorApplied = false;
        // 未显式给染色且装束为空时，据 NS 染色兜底
        if (_dyeBands == null && string.IsNullOrWhiteSpace(ColorStr)
            && !string.IsNullOrWhiteSpace(NSColor))
        {
            // The NS colour is a fallback only when neither dye bands nor a colour string were
            // given. HasNSColorApplied records that the fallback took effect.
            var nsBands = ParseNSColorToDyeBands(NSColor);
            if (nsBands != null)
            {
                _dyeBands = nsBands;
                HasNSColorApplied = true;
            }
        }
        IsOptionalActor = isOptional;
        SetDefaultBubbleStyle(bubbleBox);
        // Any direction is folded into the 0..7 range before it is stored.
        _currentDir = NormalizeDir8(initialDir8);

        // An explicit rideShape above zero wins. Otherwise a positive ride description is resolved
        // against the primary shape; for example, ride desc "3" gives
        // ResolveOfficialRideShape(PrimaryShapeId, 3). Anything else gives 0, meaning no mount.
        var initialRide = rideShape > 0
            ? rideShape
            : ParsedRideDesc > 0 ? ResolveOfficialRideShape(PrimaryShapeId, ParsedRideDesc) : 0;

        // 记录初始参数，供按结构化档案重建时复用
        _initialCandidateKeys = _baseCandidateKeys.Length > 0
            ? (string[])_baseCandidateKeys.Clone()
            : Array.Empty<string>();
        _initialDisplayName = DisplayName;
        _initialDisplayTitle = DisplayTitle;
        _initialWardrobeJson = WardrobeJson;
        // The dye bands are cloned so that later changes to _dyeBands cannot alter the snapshot.
        _initialDyeBands = _dyeBands != null ? (float[])_dyeBands.Clone() : null;
        _initialColorStr = ColorStr;
        _initialRideShape = Math.Max(0, initialRide);
        _initialPrimaryShapeId = _basePrimaryShapeId;
        _explicitDismount = false;

        // _exactPosition is the float position that movement and grid lookups read. GlobalPosition
        // mirrors it.
        _exactPosition = initialWorldPos;
        GlobalPosition = initialWorldPos;

        // Containers must exist before any model load. The avatar layers load after the base body
        // so they use the same dye bands.
        EnsureVisualContainers();
        LoadBaseOverworldModel();
        ApplyAvatarSpecVisuals();
        if (initialRide > 0)
        {
            // The component refresh is deferred here because it runs once further down.
            SetMountShapeInternal(initialRide, PrimaryShapeId, triggerComponentRefresh: false);
        }
        else
        {
            MountShapeId = 0;
        }
        ApplyXuanKaVisual();
        // An active XuanKa replaces the body and clears the components, so the component refresh
        // is skipped.
        if (!HasXuanKa)
        {
            RefreshComponentAppearanceAsync();
        }
        EnsureShadowMounted();
        SetupHeadLabels();
        if (colorDyeGrey > 0)
        {
            // 0..100 视为百分比，更大的值视为 0..255
            var grey = colorDyeGrey <= 100
                ? Mathf.Clamp(colorDyeGrey / 100f, 0f, 1f)
                : Mathf.Clamp(colorDyeGrey / 255f, 0f, 1f);
            // Example: colorDyeGrey 50 gives 0.5 and 200 gives 200/255, about 0.784. A value of 0
            // or less leaves grey unchanged.
            SetGreyTo(grey, 0);
        }
        SyncShadowTransform();
        ShowCurrentFrame();
    }

    /// <summary>
    /// This runs when the node enters the tree, so the shadow matches the position even if
    /// Initialize ran earlier.
    /// </summary>
    public override void _Ready()
    {
        EnsureVisualContainers();
        SyncShadowTransform();
    }

    public override void _ExitTree()
    {
        // The block is released before the reporting state is reset. If the node is re-added, the
        // next notification starts fresh.
        OnBlockReleased?.Invoke(this);
        _hasReportedBlock = false;
        _lastReportedBlockCell = null;
        DestroyAuxiliaryVisuals();
        base._ExitTree();
    }

    // ─── 寻路网格 / 占格 ──────────────────────────────────────
    public void UpdateNavigationGrid(AStarGrid2D astarGrid, Rect2I gridRegion, float mapHeightPx = 0f)
    {
        _astarGrid = astarGrid;
        _gridRegion = gridRegion;
        if (mapHeightPx > 0f)
        {
            _mapHeightPx = mapHeightPx;
        }
        _hasReportedBlock = false;
        _lastReportedBlockCell = null;
        NotifyBlockCellIfChanged(force: true);
    }

    public void SetBlockType(int blockType)
    {
        var normalized = Math.Max(0, blockType);
        // Setting the same type again does nothing, so no event fires.
        if (BlockType == normalized)
        {
            return;
        }
        BlockType = normalized;
        NotifyBlockCellIfChanged(force: true);
    }

    /// <summary>按当前精确位置换算网格格子；不在网格区域内时返回 null。</summary>
    public Vector2I? TryGetUnclampedGridCell()
    {
        // There is no cell without a grid or with an empty region.
        if (_astarGrid == null || _gridRegion.Size.X <= 0 || _gridRegion.Size.Y <= 0)
        {
            return null;
        }
        // Cells are 20 pixels. For example, position (105, 49) gives 5.25 and 2.45, which round to
        // cell (5, 2).
        const int cellSize = 20;
        var cell = new Vector2I(
            Mathf.RoundToInt(_exactPosition.X / cellSize),
            Mathf.RoundToInt(_exactPosition.Y / cellSize));
        // Positions outside the region return null instead of being clamped to the edge.
        if (!_gridRegion.HasPoint(cell))
        {
            return null;
        }
        return cell;
    }

    internal void NotifyBlockCellIfChanged(bool force = false)
    {
        // Without subscribers, nothing is tracked or reported.
        if (OnBlockCellChanged == null)
        {
            return;
        }
        if (BlockType <= 0)
        {
            // A non-blocking actor fires only when forced, or once to clear an earlier report.
            if (force || _hasReportedBlock)
            {
                _hasReportedBlock = false;
                _lastReportedBlockCell = null;
                OnBlockCellChanged.Invoke(this);
            }
            return;
        }
        var cell = TryGetUnclampedGridCell();
        // A blocking actor that was already reported on the same cell fires nothing unless forced.
        if (!force && _hasReportedBlock && _lastReportedBlockCell == cell)
        {
            return;
        }
        // An off-grid cell leaves _hasReportedBlock false. The skip above then never matches, so
        // each later call fires again until the actor is back on the grid.
        _hasReportedBlock = cell.HasValue;
        _lastReportedBlockCell = cell;
        OnBlockCellChanged.Invoke(this);
    }

    // ─── 瞬移 / 移动 ──────────────────────────────────────────
    public void TeleportToTile(int tileX, int tileY, float? mapHeightPx = null)
    {
        // A height passed here is used for this call only and is not stored.
        var height = mapHeightPx ?? _mapHeightPx;
        var (x, y) = MovieScriptConstants.OfficialTileToWorldPixel(tileX, tileY, height);
        TeleportToWorld(new Vector2(x, y));
    }

    public void TeleportToWorld(Vector2 worldPos)
    {
        // Passing IsMoving tells the stop routine whether a walk was in progress. It runs before
        // the position changes, so no later movement frame can move the actor away from the
        // teleport target.
        StopMovementInternal(IsMoving);
        // The new position, shadow and block cell are updated only after the walk is stopped. The
        // notification is not forced, so it fires only if the cell changed.
        _exactPosition = worldPos;
        GlobalPosition = worldPos;
        SyncShadowTransform();
        NotifyBlockCellIfChanged();
    }

    public void MoveToTile(
        int tileX,
        int tileY,
        float speedPxPerSec = 140f,
        bool useAStar = true,
        System.Action<MovieActorNode>? onArrived = null,
        float? mapHeightPx = null)
    {
        var height = mapHeightPx ?? _mapHeightPx;
        var (x, y) = MovieScriptConstants.OfficialTileToWorldPixel(tileX, tileY, height);
        MoveToWorld(new Vector2(x, y), speedPxPerSec, useAStar, onArrived);
    }

    /// <summary>
    /// Each call discards the previous walk's callback, path and pending end direction.
    /// SetMoveEndOfficialDir must therefore be called after MoveToWorld, not before.
    /// </summary>
    public void MoveToWorld(
        Vector2 targetWorld,
        float speedPxPerSec = 140f,
        bool useAStar = true,
        System.Action<MovieActorNode>? onArrived = null)
    {
        _onArrivedCallback = null;
        _pendingMoveEndOfficialDir = null;
        _movePath.Clear();
        _movePathIndex = 0;
        TotalMoveElapsedSeconds = 0;
        // Speeds of 1 or less fall back to 140; for example, 0.5 becomes 140 px/s.
        _moveSpeedPxPerSec = speedPxPerSec > 1f ? speedPxPerSec : 140f;
        _moveUseAStar = useAStar;
        _moveFinalTargetWorld = targetWorld;
        LastPathfindFailed = false;
        LastMovementBlockedByDynamicObstacle = false;

        BuildPath(targetWorld, useAStar);
        // An empty path counts as immediate arrival: idle animation, then the callback runs
        // synchronously.
        if (_movePath.Count == 0)
        {
            IsMoving = false;
            ApplyPendingMoveEndDirection();
            ApplyIdleAnimation();
            onArrived?.Invoke(this);
            return;
        }

        // 目标与当前位置几乎重合：直接落位
        if (_exactPosition.DistanceTo(_movePath[_movePath.Count - 1]) <= 0.05f && _movePath.Count == 1)
        {
            _exactPosition = _movePath[0];
            GlobalPosition = _exactPosition;
            _movePath.Clear();
            IsMoving = false;
            SyncShadowTransform();
            ApplyIdleAnimation();
            onArrived?.Invoke(this);
            return;
        }

        // The callback is stored only when a real walk starts. Both early returns above invoke it
        // directly instead.
        _onArrivedCallback = onArrived;
        // Emote flags are cleared so a playing or frozen emote does not override the walk
        // animation.
        _playingEmote = false;
        _emoteFrozenAtLastFrame = false;
        IsMoving = true;
        var firstDelta = _movePath[0] - _exactPosition;
        // A squared length of 0.0001 is a distance of 0.01 px. Below that, the zero vector is not
        // normalized and the facing stays as it was.
        if (firstDelta.LengthSquared() > 0.0001f)
        {
            SetFacingDir8(CharacterEntity.VectorToDir(firstDelta.Normalized()));
        }
        ApplyWalkAnimation();
    }

    /// <summary>记录移动结束后的官方朝向；未在移动时立即应用。</summary>
    public void SetMoveEndOfficialDir(int? officialDir, bool isPlayerOrChar, int directionVersion = 1)
    {
        // Null clears any pending direction. Otherwise the direction is stored, and it is applied
        // at once only when the actor is not walking.
        if (!officialDir.HasValue)
        {
            _pendingMoveEndOfficialDir = null;
            return;
        }
        _pendingMoveEndOfficialDir = officialDir.Value;
        _pendingMoveEndIsPlayerOrChar = isPlayerOrChar;
        _pendingMoveEndDirectionVersion = directionVersion;
        if (!IsMoving)
        {
            ApplyPendingMoveEndDirection();
        }
    }

    /// <summary>设置默认气泡盒；"0" 视为无。</summary>
    public void SetDefaultBubbleStyle(string? bubbleBox)
    {
        var normalized = NormalizeOptionalText(bubbleBox);
        // After trimming, a literal "0" means no bubble box.
        if (string.Equals(normalized, "0", StringComparison.Ordinal))
        {
            normalized = null;
        }
        DefaultBubbleBox = normalized;
    }

    // ─── 染色（set_colorStr / set_NSColor）────────────────────────
    /// <summary>
    /// 设置染色串；染色串为空时由 NS 染色兜底。
    /// </summary>
    public void SetColorStr(string colorStr)
    {
        // Bands come from the colour string first. The NS colour is used only when the string is
        // blank, so a non-blank but unparseable string leaves no dye at all.
        ColorStr = NormalizeOptionalText(colorStr);
        var parsedBands = ParseColorStrToDyeBands(ColorStr);
        HasNSColorApplied = false;
        // 装束为空时，据 NS 染色兜底
        if (parsedBands == null && string.IsNullOrWhiteSpace(ColorStr)
            && !string.IsNullOrWhiteSpace(NSColor))
        {
            parsedBands = ParseNSColorToDyeBands(NSColor);
            HasNSColorApplied = parsedBands != null;
        }
        _dyeBands = parsedBands;
        // RecolorCount goes up on every call, even when the colour is unchanged.
        RecolorCount++;
        ReloadVisualsAfterDyeChange();
        RefreshComponentAppearanceAsync();  // §49: 染色切换后刷新武器/挂饰的染色材质
    }

    /// <summary>
    /// 设置 NS 染色（仅当 ColorStr 为空时应用；否则只记录）。
    /// </summary>
    public void SetNSColor(string nsColor)
    {
        // The NS colour is always recorded but applied only when no colour string is set. Null
        // bands from it clear the dye.
        NSColor = NormalizeOptionalText(nsColor);
        if (!string.IsNullOrWhiteSpace(ColorStr))
        {
            return;
        }
        var nsBands = ParseNSColorToDyeBands(NSColor);
        _dyeBands = nsBands;
        HasNSColorApplied = nsBands != null;
        RecolorCount++;
        ReloadVisualsAfterDyeChange();
        RefreshComponentAppearanceAsync();  // §49: NS 染色切换后刷新武器/挂饰的染色材质
    }

    /// <summary>设置装束串（可显式指定 avt5）。</summary>
    public void SetAvatarSpec(string avatarSpec, string? explicitAvt5 = null)
    {
        // Slots, the wardrobe flag and avt5 are recomputed together, following the same rules as
        // Initialize.
        AvatarSpec = NormalizeOptionalText(avatarSpec);
        AvatarSlots = ParseAvatarSlots(AvatarSpec);
        HasAvatarWardrobe = HasAnyPositiveSlot(AvatarSlots);
        Avt5 = NormalizeOptionalText(explicitAvt5) ?? ExtractAvatarSlot5(AvatarSpec);
        ApplyAvatarSpecVisuals();
        RefreshComponentAppearanceAsync();  // §49: Avatar 装束切换后刷新组件外观
        ShowCurrentFrame();
    }

    /// <summary>解析 avatarSpec 装束串并加载对应武器/身上挂饰骨骼图。</summary>
    private void ApplyAvatarSpecVisuals()
    {
        // All four avatar layers are cleared first, so a layer that fails to load stays empty
        // instead of keeping the old image.
        AvatarVisualRefreshCount++;
        _avatarWeaponIdle = null;
        _avatarWeaponWalk = null;
        _avatarOrnamentIdle = null;
        _avatarOrnamentWalk = null;
        SyncAvatarWardrobeMetadata();

        // An avt5 of "0" counts as absent.
        bool hasAvt5 = !string.IsNullOrWhiteSpace(Avt5) &&
                       !string.Equals(Avt5, "0", StringComparison.Ordinal);
        // With no avt5 and no positive slot, the ornament sprite is blanked and hidden.
        if (!hasAvt5 && !HasAvatarWardrobe)
        {
            if (_avatarOrnamentSprite != null && GodotObject.IsInstanceValid(_avatarOrnamentSprite))
            {
                _avatarOrnamentSprite.Texture = null;
                _avatarOrnamentSprite.Visible = false;
            }
            return;
        }

        EnsureVisualContainers();

        // Avt5 gets first claim on the ornament layer.
        if (hasAvt5)
        {
            var candidates = BuildAvatarLayerCandidateKeys(Avt5.Trim(), preferWeapon: false);
            if (TryLoadAvatarActionLayer(candidates, out var idle, out var walk))
            {
                _avatarOrnamentIdle = idle;
                _avatarOrnamentWalk = walk;
            }
        }

        // Example with no avt5 and slots {0, 12, 34}: slot 1 loads 12 into the empty ornament
        // layer, then slot 2 loads 34 into the weapon layer.
        for (var i = 0; i < AvatarSlots.Length; i++)
        {
            var value = AvatarSlots[i];
            if (value <= 0)
            {
                continue;
            }

            var token = value.ToString(CultureInfo.InvariantCulture);
            var isSpecialOrnament = i == 5;
            // Slot 5 is skipped once an ornament is loaded, and is never used for the weapon.
            if (isSpecialOrnament && _avatarOrnamentIdle != null)
            {
                continue;
            }
            // Scanning stops once both layers are filled, so later slots, including slot 5, are
            // not visited.
            if (!isSpecialOrnament && _avatarWeaponIdle != null && _avatarOrnamentIdle != null)
            {
                break;
            }

            var inferredWeapon = !isSpecialOrnament;
            var candidates = BuildAvatarLayerCandidateKeys(token, inferredWeapon);
            if (!TryLoadAvatarActionLayer(candidates, out var idle, out var walk))
            {
                continue;
            }

            // A non-special slot fills the ornament first when it is empty, and only then the
            // weapon.
            if (isSpecialOrnament || _avatarOrnamentIdle == null)
            {
                _avatarOrnamentIdle = idle;
                _avatarOrnamentWalk = walk;
            }
            else if (_avatarWeaponIdle == null)
            {
                _avatarWeaponIdle = idle;
                _avatarWeaponWalk = walk;
            }
        }
    }

    private bool TryLoadAvatarActionLayer(
        string[] candidateKeys,
        out LoadedModelAction? idle,
        out LoadedModelAction? walk)
    {
        idle = null;
        walk = null;
        if (candidateKeys == null || candidateKeys.Length == 0)
        {
            return false;
        }

        // Idle is required, and it must be a valid body that is not a placeholder. Otherwise the
        // layer counts as not loaded.
        if (!OfficialModelLoader.TryLoadAction(
                candidateKeys,
                new[] { "stand", "站立", "待机", "idle" },
                out var loadedIdle,
                _dyeBands)
            || loadedIdle.Body == null
            || !loadedIdle.Body.IsValid
            || PlaceholderSpriteFactory.IsPlaceholder(loadedIdle.Body))
        {
            return false;
        }

        idle = loadedIdle;

        // Walk is optional and is loaded from the idle's resolved key, so both actions come from
        // one model. The method returns true even when walk stays null.
        if (OfficialModelLoader.TryLoadAction(
                loadedIdle.ResolvedKey,
                new[] { "walk", "行走" },
                out var loadedWalk,
                _dyeBands)
            && loadedWalk.Body != null
            && loadedWalk.Body.IsValid
            && !PlaceholderSpriteFactory.IsPlaceholder(loadedWalk.Body))
        {
            walk = loadedWalk;
        }

        return true;
    }

    /// <summary>
    /// Example: token "12" with preferWeapon gives weapon:12, then the 官服NPC_造型_12, npc:0012,
    /// npc:12 and shape:12 keys, and finally the raw 12.
    /// </summary>
    private static string[] BuildAvatarLayerCandidateKeys(string token, bool preferWeapon)
    {
        var list = new List<string>(capacity: 10);
        if (preferWeapon)
        {
            AddUniqueTrimmedKey("weapon:" + token, list);
        }

        // A non-numeric or non-positive token gets no shape keys, only the optional weapon key and
        // the raw token.
        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var shapeId)
            && shapeId > 0)
        {
            AddUniqueTrimmedKey($"官服NPC_造型_{shapeId}", list);
            AddUniqueTrimmedKey($"npc:{shapeId:D4}", list);
            AddUniqueTrimmedKey($"npc:{shapeId}", list);
            AddUniqueTrimmedKey($"shape:{shapeId}", list);
        }

        AddUniqueTrimmedKey(token, list);
        return list.ToArray();
    }

    /// <summary>把装束槽位与 avt5 同步到 WardrobeJson 快照里。</summary>
    private void SyncAvatarWardrobeMetadata()
    {
        // Writes avatar_slots, and avt5 when present, into the WardrobeJson snapshot. With
        // neither, the JSON is left untouched.
        var hasAvt5 = !string.IsNullOrWhiteSpace(Avt5) &&
                      !string.Equals(Avt5, "0", StringComparison.Ordinal);
        if (!HasAvatarWardrobe && !hasAvt5)
        {
            return;
        }

        try
        {
            // A root that is not an object, or the literal null, is replaced by a new empty
            // object.
            var root = JsonNode.Parse(string.IsNullOrWhiteSpace(WardrobeJson) ? "{}" : WardrobeJson) as JsonObject ?? new JsonObject();
            var slots = new JsonArray();
            for (var i = 0; i < AvatarSlots.Length; i++)
            {
                slots.Add(AvatarSlots[i]);
            }
            root["avatar_slots"] = slots;
            if (hasAvt5)
            {
                root["avt5"] = Avt5;
            }
            else
            {
                root.Remove("avt5");
            }
            // If parsing throws, the catch leaves WardrobeJson as it was.
            WardrobeJson = root.ToJsonString();
        }
        catch
        {
            // 非法编辑 JSON 属于用户模板问题；不要让预览层因外观摘要而崩溃。
        }
    }

    /// <summary>设置玄卡（快捷变身）。</summary>
    public void SetXuanKa(string xuanKa)
    {
        XuanKaSpec = NormalizeOptionalText(xuanKa);
        // The parse result is ignored, as in Initialize; ApplyXuanKaVisual decides what a zero id
        // means.
        TryParsePositiveInt(XuanKaSpec, out var parsed);
        ParsedXuanKaId = parsed;
        ApplyXuanKaVisual();
        ShowCurrentFrame();
    }

    /// <summary>
    /// 临时武器覆盖：以覆盖武器取代装束武器并刷新组件外观。
    /// </summary>
    public bool SetTemporaryWeaponOverride(int weaponShapeId)
    {
        // Ids of 0 or less clear any override and return false.
        if (weaponShapeId <= 0)
        {
            ClearTemporaryWeaponOverride();
            return false;
        }

        EnsureVisualContainers();
        OverrideWeaponShapeId = weaponShapeId;
        // The base weapon is resolved now, and again after each dye change.
        _overrideBaseWeaponId = ResolveHeroWeaponOverrideBaseWeapon(weaponShapeId);
        RefreshComponentAppearanceAsync();
        ShowCurrentFrame();
        // The result is whatever HasOverrideWeaponLoaded reads right after the refresh call.
        return HasOverrideWeaponLoaded;
    }

    /// <summary>恢复装束原武器。</summary>
    public void ClearTemporaryWeaponOverride()
    {
        OverrideWeaponShapeId = 0;
        _overrideBaseWeaponId = null;
        // ★ 异步触发一次正常的组件外观刷新，把 weapon 段重载为装束原始武器
        if (!HasXuanKa)
        {
            RefreshComponentAppearanceAsync();
        }
        ShowCurrentFrame();
    }

    /// <summary>
    /// 颜色变化后重新加载已有动作帧，并恢复正在播放的表情；否则静态帧和动作帧不一致。
    /// </summary>
    private void ReloadVisualsAfterDyeChange()
    {
        // Emote state is captured before the reload so the emote can be replayed with the same
        // arguments afterwards.
        var wasEmote = _playingEmote;
        var previousEmote = LastEmote;
        var previousAttr = LastEmoteAttr;
        var previousCustomEmoteId = LastCustomEmoteId;
        var previousEmoteActorKind = _lastEmoteActorKind;

        LoadBaseOverworldModel();
        if (MountShapeId > 0)
        {
            // Reloading the mount applies the new dye bands. This public path also starts a
            // component refresh unless a XuanKa is active.
            SetMountShape(MountShapeId);
        }
        if (OverrideWeaponShapeId > 0)
        {
            _overrideBaseWeaponId = ResolveHeroWeaponOverrideBaseWeapon(OverrideWeaponShapeId);
        }

        if (wasEmote)
        {
            // Replaying the emote replaces the plain frame redraw below.
            PlayEmote(previousEmote, previousAttr, previousCustomEmoteId, null, previousEmoteActorKind);
            return;
        }
        ShowCurrentFrame();
    }

    private void ApplyXuanKaVisual()
    {
        // Without a XuanKa, work happens only if a XuanKa body was showing. The keys are then
        // restored from the base copy, or from the initial copy when the base is empty, and the
        // body and components are reloaded.
        if (!HasXuanKa)
        {
            if (_xuanKaOverridingBody)
            {
                _xuanKaOverridingBody = false;
                if (_baseCandidateKeys.Length > 0)
                {
                    _candidateKeys = (string[])_baseCandidateKeys.Clone();
                }
                else if (_initialCandidateKeys.Length > 0)
                {
                    _candidateKeys = (string[])_initialCandidateKeys.Clone();
                }
                // The shape falls back to the initial id when the base id is not positive.
                PrimaryShapeId = _basePrimaryShapeId > 0 ? _basePrimaryShapeId : _initialPrimaryShapeId;
                LoadBaseOverworldModel();
                RefreshComponentAppearanceAsync();   // §49: 玄卡还原后刷新组件外观
            }
            return;
        }

        // A catalog match wins over the numeric id. A result of 0 or less leaves the current body
        // untouched.
        var shapeId = OfficialXuanKaCatalog.TryResolveTargetShapeId(XuanKaSpec, out var catalogShape)
            ? catalogShape
            : ParsedXuanKaId;
        if (shapeId <= 0)
        {
            return;
        }

        EnsureVisualContainers();
        // Components are cleared before the swap. Callers skip component refreshes while HasXuanKa
        // holds.
        ClearComponents();
        _xuanKaOverridingBody = true;
        PrimaryShapeId = shapeId;

        // 玄卡内部整体替换 body 候选key，并清空独立组件。
        _candidateKeys = new[]
        {
            $"npc:{shapeId:D4}",
            $"npc:{shapeId}",
            $"shape:{shapeId}",
            $"官服NPC_造型_{shapeId}",
            shapeId.ToString(CultureInfo.InvariantCulture),
        };
        LoadBaseOverworldModel();
    }

    /// <summary>
    /// 坐骑形象切换；rideShape &lt;= 0 表示下坐骑并隐藏坐骑层。
    /// </summary>
    public void SetMountShape(int rideShape, int? actorShapeOverride = null)
    {
        // The public path always asks for a component refresh; only Initialize defers it.
        SetMountShapeInternal(rideShape, actorShapeOverride, triggerComponentRefresh: true);
    }

    private void SetMountShapeInternal(
        int rideShape,
        int? actorShapeOverride,
        bool triggerComponentRefresh)
    {
        // Negative shapes clamp to 0, which means dismount; _explicitDismount records that.
        var resolved = Math.Max(0, rideShape);
        _explicitDismount = resolved <= 0;
        MountShapeId = resolved;

        // All mount actions and animation counters are reset so frames of the old mount cannot
        // show with the new one.
        _mountIdle = null;
        _mountWalk = null;
        _mountFlyIdle = null;
        _mountFlyWalk = null;
        _mountFrame = 0;
        _mountAnimElapsedSec = 0;

        if (resolved <= 0)
        {
            if (_mountSprite != null && GodotObject.IsInstanceValid(_mountSprite))
            {
                _mountSprite.Texture = null;
                _mountSprite.Visible = false;
            }
            if (triggerComponentRefresh && !HasXuanKa)
            {
                RefreshComponentAppearanceAsync();  // §49: 下坐骑后刷新组件外观
            }
            return;
        }

        EnsureVisualContainers();
        if (triggerComponentRefresh && !HasXuanKa)
        {
            RefreshComponentAppearanceAsync();   // §49: 坐骑切换后刷新组件外观
        }
        // When the fallback is suppressed, the mount sprite is hidden but MountShapeId keeps the
        // requested shape.
        if (ShouldSuppressDetachedMountFallback())
        {
            if (_mountSprite != null && GodotObject.IsInstanceValid(_mountSprite))
            {
                _mountSprite.Texture = null;
                _mountSprite.Visible = false;
            }
            ShowCurrentFrame();
            return;
        }
        // An override shape lets the keys be built for a body other than the current primary
        // shape.
        var actorShape = actorShapeOverride ?? PrimaryShapeId;
        var keys = BuildMountCandidateKeys(resolved, actorShape);
        // First the full overworld idle and walk are loaded, then the fly actions from the same
        // resolved key.
        if (keys.Length > 0
            && OfficialModelLoader.TryLoadOverworld(keys, out var loaded, _dyeBands))
        {
            _mountIdle = loaded.Idle;
            _mountWalk = loaded.Walk;
            var resolvedKey = loaded.ResolvedKey;
            if (OfficialModelLoader.TryLoadAction(
                    resolvedKey,
                    new[] { "fly_stand", "飞行站立", "飞行待机" },
                    out var flyIdle,
                    _dyeBands))
            {
                _mountFlyIdle = flyIdle;
            }
            if (OfficialModelLoader.TryLoadAction(
                    resolvedKey,
                    new[] { "fly_walk", "飞行行走" },
                    out var flyWalk,
                    _dyeBands))
            {
                _mountFlyWalk = flyWalk;
            }
        }
        else if (keys.Length > 0
            && OfficialModelLoader.TryLoadAction(
                    keys,
                    new[] { "fly_stand", "stand", "站立", "待机", "idle" },
                    out var fallbackIdle,
                    _dyeBands))
        {
            _mountIdle = fallbackIdle;
            _mountFlyIdle = fallbackIdle;
            if (OfficialModelLoader.TryLoadAction(
                    fallbackIdle.ResolvedKey,
                    new[] { "fly_walk", "walk", "行走" },
                    out var fallbackWalk,
                    _dyeBands))
            {
                _mountWalk = fallbackWalk;
                _mountFlyWalk = fallbackWalk;
            }
        }

        ShowCurrentFrame();
    }

    /// <summary>按角色造型与坐骑槽位解析官方坐骑 shape；rideKey &lt;= 0 返回 0。</summary>
    public static int ResolveOfficialRideShape(int actorShape, int rideKey)
    {
        // A ride key of 0 or less gives 0 without consulting the shared table.
        if (rideKey <= 0)
        {
            return 0;
        }
        return MovieScriptConstants.ResolveOfficialRideShape(actorShape, rideKey);
    }

    /// <summary>
    /// Keys are built in priority order: the actor-specific shape, the common map entry, the raw
    /// ride shape, and then, only when no actor shape is given, the RenRideMap, MoRideMap and
    /// XianRideMap entries.
    /// </summary>
    public static string[] BuildMountCandidateKeys(int rideShape, int actorShape = 0)
    {
        if (rideShape <= 0)
        {
            return Array.Empty<string>();
        }

        var list = new List<string>(capacity: 24);
        if (actorShape > 0)
        {
            // Here the ride shape is passed as the ride key to derive the actor-specific shape.
            var offset = ResolveOfficialRideShape(actorShape, rideShape);
            if (offset > 0)
            {
                AddShapeCandidateKeys(offset, list);
            }
        }

        if (MovieScriptConstants.CommonRideMap.TryGetValue(rideShape, out var common) && common > 0)
        {
            AddShapeCandidateKeys(common, list);
        }

        AddShapeCandidateKeys(rideShape, list);
        if (actorShape <= 0)
        {
            // Each map entry is added only when it is positive and differs from the raw shape
            // already listed.
            if (MovieScriptConstants.RenRideMap.TryGetValue(rideShape, out var ren)
                && ren > 0
                && ren != rideShape)
            {
                AddShapeCandidateKeys(ren, list);
            }
            if (MovieScriptConstants.MoRideMap.TryGetValue(rideShape, out var mo)
                && mo > 0
                && mo != rideShape)
            {
                AddShapeCandidateKeys(mo, list);
            }
            if (MovieScriptConstants.XianRideMap.TryGetValue(rideShape, out var xian)
                && xian > 0
                && xian != rideShape)
            {
                AddShapeCandidateKeys(xian, list);
            }
        }
        return list.ToArray();
    }

    /// <summary>应用待生效的移动结束方向。</summary>
    private void ApplyPendingMoveEndDirection()
    {
        if (!_pendingMoveEndOfficialDir.HasValue)
        {
            return;
        }
        var officialDir = _pendingMoveEndOfficialDir.Value;
        var isPlayerOrChar = _pendingMoveEndIsPlayerOrChar;
        var directionVersion = _pendingMoveEndDirectionVersion;
        // The pending value is cleared before it is applied, so it takes effect at most once.
        _pendingMoveEndOfficialDir = null;
        SetDirectionOfficial(officialDir, isPlayerOrChar, directionVersion);
    }

    /// <summary>把官方方向换算为 0..7 朝向并应用。</summary>
    public void SetDirectionOfficial(int officialDir, bool isPlayerOrChar, int directionVersion = 1)
    {
        // DirectionVersion is stored even when the resulting facing does not change.
        DirectionVersion = directionVersion;
        // OR-ing with the actor's own flag means a false argument cannot turn a player or char
        // actor into an NPC for direction mapping.
        var effectivePlayerOrChar = isPlayerOrChar || IsPlayerOrChar;
        var dir8 = MovieScriptConstants.ResolveWasDirection8(
            officialDir,
            effectivePlayerOrChar,
            directionVersion);
        SetFacingDir8(dir8);
    }

    /// <summary>直接设置 0..7 朝向。</summary>
    public void SetFacingDir8(int dir8)
    {
        var normalized = NormalizeDir8(dir8);
        // The frame is redrawn only when the facing actually changes.
        if (_currentDir == normalized)
        {
            return;
        }
        _currentDir = normalized;
        ShowCurrentFrame();
    }

    public void FaceTowardsWorld(Vector2 targetWorldPos)
    {
        var delta = targetWorldPos - GlobalPosition;
        // Measured from GlobalPosition. Targets within 0.1 px, a squared distance of 0.01, leave
        // the facing unchanged.
        if (delta.LengthSquared() < 0.01f)
        {
            return;
        }
        var dir8 = CharacterEntity.VectorToDir(delta.Normalized());
        SetFacingDir8(dir8);
    }

    public void FaceTowardsActor(MovieActorNode other)
    {
        // Null or freed actors are ignored.
        if (other == null || !GodotObject.IsInstanceValid(other))
        {
            return;
        }
        FaceTowardsWorld(other.GlobalPosition);
    }

    /// <summary>
    /// 按角色类别把表情原始 attr 换算为官方动作 attr。
    /// </summary>
    public static int ResolveOfficialEmoteAttr(MovieEmoteActorKind actorKind, int rawAttr)
    {
        // Npc and GroupNpc both map to the NPC flag. Kinds outside the four named ones pass all
        // three flags as false.
        return MovieScriptConstants.ResolveOfficialEmoteAttr(
            actorKind == MovieEmoteActorKind.Npc || actorKind == MovieEmoteActorKind.GroupNpc,
            actorKind == MovieEmoteActorKind.Char,
            actorKind == MovieEmoteActorKind.Player,
            rawAttr);
    }
}
