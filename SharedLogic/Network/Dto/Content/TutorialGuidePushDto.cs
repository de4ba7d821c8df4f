/*
 * Pushes a tutorial guide state: an Active flag, a GuideId and TargetAnchor that default to empty,
 * an optional target item id, optional focus, pointer, mood and bubble texts, and AllowSkip and
 * DimMask flags.
 */
namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>新手引导推送。</summary>
public class TutorialGuidePushDto
{
    public bool Active { get; set; }
    public string GuideId { get; set; } = "";
    public string TargetAnchor { get; set; } = "";
    public int? TargetItemId { get; set; }
    public string? FocusStyle { get; set; }
    public string? PointerMode { get; set; }
    public string? SpiritMood { get; set; }
    public string? BubbleText { get; set; }
    public bool AllowSkip { get; set; }
    public bool DimMask { get; set; }
}
