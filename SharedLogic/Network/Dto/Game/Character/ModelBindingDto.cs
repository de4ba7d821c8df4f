/*
 * Display binding for a model, plus its layer and frame-timing parts. Colour is given per colour
 * slot as palette hashes, either on the binding or on each layer. PaletteColors can inline the
 * colour table for a hash. ModelBindingLayerDto entries add extra resources at their own Z beside
 * MainZ. ModelFrameTimingDto gives each frame's wait time and attributes.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>服务端下发的模型显示句柄：主资源 + 调色板 + 叠层 + 帧时序。</summary>
public class ModelBindingDto
{
    public string Handle { get; set; } = "";
    public long ExpiresAt { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>色位 → 调色板 sha。</summary>
    public Dictionary<int, string>? Palettes { get; set; }
    public string? PaletteRef { get; set; }
    /// <summary>内联调色板：调色板 sha → 颜色表。</summary>
    public IReadOnlyDictionary<string, uint[]>? PaletteColors { get; set; }
    public ModelBindingLayerDto[]? Layers { get; set; }
    public bool SwapFrontBack { get; set; }
    public bool NativeSameFrame { get; set; }
    public int MainZ { get; set; }
    public int[]? SpecialFbDirs { get; set; }
    public int MaxFrames { get; set; }
    public int[]? DirectionMap { get; set; }
    public ModelFrameTimingDto[]? FrameTimings { get; set; }
    public string? ExtraDataBase64 { get; set; }
}

public class ModelBindingLayerDto
{
    public string Sha256 { get; set; } = "";
    public string? Role { get; set; }
    public int Z { get; set; }
    public Dictionary<int, string>? Palettes { get; set; }
    public bool DyeWithBody { get; set; }
    public string? Blend { get; set; }
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public float Scale { get; set; }
}

public class ModelFrameTimingDto
{
    public int Frame { get; set; }
    public int WaitTime { get; set; }
    public int Attributes { get; set; }
    public int Reserved { get; set; }
}
