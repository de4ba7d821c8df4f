/*
 * Emote layers; None is 0 and means no layer applied.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>表情最终生效的层级。</summary>
public enum MovieEmoteTier
{
    None = 0,
    CustomAigcSlot,
    NativeAnimation,
    SubstituteModelAnimation,
}
