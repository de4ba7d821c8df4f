/*
 * The NPC head effect is a record, so two instances with equal key, pack, uid, frame rate and
 * offsets compare equal.
 */
namespace Lordemex.SharedLogic.ContentProcess;

/// <summary>内容 NPC 头顶特效；值相等即同一特效（重复下发不重播）。</summary>
public sealed record ContentHeadEffect
{
    public string EffectKey { get; set; } = "";
    public string? EffectPack { get; set; }
    public uint EffectUid { get; set; }
    public float FrameRate { get; set; }
    public int FxOffsetX { get; set; }
    public int FxOffsetY { get; set; }
    public float OffsetY { get; set; }
}
