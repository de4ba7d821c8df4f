/*
 * Everything needed to preview one status: an animation flag, and a visual source, official
 * layers, a legacy slice, a preview actor clip and palette, alpha and jitter programs, all
 * nullable.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StatusEncyclopediaPreviewViewDto
{
    public bool HasAnimation { get; set; }
    public string? VisualSource { get; set; }
    public List<StatusEncyclopediaLayerDto>? Layers { get; set; }
    public StatusVisualSliceItemDto? LegacySlice { get; set; }
    public BattleActorClipViewDto? PreviewActor { get; set; }
    public StatusPalettePulseDto? PaletteProgram { get; set; }
    public StatusAlphaFadeDto? AlphaProgram { get; set; }
    public StatusJitterDto? JitterProgram { get; set; }
}

/// <summary>调色板金光：源帧在 [ResetFrame, GoldFrame) 内时加亮。</summary>
public class StatusPalettePulseDto
{
    public int SourceFrameTicks { get; set; }
    public int PeriodFrames { get; set; }
    /// <summary>
    /// With ResetFrame 2 and GoldFrame 5, source frames 2, 3 and 4 are brightened and frame 5 is
    /// not.
    /// </summary>
    public int ResetFrame { get; set; }
    public int GoldFrame { get; set; }
    public float RgAdd { get; set; }
    public float RgMultiplier { get; set; }
}

/// <summary>透明度往返：淡到 TargetAlpha、停留、再淡回。</summary>
public class StatusAlphaFadeDto
{
    public int FadeTicks { get; set; }
    public float TargetAlpha { get; set; }
}

/// <summary>抖动：每 IntervalTicks 换一次 [MinPx, MaxPx] 内的偏移。</summary>
public class StatusJitterDto
{
    /// <summary>
    /// With MinPx 1 and MaxPx 3, each offset falls between 1 and 3 inclusive.
    /// </summary>
    public int IntervalTicks { get; set; }
    public int MinPx { get; set; }
    public int MaxPx { get; set; }
}
