/*
 * Loads and switches an actor's body, weapon, ornament and mount animations, and moves it along a
 * waypoint path at a fixed pixel speed. Loading fills _idleAction and _walkAction, and
 * ApplyLoadedAction resets frame state. Each physics tick StepAnimationPhysics advances frames,
 * and ShowCurrentFrame redraws every layer from the shared _currentDir and _currentFrame. Movement
 * depends on BuildPath having filled _movePath. StepMovementPhysics then spends the tick's
 * distance budget across waypoints, and may replan once around dynamic blockers. On arrival or
 * when blocked, it hands control back through a one-shot callback.
 */
using Godot;
using Lordemex.SharedLogic.MovieScript;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// 剧情演员节点
/// 支持剧情指令：位置、方向关联、绘制动作、址位移、话语气泡
/// </summary>
public partial class MovieActorNode : Node2D
{
    private const float MaxBlockedStepPx = 10f;   // 寻路移动时单步最大位移，逐格检查动态阻挡
    /// <summary>
    /// World pixels per pathfinding cell. WorldToGrid divides by it, and BuildPath multiplies by it
    /// to turn an adjusted end cell back into world space.
    /// </summary>
    private const int GridCellSize = 20;

    /// <summary>
    /// Idle and walk actions are kept from an earlier load if both loading routes fail; only
    /// IsPlaceholder turns true then.
    /// </summary>
    private void LoadBaseOverworldModel()
    {
        // The head height for speech bubbles depends on the body frames, so it is dropped before
        // the body can change.
        _cachedBubbleHeadLocalTopY = null;
        IsPlaceholder = false;

        if (_candidateKeys.Length != 0
            && OfficialModelLoader.TryLoadOverworld(_candidateKeys, out LoadedOverworldModel model, _dyeBands))
        {
            _idleAction = model.Idle;
            _walkAction = model.Walk;
            ResolvedModelKey = model.ResolvedKey;

            // Some models ship body-only standing frames. Their weapon layers are looked up
            // separately under the resolved key, and the action is rebuilt with them.
            if (_idleAction.Weapon == null && _idleAction.SecondaryWeapon == null
                && OfficialModelLoader.TryLoadWeaponOnly(model.ResolvedKey, new string[] { "站立", "待机", "stand" },
                    out WasReader idleWeapon, out WasReader idleSecondaryWeapon, _dyeBands))
            {
                _idleAction = new LoadedModelAction(_idleAction.Body, idleWeapon, idleSecondaryWeapon, _idleAction.ResolvedKey);
            }

            // The walk action may be null for models without walk frames. In that case
            // ApplyWalkAnimation falls back to idle.
            if (_walkAction != null && _walkAction.Weapon == null && _walkAction.SecondaryWeapon == null
                && OfficialModelLoader.TryLoadWeaponOnly(model.ResolvedKey, new string[] { "行走", "walk" },
                    out WasReader walkWeapon, out WasReader walkSecondaryWeapon, _dyeBands))
            {
                _walkAction = new LoadedModelAction(_walkAction.Body, walkWeapon, walkSecondaryWeapon, _walkAction.ResolvedKey);
            }

            if (HasAvatarWardrobe || !string.IsNullOrWhiteSpace(Avt5))
            {
                ApplyAvatarSpecVisuals();
            }

            ApplyLoadedAction(_idleAction, true);
            return;
        }

        if (_allowPlaceholder)
        {
            // The fallback is the first non-blank key after the first array entry, or the primary
            // key when there is none.
            string primaryKey = _candidateKeys.FirstOrDefault(k => !string.IsNullOrWhiteSpace(k));
            string fallbackKey = _candidateKeys.Skip(1).FirstOrDefault(k => !string.IsNullOrWhiteSpace(k)) ?? primaryKey;

            // The callback may fire after this node has been cleaned up, so it reloads only while
            // the node is still valid. Reloading runs this whole method again and can replace the
            // placeholder with the real model.
            if (OfficialModelLoader.TryLoadOrPlaceholder(primaryKey, fallbackKey, "stand", _dyeBands,
                    out LoadedModelAction loaded, out bool isPlaceholder, () =>
                    {
                        // 资源异步到位后重新加载
                        if (!_cleanedUp && IsInstanceValid(this))
                        {
                            LoadBaseOverworldModel();
                        }
                    }))
            {
                IsPlaceholder = isPlaceholder;
                _idleAction = loaded;
                // The placeholder route has no walk frames, so walking reuses the idle action.
                _walkAction = null;
                ResolvedModelKey = loaded.ResolvedKey;
                ApplyLoadedAction(_idleAction, true);
                return;
            }
        }

        IsPlaceholder = true;
    }

    private bool HasExplicitActionSupport(MovieEmoteType emote, string[] candidateSlots)
    {
        // Standing is treated as always available, without asking the cache.
        if (emote == MovieEmoteType.Stand)
        {
            return true;
        }
        return MovieActorFallbackModelResolver.HasExplicitCachedAction(_candidateKeys, candidateSlots);
    }

    /// <summary>
    /// Whether the emote loops is decided each tick by StepAnimationPhysics from _playingEmote and
    /// _officialEmoteAttr. Only an official attribute of 3 loops; other values end or freeze
    /// through HandleOneShotEmoteEnd.
    /// </summary>
    private void ActivateEmoteAnimation(LoadedModelAction loaded, int attr, int officialAttr)
    {
        _playingEmote = true;
        _emoteAttr = attr;
        _officialEmoteAttr = officialAttr;
        _activeEmoteAction = loaded;
        _emoteFrozenAtLastFrame = false;
        ApplyLoadedAction(loaded, officialAttr == 3);
    }

    private void ApplyIdleAnimation()
    {
        // The mount animation restarts together with the body so that the two stay in step after a
        // state change.
        if (MountShapeId > 0)
        {
            _mountAnimElapsedSec = 0d;
            _mountFrame = 0;
        }
        if (_idleAction == null)
        {
            ShowCurrentFrame();
            return;
        }
        ApplyLoadedAction(_idleAction, true);
    }

    private void ApplyWalkAnimation()
    {
        if (MountShapeId > 0)
        {
            _mountAnimElapsedSec = 0d;
            _mountFrame = 0;
        }
        LoadedModelAction action = _walkAction ?? _idleAction;
        if (action == null)
        {
            ShowCurrentFrame();
            return;
        }
        ApplyLoadedAction(action, true);
    }

    /// <summary>
    /// Every action switch restarts playback at frame 0 and clears any frozen emote frame, so the
    /// new action never inherits a stale frame index.
    /// </summary>
    private void ApplyLoadedAction(LoadedModelAction action, bool loop)
    {
        _cachedBubbleHeadLocalTopY = null;
        _body?.SetLayers(action.ToBodyLayers());
        _currentWeapon = action.Weapon;
        _currentSecondaryWeapon = action.SecondaryWeapon;
        _animElapsedSec = 0d;
        _currentFrame = 0;
        _emoteFrozenAtLastFrame = false;
        ShowCurrentFrame();
    }

    /// <summary>
    /// Movement budget example: at 120 px/s and a delta of 1/60 s, remaining starts at 2 px. At 900
    /// px/s and a delta of 0.05 s it starts at 45 px. With blocking checks that budget is spent in
    /// steps of at most 10 px, and each step is tested against the next cell.
    /// </summary>
    private void StepMovementPhysics(double delta)
    {
        if (!IsMoving || _movePathIndex >= _movePath.Count)
        {
            return;
        }

        TotalMoveElapsedSeconds += delta;
        float remaining = _moveSpeedPxPerSec * (float)delta;
        // Dynamic blocking is checked only on an A* move with a usable grid. A straight-line move
        // ignores obstacles.
        bool checkBlocking = _moveUseAStar && _astarGrid != null && _gridRegion.Size.X > 0 && _gridRegion.Size.Y > 0;
        bool replanned = false;

        while (remaining > 0.0001f && _movePathIndex < _movePath.Count)
        {
            Vector2 waypoint = _movePath[_movePathIndex];
            Vector2 toWaypoint = waypoint - _exactPosition;
            float distance = toWaypoint.Length();
            // Waypoints already under the actor are skipped without spending budget.
            if (distance <= 0.0001f)
            {
                _movePathIndex++;
                continue;
            }

            float step = System.MathF.Min(remaining, distance);
            // Cells are 20 px wide, so a 10 px cap keeps a single step from jumping over a whole
            // cell without being tested.
            if (checkBlocking && step > MaxBlockedStepPx)
            {
                step = MaxBlockedStepPx;
            }
            bool reachesWaypoint = step >= distance - 0.0001f;
            Vector2 direction = toWaypoint / distance;
            Vector2 next = reachesWaypoint ? waypoint : _exactPosition + direction * step;

            if (checkBlocking)
            {
                Vector2I fromCell = WorldToGrid(_exactPosition);
                Vector2I toCell = WorldToGrid(next);
                // Only crossing into a different cell is tested. This lets an actor standing in a
                // blocked cell still walk out of it.
                if (toCell != fromCell && IsCellBlockedForSelf(toCell))
                {
                    LastMovementBlockedByDynamicObstacle = true;
                    // Replanning happens at most once per tick. If the new path leads straight
                    // back into the same or another blocked cell, the actor stops instead of
                    // looping.
                    if (!replanned)
                    {
                        // 被动态阻挡时重新寻路一次
                        replanned = true;
                        _movePath.Clear();
                        _movePathIndex = 0;
                        BuildPath(_moveFinalTargetWorld, true);
                        if (_movePath.Count > 0)
                        {
                            Vector2I firstCell = WorldToGrid(_movePath[0]);
                            if (firstCell != toCell && !IsCellBlockedForSelf(firstCell))
                            {
                                Vector2 toFirst = _movePath[0] - _exactPosition;
                                if (toFirst.LengthSquared() > 0.0001f)
                                {
                                    SetFacingDir8(CharacterEntity.VectorToDir(toFirst.Normalized()));
                                }
                                // The remaining budget is then spent on the new path within the
                                // same tick.
                                continue;
                            }
                        }
                    }

                    // Blocked stop. The path is dropped and the actor is snapped to its exact
                    // position. The arrival callback still runs, and the caller can tell a blocked
                    // stop from an arrival by LastMovementBlockedByDynamicObstacle.
                    _movePath.Clear();
                    _movePathIndex = 0;
                    IsMoving = false;
                    GlobalPosition = _exactPosition;
                    NotifyBlockCellIfChanged(false);
                    ApplyPendingMoveEndDirection();
                    if (!_playingEmote)
                    {
                        ApplyIdleAnimation();
                    }
                    // The callback is cleared before it is invoked. A callback that starts a new
                    // move can then install its own callback without it being wiped.
                    System.Action<MovieActorNode> blockedCallback = _onArrivedCallback;
                    _onArrivedCallback = null;
                    blockedCallback?.Invoke(this);
                    return;
                }
            }

            _exactPosition = next;
            // The clamp at zero stops float error from leaving a tiny negative budget.
            remaining = System.MathF.Max(0f, remaining - step);
            if (reachesWaypoint)
            {
                _movePathIndex++;
                // On reaching a waypoint the actor turns toward the next one at once, so it never
                // faces the old segment for a frame.
                if (_movePathIndex < _movePath.Count)
                {
                    Vector2 toNext = _movePath[_movePathIndex] - _exactPosition;
                    if (toNext.LengthSquared() > 0.0001f)
                    {
                        SetFacingDir8(CharacterEntity.VectorToDir(toNext.Normalized()));
                    }
                }
            }
            else
            {
                SetFacingDir8(CharacterEntity.VectorToDir(direction));
            }
        }

        GlobalPosition = _exactPosition;
        NotifyBlockCellIfChanged(false);

        // Normal arrival ends the same way as a blocked stop: apply any pending end direction,
        // return to idle unless an emote is playing, then fire the one-shot callback.
        if (_movePathIndex >= _movePath.Count)
        {
            _movePath.Clear();
            _movePathIndex = 0;
            IsMoving = false;
            ApplyPendingMoveEndDirection();
            if (!_playingEmote)
            {
                ApplyIdleAnimation();
            }
            System.Action<MovieActorNode> arrivedCallback = _onArrivedCallback;
            _onArrivedCallback = null;
            arrivedCallback?.Invoke(this);
        }
    }

    /// <summary>
    /// Cells outside the grid region count as free. A host-supplied predicate replaces the static
    /// A* solidity check whenever one is set.
    /// </summary>
    private bool IsCellBlockedForSelf(Vector2I cell)
    {
        if (_astarGrid == null || !_gridRegion.HasPoint(cell))
        {
            return false;
        }
        if (IsCellBlockedForActor != null)
        {
            return IsCellBlockedForActor(this, cell);
        }
        return _astarGrid.IsPointSolid(cell);
    }

    /// <summary>
    /// The mount always advances first, so a rider keeps animating even when the body has no frames
    /// or is frozen. In those cases the actor is redrawn only when the mount frame actually
    /// changed.
    /// </summary>
    private void StepAnimationPhysics(double delta)
    {
        bool mountFrameChanged = StepMountAnimationPhysics(delta);
        if (_body == null || !_body.HasLayers || _body.Main == null || _body.FrameNum <= 0)
        {
            if (mountFrameChanged)
            {
                ShowCurrentFrame();
            }
            return;
        }
        if (_playingEmote && _emoteFrozenAtLastFrame)
        {
            if (mountFrameChanged)
            {
                ShowCurrentFrame();
            }
            return;
        }

        _animElapsedSec += delta;
        WasReader main = _body.Main;
        bool loop = !_playingEmote || _officialEmoteAttr == 3;

        // HD models carry their own timing description, which gives the duration and maps elapsed
        // time to a frame. One-shot emotes end on the description's last frame rather than on
        // FrameNum - 1.
        if (main.UsesBaseHd && main.BaseDescription != null && main.BaseDescription.Frames.Length != 0)
        {
            double duration = main.BaseDescription.Duration;
            if (!loop && duration > 0d && _animElapsedSec >= duration)
            {
                WasReader.DescriptionFrame[] frames = main.BaseDescription.Frames;
                HandleOneShotEmoteEnd(frames[frames.Length - 1].Frame);
                return;
            }
            _currentFrame = main.BaseFrame(_animElapsedSec, loop);
            ShowCurrentFrame();
            return;
        }

        // Fixed-interval timing. With 8 frames and interval t, one pass lasts 8t. At an elapsed
        // time of 9.5t, the raw frame is 9: looping shows 9 % 8 = 1, while a one-shot emote has
        // already ended at 8t.
        int frameCount = System.Math.Max(1, _body.FrameNum);
        double totalDuration = frameCount * DefaultFrameIntervalSec;
        if (!loop && _animElapsedSec >= totalDuration)
        {
            HandleOneShotEmoteEnd(frameCount - 1);
            return;
        }
        int rawFrame = (int)(_animElapsedSec / DefaultFrameIntervalSec);
        _currentFrame = loop ? rawFrame % frameCount : System.Math.Min(rawFrame, frameCount - 1);
        ShowCurrentFrame();
    }

    /// <summary>
    /// Mount animations always loop. The return value reports whether the visible frame changed, so
    /// callers can skip needless redraws.
    /// </summary>
    private bool StepMountAnimationPhysics(double delta)
    {
        WasReader mount = ResolveActiveMountAction()?.Body;
        if (mount == null || !mount.IsValid || mount.FrameNum <= 0)
        {
            return false;
        }

        _mountAnimElapsedSec += delta;
        int previousFrame = _mountFrame;
        if (mount.UsesBaseHd && mount.BaseDescription != null && mount.BaseDescription.Frames.Length != 0)
        {
            _mountFrame = mount.BaseFrame(_mountAnimElapsedSec, true);
        }
        else
        {
            int frameCount = System.Math.Max(1, mount.FrameNum);
            _mountFrame = (int)(_mountAnimElapsedSec / DefaultFrameIntervalSec) % frameCount;
        }
        return _mountFrame != previousFrame;
    }

    /// <summary>
    /// Fallback order. A flying mount that is moving prefers flying-walk, then walk, then
    /// flying-idle, then idle. A ground mount uses walk only while moving. A null result hides the
    /// mount sprite.
    /// </summary>
    private LoadedModelAction ResolveActiveMountAction()
    {
        if (_flying)
        {
            if (IsMoving)
            {
                return _mountFlyWalk ?? _mountWalk ?? _mountFlyIdle ?? _mountIdle;
            }
            return _mountFlyIdle ?? _mountIdle;
        }
        if (IsMoving)
        {
            return _mountWalk ?? _mountIdle;
        }
        return _mountIdle;
    }

    private void HandleOneShotEmoteEnd(int lastFrameIdx)
    {
        // Official attributes 0 and 2, and an emote attribute of 2, hold the last frame until
        // another action is applied. Every other one-shot emote hands back to walk or idle,
        // depending on whether the actor is moving.
        if (_officialEmoteAttr == 0 || _officialEmoteAttr == 2 || _emoteAttr == 2)
        {
            _emoteFrozenAtLastFrame = true;
            _currentFrame = System.Math.Max(0, lastFrameIdx);
            ShowCurrentFrame();
            return;
        }

        _playingEmote = false;
        _activeEmoteAction = null;
        _emoteFrozenAtLastFrame = false;
        if (IsMoving)
        {
            ApplyWalkAnimation();
            return;
        }
        ApplyIdleAnimation();
    }

    private void ShowCurrentFrame()
    {
        // When component playback drives the visuals, it takes over the whole redraw. Body,
        // weapons, ornament, mount and grey are all skipped here.
        if (_componentPlayback != null && !HasXuanKa && !_playingEmote)
        {
            TickComponentViews(0d);
            return;
        }

        if (_body != null && _body.HasLayers)
        {
            _body.ShowFrame(_currentDir, _currentFrame);
            // An avatar weapon replaces the model's own primary weapon on the first weapon sprite.
            // The secondary weapon is drawn in both cases.
            WasReader avatarWeapon = ResolveActiveAvatarWeaponReader();
            if (avatarWeapon != null)
            {
                RenderWeaponSprite(_currentDir, _currentFrame, avatarWeapon, _wpnSprite);
                RenderWeaponSprite(_currentDir, _currentFrame, _currentSecondaryWeapon, _wpn2Sprite);
            }
            else
            {
                RenderWeaponSprite(_currentDir, _currentFrame, _currentWeapon, _wpnSprite);
                RenderWeaponSprite(_currentDir, _currentFrame, _currentSecondaryWeapon, _wpn2Sprite);
            }
        }

        // The ornament and the mount are drawn even without body layers. A null reader simply
        // hides their sprites.
        RenderWeaponSprite(_currentDir, _currentFrame, ResolveActiveAvatarOrnamentReader(), _avatarOrnamentSprite);
        RenderMountSprite();
        if (CurrentGrey01 > 0.001f)
        {
            ApplyGreyVisual();
        }
    }

    /// <summary>
    /// While standing the idle variant is preferred, and while moving the walk variant is
    /// preferred. Each falls back to the other, so a model with only one variant still shows it.
    /// </summary>
    private WasReader ResolveActiveAvatarWeaponReader()
    {
        if (!IsMoving)
        {
            return _avatarWeaponIdle?.Body ?? _avatarWeaponWalk?.Body;
        }
        return _avatarWeaponWalk?.Body ?? _avatarWeaponIdle?.Body;
    }

    private WasReader ResolveActiveAvatarOrnamentReader()
    {
        if (!IsMoving)
        {
            return _avatarOrnamentIdle?.Body ?? _avatarOrnamentWalk?.Body;
        }
        return _avatarOrnamentWalk?.Body ?? _avatarOrnamentIdle?.Body;
    }

    private void RenderMountSprite()
    {
        if (_mountSprite == null || !IsInstanceValid(_mountSprite))
        {
            return;
        }

        WasReader mount = ResolveActiveMountAction()?.Body;
        if (mount == null || !mount.IsValid || mount.FrameNum <= 0)
        {
            _mountSprite.Texture = null;
            _mountSprite.Visible = false;
            return;
        }

        int dir = mount.BaseDirection(_currentDir);
        // The double modulo keeps the index in range even for a negative counter. For example, -1
        // with 8 frames gives (-1 % 8 + 8) % 8 = 7.
        int frameIndex = (_mountFrame % mount.FrameNum + mount.FrameNum) % mount.FrameNum;
        WasReader.FrameData? frame = mount.GetFrame(dir, frameIndex);
        if (!frame.HasValue || frame.Value.Img == null)
        {
            _mountSprite.Texture = null;
            _mountSprite.Visible = false;
            return;
        }

        _mountSprite.Texture = LayeredWasStack.GetCachedFrameTexture(mount, dir, frameIndex);
        // The frame's X/Y are the anchor offset within the image. Negating them places the anchor
        // on the node origin, the same as for body and weapon layers.
        _mountSprite.Offset = new Vector2(-frame.Value.X, -frame.Value.Y);
        _mountSprite.Visible = true;
    }

    /// <summary>
    /// Shared by weapons and ornaments. An unusable reader or an empty frame hides the sprite, so
    /// no stale texture from the previous action stays on screen.
    /// </summary>
    private static void RenderWeaponSprite(int dir, int frame, WasReader wr, Sprite2D spr)
    {
        if (spr == null || !IsInstanceValid(spr))
        {
            return;
        }
        if (wr == null || !wr.IsValid || wr.FrameNum <= 0)
        {
            spr.Texture = null;
            spr.Visible = false;
            return;
        }

        int baseDir = wr.BaseDirection(dir);
        // The body frame index is wrapped to the layer's own frame count. Body frame 9 on an
        // 8-frame weapon shows weapon frame 1.
        int frameIndex = frame % wr.FrameNum;
        WasReader.FrameData? frameData = wr.GetFrame(baseDir, frameIndex);
        if (!frameData.HasValue || frameData.Value.Img == null)
        {
            spr.Texture = null;
            spr.Visible = false;
            return;
        }

        spr.Texture = LayeredWasStack.GetCachedFrameTexture(wr, baseDir, frameIndex);
        spr.Offset = new Vector2(-frameData.Value.X, -frameData.Value.Y);
        spr.Visible = true;
    }

    private void EnsureVisualContainers()
    {
        if (_bodyRoot == null || !IsInstanceValid(_bodyRoot))
        {
            _bodyRoot = new Node2D { Name = "BodyRoot" };
            AddChild(_bodyRoot);
            // MountRoot has a ZIndex of -1 so the mount draws beneath the body layers that share
            // BodyRoot.
            _mountRoot = new Node2D { Name = "MountRoot", ZIndex = -1 };
            _bodyRoot.AddChild(_mountRoot);
            _mountSprite = new Sprite2D { Centered = false, Name = "MountSprite", Visible = false };
            _mountRoot.AddChild(_mountSprite);
            _body = new LayeredWasStack(_bodyRoot, "BodyLayer", CanvasItem.TextureFilterEnum.ParentNode);
        }
        else if (_mountRoot == null || !IsInstanceValid(_mountRoot))
        {
            _mountRoot = new Node2D { Name = "MountRoot", ZIndex = -1 };
            _bodyRoot.AddChild(_mountRoot);
            // A rebuilt mount root is moved to child index 0 so it again comes before the body
            // layers already under BodyRoot.
            _bodyRoot.MoveChild(_mountRoot, 0);
            _mountSprite = new Sprite2D { Centered = false, Name = "MountSprite", Visible = false };
            _mountRoot.AddChild(_mountSprite);
        }

        // WeaponRoot is added after BodyRoot, so weapons draw over the body. The ornament's ZIndex
        // of 1 lifts it above both weapon sprites.
        if (_weaponRoot == null || !IsInstanceValid(_weaponRoot))
        {
            _weaponRoot = new Node2D { Name = "WeaponRoot" };
            AddChild(_weaponRoot);
            _wpnSprite = new Sprite2D { Centered = false, Name = "WeaponSprite" };
            _weaponRoot.AddChild(_wpnSprite);
            _wpn2Sprite = new Sprite2D { Centered = false, Name = "Weapon2Sprite" };
            _weaponRoot.AddChild(_wpn2Sprite);
            _avatarOrnamentSprite = new Sprite2D { Centered = false, Name = "AvatarOrnamentSprite", ZIndex = 1, Visible = false };
            _weaponRoot.AddChild(_avatarOrnamentSprite);
        }
    }

    /// <summary>
    /// The shadow lives on a separate layer node rather than under the actor. This call is
    /// idempotent, and it does nothing until a shadow layer has been assigned.
    /// </summary>
    private void EnsureShadowMounted()
    {
        if (_shadowLayer == null || !IsInstanceValid(_shadowLayer))
        {
            return;
        }
        if (_shadow != null && IsInstanceValid(_shadow))
        {
            return;
        }

        _shadow = ShadowResource.MakeShadowSprite(Vector2.Zero);
        if (_shadow == null)
        {
            return;
        }
        _shadow.Name = "MovieShadow_" + ActorId;
        _shadowLayer.AddChild(_shadow);
        SyncShadowTransform();
    }

    private void SyncShadowTransform()
    {
        if (_shadow == null || !IsInstanceValid(_shadow))
        {
            return;
        }
        // The shadow sits 4 px below the actor's origin. It follows the actor only when this sync
        // is called, and it copies the actor's visibility.
        _shadow.GlobalPosition = GlobalPosition + new Vector2(0f, 4f);
        _shadow.Visible = Visible && IsVisibleInTree();
    }

    private void DestroyAuxiliaryVisuals()
    {
        if (_shadow != null && IsInstanceValid(_shadow))
        {
            // Detaching before QueueFree makes the shadow disappear at once instead of at the end
            // of the frame.
            _shadow.GetParent()?.RemoveChild(_shadow);
            _shadow.QueueFree();
        }
        _shadow = null;
    }

    /// <summary>
    /// Labels are created lazily, the first time a title or name exists. Later they are only
    /// hidden, so clearing the text keeps the node for reuse.
    /// </summary>
    private void SetupHeadLabels()
    {
        string title = CharacterEntity.NormalizeOfficialTitleMarkup(DisplayTitle);
        bool hasTitle = !string.IsNullOrEmpty(title);
        bool hasName = !string.IsNullOrEmpty(DisplayName);

        if (hasTitle && _titleLabel == null)
        {
            _titleLabel = CharacterEntity.MakeHeadRich(16, ClassicColorRules.OFFICIAL_LABEL_TITLE);
            _titleLabel.Name = "TitleLabel";
            AddChild(_titleLabel);
        }

        if (hasName && _nameLabel == null)
        {
            Color nameColor = IsHero
                ? (_isHuasheng ? ClassicColorRules.OFFICIAL_LABEL_HERO_HUASHENG : ClassicColorRules.OFFICIAL_LABEL_HERO)
                : ClassicColorRules.OFFICIAL_LABEL_NPC;
            _nameLabel = CharacterEntity.MakeHeadRich(16, nameColor);
            _nameLabel.Name = "NameLabel";
            AddChild(_nameLabel);
        }

        _titleLabel?.SetText(title);
        if (_titleLabel != null)
        {
            _titleLabel.Visible = hasTitle;
        }
        _nameLabel?.SetText(DisplayName);
        if (_nameLabel != null)
        {
            _nameLabel.Visible = hasName;
        }

        float baseY = ResolveLabelBaseY();
        float lineGap = IsHero ? OverworldHeroTitleLineGap : OverworldNpcTitleLineGap;
        if (_titleLabel != null)
        {
            // Each label is centred on the actor by its content width. Both coordinates are
            // rounded to whole pixels to keep text crisp.
            _titleLabel.Position = new Vector2(Mathf.Round(-_titleLabel.ContentWidth * 0.5f), Mathf.Round(baseY));
        }
        if (_nameLabel != null)
        {
            // With a title present, the name sits one line gap below it. Otherwise the name takes
            // the title's row.
            float nameY = hasTitle ? baseY + lineGap : baseY;
            _nameLabel.Position = new Vector2(Mathf.Round(-_nameLabel.ContentWidth * 0.5f), Mathf.Round(nameY));
        }
    }

    /// <summary>
    /// -Y + Height is how far the frame's bottom edge lies below the anchor. For example, with Y =
    /// 90 and Height = 120 the bottom is 30 px below, and the result is max(DefaultLabelBaseY, 30 -
    /// DefaultLabelBaseY).
    /// </summary>
    private float ResolveLabelBaseY()
    {
        WasReader main = _body?.Main;
        if (main != null && main.FrameNum > 0)
        {
            WasReader.FrameData? frame = main.GetFrame(main.BaseDirection(_currentDir), _currentFrame % main.FrameNum);
            if (frame.HasValue && frame.Value.Height > 0)
            {
                return Mathf.Max(DefaultLabelBaseY, -frame.Value.Y + frame.Value.Height - DefaultLabelBaseY);
            }
        }
        return DefaultLabelBaseY;
    }

    /// <summary>
    /// Appends to _movePath without clearing it, so callers clear it first. Without a usable grid,
    /// or when A* is not requested, the path is a single straight segment to the target.
    /// </summary>
    private void BuildPath(Vector2 targetWorld, bool useAStar)
    {
        if (useAStar && _astarGrid != null && _gridRegion.Size.X > 0 && _gridRegion.Size.Y > 0)
        {
            Vector2I endCell = WorldToGrid(targetWorld);
            bool adjustedEnd = false;

            // The local function writes endCell and adjustedEnd back to the enclosing scope. The
            // code after the search therefore knows whether the goal cell was swapped for a
            // walkable neighbour.
            Vector2[] RunAStar()
            {
                Vector2I startCell = WorldToGrid(_exactPosition);
                if (_astarGrid.IsPointSolid(endCell))
                {
                    Vector2I? nearest = FindNearestWalkable(endCell);
                    if (!nearest.HasValue)
                    {
                        return null;
                    }
                    endCell = nearest.Value;
                    adjustedEnd = true;
                }
                return _astarGrid.GetPointPath(startCell, endCell);
            }

            // When the actor itself blocks cells and the host supplies a hook, the hook receives
            // the actor and this search delegate, and its result is used as the path.
            Vector2[] points = BlockType > 0 && RunPathfindWithSelfBlockUnmasked != null
                ? RunPathfindWithSelfBlockUnmasked(this, RunAStar)
                : RunAStar();

            if (points != null && points.Length != 0)
            {
                // The first grid point is skipped when it lies within 0.5 px of the current
                // position. Otherwise the actor would spend a segment walking to where it already
                // stands.
                for (int i = points[0].DistanceTo(_exactPosition) < 0.5f ? 1 : 0; i < points.Length; i++)
                {
                    _movePath.Add(points[i]);
                }
                // The last grid point is replaced by the exact target. For example, with a target
                // of (105, 47) the goal cell is (5, 2), yet the actor stops at (105, 47) rather
                // than at the cell's point.
                if (!adjustedEnd && _movePath.Count > 0)
                {
                    _movePath[_movePath.Count - 1] = targetWorld;
                    return;
                }
                // Start and goal were in the same cell. The actor walks straight to the target, or
                // to the adjusted cell when the goal was solid.
                if (_movePath.Count == 0)
                {
                    _movePath.Add(adjustedEnd
                        ? new Vector2(endCell.X * GridCellSize, endCell.Y * GridCellSize)
                        : targetWorld);
                }
                return;
            }

            // On failure the path is left empty. Callers see LastPathfindFailed, and
            // StepMovementPhysics returns at once.
            LastPathfindFailed = true;
            return;
        }

        _movePath.Add(targetWorld);
    }

    /// <summary>
    /// The arrival callback is discarded without being invoked, and any pending end direction is
    /// dropped as well.
    /// </summary>
    private void StopMovementInternal(bool resetToIdle)
    {
        _onArrivedCallback = null;
        _pendingMoveEndOfficialDir = null;
        _movePath.Clear();
        _movePathIndex = 0;
        IsMoving = false;
        if (resetToIdle && !_playingEmote)
        {
            ApplyIdleAnimation();
        }
    }

    /// <summary>
    /// Rounding to the nearest cell puts each cell's point at a multiple of 20 px, and the result
    /// is clamped into the grid region. With the region at (0, 0) sized 50 x 20, the world point
    /// (-25, 415) rounds to (-1, 21) and clamps to (0, 19).
    /// </summary>
    private Vector2I WorldToGrid(Vector2 worldPos)
    {
        int minX = _gridRegion.Position.X;
        int minY = _gridRegion.Position.Y;
        int maxX = minX + System.Math.Max(0, _gridRegion.Size.X - 1);
        int maxY = minY + System.Math.Max(0, _gridRegion.Size.Y - 1);
        int x = Mathf.Clamp(Mathf.RoundToInt(worldPos.X / GridCellSize), minX, maxX);
        int y = Mathf.Clamp(Mathf.RoundToInt(worldPos.Y / GridCellSize), minY, maxY);
        return new Vector2I(x, y);
    }

    /// <summary>
    /// Searches square rings of growing radius up to 49 cells, testing only each ring's border. The
    /// first free cell found in scan order wins, so nearness is by ring (Chebyshev distance), not
    /// by straight-line distance.
    /// </summary>
    private Vector2I? FindNearestWalkable(Vector2I target)
    {
        if (_astarGrid == null)
        {
            return null;
        }

        for (int radius = 1; radius < 50; radius++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    if (System.Math.Abs(dx) != radius && System.Math.Abs(dy) != radius)
                    {
                        continue;
                    }
                    Vector2I cell = new Vector2I(target.X + dx, target.Y + dy);
                    if (_gridRegion.HasPoint(cell) && !_astarGrid.IsPointSolid(cell))
                    {
                        return cell;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The caller's preferred action name is always tried first. The built-in aliases for each
    /// emote follow, and unknown emotes get only the preferred name.
    /// </summary>
    private static string[] BuildEmoteCandidateSlots(MovieEmoteType emote, string preferredAction)
    {
        string[] slots;
        switch (emote)
        {
            case MovieEmoteType.Stand:
                slots = new string[] { preferredAction, "stand", "站立", "待机", "idle" };
                break;
            case MovieEmoteType.Walk:
                slots = new string[] { preferredAction, "walk", "行走" };
                break;
            case MovieEmoteType.Hit:
                slots = new string[] { preferredAction, "hit", "挨打" };
                break;
            case MovieEmoteType.Die:
                slots = new string[] { preferredAction, "die", "倒地", "死亡" };
                break;
            case MovieEmoteType.Attack:
                slots = new string[] { preferredAction, "attack", "攻击" };
                break;
            case MovieEmoteType.Magic:
                slots = new string[] { preferredAction, "magic", "施法", "释放" };
                break;
            case MovieEmoteType.Appear:
                slots = new string[] { preferredAction, "appear_a", "出场", "born" };
                break;
            default:
                slots = new string[] { preferredAction };
                break;
        }
        return slots;
    }

    private static float[] ParseColorStrToDyeBands(string colorStr)
    {
        if (string.IsNullOrWhiteSpace(colorStr))
        {
            return null;
        }

        string trimmed = colorStr.Trim();
        // Hex colour strings are not dye bands. They yield null, the same as no dye.
        if (trimmed.StartsWith('#') || trimmed.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Example: "0.5, 0 ;1.2" gives [0.5, 0, 1.2]. Tokens that fail to parse are dropped, which
        // shifts the later values forward.
        string[] parts = trimmed.Split(new char[] { ',', ';', '|', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        List<float> bands = new List<float>(parts.Length);
        bool anyNonZero = false;
        for (int i = 0; i < parts.Length; i++)
        {
            if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                bands.Add(value);
                if (System.MathF.Abs(value) > 0.0001f)
                {
                    anyNonZero = true;
                }
            }
        }

        // All-zero input, such as "0,0", is treated as no dye.
        if (!anyNonZero)
        {
            return null;
        }
        return bands.ToArray();
    }

    /// <summary>
    /// Always returns seven slots, with zero meaning empty. The separator is the first of comma,
    /// semicolon and pipe that appears. Empty entries are kept so positions hold, and extra fields
    /// are ignored. "12,,5;3" splits on commas and gives [12, 0, 0, 0, 0, 0, 0], because "5;3"
    /// fails to parse.
    /// </summary>
    public static int[] ParseAvatarSlots(string avatarSpec)
    {
        int[] slots = new int[7];
        if (string.IsNullOrWhiteSpace(avatarSpec))
        {
            return slots;
        }

        string trimmed = avatarSpec.Trim();
        char separator = trimmed.Contains(',') ? ',' : trimmed.Contains(';') ? ';' : trimmed.Contains('|') ? '|' : ',';
        string[] parts = trimmed.Split(separator, System.StringSplitOptions.None);
        int count = System.Math.Min(slots.Length, parts.Length);
        for (int i = 0; i < count; i++)
        {
            if (int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0)
            {
                slots[i] = value;
            }
        }
        return slots;
    }

    private static bool HasAnyPositiveSlot(int[] slots)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the sixth field as raw text rather than as a number, using the same separator choice
    /// as ParseAvatarSlots. "1,2,3,4,5,77" yields "77". A blank field or "0" yields null, as does a
    /// spec with fewer than six fields.
    /// </summary>
    internal static string ExtractAvatarSlot5(string avatarSpec)
    {
        if (string.IsNullOrWhiteSpace(avatarSpec))
        {
            return null;
        }

        string trimmed = avatarSpec.Trim();
        char separator = trimmed.Contains(',') ? ',' : trimmed.Contains(';') ? ';' : trimmed.Contains('|') ? '|' : ',';
        string[] parts = trimmed.Split(separator, System.StringSplitOptions.None);
        if (parts.Length > 5)
        {
            string slot = parts[5].Trim();
            if (!string.IsNullOrEmpty(slot) && !string.Equals(slot, "0", System.StringComparison.Ordinal))
            {
                return slot;
            }
        }
        return null;
    }
}
