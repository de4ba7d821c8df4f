/*
 * Swaps a skill icon for a looping animation while the pointer hovers over a control, and puts the
 * static texture back when it leaves. SkillHoverIcon.Attach looks for an animation path, first
 * through OfficialSkillIconLoader and then in two client asset folders, and does nothing if none
 * is found. Otherwise it adds a SkillHoverIconDriver under the icon and calls Setup, which
 * subscribes to the hover source's enter and exit events. The driver decodes frames through
 * WasAnimCache on the first hover only, steps through them in _Process at a fixed interval, and
 * unsubscribes when it leaves the tree.
 */
using System;
using System.Text.Json;
using Godot;

public static class SkillHoverIcon
{
    public static void Attach(Control hoverSource, TextureRect iconTarget, string skillName)
    {
        if (hoverSource == null || iconTarget == null || string.IsNullOrEmpty(skillName)) return;

        // 找“悬停播动态 was”的源——源里确实有的才 Attach，没有就保持静态图标
        if (!OfficialSkillIconLoader.TryAnimationPath(skillName, out var wasAbs))
        {
            wasAbs = AssetPaths.ClientAsset($"技能/{skillName}_动态图标.was");                 // <name>_动态图标.was
            // The supplementary resource folder is tried only when the first path does not exist.
            if (!ModelFS.Exists(wasAbs)) wasAbs = AssetPaths.ClientAsset($"wdf/补充资源/技能/{skillName}_动态图标.was");
            if (!ModelFS.Exists(wasAbs)) return;                                                 // 无动态源 → 保持静态图标（不换）
        }

        var drv = new SkillHoverIconDriver { Name = "_动态图标驱动" };
        iconTarget.AddChild(drv);
        drv.Setup(hoverSource, iconTarget, wasAbs, skillName);
    }
}

public partial class SkillHoverIconDriver : Node
{
    private Control   _hoverSource;
    private TextureRect _icon;
    private Texture2D _static;
    private string    _wasAbs, _skill;
    private ImageTexture[] _frames;
    private int       _frameIndex;
    private double    _acc;
    private bool      _playing;
    // 悬停时动态图标的帧间隔（秒）；只影响悬停动画，不影响静态图标。
    private const double FRAME_DT = 0.1;

    public void Setup(Control hoverSource, TextureRect icon, string wasAbs, string skill)
    {
        _hoverSource = hoverSource; _icon = icon; _wasAbs = wasAbs; _skill = skill;
        _static = icon.Texture;
        hoverSource.MouseEntered += OnEnter;
        hoverSource.MouseExited  += OnExit;
        SetProcess(false);
    }

    private void OnEnter()
    {
        if (_frames == null)                                   // 首次悬停才懒解码
        {
            var e = WasAnimCache.GetOrDecode(_wasAbs);         // 经解码缓存取帧
            if (e.IsValid && e.Textures.Length > 0)
            {
                _frames = e.Textures;
                // The texture is read again here because the icon may have changed since Setup,
                // and OnExit restores this one.
                _static = _icon.Texture;
                ClientDiag.V($"[SkillHoverIcon·Enter] {_skill} 动态循环播放 帧={_frames.Length}");
            }
            else
            {
                ClientDiag.V($"[SkillHoverIcon·Enter] {_skill} 动态was解码空 · valid={e.IsValid} 帧={e.Textures.Length}");
                // An empty array marks a failed decode, so later hovers skip decoding and stop at
                // the length check below.
                _frames = System.Array.Empty<ImageTexture>();
            }
        }
        if (_frames.Length == 0) return;
        // 悬停后从头循环播放
        _frameIndex = 0; _acc = 0; _playing = true; SetProcess(true);
    }

    private void OnExit()
    {
        _playing = false; SetProcess(false);
        if (_static != null) _icon.Texture = _static;          // 还原静态图标
    }

    public override void _Process(double delta)
    {
        if (!_playing || _frames == null || _frames.Length == 0) return;
        _acc += delta;
        if (_acc < FRAME_DT) return;
        // Subtracting rather than zeroing keeps leftover time: acc 0.05 plus delta 0.25 gives 0.3,
        // one frame advances and acc becomes 0.2, so the next frame advances on the next call.
        _acc -= FRAME_DT; _frameIndex = (_frameIndex + 1) % _frames.Length; _icon.Texture = _frames[_frameIndex];
    }

    public override void _ExitTree()                           // 离树时退订悬停源事件，避免之后还回调
    {
        // The hover source may already be freed, so its events are detached only while it is still
        // valid.
        if (GodotObject.IsInstanceValid(_hoverSource))
        {
            _hoverSource.MouseEntered -= OnEnter;
            _hoverSource.MouseExited  -= OnExit;
        }
    }
}
