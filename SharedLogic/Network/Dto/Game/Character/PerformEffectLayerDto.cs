/*
 * One effect layer, plus the parts of its sliced form. PerformEffectTpgSliceDto names one slice by
 * hash. PerformEffectTpgMetaDto gives the sheet size, grid columns and frame count, and per-frame
 * width, height, Kx and Ky values.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>施法/攻击特效的一层：单张资源（Sha256）或按网格拼接的切片（TpgSlices + TpgMeta）。</summary>
public class PerformEffectLayerDto
{
    public string? Sha256 { get; set; }
    public List<PerformEffectTpgSliceDto>? TpgSlices { get; set; }
    public PerformEffectTpgMetaDto? TpgMeta { get; set; }
    /// <summary>为真时画在舞台内容之下。</summary>
    public bool InBottom { get; set; }
    /// <summary>1 = 敌方侧，其它值 = 友方侧；null 表示两侧通用。</summary>
    public int? Allied { get; set; }
    public int ImgTick { get; set; }
    public int DurationTicks { get; set; }
}

public class PerformEffectTpgSliceDto
{
    public string Sha256 { get; set; } = "";
}

public class PerformEffectTpgMetaDto
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int GridX { get; set; }
    public int FrameCount { get; set; }
    /// <summary>
    /// The four per-frame lists start empty, and nothing in this type ties their length to
    /// FrameCount.
    /// </summary>
    public List<int> FrameWidth { get; set; } = new();
    public List<int> FrameHeight { get; set; } = new();
    public List<int> FrameKx { get; set; } = new();
    public List<int> FrameKy { get; set; } = new();
}
