/*
 * Sets up the node tree for a Godot 2D character and handles grid pathfinding, facing and
 * visibility. _Ready creates the body and weapon sprite roots, then either assembles an official
 * wardrobe or loads the layered sprite stack. MoveTo turns world positions into cells on an
 * AStarGrid2D set through SetAStarGrid, and does nothing until that call has been made. It moves
 * solid endpoints to the nearest walkable cell and stores a smoothed point path that StopMove and
 * TeleportTo clear.
 */
using Godot;
using System.Collections.Generic;
using DORSAREN.Autoload;
using DORSAREN.UI.Wardrobe;

public partial class CharacterEntity : CharacterBody2D
{
    public bool IsMoving => _moving;
    public int CurrentDir => _currentDir;
    public int CurrentPathIndex => _currentPathIndex;
    /// <summary>
    /// Gives the last path point, or the current position when the path is empty, so callers always
    /// get a usable destination.
    /// </summary>
    public Vector2 PathTarget => _currentPath.Count > 0 ? _currentPath[^1] : GlobalPosition;
    public bool NavigatingToTeleport { get; set; }

    /// <summary>
    /// True when a component body frame is shown, or when the layered stack has layers whose main
    /// sprite is not a placeholder (placeholders count only if AllowPlaceholder is set).
    /// </summary>
    public bool HasAppearance => _componentBodyFrame != null ||
        ((_body?.HasLayers ?? false) && (AllowPlaceholder || !PlaceholderSpriteFactory.IsPlaceholder(_body.Main)));

    /// <summary>
    /// Component-assembled appearances report 8 directions; the layered stack reports its own
    /// count, and 0 if the stack does not exist yet.
    /// </summary>
    public int AppearanceDirectionCount => _componentBodyFrame != null ? 8 : _body?.DirectionNum ?? 0;

    public string EntityKey { get; set; }

    public override void _Ready()
    {
        OfficialComponentRuntime.ViewScopesChanged += RefreshComponentScope;
        CollisionLayer = 0; CollisionMask = 0;
        GetNodeOrNull<Sprite2D>("Sprite2D")?.QueueFree();
        _bodyRoot = new Node2D { Name = "BodyRoot" };
        AddChild(_bodyRoot);
        _body = new LayeredWasStack(_bodyRoot);
        _weaponRoot = new Node2D { Name = "WeaponRoot" };
        AddChild(_weaponRoot);
        _wpnSprite = new Sprite2D { Centered = false, Name = "WeaponSprite" };
        _weaponRoot.AddChild(_wpnSprite);
        _wpn2Sprite = new Sprite2D { Centered = false, Name = "Weapon2Sprite" };
        _weaponRoot.AddChild(_wpn2Sprite);

        GameLog.D($"[CharacterEntity._Ready] Name={Name} ModelKey={ModelKey} Speed={Speed}");
        // Wardrobe assembly takes priority. Otherwise LoadWas is skipped only for a logged-in
        // Player that has no EntityKey and no positive CharacterId.
        if (OfficialWardrobeAnimation.RequiresAssembly(_initialWardrobeJson, _initialWardrobeModel))
            SetOfficialWardrobe(_initialWardrobeModel, _initialWardrobeJson);
        else if (this is not Player || ClientStore.Instance is null || !ClientStore.Instance.IsLoggedIn
            || !string.IsNullOrEmpty(EntityKey) || CharacterId > 0)
            LoadWas();
        // CallDeferred runs SetupShadow at idle time, after _Ready has finished.
        if (UseOwnShadow) CallDeferred(MethodName.SetupShadow);
    }

    public void SetMoving(bool moving)
    {
        _moving = moving;
    }

    public void SetVisible(bool visible)
    {
        // The requested visibility is stored apart from Visible because component shadows read
        // _desiredVisible when they decide whether to show.
        _desiredVisible = visible;
        Visible = visible;
        if (_shadow != null) _shadow.Visible = visible;
        if (_titleEffectRoot != null) _titleEffectRoot.Visible = visible;
        RefreshComponentShadows();
        if (!visible) ClearFootprintMarks();
    }

    public Sprite2D ShadowSprite => _shadow;

    public void SetFacingDir(int dir)
    {
        // The early return means _dirChangeCount counts only real turns and the frame is not
        // redrawn for a repeated direction.
        if (dir == _currentDir) return;
        _dirChangeCount++;
        _currentDir = dir;
        ShowFrame(_currentDir, _currentFrame);
    }

    public void SetAStarGrid(AStarGrid2D grid, Rect2I region)
    {
        _astarGrid = grid;
        _gridRegion = region;
    }

    public void MoveTo(Vector2 worldTarget)
    {
        if (_astarGrid == null) return;
        var startGrid = WorldToGrid(GlobalPosition);
        var endGrid = WorldToGrid(worldTarget);
        // Only the target is clamped into the region, so a click past the edge goes to the border
        // cell: with a region width of 40, cell x=45 becomes 39.
        endGrid.X = Mathf.Clamp(endGrid.X, 0, _gridRegion.Size.X - 1);
        endGrid.Y = Mathf.Clamp(endGrid.Y, 0, _gridRegion.Size.Y - 1);
        // This is evaluated before endGrid is swapped for a walkable cell, because after the swap
        // the target is no longer solid.
        NavigatingToTeleport = _astarGrid.IsPointSolid(endGrid) && IsTeleportPoint(endGrid);
        if (_astarGrid.IsPointSolid(endGrid))
        {
            if (FindNearestWalkable(endGrid) is Vector2I walkable)
                endGrid = walkable;
            else
                return;
        }

        // The start is also moved if the entity stands on a solid cell; if no walkable cell is
        // found, the path is left unchanged.
        if (_astarGrid.IsPointSolid(startGrid))
        {
            if (FindNearestWalkable(startGrid) is Vector2I walkable)
                startGrid = walkable;
            else
                return;
        }

        var path = _astarGrid.GetPointPath(startGrid, endGrid);
        _currentPath.Clear();
        _currentPath.AddRange(path);
        // Smoothing runs only with three or more points, because a two-point path is already a
        // single segment.
        if (_currentPath.Count > 2)
            SmoothPath(_currentPath);
        // Index 1 skips point 0, which is the start cell. When the path is empty, the previous
        // index stays as it was.
        if (_currentPath.Count > 0)
            _currentPathIndex = 1;
    }

    /// <param name="faceTarget">Optional world position to face once stopped.</param>
    public void StopMove(Vector2? faceTarget = null)
    {
        _currentPath.Clear();
        _currentPathIndex = 0;
        Velocity = Vector2.Zero;
        _moving = false;

        if (faceTarget != null)
            UpdateFacingDirection(faceTarget.Value);
    }

    public void TeleportTo(Vector2 worldPos)
    {
        GlobalPosition = worldPos;
        _currentPath.Clear();
        _currentPathIndex = 0;
        _moving = false;
    }

    public Vector2[] GetCurrentPath() => _currentPath.ToArray();

    /// <summary>
    /// Appends to the caller's list without clearing it; it gathers visible textured sprites from
    /// the body root, the weapon root and the component views.
    /// </summary>
    public void CollectOcclusionSprites(List<Sprite2D> sprites)
    {
        foreach (var child in _bodyRoot.GetChildren())
            if (child is Sprite2D s && s.Texture != null && s.IsVisibleInTree())
                sprites.Add(s);
        foreach (var child in _weaponRoot.GetChildren())
            if (child is Sprite2D s && s.Texture != null && s.IsVisibleInTree())
                sprites.Add(s);
        foreach (var (view, _, _) in _componentViews.Values)
            if (view.Texture != null && view.IsVisibleInTree()) sprites.Add(view);
    }
}
