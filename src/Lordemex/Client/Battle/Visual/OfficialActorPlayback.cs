/*
 * Drives one battle unit's on-screen actor from an action-clip definition instead of the unit's
 * own model. Attach hides and pauses the model and adds sprites under the unit, and Detach or tree
 * exit restores them. Callers push frame numbers through Begin/Sample pairs for casts, actions,
 * rushes and hits, and each sample draws the image whose key time has been reached and plays that
 * image's sounds. When the definition has component clips, a component player advanced by elapsed
 * ticks does the drawing; otherwise whole images and extra layers come from decoded animation
 * caches. While no caller holds control, _Process loops the idle clip, and a configured native
 * death takes over once a hit curve ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DORSAREN.Net;
using Godot;

namespace Lordemex.Client.Battle.Visual;

/// <summary>把官方动作轴的静态像素、动作摘要与协议帧号综合到指挥棒的角色实例。</summary>
public partial class OfficialActorPlayback : Node2D
{
    /// <summary>
    /// Component player for the current action and direction; null makes the next DrawComponents
    /// build a fresh one.
    /// </summary>
    private WasReader.ComponentPlayback? _component;
    private string _componentAction = "";
    private int _componentDirection = -1;
    /// <summary>
    /// Last tick fed to the component player, or -1 when none has been sampled, so the next sample
    /// advances only by the tick difference.
    /// </summary>
    private int _componentTick = -1;
    /// <summary>
    /// Sprites for non-actor component layers are created on first use and keyed by layer id;
    /// component shadows are keyed by shadow kind in the same way.
    /// </summary>
    private readonly Dictionary<string, Sprite2D> _componentRoots = [];
    private readonly Dictionary<string, Sprite2D> _componentShadows = [];
    /// <summary>
    /// The hit curve rows, axis rate and knock-back distance are static, loaded by the first Attach
    /// and shared by every instance.
    /// </summary>
    private static int[][]? _hitRows;
    private static int _axisFps;
    private static int _hitDistance;
    private BattleUnitEntity _unit = null!;
    private OfficialActorDefinition _definition = null!;
    private Sprite2D _sprite = null!;
    private readonly List<Sprite2D> _layers = [];
    private bool _modelVisible;
    private bool _modelProcessing;
    private double _idleTime;
    /// <summary>
    /// True while a caller drives presentation; _Process then stops advancing the idle loop.
    /// </summary>
    private bool _controlled;
    private string _action = "";
    private int _lastCastFrame = -1;
    private int _lastActionFrame = -1;
    /// <summary>
    /// Direction override; when null, drawing falls back to the unit's 方向.
    /// </summary>
    private int? _presentationDirection;
    /// <summary>
    /// Unit position when the current hit began; it is restored when the hit ends or is cancelled.
    /// </summary>
    private Vector2 _origin;
    private Vector2 _hitOffset;
    private Vector2 _hitAttackerHome;
    private OfficialActorDeath? _nativeDeath;
    private HitKey[] _hitKeys = [];
    /// <summary>
    /// First frame at which the hit curve is over, computed by BeginHit.
    /// </summary>
    private int _hitEnd;

    /// <summary>当前生效帧。</summary>
    public int CurrentImage { get; private set; }
    public BattleUnitEntity Unit => _unit;
    public OfficialActorDefinition Definition => _definition;
    public bool CastFinished { get; private set; } = true;
    public bool HitFinished { get; private set; } = true;
    /// <summary>死亡终态独立于死亡表现帧：现代表既可倒地不动也可还原。</summary>
    public bool TerminalDeath => _nativeDeath?.Finished ?? false;
    public int ReleaseFrame => _definition.ReleaseFrame;
    public int CastEndFrame => _definition.Actions[_definition.Cast].End;

    /// <summary>
    /// An attached instance that is not queued for deletion is returned instead of adding a second
    /// one.
    /// </summary>
    public static OfficialActorPlayback? Attach(BattleUnitEntity unit, OfficialActorDefinition definition)
    {
        if (unit.GetNodeOrNull<OfficialActorPlayback>("OfficialActorPlayback") is { } existing && !existing.IsQueuedForDeletion()) return existing;
        // Loading is guarded only by this null check, so a failed read installs the defaults for
        // the rest of the run rather than retrying.
        if (_hitRows == null)
        {
            if (RuntimeDataStore.TryReadText("official_battle/actor_rules.json", out var rulesJson) && rulesJson.Length > 0)
            {
                using var document = JsonDocument.Parse(rulesJson);
                var root = document.RootElement;
                _axisFps = root.GetProperty("axis_fps").GetInt32();
                _hitDistance = root.GetProperty("hit_distance").GetInt32();
                _hitRows = [.. root.GetProperty("hit_rows").EnumerateArray().Select(row => row.EnumerateArray().Select(x => x.GetInt32()).ToArray())];
            }
            else
            {
                GameLog.W("[OfficialActorPlayback] actor_rules.json 尚未缓存，暂用默认受击曲线");
                _axisFps = 30; _hitDistance = 100;
                _hitRows = [[0, 1, 0], [20, 2, 1], [50, 2, 1], [20, 2, 1], [3, 2, 0]];
            }
        }
        var playback = new OfficialActorPlayback
        {
            Name = "OfficialActorPlayback",
            _unit = unit,
            _definition = definition,
            _modelVisible = unit.Model.Visible,
            _modelProcessing = unit.Model.IsProcessing(),
        };
        unit.Model.Visible = false;
        unit.Model.SetProcess(false);
        unit.AddChild(playback);
        playback._sprite = new Sprite2D { Centered = false };
        playback.AddChild(playback._sprite);
        // One layer sprite is created per layer slot of the widest clip, so DrawFrame only shows
        // or hides them by index; Max throws if the definition has no actions.
        var maxLayers = definition.Actions.Values.Max(clip => clip.Layers.Length);
        for (var i = 0; i < maxLayers; i++)
        {
            var layer = new Sprite2D { Centered = false };
            playback.AddChild(layer);
            playback._layers.Add(layer);
        }
        // The first idle image is drawn at once so the unit is not blank after its model is
        // hidden.
        playback.Idle();
        return playback;
    }

    /// <summary>
    /// Sampling starts at frame 0; later SampleCast calls need non-decreasing frames, because keys
    /// at or before the last sampled frame are skipped.
    /// </summary>
    public void BeginCast()
    {
        BeginComponentAction();
        CastFinished = false;
        _controlled = true;
        _lastCastFrame = -1;
        SampleCast(0);
        GameLog.I($"[OfficialActor.CAST] unit={_unit.UnitNumber} shape={_definition.Shape} release={ReleaseFrame} end={CastEndFrame}");
    }

    public void SampleCast(int frame)
    {
        if (CastFinished) return;
        var clip = _definition.Actions[_definition.Cast];
        DrawComponentTick(clip, frame);
        // Each key in the window (last frame, frame] fires once, so a jump from frame 2 to 9 still
        // plays the sounds of keys at 3 through 9; with component clips this loop only plays
        // sounds.
        foreach (var key in clip.Frames.Where(key => key.At > _lastCastFrame && key.At <= frame))
        {
            if (_definition.ComponentClips.Count == 0) DrawFrame(clip, key.Image);
            PlayFrameSounds(clip, key.Image);
        }
        _lastCastFrame = frame;
        // Reaching the clip End releases control and returns to idle; further samples do nothing
        // until the next BeginCast.
        if (frame >= clip.End)
        {
            CastFinished = true;
            Idle();
            GameLog.I($"[OfficialActor.CAST_END] unit={_unit.UnitNumber}");
        }
    }

    /// <summary>
    /// Unlike BeginCast, nothing is drawn here; the first SampleAction draws, and control is held
    /// until FinishAction.
    /// </summary>
    public void BeginAction(string action, int direction)
    {
        BeginComponentAction();
        _action = action;
        _lastActionFrame = -1;
        _presentationDirection = direction;
        _controlled = true;
        GameLog.I($"[OfficialActor.ACTION] unit={_unit.UnitNumber} action={action} direction={direction}");
    }
    public void SampleAction(int frame)
    {
        var clip = _definition.Actions[_action];
        DrawComponentTick(clip, frame);
        foreach (var key in clip.Frames.Where(key => key.At > _lastActionFrame && key.At <= frame))
        {
            if (_definition.ComponentClips.Count == 0) DrawFrame(clip, key.Image);
            PlayFrameSounds(clip, key.Image);
        }
        _lastActionFrame = frame;
    }
    public void SampleRush(string action, int frame, int duration, int direction)
    {
        _controlled = true;
        _presentationDirection = direction;
        // The image below maps frames 0..duration-1 linearly onto images 0..count-1 with integer
        // division: for 5 images over 9 frames, frame 4 gives 4*4/8 = 2 and frame 8 gives image 4.
        var clip = _definition.Actions[action];
        // 帧号来自同一秒服务器会话；连续位置由 BattleView 推导，游戏帧只表示当前表演像素。
        var image = frame * (clip.Frames.Length - 1) / (duration - 1);
        DrawFrame(clip, image);
        // Sounds fire for the images in (previous frame's image, image], so a repeated image
        // plays nothing and a skipped image still plays once.
        var previous = frame == 0 ? -1 : (frame - 1) * (clip.Frames.Length - 1) / (duration - 1);
        // With 5 images over 3 frames, frame 1 jumps from image 0 to image 2, so images 1 and 2
        // both play their sounds.
        for (var shown = previous + 1; shown <= image; shown++) PlayFrameSounds(clip, shown);
    }
    public void Face(int direction) => _presentationDirection = direction;
    public void FinishAction() => Idle();
    /// <summary>被击命令的专用死亡状态机；继续沿动作轴和位置帧推进，避免第二动画系统。</summary>
    public void ConfigureNativeDeath(OfficialDeathDefinition rules, int lifeState, int deadType, float arenaWidth)
    {
        // This replaces any earlier death; BeginHit reads its turnout flag and cutoff, so it must
        // be configured before BeginHit.
        _nativeDeath = new OfficialActorDeath(this, rules, lifeState, deadType, arenaWidth);
    }
    public void ClearTerminalDeath()
    {
        if (_nativeDeath is null) return;
        _nativeDeath = null;
        Idle();
    }
    /// <summary>
    /// Draws one fixed image and takes control so the idle loop does not overwrite it.
    /// </summary>
    public void ShowPose(string action, int image, int direction)
    {
        _controlled = true;
        _presentationDirection = direction;
        DrawFrame(_definition.Actions[action], image);
    }

    /// <summary>
    /// 直接使用 0x4014AE 的 percent/image/time 列与 0x4013A0 的五行参数。
    /// 官方位移和图像用排域的真实时间轴推进；hold>0 时按 0x401570 改插第二遍收回，不再使用浮点近似曲线。
    /// </summary>
    public void BeginHit(Vector2 attackerPosition, int holdFrames)
    {
        var requestedHold = holdFrames;
        _hitAttackerHome = attackerPosition;
        _origin = _unit.Position;
        // The offset points from the attacker through the unit with length _hitDistance; the floor
        // of 1 avoids dividing by zero when both stand on the same spot.
        var distance = (int)_origin.DistanceTo(attackerPosition);
        if (distance == 0) distance = 1;
        _hitOffset = (_origin - attackerPosition) * _hitDistance / distance;
        var keys = new List<HitKey>();
        // Each row is read as percent, duration in ticks, image; each key starts at the running
        // time and holds until the next key.
        int time = 0, rowIndex = 0;
        while (rowIndex < _hitRows!.Length)
        {
            int[] row;
            // With a hold, rows 2 and 3 are replaced by one-tick keys that alternate between them.
            // An even hold is raised to the next odd count and hold-1 keys are emitted: hold 2 or
            // 3 gives two keys, hold 4 gives four, and hold 1 gives none, which drops both rows.
            // The count is therefore even, so row 4 always follows.
            if (holdFrames > 0 && rowIndex == 2)
            {
                if (holdFrames % 2 == 0) holdFrames++;
                var index = 0;
                while (holdFrames > 1) { holdFrames--; var selected = _hitRows[index % 2 == 0 ? 2 : 3]; keys.Add(new HitKey(time++, selected[0], selected[2])); index++; }
                rowIndex = index % 2 == 0 ? 4 : 3;
                continue;
            }
            row = _hitRows[rowIndex++];
            keys.Add(new HitKey(time, row[0], row[2]));
            time += row[1];
            // 冰封尸 1021：一/二轮死亡在排入该表前复制中造 72/73，摘要记录对方斩首的前两行。
            if (_nativeDeath?.IsTurnout == true && rowIndex == _nativeDeath.HitCutoffRows) break;
        }
        _hitKeys = [.. keys];
        // Normally the last row shows for one tick only: if the rows end at time 9 and the last
        // row lasts 2, _hitEnd is 8. A turnout death uses the full time of the emitted rows.
        _hitEnd = _nativeDeath?.IsTurnout == true
            // 还原存活仍从服务器实际坐标继续；`0x47C270` 只追加转身动作，不再插一段被击位移。
            ? time
            : time - _hitRows[^1][1] + 1;
        HitFinished = false;
        _controlled = true;
        // The row at tick 0 gives a key for frame 0, so the Last lookup in SampleHit finds one.
        SampleHit(0);
        GameLog.I($"[OfficialActor.HIT] unit={_unit.UnitNumber} hold={requestedHold} end={_hitEnd} origin={_origin} offset={_hitOffset}");
    }

    public void SampleHit(int frame)
    {
        if (HitFinished) return;
        // Past the curve, a configured death takes over, sampled with frames counted from _hitEnd;
        // the hit finishes when the death reports finished.
        if (_nativeDeath is not null && frame >= _hitEnd)
        {
            if (!_nativeDeath.Started)
            {
                // 还原存活不深拷贝 `0x47C270`：只保留服务器位置并在死亡终态前显式快进常规被击。
                if (!_nativeDeath.IsTurnout) _unit.Position = _origin;
                _nativeDeath.Begin(_hitAttackerHome, _origin);
            }
            HitFinished = _nativeDeath.Sample(frame - _hitEnd);
            return;
        }
        if (frame >= _hitEnd)
        {
            _unit.Position = _origin;
            HitFinished = true;
            Idle();
            GameLog.I($"[OfficialActor.RETURN] unit={_unit.UnitNumber} position={_origin}");
            return;
        }
        // The active key sets the position to the origin plus its percent of the full offset, so
        // 50 percent of a 100-unit offset is 50 units further from the attacker.
        var key = _hitKeys.Last(key => key.At <= frame);
        _unit.Position = _origin + _hitOffset * (key.Percent / 100f);
        DrawFrame(_definition.Actions[_definition.Hit], key.Image);
    }

    /// <summary>
    /// 技能动作里出现新的直接命令时，当前被动表现直接收束；已进入死亡终态时保持不动。
    /// </summary>
    public void CancelPresentation()
    {
        // A finished death keeps its pose and position; otherwise a pending death is dropped as
        // well.
        if (TerminalDeath) return;
        _nativeDeath = null;
        // Only a hit in progress has moved the unit, so only then is it snapped back.
        if (!HitFinished) _unit.Position = _origin;
        HitFinished = true;
        CastFinished = true;
        Idle();
    }

    /// <summary>
    /// Restores the shadow, model visibility and processing saved by Attach; removing from the
    /// parent before QueueFree lets a later Attach on the same unit add a fresh instance
    /// immediately.
    /// </summary>
    public void Detach()
    {
        CancelPresentation();
        if (_unit.GetNodeOrNull<Node2D>("Shadow") is { } shadow) shadow.Visible = true;
        _unit.Model.Visible = _modelVisible;
        _unit.Model.SetProcess(_modelProcessing);
        Visible = false;
        GetParent()?.RemoveChild(this);
        QueueFree();
    }

    public void PlayHitSound()
    {
        PlayFrameSounds(_definition.Actions[_definition.Hit], 0);
    }

    private void PlayFrameSounds(OfficialActorDefinition.ActionClip clip, int image)
    {
        // Every cue bound to this image plays, so several cues on one image all sound.
        foreach (var cue in clip.Sounds.Where(cue => cue.ImageFrame == image))
            OfficialBattleSound.Play(this, cue.Key, cue.Volume);
    }

    private void RefreshComponentShadowAlpha()
    {
        if (_component is null) return;
        // Each component shadow's alpha is multiplied by the unit Shadow node's alpha, or 1
        // without that node, so fading the unit's shadow fades these too; this runs every _Process
        // for that reason.
        var alpha = _unit.GetNodeOrNull<Node2D>("Shadow")?.Modulate.A ?? 1;
        foreach (var value in _component.Shadows())
            if (_componentShadows.TryGetValue(value.Kind, out var shadow)) shadow.Modulate = Colors.White with { A = value.Alpha * alpha };
    }

    private void BeginComponentAction()
    {
        // Clearing the player, its action and its tick makes the next DrawComponents start a new
        // player instead of continuing the old action.
        _component = null;
        _componentAction = "";
        _componentTick = -1;
    }

    private bool DrawComponentTick(OfficialActorDefinition.ActionClip clip, int tick)
    {
        if (_definition.ComponentClips.Count == 0) return false;
        // The tick is clamped to the clip End only for choosing the image, so the last image holds
        // past the end while the player still advances; Last throws unless a key lies at or before
        // the tick.
        var image = clip.Frames.Last(key => key.At <= Math.Min(tick, clip.End)).Image;
        return DrawComponents(clip, image, tick);
    }

    /// <summary>
    /// 领届根节点，子节点只受父节点继承，满足层 009 对装备覆盖顺序的要求。
    /// 帧号是 30fps 的固定 tick；客户端渲染插值不参与这里，避免动作速度跟机器帧率走。
    /// </summary>
    private bool DrawComponents(OfficialActorDefinition.ActionClip clip, int image, int? at = null)
    {
        if (_definition.ComponentClips.Count == 0) return false;
        CurrentImage = image;
        // The action name is found by reference identity, so the clip must be the instance stored
        // in Actions; First throws otherwise.
        var actionPair = _definition.Actions.First(pair => ReferenceEquals(pair.Value, clip));
        var action = actionPair.Key;
        var direction = _presentationDirection ?? _unit.方向;
        if (_component is null || _componentAction != action || _componentDirection != direction)
        {
            // A direction change within the same action hands over the old player and keeps the
            // tick; a new action starts with no prior state and samples tick 0.
            var previous = _componentAction == action ? _component : null;
            _component = new(_definition.ComponentClips[action][direction], OfficialComponentRuntime.Sources, previous, _definition.ComponentSources);
            _componentAction = action;
            _componentDirection = direction;
            if (previous is null) { _componentTick = -1; _component.Sample(0); }
        }
        var tick = at ?? clip.Frames.FirstOrDefault(key => key.Image == image)?.At ?? 0;
        // 普通展示按 30fps 的真实间隔播放；重播、换状态或越过帧 1 只重深拷贝一次再补采样。
        if (tick < _componentTick) { _component = new(_definition.ComponentClips[action][direction], OfficialComponentRuntime.Sources, null, _definition.ComponentSources); _component.Sample(0); _componentTick = 0; }
        // Elapsed ticks become seconds at 30 per second, so moving from tick 10 to 13 samples 0.1;
        // after a rebuild the stored -1 counts as 0, so the first step is tick/30.
        var layers = _component.Sample(Math.Max(0, tick - Math.Max(0, _componentTick)) / 30d);
        _componentTick = tick;
        // All roots are hidden first, so only the layers returned by this sample stay visible.
        foreach (var root in _componentRoots.Values) root.Visible = false;
        foreach (var layer in layers)
        {
            var frame = layer.Frame;
            Sprite2D sprite;
            // Actor layers reuse the main sprite; other layers get a lazily created root whose z
            // index is taken from the layer at creation.
            if (layer.Actor) sprite = _sprite;
            else if (!_componentRoots.TryGetValue(layer.Id, out var root)) { root = new() { Centered = false, ZIndex = layer.Z, Material = OfficialAssemblyMaterial.Premultiplied() }; AddChild(root, false, Node.InternalMode.Disabled); _componentRoots.Add(layer.Id, root); sprite = root; }
            else sprite = root;
            sprite.Material = OfficialAssemblyMaterial.Premultiplied();
            sprite.Visible = true;
            // A zero-width or zero-height frame clears the texture instead of fetching one.
            sprite.Texture = frame.Width == 0 || frame.Height == 0 ? null : OfficialComponentTextures.Get(frame);
            sprite.Position = new(frame.X, frame.Y);
        }
        // Component shadows replace the unit's own shadow while components draw.
        if (_unit.GetNodeOrNull<Node2D>("Shadow") is { } shadow) shadow.Visible = false;
        var shadows = _component.Shadows();
        var kinds = shadows.Select(value => value.Kind).ToHashSet();
        foreach (var value in _componentShadows) if (!kinds.Contains(value.Key)) value.Value.Visible = false;
        foreach (var value in shadows)
        {
            if (!_componentShadows.TryGetValue(value.Kind, out var sprite))
            {
                sprite = ShadowResource.MakeShadowSprite(Vector2.Zero);
                if (sprite is null) continue;
                AddChild(sprite, false, Node.InternalMode.Disabled);
                // Moving a new shadow to child index 0 puts it ahead of its sibling sprites in
                // draw order.
                MoveChild(sprite, 0);
                _componentShadows.Add(value.Kind, sprite);
            }
            OfficialComponentTextures.ApplyShadow(sprite, value, Vector2.Zero);
        }
        RefreshComponentShadowAlpha();
        // Component drawing replaces the whole-image layer sprites, so those are hidden.
        foreach (var layer in _layers) layer.Visible = false;
        return true;
    }

    private void Idle()
    {
        BeginComponentAction();
        _controlled = false;
        // The override is cleared only within 2 units of the home position, so a unit left away
        // from home keeps the last direction it was given.
        if (_unit.Position.DistanceTo(_unit.HomePosition) < 2f)
            _presentationDirection = null;
        _idleTime = 0;
        var idle = _definition.Actions[_definition.Idle];
        DrawFrame(idle, idle.Frames[0].Image);
    }

    private void DrawFrame(OfficialActorDefinition.ActionClip clip, int index)
    {
        CurrentImage = index;
        if (DrawComponents(clip, index)) return;
        // With an override, the clip's image asset is decoded for that direction; without one, the
        // clip's own Images are used. The same index picks both the frame offset and the texture.
        var entry = _presentationDirection is { } direction ? WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(clip.ImagePath)), direction) : clip.Images;
        var frame = entry.Frames[index];
        _sprite.Texture = entry.Textures[index];
        // Negating the frame offset places the image's anchor at the node origin.
        _sprite.Position = new Vector2(-frame.X, -frame.Y);
        for (var i = 0; i < _layers.Count; i++)
        {
            var sprite = _layers[i];
            // Clips with fewer layers than the widest clip hide the spare sprites.
            sprite.Visible = i < clip.Layers.Length;
            if (!sprite.Visible) continue;
            var layer = clip.Layers[i];
            var layerEntry = WasAnimCache.GetOrDecode(AssetPaths.ClientAsset(ResourcePackRegistry.KeyFromAssetPath(layer.ImagePath)), _presentationDirection ?? _unit.方向);
            var layerFrame = layerEntry.Frames[index];
            sprite.Texture = layerEntry.Textures[index];
            sprite.Position = new Vector2(-layerFrame.X, -layerFrame.Y);
            sprite.ZIndex = layer.Z;
        }
    }

    public override void _Process(double delta)
    {
        RefreshComponentShadowAlpha();
        if (_controlled) return;
        // Idle time is scaled by BattleScene.全局速度倍率, so a faster global speed speeds up the idle
        // loop.
        _idleTime += delta * BattleScene.全局速度倍率;
        var idle = _definition.Actions[_definition.Idle];
        // The component path passes an unbounded tick, and DrawComponentTick clamps the image to
        // the clip End.
        if (_definition.ComponentClips.Count > 0) { DrawComponentTick(idle, (int)(_idleTime * _axisFps)); return; }
        // The whole-image path loops: with _axisFps 30, 1.5 seconds give tick 45, and an End of 40
        // wraps it to 5.
        var frame = (int)(_idleTime * _axisFps) % idle.End;
        DrawFrame(idle, idle.Frames.Last(key => key.At <= frame).Image);
    }

    public override void _ExitTree()
    {
        // Restoration is skipped when the unit or its model has already been freed.
        if (GodotObject.IsInstanceValid(_unit) && GodotObject.IsInstanceValid(_unit.Model))
        {
            if (_unit.GetNodeOrNull<Node2D>("Shadow") is { } shadow) shadow.Visible = true;
            // A hit interrupted by leaving the tree still puts the unit back at its origin.
            if (!HitFinished) _unit.Position = _origin;
            _unit.Model.Visible = _modelVisible;
            _unit.Model.SetProcess(_modelProcessing);
        }
        base._ExitTree();
    }

    /// <summary>终态和过程表现独立；调用方只询问此纯状态判断终态拥有与清理边界。</summary>
    public bool HasTerminalDeath => _nativeDeath is not null;

    /// <summary>一行 0x4014AE 受击曲线；只把官方浮点百分比转换为 Godot 矢量。</summary>
    private sealed record HitKey(int At, float Percent, int Image);
}
