/*
 * Holds mutable settings for playing an official effect, filled in through property setters. Any
 * property left unset keeps its default, so an instance plays once, in screen space, with speed 8
 * and z-index 460.
 */
using Godot;

/// <summary>
/// 官方特效播放参数的数据模型。
/// </summary>
public sealed class OfficialAnimationSpec
{
    public string WdfKey { get; set; } = string.Empty;
    /// <summary>无限循环时为 false。</summary>
    public bool IsOnce { get; set; } = true;
    public Vector2 Position { get; set; }
    public bool IsCenter { get; set; }
    public int SpeedTicks { get; set; } = 8;
    public bool Additive { get; set; }
    public bool ScreenSpace { get; set; } = true;
    public int ZIndex { get; set; } = 460;
    public string Id { get; set; }
    public string Channel { get; set; }
    /// <summary>非空时跟随角色。</summary>
    public MovieActorNode FollowActor { get; set; }
    public Vector2 FollowOffset { get; set; }
    public bool NeedBg { get; set; }
    public int BgColor { get; set; }
    /// <summary>
    /// Nullable, so "no alpha given" stays distinguishable from an explicit alpha of 0; the same
    /// holds for AlignStyle and ViewportSize.
    /// </summary>
    public int? FixAlpha { get; set; }
    public int? AlignStyle { get; set; }
    public bool EnableTopMost { get; set; }
    public bool AdjustSizePos { get; set; }
    public float FadeInPerFrameAlpha { get; set; }
    public double MaxDurationSec { get; set; }
    public Vector2? ViewportSize { get; set; }
}
